/*
 * Describes the outcome of checking resources. Each ResourceAtomicityResult pairs a verdict with
 * the resource name, separator, parts and message, and a ResourceAtomicityReport collects results
 * in separate Rejected and Warnings lists plus renamed names, then joins their messages into
 * single texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Services;

public sealed class ResourceAtomicityResult
{
    public ResourceAtomicityVerdict Verdict         { get; init; }
    /// <summary>
    /// Both flags are derived from Verdict, so they are fixed once Verdict is set at init; any
    /// other verdict leaves both false.
    /// </summary>
    public bool                     IsRejected      => Verdict == ResourceAtomicityVerdict.Rejected;
    public bool                     IsWarning       => Verdict == ResourceAtomicityVerdict.Warning;

    public string Name                              { get; init; } = "";
    public string Separator                         { get; init; } = "";
    public IReadOnlyList<string> Parts              { get; init; } = Array.Empty<string>();
    public string Message                           { get; init; } = "";
}

public sealed class ResourceAtomicityReport
{
    public List<ResourceAtomicityResult> Rejected    { get; } = new();
    public List<ResourceAtomicityResult> Warnings    { get; } = new();
    public List<string>                  RenamedFrom { get; } = new();

    public bool HasRejections => Rejected.Count > 0;
    public bool HasWarnings   => Warnings.Count > 0;

    /// <summary>
    /// With internal setters, only code in this assembly can raise these flags; other callers can
    /// only read them.
    /// </summary>
    public bool HasDisguisedAlta      { get; internal set; }
    public bool HasRenameOfExisting   { get; internal set; }
    public bool HasRemovedInSameBatch { get; internal set; }

    /// <summary>
    /// Messages are joined with "\n", so rejections "a" and "b" give "a\nb", and an empty list
    /// gives "".
    /// </summary>
    public string RejectionMessage =>
        string.Join("\n", Rejected.Select(r => r.Message));

    public string WarningMessage =>
        string.Join("\n", Warnings.Select(r => r.Message));
}

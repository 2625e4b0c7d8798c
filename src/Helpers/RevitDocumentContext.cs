/*
 * Tracks open Revit documents and their change state in a DocumentGenerationRegistry that compares
 * documents by native equality. Each wrapper turns API faults into false, or into invalidating
 * every registration. RevitReadSelectionScope saves the active selection as stable references
 * before a temporary read. On dispose it hands those references back for restoring, but they are
 * applied only while the same document, active view and generation are still current and the live
 * selection is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Services;
using Bribenia.Services.Pertenencia;

namespace Bribenia.Helpers;

/// <summary>
/// Resolves the document explicitly passed by each Revit UI callback or
/// <c>ExternalEvent</c>. It never depends on the mutable active document.
/// </summary>
public static class RevitDocumentContext
{
    /// <summary>
    /// The identity and liveness delegates both cast to Document, so only native documents may be
    /// passed to the registry.
    /// </summary>
    private static readonly DocumentGenerationRegistry Registry = new(
        (first, second) =>
        {
            return SameNativeDocument(first, second);
        },
        document => ((Document)document).IsValidObject);

    /// <summary>
    /// A null document yields the default state without touching the registry.
    /// </summary>
    public static EstadoDelDocumento Read(Document document)
        => document is null ? default : Registry.Read(document);

    /// <summary>
    /// Confirms that a native document is usable from API callbacks and
    /// registers it as open.
    /// </summary>
    public static bool EnsureOpenInApiContext(Document document)
    {
        try
        {
            // Null or invalid documents are rejected before registration.
            if (document is not { IsValidObject: true })
                return false;
            Registry.EnsureOpen(document);
            return true;
        }
        catch
        {
            // Any exception from the validity check or from registration is reported as false
            // rather than propagated.
            return false;
        }
    }

    private static bool SameNativeDocument(object first, object second)
    {
        var target = (Document)first;
        var candidate = (Document)second;
        // Throws rather than answering false when either side is invalid, so the registry receives
        // an exception instead of a plain mismatch.
        if (!target.IsValidObject || !candidate.IsValidObject)
            throw new InvalidOperationException(
                "Cannot establish native document identity.");
        return target.Equals(candidate);
    }

    /// <summary>
    /// Revit can return distinct Document wrappers for the currently open model
    /// in different API callbacks. Native equality is the only lifetime proof;
    /// a failed or null native read is not "near enough".
    /// </summary>
    public static bool IsSameInApiContext(Document first, Document second)
    {
        try
        {
            // Both wrappers must be valid and natively equal; an exception during the check counts
            // as "not the same".
            return first is { IsValidObject: true } &&
                second is { IsValidObject: true } &&
                first.Equals(second);
        }
        catch
        {
            return false;
        }
    }

    public static void MarkClosed(Document document)
    {
        try
        {
            // Without a document to identify, every registration is invalidated; the same fallback
            // applies when MarkClosed throws.
            if (document is null)
                Registry.InvalidateAll();
            else
                Registry.MarkClosed(document);
        }
        catch
        {
            Registry.InvalidateAll();
        }
    }

    /// <summary>
    /// Returns true when the post-change document cannot be proved to retain
    /// the same state. A null document invalidates every registration.
    /// </summary>
    public static bool RecordChange(
        Document? document,
        IEnumerable<string> transactionNames)
    {
        try
        {
            // A null document reports a change (true) after expiring every registration.
            if (document is null)
            {
                Registry.InvalidateAll();
                return true;
            }
            return Registry.RecordChange(document, transactionNames);
        }
        catch
        {
            // A fault means the version evidence is no longer trustworthy, so
            // conservatively expire every registration.
            Registry.InvalidateAll();
            return true;
        }
    }

    /// <summary>
    /// Starts a scope-owned temporary read of the given document.
    /// </summary>
    public static DocumentGenerationRegistry.TemporaryReadScope
        BeginTemporaryRead(Document document)
    {
        // The document is validated and registered before the scope starts; if that fails,
        // InvalidOperationException is thrown instead of returning a scope.
        if (!EnsureOpenInApiContext(document))
            throw new InvalidOperationException(
                "The document cannot be read in the current API context.");
        return Registry.BeginTemporaryRead(document);
    }
}

/// <summary>
/// Saves the live selection around a temporary identity read and restores it
/// while the original document and view are still current.
/// </summary>
internal sealed class RevitReadSelectionScope : IDisposable
{
    /// <summary>
    /// Owned by this scope and disposed in Dispose. Capture hands it over only after construction
    /// succeeds.
    /// </summary>
    private readonly UIApplication _app;
    private readonly TemporaryReadSelection<SavedReference> _selection;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _finished;

    /// <summary>
    /// Record equality over the stable string, host UniqueId and optional linked UniqueId is what
    /// Resolve uses to prove a reparsed reference still points at the same elements.
    /// </summary>
    private sealed record SavedReference(
        string Stable, string HostUid, string? LinkedUid)
    {
        public static SavedReference Capture(Document document, Reference reference)
        {
            // A reference whose element no longer exists throws, which aborts the whole capture.
            var element = document.GetElement(reference.ElementId) ??
                throw new InvalidOperationException("Selected element is unavailable.");
            string? linked = null;
            // For a linked reference, the host must be a RevitLinkInstance whose link document
            // contains the linked element; otherwise it throws.
            if (reference.LinkedElementId != ElementId.InvalidElementId)
            {
                var linkedElement = (element as RevitLinkInstance)?.GetLinkDocument()
                    ?.GetElement(reference.LinkedElementId) ??
                    throw new InvalidOperationException(
                        "Selected linked element is unavailable.");
                linked = linkedElement.UniqueId;
            }
            return new SavedReference(
                reference.ConvertToStableRepresentation(document),
                element.UniqueId,
                linked);
        }

        public Reference Resolve(Document document)
        {
            var candidate = Reference.ParseFromStableRepresentation(
                document, Stable);
            // Re-captures the parsed reference and compares records, so a change in the stable
            // string, host UniqueId or linked UniqueId throws.
            if (Capture(document, candidate) != this)
                throw new InvalidOperationException(
                    "Selected reference identity changed.");
            var host = document.GetElement(candidate.ElementId);
            var ownerDocument = document;
            var restored = candidate;
            // Validation of a linked reference switches to the link document and a link-space
            // reference, but the host-space candidate is what gets returned.
            if (LinkedUid is not null)
            {
                ownerDocument = ((RevitLinkInstance)host!).GetLinkDocument()!;
                host = ownerDocument.GetElement(candidate.LinkedElementId);
                restored = candidate.CreateReferenceInLink();
            }
            // Subelement references are checked with Subelement.IsValidSubelementReference. Other
            // non-element references must still yield a geometry object. Plain element references
            // (REFERENCE_TYPE_NONE) skip the geometry check.
            if (restored.ElementReferenceType ==
                ElementReferenceType.REFERENCE_TYPE_SUBELEMENT)
            {
                if (!Subelement.IsValidSubelementReference(
                        ownerDocument, restored))
                    throw new InvalidOperationException(
                        "Selected subelement is unavailable.");
            }
            else if (restored.ElementReferenceType !=
                ElementReferenceType.REFERENCE_TYPE_NONE &&
                host!.GetGeometryObjectFromReference(restored) is null)
                throw new InvalidOperationException(
                    "Selected subelement geometry is unavailable.");
            // Returns the host-document reference, which is the form passed to
            // Selection.SetReferences.
            return candidate;
        }
    }

    private RevitReadSelectionScope(
        UIApplication app, Document document, UIDocument uiDocument)
    {
        _app = app;
        // The view UniqueId and the generation below are snapshots that IsTargetContextCurrent
        // compares against later.
        var viewUid = uiDocument.ActiveView.UniqueId;
        if (!RevitDocumentContext.EnsureOpenInApiContext(document))
            throw new InvalidOperationException(
                "Selection source document is unavailable.");
        var generation = RevitDocumentContext.Read(document);
        // An exception capturing any one reference propagates out of the constructor; Capture
        // catches it, reports it and returns null.
        var saved = uiDocument.Selection.GetReferences()
            .Select(r => SavedReference.Capture(document, r))
            .ToArray();
        // The context check, the emptiness check and the restore callback read
        // app.ActiveUIDocument when they are invoked, not at construction time.
        _selection = new TemporaryReadSelection<SavedReference>(
            saved,
            IsTargetContextCurrent,
            () => app.ActiveUIDocument.Selection.GetReferences().Count == 0 &&
                app.ActiveUIDocument.Selection.GetElementIds().Count == 0,
            refs =>
            {
                // Every reference is resolved before anything is applied, so a resolve exception
                // leaves the live selection untouched. The context and emptiness are checked again
                // right before SetReferences.
                var revitReferences = refs
                    .Select(r => r.Resolve(document))
                    .ToList();
                // Resolve all references before the final re-check.
                if (IsTargetContextCurrent() && app.ActiveUIDocument.Selection
                    .GetReferences().Count == 0 &&
                    app.ActiveUIDocument.Selection.GetElementIds().Count == 0)
                    app.ActiveUIDocument.Selection.SetReferences(
                        revitReferences);
            },
            ReportFailure);

        // The context is current only if there is an active UI document, it is natively the same
        // document, the active view has the same UniqueId (ordinal compare) and the registry
        // generation is unchanged.
        bool IsTargetContextCurrent()
        {
            var currentUi = app.ActiveUIDocument;
            return currentUi is not null &&
                RevitDocumentContext.IsSameInApiContext(
                    currentUi.Document, document) &&
                string.Equals(
                    currentUi.ActiveView.UniqueId, viewUid, StringComparison.Ordinal) &&
                RevitDocumentContext.Read(document) == generation;
        }
    }

    /// <summary>
    /// Returns null when there is no active UI document, when it shows a different document, or on
    /// any exception, which is reported rather than thrown.
    /// </summary>
    public static RevitReadSelectionScope? Capture(Document document)
    {
        UIApplication? app = null;
        try
        {
            app = new UIApplication(document.Application);
            var uiDocument = app.ActiveUIDocument;
            if (uiDocument is not null &&
                RevitDocumentContext.IsSameInApiContext(
                    uiDocument.Document, document))
            {
                var scope = new RevitReadSelectionScope(app, document, uiDocument);
                // Clearing the local hands ownership of the UIApplication to the scope, so the
                // finally block does not dispose it.
                app = null;
                return scope;
            }
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
        finally
        {
            // Failures while disposing the UIApplication are reported, not thrown.
            try { app?.Dispose(); }
            catch (Exception ex) { ReportFailure(ex); }
        }
        return null;
    }

    public void Dispose()
    {
        if (_finished)
            return;
        _finished = true;
        // The UIApplication is disposed in finally, even if disposing the selection throws; that
        // exception still propagates.
        try { _selection.Dispose(); }
        finally
        {
            try { _app.Dispose(); }
            catch (Exception ex) { ReportFailure(ex); }
        }
    }

    /// <summary>
    /// Logging failures are swallowed as well, so ReportFailure never throws.
    /// </summary>
    private static void ReportFailure(Exception ex)
    {
        // Selection restoration failure must not leak into Revit's callback.
        try { Logger.LogError("[Identidad] No se pudo conservar la selección de la lectura temporal", ex); }
        catch { }
    }
}

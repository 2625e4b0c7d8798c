namespace Bribenia.Models;

using System;

/// <summary>
/// Keeps clear apart from keep, so an empty planning value is not read straight as a clear, nor a
/// value not supplied as a keep.
/// </summary>
public readonly record struct PlanningClassificationEdit(bool IsSpecified, PlanningClassification? Value)
{
    /// <summary>
    /// The default value has IsSpecified false, so an uninitialised edit means keep.
    /// </summary>
    public static PlanningClassificationEdit Keep { get; } = default;
    /// <summary>
    /// Clear differs from Keep only by IsSpecified; both have a null Value.
    /// </summary>
    public static PlanningClassificationEdit Clear { get; } = new(true, null);
    public static PlanningClassificationEdit Set(PlanningClassification value)
        => new(true, value ?? throw new ArgumentNullException(nameof(value)));
}

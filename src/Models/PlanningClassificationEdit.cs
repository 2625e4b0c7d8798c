namespace Bribenia.Models;

using System;

/// <summary>일반 계획값의 빈 값을 지우기로, 제공하지 않은 값을 유지하기로 바로 해석하지 않도록 분리한다.</summary>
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

/*
 * The constructor accepts only a parsable, non-empty GUID and stores it in lowercase hyphenated
 * "D" form, so braced or uppercase input is rewritten. Create makes a new random GUID, and Rename
 * reuses the stored Id; both go through the same label checks.
 */
namespace Bribenia.Models;

using System;
using System.Linq;

/// <summary>Holds a fixed classification identifier and a normalized display name.</summary>
public sealed record PlanningClassification
{
    /// <summary>Keeps the current identifier and changes only the display name.</summary>
    public PlanningClassification Rename(string label)
        => new(Id, label);

    public PlanningClassification(string id, string label)
    {
        if (!Guid.TryParse(id, out var parsedId) || parsedId == Guid.Empty)
            throw new ArgumentException("Classification ID must be a nonempty GUID.", nameof(id));
        ArgumentNullException.ThrowIfNull(label);
        // This check runs before trimming, so a tab or newline is rejected even at the ends.
        // Length is measured after trimming, so a label of spaces alone fails as 0.
        if (label.Any(char.IsControl))
            throw new ArgumentException("Classification label contains control characters.", nameof(label));

        label = label.Trim();
        if (label.Length is < 1 or > 120)
            throw new ArgumentException("Classification label must contain 1 to 120 characters.", nameof(label));

        Id = parsedId.ToString("D");
        Label = label;
    }

    public static PlanningClassification Create(string label)
        => new(Guid.NewGuid().ToString("D"), label);

    public string Id { get; }
    public string Label { get; }
}

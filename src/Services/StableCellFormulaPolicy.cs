/*
 * Decides whether a quantity formula and its side maps fit within storage limits. CanStore
 * measures the real maps by serializing them to JSON. CanStoreProspective works before any values
 * exist: it estimates the size of the accepted map from the distinct cell tokens found in the
 * formula, and it measures only the model entries those tokens reference. Both methods return
 * false, never throw, when a limit is exceeded or any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Bribenia.Helpers;

namespace Bribenia.Services;

public static class StableCellFormulaPolicy
{
    public const int MaximumFormulaLength = 32_760;
    public const int MaximumMapLength = 32_760;

    public static bool CanStore(
        string? formula,
        IReadOnlyDictionary<string, double>? accepted,
        IReadOnlyDictionary<string, string>? models)
    {
        // A null formula counts as length 0, so it passes this check.
        if ((formula?.Length ?? 0) > MaximumFormulaLength)
            return false;

        if (accepted != null)
        {
            foreach (var value in accepted.Values)
            {
                // NaN or infinity rejects the whole map before serialization, which would
                // otherwise fail on such values by default.
                if (!double.IsFinite(value))
                    return false;
            }
        }

        try
        {
            return (accepted == null ||
                    JsonSerializer.Serialize(accepted).Length <= MaximumMapLength) &&
                   (models == null ||
                    JsonSerializer.Serialize(models).Length <= MaximumMapLength);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool CanStoreProspective(
        string? formula,
        IReadOnlyDictionary<string, string>? models)
    {
        if ((formula?.Length ?? 0) > MaximumFormulaLength)
            return false;

        try
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (schedule, column, row) in
                     TableRefHelper.EnumerateTokens(formula!))
            {
                tokens.Add(TableRefHelper.BuildTokenKey(schedule, column, row));
            }

            // The running estimate starts at 2 for the enclosing braces of an empty JSON object.
            var mapBytes = 2L;
            var first = true;
            foreach (var token in tokens)
            {
                // Each entry adds a comma (except the first), its quoted key, 1 for the colon and
                // a fixed 32 characters reserved for the value. For one token A the total is 2 + 0
                // + 3 + 1 + 32 = 38.
                mapBytes += (first ? 0 : 1) +
                    JsonSerializer.Serialize(token).Length +
                    1 + 32;
                if (mapBytes > MaximumMapLength)
                    return false;
                first = false;
            }

            // Only model entries whose key matches a formula token, ignoring case, count toward
            // the limit, so unrelated entries cannot push the map over it.
            var scopedModels = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            if (models != null)
            {
                foreach (var entry in models)
                {
                    if (tokens.Contains(entry.Key))
                        scopedModels[entry.Key] = entry.Value;
                }
            }

            return JsonSerializer.Serialize(scopedModels).Length <=
                MaximumMapLength;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

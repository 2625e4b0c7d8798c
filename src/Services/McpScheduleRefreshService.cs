/*
 * Refreshes a schedule catalog and the preview of its selected schedule in a fixed order: read and
 * validate the catalog, resolve the selection, invalidate, read the preview, then publish. The
 * optional ensureCurrent callback runs before validation, before selection and before publishing,
 * so the caller can check for staleness between these stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Services;

public static class McpScheduleRefreshService
{
    public static TResult Run<TSchedule, TPreview, TResult>(
        Func<IReadOnlyList<TSchedule>> readCatalog,
        Func<TSchedule, string> uniqueId,
        string selectedId,
        Action invalidate,
        Func<TSchedule, TPreview> readPreview,
        Func<IReadOnlyList<TSchedule>, TSchedule?, TPreview?, TResult> publish,
        Action? ensureCurrent = null)
        where TSchedule : class
        where TPreview : class
    {
        ArgumentNullException.ThrowIfNull(readCatalog);
        ArgumentNullException.ThrowIfNull(uniqueId);
        ArgumentNullException.ThrowIfNull(invalidate);
        ArgumentNullException.ThrowIfNull(readPreview);
        ArgumentNullException.ThrowIfNull(publish);

        ensureCurrent?.Invoke();
        // A null catalog throws. Copying it to an array means publish sees the same items that
        // were validated.
        TSchedule[] catalog = readCatalog()?.ToArray()
            ?? throw new InvalidOperationException("The schedule catalog could not be read.");
        Dictionary<string, TSchedule> identities = new(StringComparer.Ordinal);
        foreach (TSchedule item in catalog)
        {
            if (item is null)
                throw new InvalidOperationException("The schedule catalog contains a missing schedule.");

            string identity = uniqueId(item);
            // Identities are compared ordinally. Blank or repeated ids fail the whole refresh
            // rather than being skipped.
            if (string.IsNullOrWhiteSpace(identity) || !identities.TryAdd(identity, item))
                throw new InvalidOperationException("The schedule catalog contains an invalid or repeated identity.");
        }

        ensureCurrent?.Invoke();
        TSchedule? selected = null;
        // An unknown or empty selectedId is not an error: selected and preview stay null.
        if (!string.IsNullOrEmpty(selectedId)) identities.TryGetValue(selectedId, out selected);

        // invalidate runs even when nothing is selected, and always before any preview is read.
        invalidate();
        TPreview? preview = null;
        if (selected is not null)
        {
            preview = readPreview(selected)
                ?? throw new InvalidOperationException("The selected schedule preview could not be read.");
        }

        ensureCurrent?.Invoke();
        return publish(Array.AsReadOnly(catalog), selected, preview);
    }
}

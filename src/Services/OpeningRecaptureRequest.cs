/*
 * Records the identity of a document opening, namely the document reference, the file path, the
 * request number and the exact tree of chapter and item instances, so that a later recapture can
 * confirm nothing has changed before it runs. IsCurrent and IsSameOpening compare that record
 * against the caller's present state. RunAsync checks currency before queueing and again inside
 * the queued delegate. ItemsToInvalidate picks out items tied to a schedule, a link seal or a
 * resolved identity.
 */
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Captura de apertura independiente del UI y ligada a un documento vivo y a una apertura.</summary>
public sealed class OpeningRecaptureRequest
{
    private readonly object _document;
    private readonly string? _filePath;
    private readonly ChapterSnapshot[] _chapters;
    private readonly long _requestNumber;

    /// <summary>
    /// The chapter tree is snapshotted eagerly, so later edits to the chapter or item lists are
    /// detected by comparison rather than reflected here.
    /// </summary>
    public OpeningRecaptureRequest(
        object document,
        string? filePath,
        IEnumerable<BudgetChapter> chapters,
        long requestNumber)
    {
        System.ArgumentNullException.ThrowIfNull(document);
        System.ArgumentNullException.ThrowIfNull(chapters);
        _document = document;
        _filePath = filePath;
        _chapters = chapters.Select(chapter => new ChapterSnapshot(chapter)).ToArray();
        _requestNumber = requestNumber;
    }

    /// <summary>
    /// Adds a reference-identity check on the document to IsSameOpening.
    /// </summary>
    public bool IsCurrent(
        object document,
        string? filePath,
        IEnumerable<BudgetChapter> chapters,
        bool isShuttingDown,
        long requestNumber)
    {
        return ReferenceEquals(document, _document)
            && IsSameOpening(filePath, chapters, isShuttingDown, requestNumber);
    }

    /// <summary>
    /// Comprueba que la ruta, el número de petición y la estructura de capítulos
    /// siguen siendo los de esta apertura, sin comparar el documento.
    /// </summary>
    public bool IsSameOpening(
        string? filePath,
        IEnumerable<BudgetChapter> chapters,
        bool isShuttingDown,
        long requestNumber)
    {
        // Fails when shutting down, when the request number differs or when the path differs
        // ignoring case; two null paths count as equal.
        if (isShuttingDown
            || requestNumber != _requestNumber
            || !string.Equals(filePath, _filePath, System.StringComparison.OrdinalIgnoreCase))
            return false;
        // Chapters are matched by position, so a reordering counts as a different opening.
        var current = chapters.ToArray();
        return current.Length == _chapters.Length
            && _chapters.Select((chapter, index) => chapter.Matches(current[index])).All(matches => matches);
    }

    /// <summary>
    /// Encola la captura; su delegate revalida la identidad justo antes de
    /// ejecutarla.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> RunAsync(
        System.Func<System.Func<bool>, System.Threading.Tasks.Task<bool>> enqueueInApi,
        System.Func<bool> stillCurrent,
        System.Action recapture)
    {
        System.ArgumentNullException.ThrowIfNull(enqueueInApi);
        System.ArgumentNullException.ThrowIfNull(stillCurrent);
        System.ArgumentNullException.ThrowIfNull(recapture);
        // Checked once to avoid queueing stale work and again inside the delegate, because state
        // can change while the work waits. The result is whatever the queue reports.
        if (!stillCurrent()) return false;
        return await enqueueInApi(() =>
        {
            if (!stillCurrent()) return false;
            recapture();
            return true;
        });
    }

    /// <summary>Partidas con origen ligado a una tabla de planificación, a un vínculo o con identidad resuelta.</summary>
    public static IReadOnlyList<BudgetItem> ItemsToInvalidate(IEnumerable<BudgetChapter> chapters)
        => chapters
            .SelectMany(chapter => chapter.GetAllItems())
            .Where(item => item.SourceScheduleIdValue.HasValue
                || !string.IsNullOrEmpty(item.SourceScheduleUniqueId)
                || !string.IsNullOrEmpty(item.SourceLinkSeal)
                || item.IdentityResolved)
            .ToArray();

    /// <summary>
    /// Holds the chapter reference, a copy of its item list and recursive snapshots of its
    /// subchapters.
    /// </summary>
    private sealed class ChapterSnapshot
    {
        private readonly BudgetChapter _chapter;
        private readonly BudgetItem[] _items;
        private readonly ChapterSnapshot[] _subchapters;

        internal ChapterSnapshot(BudgetChapter chapter)
        {
            _chapter = chapter;
            _items = chapter.Items.ToArray();
            _subchapters = chapter.SubChapters.Select(child => new ChapterSnapshot(child)).ToArray();
        }

        /// <summary>
        /// Requires the same chapter instance, the same item instances in the same order, the same
        /// subchapter count and matching subchapters recursively. An item swapped for an
        /// equal-valued new object fails the check.
        /// </summary>
        internal bool Matches(BudgetChapter chapter)
        {
            if (!ReferenceEquals(chapter, _chapter)
                || !_items.SequenceEqual(chapter.Items, ReferenceEqualityComparer.Instance))
                return false;
            return _subchapters.Length == chapter.SubChapters.Count
                && _subchapters.Select((child, index) => child.Matches(chapter.SubChapters[index]))
                    .All(matches => matches);
        }
    }
}

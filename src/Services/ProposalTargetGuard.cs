/*
 * Validates a batch of accepted sync changes against the current budget tree and returns either
 * the resolved target for each change or a rejection. Prepare first indexes the tree through
 * TryIndex, then checks each change in order against that index, then checks chapter deletions
 * against the whole batch. Any failure ends the run at once and returns a Plan naming the
 * offending change indices. CaptureChapterMembers and CaptureItemOwnerId produce the snapshots
 * that Prepare later compares, and both build their result from the same TryIndex and
 * SnapshotUnchecked logic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Final proposal-target gate before any review UI or Revit transaction.
///
/// Every mutation change must carry the immutable id snapshot captured when
/// the model was built. The guard recomputes that id once against the current
/// prepared tree and rejects stale, duplicate, or ambiguous targets as a
/// population. Indeterminate targeting intent on an update rejects that change.
/// </summary>
public static class ProposalTargetGuard
{
    /// <summary>
    /// Each instance built here has exactly one of Chapter or Item set, and Owner is the parent
    /// chapter, which is null for a root chapter.
    /// </summary>
    public sealed record PreparedTarget(BudgetChapter? Chapter, BudgetItem? Item, BudgetChapter? Owner);

    public sealed record Rejection(int Index, string Reason);

    /// <summary>
    /// When Rejected is true, Targets is always empty and Rejections holds the sorted, distinct
    /// indices that caused the failure.
    /// </summary>
    public sealed record Plan(
        bool Rejected,
        string? ReasonCode,
        IReadOnlyDictionary<SyncChange, PreparedTarget> Targets,
        IReadOnlyList<Rejection> Rejections);

    /// <summary>
    /// Built by TryIndex. ById holds chapters and items in one case-insensitive id space. Parents
    /// and ItemOwners are keyed by reference, so they also list every chapter and item that was
    /// reached.
    /// </summary>
    private sealed class TreeIndex
    {
        internal readonly Dictionary<string, PreparedTarget> ById = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<BudgetChapter, BudgetChapter?> Parents = new(ReferenceEqualityComparer.Instance);
        internal readonly Dictionary<BudgetItem, BudgetChapter> ItemOwners = new(ReferenceEqualityComparer.Instance);
    }

    public static Plan Prepare(
        IReadOnlyList<BudgetChapter> roots,
        IReadOnlyList<SyncChange> accepted,
        bool createsChapters)
    {
        if (roots == null || accepted == null)
            return Reject("InvalidInput");
        if (!TryIndex(roots, out var index, out var structuralReason))
            return Reject(structuralReason!);

        // targets maps each change reference to its resolved node, owners maps each change to its
        // batch position for reporting, and claimed maps each tree node to the change that already
        // targets it.
        var targets = new Dictionary<SyncChange, PreparedTarget>(ReferenceEqualityComparer.Instance);
        var owners = new Dictionary<SyncChange, int>(ReferenceEqualityComparer.Instance);
        var claimed = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

        for (int i = 0; i < accepted.Count; i++)
        {
            var change = accepted[i];
            if (change == null)
                return Reject("InvalidOrRepeatedChange", i);
            // If the same change object appears twice, the rejection names both positions.
            if (owners.TryGetValue(change, out int existing))
                return Reject("InvalidOrRepeatedChange", existing, i);
            owners.Add(change, i);

            // A change with none of these flags set is treated as an update and goes to the else
            // branch below.
            int classes = (change.IsNew ? 1 : 0) + (change.IsDelete ? 1 : 0)
                        + (change.IsRename ? 1 : 0)
                        + (change.IsMilestone ? 1 : 0)
                        + (change.IsMilestoneEdit ? 1 : 0);
            if (classes > 1)
                return Reject("ConflictingChangeFlags", i);

            if (change.IsMilestone || change.IsMilestoneEdit)
            {
                // Milestones carry no tree target; a stray item snapshot is invalid.
                if (change.Item != null)
                    return Reject("ConflictingChangeFlags", i);
                continue;
            }
            if (change.IsNew)
                continue;

            PreparedTarget target;
            if (change.IsDelete || change.IsRename)
            {
                bool isChapter = change.IsDelete ? change.DeleteIsChapter : change.RenameIsChapter;
                string? id = isChapter ? change.TargetChapterId : change.TargetItemId;
                string? code = change.IsDelete ? change.DeleteCode : change.RenameCode;
                if (string.IsNullOrWhiteSpace(id))
                    return Reject("MissingTargetIdentity", i);
                // The lookup is case-insensitive, so an id that differs only in case still
                // resolves.
                if (!index.ById.TryGetValue(id, out target))
                    return Reject("TargetNotFound", i);
                if (isChapter != (target.Chapter != null))
                    return Reject("TargetKindChanged", i);

                string currentCode = isChapter ? target.Chapter!.Code : target.Item!.Code;
                if (!SameCode(code, currentCode))
                    return Reject("TargetCodeChanged", i);
                // Uniqueness is checked across the whole tree. For example, items coded "A1" and "
                // a1 " give a count of 2, because SameCode trims and ignores case, and the change
                // is rejected.
                int count = isChapter
                    ? index.Parents.Keys.Count(x => SameCode(x.Code, code!))
                    : index.ItemOwners.Keys.Count(x => SameCode(x.Code, code!));
                if (count != 1)
                    return Reject("AmbiguousTargetCode", i);
                if (change.IsRename && string.IsNullOrWhiteSpace(change.RenameNewName))
                    return Reject("EmptyRename", i);

                if (isChapter)
                {
                    // A null expected name skips this check. Otherwise the name must match
                    // exactly, case included.
                    if (change.ExpectedChapterName != null
                        && !string.Equals(change.ExpectedChapterName, target.Chapter!.Name, StringComparison.Ordinal))
                        return Reject("TargetChapterNameChanged", i);
                    // A chapter delete must carry a members snapshot, and that snapshot must equal
                    // the live subtree string exactly. A blank snapshot is rejected instead of
                    // being skipped.
                    if (change.IsDelete
                        && (string.IsNullOrWhiteSpace(change.ExpectedChapterMembers)
                            || !string.Equals(change.ExpectedChapterMembers,
                                SnapshotUnchecked(target.Chapter!), StringComparison.Ordinal)))
                        return Reject("ChapterMembersChanged", i);
                }
            }
            else
            {
                // An update names its item by object reference, so the snapshot object must still
                // be a node of the current tree.
                if (change.Item == null
                    || !index.ItemOwners.TryGetValue(change.Item, out var owner))
                    return Reject("UpdateItemNotInTree", i);
                if (!string.IsNullOrWhiteSpace(change.TargetItemId)
                    && !string.Equals(change.TargetItemId, change.Item.Id, StringComparison.Ordinal))
                    return Reject("UpdateIdentityChanged", i);
                target = new PreparedTarget(null, change.Item, owner);
            }

            // All item targets, whether delete, rename or update, must carry their owner chapter
            // id, and that id must match the item's current parent, ignoring case.
            if (target.Item != null)
            {
                if (string.IsNullOrWhiteSpace(change.TargetOwnerChapterId))
                    return Reject("MissingTargetOwnerIdentity", i);
                if (target.Owner == null
                    || !string.Equals(
                        change.TargetOwnerChapterId,
                        target.Owner.Id,
                        StringComparison.OrdinalIgnoreCase))
                    return Reject("TargetOwnerIdentityChanged", i);
            }

            // Only updates reach this point with the flag set, because new and milestone changes
            // have already continued.
            if (!change.IsDelete && !change.IsRename && change.AiIntentIndeterminate)
                return Reject("IndeterminateProposalIntent", i);

            // Two changes that read different node fields (name vs code) are
            // still one edit of the same node, so one changed value would
            // silently shadow another. One target, one change.
            object node = target.Chapter ?? (object)target.Item!;
            if (claimed.TryGetValue(node, out int priorOwner))
                return Reject("RepeatedOrConflictingTarget", priorOwner, i);
            claimed.Add(node, i);
            targets.Add(change, target);
        }

        // Maps each chapter being deleted to the batch index of the change that deletes it.
        var deleted = new Dictionary<BudgetChapter, int>(ReferenceEqualityComparer.Instance);
        foreach (var pair in targets)
            if (pair.Key.IsDelete && pair.Key.DeleteIsChapter)
                deleted[pair.Value.Chapter!] = owners[pair.Key];

        if (deleted.Count > 0)
        {
            // The Count check is needed because All returns true on an empty list. Without it, an
            // empty forest would be rejected.
            if (roots.Count > 0 && roots.All(deleted.ContainsKey))
                return Reject("WouldDeleteAllRoots",
                    roots.Select(r => deleted[r]).ToArray());
            // The culprits are every chapter-deleting change plus every new change in the batch.
            if (createsChapters || accepted.Any(c => c.IsNew))
                return Reject("CreationAndChapterDeletionConflict",
                    deleted.Values.Concat(Enumerable.Range(0, accepted.Count)
                        .Where(k => accepted[k].IsNew)).ToArray());

            foreach (var pair in targets)
            {
                // A deleted chapter starts its walk at its parent, so it does not find itself. For
                // example, deleting chapter C and its parent P rejects C's delete with P's delete
                // as the culprit. Other chapter targets start at themselves, and item targets
                // start at their owner.
                BudgetChapter? attachmentChapter = pair.Key.IsDelete && pair.Key.DeleteIsChapter
                    ? pair.Value.Owner
                    : pair.Value.Chapter ?? pair.Value.Owner;
                var culprit = Culprit(attachmentChapter, deleted, index.Parents);
                if (culprit != null)
                    return Reject("TargetInsideDeletedChapter", deleted[culprit], owners[pair.Key]);
            }
        }

        return new Plan(
            false,
            null,
            new ReadOnlyDictionary<SyncChange, PreparedTarget>(targets),
            Array.Empty<Rejection>());
    }

    /// <summary>
    /// Immutable capture of a chapter's subtree membership — the parent/child
    /// id edges of every node — asserted verbatim at deletion time to prove
    /// the authorised membership is unchanged.
    /// Returns null when the tree cannot be captured cleanly.
    /// </summary>
    public static string? CaptureChapterMembers(BudgetChapter? chapter)
    {
        // The subtree is validated first. A shared, cyclic or id-less node therefore yields null
        // instead of a snapshot.
        if (chapter == null || !TryIndex([chapter], out _, out _))
            return null;
        return SnapshotUnchecked(chapter);
    }

    /// <summary>
    /// Immutable owner identity for an item snapshot, resolved from the tree
    /// the proposal was reviewed against. Null means the snapshot is not a
    /// node of that tree.
    /// </summary>
    public static string? CaptureItemOwnerId(
        IReadOnlyList<BudgetChapter>? roots, BudgetItem? item)
    {
        if (roots == null || item == null || !TryIndex(roots, out var index, out _))
            return null;
        // The lookup is by reference, so an item equal in value but not a node of this tree yields
        // null.
        return index.ItemOwners.TryGetValue(item, out var owner) ? owner.Id : null;
    }

    /// <summary>
    /// Surrounding whitespace and letter case are ignored. Two nulls count as the same code.
    /// </summary>
    private static bool SameCode(string? a, string? b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static BudgetChapter? Culprit(
        BudgetChapter? chapter,
        Dictionary<BudgetChapter, int> deleted,
        Dictionary<BudgetChapter, BudgetChapter?> parents)
    {
        // Walks up the parent chain until it passes a root and returns the nearest deleted
        // ancestor, including the chapter itself. Every chapter passed in comes from the index, so
        // each parent lookup succeeds.
        while (chapter != null)
        {
            if (deleted.ContainsKey(chapter))
                return chapter;
            chapter = parents[chapter];
        }
        return null;
    }

    /// <summary>
    /// The caller must supply a tree that has already been validated. Null items or subchapters are
    /// not checked here.
    /// </summary>
    private static string SnapshotUnchecked(BudgetChapter root)
    {
        var edges = new List<string[]>();
        void Visit(BudgetChapter chapter)
        {
            foreach (var item in chapter.Items)
                edges.Add(["item", chapter.Id, item.Id]);
            foreach (var sub in chapter.SubChapters)
            {
                edges.Add(["chapter", chapter.Id, sub.Id]);
                Visit(sub);
            }
        }
        Visit(root);
        // Sorting makes the string independent of child order. For example, R holding item i1 and
        // subchapter S always yields ["chapter",R,S] before ["item",R,i1]. Any add, remove or move
        // of a node inside the subtree changes the string.
        var relations = edges
            .OrderBy(e => e[0], StringComparer.Ordinal)
            .ThenBy(e => e[1], StringComparer.Ordinal)
            .ThenBy(e => e[2], StringComparer.Ordinal)
            .ToArray();
        return "bribenia.chapter-members/v1:" + System.Text.Json.JsonSerializer.Serialize(
            new { root = root.Id, edges = relations });
    }

    private static bool TryIndex(
        IEnumerable<BudgetChapter> roots,
        out TreeIndex index,
        out string? reason)
    {
        var result = new TreeIndex();
        string? failure = null;
        // Keeps only the first failure code, because traversal stops as soon as Fail returns
        // false.
        bool Fail(string code) { failure = code; return false; }

        bool Visit(BudgetChapter chapter, BudgetChapter? parent)
        {
            if (chapter == null || chapter.Items == null || chapter.SubChapters == null)
                return Fail("InvalidTree");
            // The chapter is registered by reference before its children are visited. A second
            // arrival, through a shared parent or a cycle, is therefore caught and recursion ends.
            if (!result.Parents.TryAdd(chapter, parent))
                return Fail("SharedOrCyclicChapter");
            if (string.IsNullOrWhiteSpace(chapter.Id))
                return Fail("MissingChapterIdentity");
            // Chapter and item ids share this dictionary. A chapter and an item with the same id,
            // or ids that differ only in case, collide here.
            if (!result.ById.TryAdd(chapter.Id, new PreparedTarget(chapter, null, parent)))
                return Fail("DuplicateNodeIdentity");
            foreach (var item in chapter.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Id))
                    return Fail("MissingItemIdentity");
                if (!result.ItemOwners.TryAdd(item, chapter))
                    return Fail("SharedItem");
                if (!result.ById.TryAdd(item.Id, new PreparedTarget(null, item, chapter)))
                    return Fail("DuplicateNodeIdentity");
            }
            foreach (var sub in chapter.SubChapters)
                if (!Visit(sub, chapter))
                    return false;
            return true;
        }

        bool ok = true;
        // Stops at the first root that fails. The partly filled index is still returned through
        // the out parameter.
        foreach (var root in roots)
        {
            if (!Visit(root, null))
            {
                ok = false;
                break;
            }
        }
        index = result;
        reason = failure;
        return ok;
    }

    /// <summary>
    /// Called with no indices, it gives an empty rejection list. Reject("X", 4, 1, 4) gives
    /// rejections for indices 1 and 4, in that order.
    /// </summary>
    private static Plan Reject(string reason, params int[] culprits)
        => new(true, reason,
            new ReadOnlyDictionary<SyncChange, PreparedTarget>(new Dictionary<SyncChange, PreparedTarget>(ReferenceEqualityComparer.Instance)),
            culprits.Distinct().OrderBy(i => i).Select(i => new Rejection(i, reason)).ToList().AsReadOnly());
}

/*
 * Plans and carries out moving a selection of budget items, or of budget resources, to a new place
 * in the chapter tree. The selection is either appended under a parent or placed right after a
 * sibling. CreatePlan indexes the whole tree by reference and computes the before and after
 * contents of every affected sibling list. It returns a MovePlan that holds those snapshots.
 * MovePlan.Apply performs the move once, and only if a fresh index shows nothing changed since
 * planning.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Mudanza exacta por nodo dentro del árbol del presupuesto. La selección puede cruzar
/// ramas de niveles arbitrarios.
/// Sólo una selección coherente (todas partidas o todos recursos) tiene destino válido.
/// </summary>
public static class BudgetTreeCutService
{
    /// <summary>
    /// Records where a node sits: its sibling list, its parent (a chapter, an item, or the root
    /// collection) and its preorder position across the whole tree.
    /// </summary>
    private sealed record Location(IList Siblings, object Owner, int Order);
    private sealed record CollectionChange(IList Collection, object[] Before, object[] After);

    /// <summary>
    /// Single-use wrapper whose Apply returns false without changing anything if it was already
    /// applied or the validity check fails.
    /// </summary>
    public sealed class MovePlan
    {
        private readonly Func<bool> valid;
        private readonly Action apply;
        private bool applied;
        public object Anchor { get; }
        internal MovePlan(object anchor, Func<bool> valid, Action apply)
        { Anchor = anchor; this.valid = valid; this.apply = apply; }

        public bool Apply()
        {
            if (applied || !valid()) return false;
            apply();
            applied = true;
            return true;
        }
    }

    public static bool CanCut(ObservableCollection<BudgetChapter> roots, IEnumerable<object> nodes) =>
        ValidateSelection(Index(roots), nodes) is not null;

    public static MovePlan? CreatePlan(ObservableCollection<BudgetChapter> roots, IEnumerable<object> nodes, object? destination)
    {
        var index = Index(roots);
        var selected = ValidateSelection(index, nodes);
        // The destination must be indexed and outside the selection. Any node that appears twice
        // in the tree makes Index return null, which rejects the plan.
        if (index is null || selected is null || destination is null || !index.TryGetValue(destination, out var targetLocation) || selected.Contains(destination)) return null;
        // Sorting by preorder position keeps moved nodes in tree order even when they come from
        // different branches.
        var ordered = selected.OrderBy(n => index[n].Order).ToArray();
        IList? destinationCollection = null;
        object? after = null;
        // Items are appended to a chapter's Items or placed after a sibling item. Resources are
        // appended to an item's Resources or placed after a sibling resource. Any other
        // destination type leaves the collection null.
        if (ordered[0] is BudgetItem)
        {
            if (destination is BudgetChapter chapter) destinationCollection = chapter.Items;
            else if (destination is BudgetItem item) { destinationCollection = targetLocation.Siblings; after = item; }
        }
        else
        {
            if (destination is BudgetItem item) destinationCollection = item.Resources;
            else if (destination is BudgetResource resource) { destinationCollection = targetLocation.Siblings; after = resource; }
        }
        if (destinationCollection is null) return null;
        var collections = ordered.Select(n => index[n].Siblings).Append(destinationCollection).Distinct(ReferenceEqualityComparer.Instance).Cast<IList>().ToArray();
        var changes = new List<CollectionChange>();
        foreach (var collection in collections)
        {
            var before = collection.Cast<object>().ToArray();
            var without = before.Where(n => !selected.Contains(n)).ToList();
            // For example, with siblings [A,B,C,D], selection {A,C} and destination B, without is
            // [B,D]. B sits at 0, so A and C are inserted at 1, giving [B,A,C,D].
            if (ReferenceEquals(collection, destinationCollection)) without.InsertRange(after is null ? without.Count : without.FindIndex(n => n == after) + 1, ordered);
            changes.Add(new(collection, before, without.ToArray()));
        }
        // A move that leaves every list exactly as it was yields no plan.
        if (changes.All(c => Same(c.Before, c.After))) return null;
        // The source items of moved resources and the receiving item are refreshed. When items are
        // moved, the set is empty.
        var owners = ordered.OfType<BudgetResource>().Select(r => (BudgetItem)index[r].Owner)
            .Concat(destination is BudgetResource ? new[] { (BudgetItem)targetLocation.Owner } : ordered[0] is BudgetResource && destination is BudgetItem destinationItem ? new[] { destinationItem } : Array.Empty<BudgetItem>())
            .Distinct().ToArray();
        return new(ordered[^1], () =>
        {
            // Reindexes at apply time, so later edits or new duplicates make the plan invalid
            // instead of applying stale snapshots.
            var current = Index(roots);
            return current is not null
                && current.TryGetValue(destination, out var now) && ReferenceEquals(now.Siblings, targetLocation.Siblings)
                && ordered.All(n => current.TryGetValue(n, out var ln) && ReferenceEquals(ln.Siblings, index[n].Siblings))
                && changes.All(c => Same(c.Collection.Cast<object>(), c.Before));
        }, () =>
        {
            var old = owners.Select(item => item.SuppressRefresh).ToArray();
            foreach (var item in owners) item.SuppressRefresh = true;
            try
            {
                // All removals across every list run before any insertion, so a node moving
                // between lists is never in two at once. Walking backwards keeps the remaining
                // indices valid.
                foreach (var change in changes) for (var i = change.Collection.Count - 1; i >= 0; i--) if (!change.After.Any(n => n == change.Collection[i])) change.Collection.RemoveAt(i);
                foreach (var change in changes) for (var i = 0; i < change.After.Length; i++)
                {
                    var node = change.After[i];
                    var at = Find(change.Collection, node);
                    // Nodes missing after removal are the ones arriving from other lists. Nodes
                    // still present are only repositioned.
                    if (at < 0) change.Collection.Insert(i, node); else if (at != i) Move(change.Collection, at, i);
                }
            }
            finally
            {
                for (var i = 0; i < owners.Length; i++) owners[i].SuppressRefresh = old[i];
                // The flags are restored and costs recalculated even if a collection operation
                // throws.
                foreach (var item in owners) item.RefreshCosts();
            }
        });
    }

    private static HashSet<object>? ValidateSelection(Dictionary<object, Location>? index, IEnumerable<object>? nodes)
    {
        if (index is null || nodes is null) return null;
        var set = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Rejects the whole selection on a null, a repeated reference or a node outside the tree.
        foreach (var node in nodes) if (node is null || !set.Add(node) || !index.ContainsKey(node)) return null;
        // Chapters are indexed but cannot be selected: the set must be non-empty and contain only
        // items or only resources.
        return set.Count > 0 && (set.All(n => n is BudgetItem) || set.All(n => n is BudgetResource)) ? set : null;
    }

    private static Dictionary<object, Location>? Index(ObservableCollection<BudgetChapter>? roots)
    {
        if (roots is null) return null;
        var result = new Dictionary<object, Location>(ReferenceEqualityComparer.Instance);
        bool Visit(BudgetChapter chapter, IList siblings, object owner)
        {
            // Order is the count of nodes indexed so far. This numbers a chapter first, then its
            // subchapters, then each item followed by its resources.
            if (!result.TryAdd(chapter, new(siblings, owner, result.Count))) return false;
            foreach (var child in chapter.SubChapters) if (!Visit(child, chapter.SubChapters, chapter)) return false;
            foreach (var item in chapter.Items)
            {
                if (!result.TryAdd(item, new(chapter.Items, chapter, result.Count))) return false;
                foreach (var resource in item.Resources) if (!result.TryAdd(resource, new(item.Resources, item, result.Count))) return false;
            }
            return true;
        }
        foreach (var root in roots) if (!Visit(root, roots, roots)) return null;
        return result;
    }

    private static bool Same(IEnumerable<object> first, IEnumerable<object> second) =>
        first.SequenceEqual(second, ReferenceEqualityComparer.Instance);
    private static int Find(IList collection, object node) { for (var i = 0; i < collection.Count; i++) if (collection[i] == node) return i; return -1; }
    /// <summary>
    /// Only item and resource collections can be moved; any other list type throws.
    /// </summary>
    private static void Move(IList collection, int from, int to)
    {
        if (collection is ObservableCollection<BudgetItem> items) items.Move(from, to);
        else if (collection is ObservableCollection<BudgetResource> resources) resources.Move(from, to);
        else throw new InvalidOperationException("Unsupported cut collection.");
    }
}

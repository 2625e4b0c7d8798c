/*
 * Moves a batch of selected nodes in a tree of chapters, items and resources one step up, down, in
 * or out. CreatePlan indexes every node by reference, noting its sibling list and owner. It
 * rejects selections that are empty, contain nulls or duplicates, include unknown nodes or span
 * several sibling lists. Otherwise it returns a MovePlan holding a deferred action. The plan
 * snapshots its source and target lists, and Apply runs the action only while both lists still
 * match, so a stale plan returns false instead of editing a changed tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

public static class BudgetTreeBatchMoveService
{
    public static bool CanMove(ObservableCollection<BudgetChapter> roots,IEnumerable<object> nodes,TreeMoveDirection direction)
        => CreatePlan(roots,nodes,direction)!=null;

    public static bool Move(ObservableCollection<BudgetChapter> roots,IEnumerable<object> nodes,TreeMoveDirection direction)
        => CreatePlan(roots,nodes,direction)?.Apply()==true;

    public static MovePlan? CreatePlan(ObservableCollection<BudgetChapter> roots,IEnumerable<object> nodes,TreeMoveDirection direction)
    {
        if(roots==null||nodes==null||!Enum.IsDefined(direction))return null;
        var selected=new HashSet<object>(ReferenceEqualityComparer.Instance);
        // A null or repeated node makes the whole batch invalid rather than being skipped.
        foreach(var node in nodes)if(node==null||!selected.Add(node))return null;
        if(selected.Count==0)return null;
        var locations=Index(roots);
        if(locations==null||selected.Any(node=>!locations.ContainsKey(node)))return null;
        var first=locations[selected.First()];
        if(selected.Any(node=>!ReferenceEquals(locations[node].Siblings,first.Siblings)))return null;
        var source=first.Siblings;
        // Puts the selection in its current list order, whatever order the caller passed, so the
        // block keeps its relative order after the move.
        var ordered=source.Cast<object>().Where(selected.Contains).ToArray();
        if(ordered.Length!=selected.Count)return null;
        var anchor=ordered[0];
        if(direction==TreeMoveDirection.Up||direction==TreeMoveDirection.Down)
        {
            // If a selected node already sits at the edge it would move toward, the whole batch is
            // refused.
            if(selected.Contains(source[direction==TreeMoveDirection.Up?0:^1]))return null;
            var values=source.Cast<object>().ToArray();
            var steps=new List<(int From,int To)>();
            if(direction==TreeMoveDirection.Up)
            {
                // Simulates the move by swapping each selected node with an unselected
                // predecessor, so contiguous runs travel as a block. For example [a,B,C] becomes
                // [B,a,C] and then [B,C,a], recording steps (1,0) and (2,1).
                for(int index=1;index<values.Length;index++)
                    if(selected.Contains(values[index])&&!selected.Contains(values[index-1])){(values[index-1],values[index])=(values[index],values[index-1]);steps.Add((index,index-1));}
            }
            else
            {
                for(int index=values.Length-2;index>=0;index--)
                    if(selected.Contains(values[index])&&!selected.Contains(values[index+1])){(values[index+1],values[index])=(values[index],values[index+1]);steps.Add((index,index+1));}
            }
            // The recorded steps are replayed in the same order on the live collection, which
            // reproduces the simulated result.
            return steps.Count==0?null:new MovePlan(source,source,anchor,()=>{foreach(var step in steps)MoveEntry(source,step.From,step.To);});
        }

        IList? destination=null;int insertion=0;
        // An item moved In is appended to the items of its chapter's last subchapter, and one
        // moved Out is appended to the grandparent chapter's items. A resource anchor matches
        // neither branch, so no destination is found.
        if(anchor is BudgetItem item&&first.Owner is BudgetChapter owner)
        {
            if(direction==TreeMoveDirection.In&&owner.SubChapters.Count>0)destination=owner.SubChapters[^1].Items;
            else if(direction==TreeMoveDirection.Out&&locations[owner].Owner is BudgetChapter parent)destination=parent.Items;
            if(destination!=null)insertion=destination.Count;
        }
        else if(anchor is BudgetChapter)
        {
            if(direction==TreeMoveDirection.In)
            {
                int index=Find(source,anchor);
                // A chapter moved In is appended to the subchapters of the chapter just before it.
                // Nothing happens if it is first or its predecessor is not a chapter.
                if(index>0&&source[index-1] is BudgetChapter previous){destination=previous.SubChapters;insertion=destination.Count;}
            }
            else if(direction==TreeMoveDirection.Out&&first.Owner is BudgetChapter parent)
            {
                // Moving Out places the chapters directly after their former parent in the
                // parent's own sibling list.
                destination=locations[parent].Siblings;insertion=Find(destination,parent)+1;
            }
        }
        if(destination==null||ReferenceEquals(source,destination))return null;
        var target=destination;
        var indices=source.Cast<object>().Select((node,index)=>(node,index)).Where(x=>selected.Contains(x.node)).Select(x=>x.index).ToArray();
        return new MovePlan(source,target,anchor,()=>
        {
            // Removes entries from the highest index down, so the indices still to be removed stay
            // valid.
            for(int index=indices.Length-1;index>=0;index--)source.RemoveAt(indices[index]);
            for(int index=0;index<ordered.Length;index++)target.Insert(insertion+index,ordered[index]);
            // IsRoot becomes true only when the destination is the top-level roots collection.
            foreach(var chapter in ordered.OfType<BudgetChapter>())chapter.IsRoot=ReferenceEquals(target,roots);
        });
    }

    private sealed record Location(IList Siblings, object? Owner);
    private static Dictionary<object,Location>? Index(ObservableCollection<BudgetChapter> roots)
    {
        var result=new Dictionary<object,Location>(ReferenceEqualityComparer.Instance);
        var stack=new Stack<(BudgetChapter Chapter,IList Siblings,BudgetChapter? Owner)>();
        foreach(var root in roots)stack.Push((root,roots,null));
        while(stack.Count>0)
        {
            var current=stack.Pop();
            // A node reachable twice makes the index null, which blocks every plan for this tree.
            if(!result.TryAdd(current.Chapter,new Location(current.Siblings,current.Owner)))return null;
            foreach(var child in current.Chapter.SubChapters)stack.Push((child,current.Chapter.SubChapters,current.Chapter));
            foreach(var item in current.Chapter.Items)
            {
                if(!result.TryAdd(item,new Location(current.Chapter.Items,current.Chapter)))return null;
                foreach(var resource in item.Resources)if(!result.TryAdd(resource,new Location(item.Resources,item)))return null;
            }
        }
        return result;
    }
    private static bool Same(IList collection,object[] expected)=>collection.Count==expected.Length&&expected.Select((value,index)=>ReferenceEquals(value,collection[index])).All(equal=>equal);
    /// <summary>
    /// Compares by reference and returns -1 when the node is absent.
    /// </summary>
    private static int Find(IList collection,object node){for(int index=0;index<collection.Count;index++)if(ReferenceEquals(collection[index],node))return index;return -1;}
    private static void MoveEntry(IList collection,int from,int to)
    {
        switch(collection)
        {
            case ObservableCollection<BudgetChapter> chapters:chapters.Move(from,to);return;
            case ObservableCollection<BudgetItem> items:items.Move(from,to);return;
            case ObservableCollection<BudgetResource> resources:resources.Move(from,to);return;
            // Only the three observable budget collection types can be reordered in place.
            default:throw new InvalidOperationException("Unsupported budget tree collection.");
        }
    }

    public sealed class MovePlan
    {
        private readonly IList source,target;
        private readonly object[] sourceBefore,targetBefore;
        private readonly Action apply;
        public object Anchor{get;}
        internal MovePlan(IList source,IList target,object anchor,Action apply)
        {this.source=source;this.target=target;Anchor=anchor;this.apply=apply;sourceBefore=source.Cast<object>().ToArray();targetBefore=target.Cast<object>().ToArray();}
        public bool Apply()
        {
            if(!Same(source,sourceBefore)||!Same(target,targetBefore))return false;
            apply();return true;
        }
    }
}

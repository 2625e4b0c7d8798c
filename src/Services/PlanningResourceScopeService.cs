/*
 * Flattens a budget chapter tree into item rows and checks that each item has a unique ID. It then
 * narrows the rows to the planning scope returned by PlanningMonetaryScopeService and merges each
 * in-scope resource into a group whose quantity and cost are summed. Rows with missing or
 * duplicate IDs are set aside as omissions that still carry their cost. Items without resources
 * are reported separately as direct entries. Every amount passes through Finite, so one non-finite
 * value aborts the whole build and reports the item path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;
namespace Bribenia.Services;
/// <summary>
/// Calculates effective project resources inside the structural budget ∩ active
/// planning basis. Resource theory lives here; UI only renders its result.
/// </summary>
public static class PlanningResourceScopeService
{
    /// <summary>
    /// taskIds and planning go only to scope resolution; when it returns no task set, every
    /// collected row counts as in scope, including rows with blank IDs.
    /// </summary>
    public static PlanningResourceScopeResult Build(IReadOnlyList<BudgetChapter> roots, IReadOnlySet<string>? taskIds = null, IReadOnlyList<PlanningEntry>? planning = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        var items = new List<ItemRow>();
        // Recurses into subchapters before the chapter's own items, so row order is depth-first. A
        // path such as "c0.s1.i2" is unique per row even when IDs collide, which is why identity
        // issues are keyed by path.
        void Collect(BudgetChapter chapter, string path)
        {
            for (int s = 0; s < chapter.SubChapters.Count; s++) Collect(chapter.SubChapters[s], $"{path}.s{s}");
            for (int c = 0; c < chapter.Items.Count; c++)
            {
                var item = chapter.Items[c];
                items.Add(new ItemRow(item, item.Id ?? "", $"{path}.i{c}", item.Resources.ToArray()));
            }
        }
        for (int i = 0; i < roots.Count; i++) Collect(roots[i], "c" + i);
        // Null IDs become "" above, so all missing IDs share one count; a blank ID is always
        // reported as missing, never as duplicate.
        var counts = items.GroupBy(v => v.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var identityIssues = items.Where(v => string.IsNullOrWhiteSpace(v.Id) || counts[v.Id] > 1).Select(v => new PlanningResourceIdentityIssue(v.Id, v.Path, string.IsNullOrWhiteSpace(v.Id) ? PlanningResourceIdentityProblem.MissingItemId : PlanningResourceIdentityProblem.DuplicateItemId)).ToArray();
        var issueByPath = identityIssues.ToDictionary(v => v.ItemPath, StringComparer.Ordinal);
        var monetary = PlanningMonetaryScopeService.Resolve(counts.Keys, planning, taskIds);
        var scope = monetary.TaskIds;
        var unknownTaskIds = monetary.UnknownTaskIds;
        // Collects, for each code, every distinct mix of type, calculated flag, normalized unit
        // and normalized name across all items, not only scoped ones. A code with two or more
        // mixes marks its groups as inconsistent.
        var variants = new Dictionary<Code, HashSet<Variant>>();
        foreach (var item in items) foreach (var r in item.Resources) if (r.CodeNumber > 0)
        {
            var code = new Code(r.CodePrefix, r.CodeNumber); if (!variants.TryGetValue(code, out var set)) variants[code] = set = new();
            set.Add(new Variant(r.ResourceType, r.IsCalculated, ResourceUnitCoherence.NormalizeUnit(r.Unit), ResourceUnitCoherence.NormalizeName(r.Name)));
        }
        var groups = new Dictionary<PlanningResourceGroupKey, List<PlanningResourceOccurrence>>();
        var omitted = new List<PlanningResourceIdentityOmission>();
        var withoutBreakdown = new List<PlanningResourceWithoutBreakdown>();
        int visible=0;
        // && binds tighter than ||, so when a scope exists it admits only non-blank IDs that it
        // contains.
        foreach (var row in items) if (scope is null || !string.IsNullOrWhiteSpace(row.Id) && scope.Contains(row.Id))
        {
            if (issueByPath.TryGetValue(row.Path, out var issue))
            {
                // Resources are priced as item quantity times each TotalPrice. Direct cost counts
                // only when the item has no resources, so the same amount is not reported twice.
                double itemCost = Finite(row.Resources.Sum(r => row.Item.Quantity * r.TotalPrice), row.Path);
                double directCost = row.Resources.Length == 0 ? Finite(row.Item.Quantity * row.Item.UnitCost, row.Path) : 0;
                omitted.Add(new PlanningResourceIdentityOmission(issue, itemCost, directCost)); continue;
            }
            visible++; double quantity=Finite(row.Item.Quantity,row.Path);
            // Ordinal -1 with a null resource points navigation at the item row itself.
            if(row.Resources.Length==0)
            {
                // A BudgetItem without children has one direct-entry occurrence in its own row. This is not an absent breakdown.
                withoutBreakdown.Add(new PlanningResourceWithoutBreakdown(new(row.Id,row.Path,-1,row.Item,null),quantity,Finite(row.Item.UnitCost,row.Path),Finite(quantity*row.Item.UnitCost,row.Path))); continue;
            }
            for(int ordinal=0;ordinal<row.Resources.Length;ordinal++)
            {
                var r=row.Resources[ordinal]; string unitRaw=r.Unit??""; string unit=ResourceUnitCoherence.NormalizeUnit(unitRaw); string name=r.Name??""; string normalizedName=ResourceUnitCoherence.NormalizeName(name);
                // Calculated resources and those in "%" are percentages, so they carry a rate and
                // base instead of a budget quantity. For a plain resource with item quantity 2,
                // resource quantity 3 and TotalPrice 15, the budget quantity is 6 and the cost is
                // 30.
                bool percentage=r.IsCalculated||unit=="%"; double resourceQuantity=Finite(r.Quantity,row.Path); double unitPrice=Finite(r.UnitPrice,row.Path); double cost=Finite(quantity*r.TotalPrice,row.Path);
                var occurrence=new PlanningResourceOccurrence(new(row.Id,row.Path,ordinal,row.Item,r),name,unitRaw,unit,r.ResourceType,r.IsCalculated,percentage,unit=="%"&&!r.IsCalculated,r.CodePrefix,r.CodeNumber,r.CodeNumber>0?r.DisplayCode:"",quantity,resourceQuantity,unitPrice,percentage?null:Finite(quantity*resourceQuantity,row.Path),percentage?resourceQuantity:null,r.CalculationBase??"",percentage?unitPrice:null,cost);
                // Percentage and uncoded resources are keyed by item ID and ordinal. Rows with
                // duplicate IDs were already omitted, so each such resource forms its own group.
                // Coded resources merge across items when code, type, flag, unit and normalized
                // name all match.
                bool keepSeparate=percentage||r.CodeNumber<=0; var key=new PlanningResourceGroupKey(r.CodePrefix,r.CodeNumber,r.ResourceType,r.IsCalculated,unit,normalizedName,keepSeparate?row.Id:null,keepSeparate?ordinal:null);
                if(!groups.TryGetValue(key,out var list))groups[key]=list=new(); list.Add(occurrence);
            }
        }
        // Display fields come from the first occurrence. The percentage flag follows from key
        // fields, so every occurrence in a non-percentage group has a BudgetQuantity to sum.
        var result=groups.Select(pair=>{var o=pair.Value[0];return new PlanningResourceGroup(pair.Key,o.DisplayCode,o.Name,o.Unit,o.IsPercentage?null:Finite(pair.Value.Sum(x=>x.BudgetQuantity!.Value),o.Navigation.ItemPath),Finite(pair.Value.Sum(x=>x.Cost),o.Navigation.ItemPath),pair.Key.CodeNumber>0&&variants[new Code(pair.Key.CodePrefix,pair.Key.CodeNumber)].Count>1,Array.AsReadOnly(pair.Value.ToArray()));}).ToArray();
        // Scope, omission and direct-entry totals are summed separately, and none of them includes
        // the others.
        return new PlanningResourceScopeResult(Array.AsReadOnly(result),items.Count,visible,Array.AsReadOnly(identityIssues),Array.AsReadOnly(omitted.ToArray()),unknownTaskIds,Array.AsReadOnly(withoutBreakdown.ToArray()),Finite(result.Sum(g=>g.Cost),"scope"),Finite(omitted.Sum(o=>o.ResourceCost),"omissions"),Finite(withoutBreakdown.Sum(o=>o.Cost),"without resources"),monetary.IgnoredMilestoneIds);
    }
    /// <summary>
    /// The message names the item path, or a label for the total, so a bad amount can be traced to
    /// where it came from.
    /// </summary>
    static double Finite(double value,string path)=>double.IsFinite(value)?value:throw new InvalidOperationException("Non-finite resource amount at "+path+".");
    private sealed record ItemRow(BudgetItem Item,string Id,string Path,BudgetResource[] Resources);
    private sealed record Code(string Prefix,int Number);
    private sealed record Variant(ResourceType Type,bool Calculated,string Unit,string Name);
}

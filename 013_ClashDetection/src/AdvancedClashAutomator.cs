/*
 * Assigns advanced automation rules to clashes by driving the scene tree selection. For each rule,
 * the search sets of its first and second conditions are selected in the tree in turn, and every
 * clash not yet assigned is tested against that selection. Rules are tried in list order and a
 * clash keeps the first rule it matches, so earlier rules take priority. Results stay in
 * clash2Rule until the next Run, and GetClashStatusRule reads them back.
 */
using Evvirel.Clashes;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ralveto.Project.Props5;

public class AdvancedClashAutomator
{
    public enum Status
    {
        UNKNOWN_CLASH,
        DEFAULT_CONDITION,
        ADVANCED_RULE,
    }

    /// <summary>
    /// Holds each clash from the last Run with its matched rule, or null when no rule matched.
    /// </summary>
    Dictionary<IAutomatedClash, SAdvancedAutomationRule?> clash2Rule;

    public AdvancedClashAutomator(IEqualityComparer<IAutomatedClash> comparer = null)
    {
        this.clash2Rule = new Dictionary<IAutomatedClash, SAdvancedAutomationRule?>(comparer);
    }

    public async Task Run(IEnumerable<IAutomatedClash> clashes, SClashesTestIssueAutomation automationSettings)
    {
        // Every input clash starts unassigned. Dictionary.Add throws if two clashes are equal
        // under the comparer.
        clash2Rule.Clear();
        // Scratch buffer that every condition check reuses to collect clashing entity IDs.
        List<EntityID> auxList = new List<EntityID>();
        foreach (var clash in clashes)
        {
            clash2Rule.Add(clash, null);
        }
        SceneBuilder.ITreeModel treeModel = SceneBuilder.Instance?.TreeModel;
        List<SAdvancedAutomationRule> advancedAutomationRules = automationSettings.AdvancedAutomationData?.AdvancedAutomationRules;
        if (advancedAutomationRules?.Count > 0)
        {
            Dictionary<IAutomatedClash, bool> clash2passedFirstCondition = new Dictionary<IAutomatedClash, bool>();
            List<IAutomatedClash> clashesWithNoRules = new List<IAutomatedClash>();
            // Each pass considers only clashes still mapped to null, so a later rule never
            // overwrites an earlier match.
            foreach (var rule in advancedAutomationRules)
            {
                clash2passedFirstCondition.Clear();
                clashesWithNoRules.Clear();
                foreach (var clash in clash2Rule)
                {
                    if(clash.Value == null)
                        clashesWithNoRules.Add(clash.Key);
                }
                // Stops early once every clash has a rule, which skips further search-set
                // selections.
                if(clashesWithNoRules.Count == 0)
                    break;
                // Only the conditions at index 0 and 1 of a rule are read.
                if (rule.Conditions?.Count > 0)
                {
                    var firstCondition = rule.Conditions[0];
                    // The selection must be applied before the checks, because a check reads the
                    // tree's current selection, not the search sets themselves.
                    await ApplySearchsets(treeModel, firstCondition);
                    foreach (var clash in clashesWithNoRules)
                    {
                        bool passedFirstCondition = CheckConditionByCurrentSelection(treeModel, clash, firstCondition, auxList);
                        clash2passedFirstCondition[clash] = passedFirstCondition;
                    }
                }
                if(rule.Conditions?.Count > 1)
                {
                    var secondCondition = rule.Conditions[1];
                    await ApplySearchsets(treeModel, secondCondition);
                    foreach (var clash in clashesWithNoRules)
                    {
                        var passedFirstCondition = clash2passedFirstCondition[clash];
                        if (PassTwoConditions(auxList, treeModel, passedFirstCondition, secondCondition, clash))
                            clash2Rule[clash] = rule;
                    }
                }
                else
                {
                    // A single-condition rule matches the clashes that passed its first condition.
                    // A rule with no conditions leaves clash2passedFirstCondition empty, so it
                    // matches nothing.
                    foreach (var clash in clashesWithNoRules)
                    {
                        if (clash2passedFirstCondition.TryGetValue(clash, out var passed) && passed)
                            clash2Rule[clash] = rule;
                    }
                }
            }
        }
        treeModel.UnSelectedAll();
    }

    /// <summary>
    /// Returns ADVANCED_RULE with the rule when one matched, and DEFAULT_CONDITION with null for a
    /// clash from the last Run that matched nothing. Returns UNKNOWN_CLASH for a clash not passed
    /// to that Run.
    /// </summary>
    public (Status clashStatus, SAdvancedAutomationRule? armanualrule) GetClashStatusRule(IAutomatedClash clash)
    {
        if (clash2Rule.TryGetValue(clash, out var rule))
        {
            if (rule != null)
                return (Status.ADVANCED_RULE, rule);
            else
                return (Status.DEFAULT_CONDITION, null);
        }
        return (Status.UNKNOWN_CLASH, null);
    }

    /// <summary>
    /// When LogicalOP is 0, either condition is enough, and the second check is skipped once the
    /// first passed. Any other value requires both; for example, a failed first condition returns
    /// false without checking the second.
    /// </summary>
    private bool PassTwoConditions(List<EntityID> auxList, SceneBuilder.ITreeModel treeModel, bool firstRulePassed, SAdvancedAutomationCondition secondCondition, IAutomatedClash clash)
    {
        if (secondCondition.LogicalOP == 0)
        {
            if (firstRulePassed)
                return true;
            else
                return CheckConditionByCurrentSelection(treeModel, clash, secondCondition, auxList);
        }
        else
        {
            return firstRulePassed && CheckConditionByCurrentSelection(treeModel, clash, secondCondition, auxList);
        }
    }

    /// <summary>
    /// Each branch fills auxList with the clash's high items (GetClashingItems with false) or low
    /// items (true). It then asks whether any, or all, of those entities are selected in the
    /// hierarchy. Unrecognized condition codes return false.
    /// </summary>
    private bool CheckConditionByCurrentSelection(SceneBuilder.ITreeModel treeModel,
        IAutomatedClash highClash,
        SAdvancedAutomationCondition condition,
        List<EntityID> auxList)
    {
        void clHigh() { auxList.Clear(); highClash.GetClashingItems(false, auxList); }
        void clLow() { auxList.Clear(); highClash.GetClashingItems(true, auxList); }
        bool clCheck() { return auxList.Exists(cl => treeModel.GetIsSelectedInHierarchy(cl)); }
        // List.TrueForAll is true for an empty list, so the "both" codes pass for a side with no
        // items, while Exists-based checks fail on it.
        bool clCheckAll() { return auxList.TrueForAll(cl => treeModel.GetIsSelectedInHierarchy(cl)); }

        if (condition.AdvancedAutomationCondition == 0) //CONTAINS
        {
            clHigh();
            if (clCheck())
                return true;
            clLow();
            if (clCheck())
                return true;
            return false;
        }

        if (condition.AdvancedAutomationCondition == 1) //HIGH_CONTAINS
        {
            clHigh();
            return clCheck();
        }

        if (condition.AdvancedAutomationCondition == 2) //LOW_CONTAINS
        {
            clLow();
            return clCheck();
        }

        if (condition.AdvancedAutomationCondition == 6) //CONTAINS_BOTH
        {
            clHigh();
            if (!clCheckAll())
                return false;
            clLow();
            if (!clCheckAll())
                return false;
            return true;
        }

        if (condition.AdvancedAutomationCondition == 7) //HIGH_CONTAINS_BOTH
        {
            clHigh();
            return clCheckAll();
        }

        if (condition.AdvancedAutomationCondition == 8) //LOW_CONTAINS_BOTH
        {
            clLow();
            return clCheckAll();
        }

        if (condition.AdvancedAutomationCondition == 3) //NOT_CONTAINS
        {
            clHigh();
            if (clCheck())
                return false;
            clLow();
            if (clCheck())
                return false;
            return true;
        }

        if (condition.AdvancedAutomationCondition == 4) //HIGH_NOT_CONTAINS
        {
            clHigh();
            return !clCheck();
        }

        if (condition.AdvancedAutomationCondition == 5) //LOW_NOT_CONTAINS
        {
            clLow();
            return !clCheck();
        }

        return false;
    }

    /// <summary>
    /// Clears the tree selection, so the previous condition's selection cannot carry over. It then
    /// collects the condition's search sets, skipping references that are not loaded. The rest are
    /// converted, combined with ResolutionEnum.Any and selected asynchronously. With no search sets
    /// the selection stays cleared.
    /// </summary>
    private static async Task ApplySearchsets(SceneBuilder.ITreeModel treeModel, SAdvancedAutomationCondition condition)
    {
        treeModel.UnSelectedAll();
        List<SSearchSetRef> searchSetRefs = condition.SearchSets;
        if (searchSetRefs?.Count > 0)
        {
            List<vim.MarkerSearchSet> markerSearchSets = new List<vim.MarkerSearchSet>();
            foreach (var ss in searchSetRefs)
            {
                var msearchSet = vim.Marker.api.SearchSets.GetLoaded(ss);
                if (msearchSet != null)
                    markerSearchSets.Add(msearchSet);
            }
            List<Search.SetCondition> setConditions = new List<Search.SetCondition>();
            foreach (var ss in markerSearchSets)
            {
                var setCondition = HelperV5.Convert(ss);
                setConditions.Add(setCondition);
            }
            Search.Set.ResolutionEnum resolutionEnum = Search.Set.ResolutionEnum.Any;
            var searchSetsCondition = SSet.DataBridge.GetSetConditionFromSetConditions(setConditions, resolutionEnum);
            await treeModel.SetIsSelectedAsync(searchSetsCondition);
        }
    }
}

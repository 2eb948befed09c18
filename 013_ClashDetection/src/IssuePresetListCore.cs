/*
 * Holds the ordered list of issue filter presets, starting with two hardcoded ones (all issues and
 * current issues) that the constructor builds with sortings loaded under fixed keys. The Handle
 * methods apply preset events from the API: they add, remove or update local PresetCore objects
 * matched by GUID, re-check rules for missing ids, re-sort by the API order map and then raise the
 * matching events. User edits such as renames or removing missing ids change the loaded API preset
 * and send it with Change rather than editing the local preset. Local reorders write list
 * positions into the API order map and call Reorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using sorting = issue.sorting;

using fts;

using filter = issue.filter;

using UnityEngine;
using aux;
using common;

public class IssuePresetListCore
{
    private List<issue.PresetCore> presets = new List<issue.PresetCore>();
    /// <summary>
    /// Returns the internal list itself, so callers see and share every later change.
    /// </summary>
    public List<issue.PresetCore> GetPresetsListLink() { return presets; }
    
    public issue.PresetCore ALL_ISSUES { get; private set; }
    public issue.PresetCore CURRENT_ISSUES { get; private set; }

    /// <summary>
    /// Maps the hardcoded presets to the keys their sortings are loaded under.
    /// </summary>
    public Dictionary<issue.PresetCore, string> preset2savePrefix = new Dictionary<issue.PresetCore, string>();

    public bool hasRights { get; private set; }

    private filter.IssuesFilteringCore filteringCore;

    public event Action OnFullReload;
    public event Action<List<issue.PresetCore>> OnAdded;
    public event Action<List<issue.PresetCore>> OnRemoved;
    public event Action<List<issue.PresetCore>> OnChanged;
    public event Action OnReordered;
    public event Action OnRightsChanged;
    public event Action OnBrokenChanged;

    private const string CURRENT_ISSUES_SORTING_SAVE_KEY = "CURRENT_ISSUES";
    private const string ALL_ISSUES_SORTING_SAVE_KEY = "ALL_ISSUES";

    public IssuePresetListCore(filter.IssuesFilteringCore filteringCore)
    {
        this.filteringCore = filteringCore;
        
        var allIssuesSorting = sorting.SortingPreset.LoadSorting(
            ALL_ISSUES_SORTING_SAVE_KEY,
            sorting.SortingType.CreationDate,
            false,
            sorting.SortingType.CreationDate,
            false,
            true);
        var allIssuesData = new IssuePresetsListView.PresetCreateData(
            vim.MarkerFilterPreset.AllIssuesGUID,
            "All issues",
            new Dictionary<filter.IssueFilterRuleType, filter.FilteringRule>(),
            allIssuesSorting,
            true,
            issue.PresetCore.pType.HARDCODED);
        // CreatePreset appends, so before any API ordering the list starts with All issues, then
        // Current issues.
        ALL_ISSUES = CreatePreset(allIssuesData);
        
        var currentIssuesSorting = sorting.SortingPreset.LoadSorting(
            CURRENT_ISSUES_SORTING_SAVE_KEY,
            sorting.SortingPreset.DEFAULT.primary.type,
            sorting.SortingPreset.DEFAULT.primary.isAscending,
            sorting.SortingPreset.DEFAULT.secondary.type,
            sorting.SortingPreset.DEFAULT.secondary.isAscending,
            sorting.SortingPreset.DEFAULT.unreadFirst);
        // The same variable is reused here to hold the current-issues create data.
        allIssuesData = new IssuePresetsListView.PresetCreateData(
            vim.MarkerFilterPreset.CurrentIssuesGUID,
            "Current issues",
            filter.IssueFiltersHelper.GetCurrentIssuesPresetRules(),
            currentIssuesSorting,
            true,
            issue.PresetCore.pType.HARDCODED);
        CURRENT_ISSUES = CreatePreset(allIssuesData);

        this.preset2savePrefix[CURRENT_ISSUES] = CURRENT_ISSUES_SORTING_SAVE_KEY;
        this.preset2savePrefix[ALL_ISSUES] = ALL_ISSUES_SORTING_SAVE_KEY;
        
        localizer.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    public issue.PresetCore CreateByAttachedDocsPreset(cde.CDEId id)
    {
        // A fresh GUID and the document id as name; the preset is returned without being added to
        // the list, and with null sorting.
        Guid guid = Guid.NewGuid();
        string name = id.strId;
        var rules = filter.IssueFiltersHelper.GetIssuesWithAttachedDocPresetRules(id);
        var createData = new IssuePresetsListView.PresetCreateData(guid, name, rules, null, false, issue.PresetCore.pType.PERSONAL);

        return new issue.PresetCore(createData);
    }

    public void HandleLoadFiltersWhenProjectOpen(List<vim.MarkerFilterPreset> apiPresets)
    {
        // Hardcoded presets stay; all others are rebuilt from the API list.
        RemoveAllButHardcodedPresets();

        foreach (var apiPreset in apiPresets)
        {
            // Returns null for a GUID already in the list, such as a hardcoded one, so such
            // entries are skipped.
            CreateLocalPresetFromApi(apiPreset);
        }

        // Silent because OnFullReload is raised below instead of OnBrokenChanged.
        CheckAllPresetsForBeingBroken(true);
        
        ApplyCurrentApiOrder();

        if (OnFullReload != null)
        {
            OnFullReload();
        }
    }

    public void HandlePresetsAdded(List<vim.MarkerFilterPreset> apiPresets)
    {
        bool foundBroken = false;

        var added_core = new List<issue.PresetCore>();
        foreach (var apiPreset in apiPresets)
        {
            // Duplicates by GUID come back null and are neither listed nor checked.
            var core = CreateLocalPresetFromApi(apiPreset);

            if (core != null)
            {
                added_core.Add(core);
                
                // The flag stays true once any added preset flips its broken state.
                foundBroken |= CheckPresetForBeingBroken(core);
            }
        }

        ApplyCurrentApiOrder();

        if (added_core.Any() && OnAdded != null)
        {
            OnAdded(added_core);
        }

        if (foundBroken && OnBrokenChanged != null)
        {
            OnBrokenChanged();
        }
    }

    public void HandlePresetsDeleted(List<vim.MarkerFilterPreset> apiPresets)
    {
        // Only API presets whose GUID is in the local list are removed; the others are ignored and
        // not reported.
        var deleted = RemovePresets(ConvertToLocal(apiPresets));

        if (deleted.Any() && OnRemoved != null)
        {
            OnRemoved(deleted);
        }
    }

    public bool HandlePresetsChanged(List<vim.MarkerFilterPresetChanges> apiPresetsChanges)
    {
        //  returns true when we need to recalculate local issues
        bool foundOrderChanged = false;
        bool foundBrokenChange = false;

        var changedPresets = new List<issue.PresetCore>();
        foreach (var changes in apiPresetsChanges)
        {
            vim.MarkerFilterPreset apiPreset = changes.Preset;
            
            var corePreset = presets.Find(p => p.GUID == apiPreset.GUID);
            if (corePreset != null)
            {
                changedPresets.Add(corePreset);
                
                var rights = changes.Fields;
                // Fields is a bit mask with one bit per changed aspect; for example Name|Share
                // returns false, while Rules rechecks broken state and returns true.
                if ((rights & vim.MarkerFilterPreset.Field.Name) != 0)
                {
                    corePreset.SetName(apiPreset.Name);
                }

                if ((rights & vim.MarkerFilterPreset.Field.Rules) != 0)
                {
                    corePreset.UpdateRulesSet(filter.IssueFiltersHelper.CreateLocalRulesFromApi(apiPreset.notNullRules()));
                    foundBrokenChange |= CheckPresetForBeingBroken(corePreset);
                    foundOrderChanged = true;
                }

                if ((rights & vim.MarkerFilterPreset.Field.Sorting) != 0)
                {
                    // A null API sorting is passed on as null.
                    var sortingPreset = apiPreset.Sorting == null
                        ? null
                        : new sorting.SortingPreset(apiPreset.Sorting);
                    corePreset.UpdateSortingPreset(sortingPreset);
                    foundOrderChanged = true;
                }

                if ((rights & vim.MarkerFilterPreset.Field.Share) != 0)
                {
                    corePreset.ChangeShare(apiPreset.Share == vim.MarkerFilterPreset.ShareEnum.Everyone);
                }
            }
            else
            {
                // A change for an unknown GUID is logged and skipped; the other changes still
                // apply.
                Debug.LogError("API_HandleFilterPresetsChanged: couldn't find " + apiPreset.Name);
            }
        }

        if (changedPresets.Any() && OnChanged != null)
        {
            OnChanged(changedPresets);
        }
        
        if (foundBrokenChange && OnBrokenChanged != null)
        {
            OnBrokenChanged();
        }

        return foundOrderChanged;
    }

    public void HandleRenamePreset(issue.PresetCore core, string newName)
    {
        // An empty name keeps the current one; any other name is made unique among all presets
        // except this one, so keeping its own name is not altered.
        if (string.IsNullOrEmpty(newName))
        {
            newName = core.nameStr;
        }
        else
        {
            var aggregate = presets.FindAll(p => p != core);
            newName = filter.IssueFiltersHelper.GetUniqueName(newName, aggregate);
        }

        // Only the API preset changes here; the local name follows through HandlePresetsChanged on
        // a Name change.
        var apiPreset = vim.Marker.api.FilterPresets.GetLoaded(core.GUID);
        if (apiPreset != null)
        {
            apiPreset.Name = newName;
            vim.Marker.api.FilterPresets.Change(new List<vim.MarkerFilterPreset> { apiPreset });
        }
        else
        {
            Debug.LogError("UpdatePresetRules: could not find api preset to update: " + core.nameStr);
        }
    }

    public void API_HandleReorder()
    {
        ApplyCurrentApiOrder();

        if (OnReordered != null)
        {
            OnReordered();
        }
    }

    #region Missing Ids

    private void CheckAllPresetsForBeingBroken(bool silent)
    {
        bool changed = false;
        foreach (var corePreset in presets)
        {
            changed |= CheckPresetForBeingBroken(corePreset);
        }

        // silent suppresses OnBrokenChanged even when some preset's state flipped.
        if (changed && !silent &&this.OnBrokenChanged != null)
        {
            this.OnBrokenChanged();
        }
    }

    public void CheckPresetsForBeingBroken(HashSet<filter.IssueFilterRuleType> affectedRuleTypes)
    {
        bool foundBroken = false;

        foreach (var corePreset in presets) {
            // Only the given rule types are rechecked in each preset.
            foundBroken |= CheckPresetForBeingBroken(corePreset, affectedRuleTypes);
        }

        if (foundBroken && this.OnBrokenChanged != null)
        {
            this.OnBrokenChanged();
        }
    }

    private bool CheckPresetForBeingBroken(issue.PresetCore corePreset)
    {
        return CheckPresetForBeingBroken(corePreset, filter.IssueFiltersHelper.allRuleTypes);
    }

    private bool CheckPresetForBeingBroken(issue.PresetCore corePreset,
                                           HashSet<filter.IssueFilterRuleType> affectedRuleTypes)
    {
        // Each affected type starts with an empty set, so missing ids recorded earlier for types
        // this preset no longer has are cleared; types the preset does have get the set reported
        // by filteringCore.
        var missingIdsCheck = new Dictionary<filter.IssueFilterRuleType, HashSet<string>>();

        // fill for all possible types, i.e. delete any info that does not exist in this preset
        foreach (var ruleType in affectedRuleTypes) {
            missingIdsCheck[ruleType] = new HashSet<string>();
        }
        // update only for these that really exist in this preset
        foreach (var rule in corePreset.filteringPreset.GetRules()) {
            if (affectedRuleTypes.Contains(rule.Key)) {
                HashSet<string> missingIds;
                this.filteringCore.CheckIfFilterIdsHasMissings(rule.Key, rule.Value.ids, out missingIds);
                missingIdsCheck[rule.Key] = missingIds;
            }
        }

        var before = corePreset.IsBroken;
        corePreset.UpdateRuleMissingIds(missingIdsCheck);
        // True only when broken state flips; a preset that stays broken with a different set of
        // missing ids returns false.
        return (before != corePreset.IsBroken);
    }

    public void HandleUserWantsToRemoveMissings(issue.PresetCore presetCore)
    {
        var apiPreset = vim.Marker.api.FilterPresets.GetLoaded(presetCore.GUID);


        if (apiPreset != null && apiPreset.Rules != null)
        {
            // API rules are matched by the rule type's int value; a broken type with no API rule
            // is skipped.
            foreach (var broken_rule in presetCore.GetMissingIdsLink())
            {
                var brokenRuleType = broken_rule.Key;
                var brokenRuleMissingIds = broken_rule.Value;

                var currentApiRule = apiPreset.Rules.Find(r => r.RuleType == (int)brokenRuleType);

                if (currentApiRule != null)
                {
                    currentApiRule.Items.RemoveAll(id => brokenRuleMissingIds.Contains(id));
                }
            }

            // Local missing-id state isn't changed here; the change is only sent to the API.
            vim.Marker.api.FilterPresets.Change(new List<vim.MarkerFilterPreset> { apiPreset });
        }
        else
        {
            Debug.LogError("UpdatePresetRules: could not find api preset to remove missings: " + presetCore.nameStr);
        }

    }

    #endregion

    #region private

    private void RemoveAllButHardcodedPresets()
    {
        var personalPresets = presets.FindAll(p => p.type != issue.PresetCore.pType.HARDCODED);
        RemovePresets(personalPresets);
    }

    /// <summary>
    /// Returns only the presets that were actually in the list.
    /// </summary>
    private List<issue.PresetCore> RemovePresets(List<issue.PresetCore> presetsToRemove)
    {
        var removed = new List<issue.PresetCore>();
        foreach (var preset in presetsToRemove)
        {
            if (presets.Remove(preset)) {
                removed.Add(preset);
            }
        }
        return removed;
    }

    private void HandleOnLanguageWasChanged()
    {
        // FindAll calls ReLocalize on every preset and keeps those that report a change.
        var changedPresets = presets.FindAll(p => p.ReLocalize());

        if (changedPresets.Any() && OnChanged != null)
        {
            OnChanged(changedPresets);
        }
    }

    private List<issue.PresetCore> ConvertToLocal(List<vim.MarkerFilterPreset> apiPresets)
    {
        return presets
            .FindAll(p => apiPresets.Exists(a => a.GUID == p.GUID));
    }

    private issue.PresetCore CreateLocalPresetFromApi(vim.MarkerFilterPreset apiPreset)
    {
        var createData = filter.IssueFiltersHelper.CreatePresetDataFromApi(apiPreset);

        return CreatePreset(createData);
    }

    private issue.PresetCore CreatePreset(IssuePresetsListView.PresetCreateData createData)
    {
        // A duplicate GUID returns null, so callers must allow for it.
        bool exist = presets.Exists(p => p.GUID == createData.GUID);
        if (!exist)
        {
            var corePreset = new issue.PresetCore(createData);
            presets.Add(corePreset);
            return corePreset;
        }
        return null;
    }

    public void MoveElementToIndex(issue.PresetCore core, int insertAt) {

        int fromIndex = presets.FindIndex(p => p == core);

        // insertAt is a gap from 0 to Count, meaning before that index; the gaps fromIndex and
        // fromIndex+1 leave the item where it is. With [A,B,C,D], moving A to 3 removes A to give
        // [B,C,D], lowers insertAt to 2 and gives [B,C,A,D], so A lands before D.
        if (fromIndex >= 0 && insertAt >= 0 && insertAt <= presets.Count && insertAt != fromIndex && insertAt != fromIndex + 1)
        {
            var elem = presets[fromIndex];
            presets.RemoveAt(fromIndex);
            if (insertAt > fromIndex)
            {
                --insertAt;
            }
            presets.Insert(insertAt, elem);

            SaveCurrentOrder();
        }
    }

    public void ApplyAlphabeticalOrder()
    {
        var stringsComparer = new NaturalOrderComparer();

        const issue.PresetCore.pType firstType = issue.PresetCore.pType.HARDCODED;
        // Hardcoded presets come first, then everything sorts by natural name order; the hardcoded
        // ones are also ordered by name among themselves.
        Comparison<issue.PresetCore> comp = (a, b) => {
            if (a.type == firstType && b.type != firstType)
            {
                return -1;
            }
            if (a.type != firstType && b.type == firstType)
            {
                return 1;
            }
            return stringsComparer.Compare(a.nameStr, b.nameStr);
        };

        presets.Sort(comp);

        SaveCurrentOrder();
    }

    private void ApplyCurrentApiOrder()
    {
        var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();

        for (int i = 0; i < presets.Count; i++)
        {
            // Fallback orders Count+i sit above the 0-based indices SaveCurrentOrder writes, so
            // presets missing from the map come after mapped ones in their current relative order.
            presets[i].order = presets.Count + i;
        }

        foreach (var orderPair in orderMap)
        {
            var elem = presets.Find(p => p.GUID == orderPair.Key);
            if (elem != null)
            {
                elem.order = orderPair.Value;
            }
        }

        // Sorting uses PresetCore's own comparison.
        presets.Sort();
    }

    public void SaveCurrentOrder()
    {
        var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();
        // The map returned by the API is cleared and refilled in place, then Reorder is called;
        // for [All, Current, X] this gives 0, 1 and 2.
        orderMap.Clear();

        for (int i = 0; i < presets.Count; i++)
        {
            orderMap[presets[i].GUID] = i;
        }

        vim.Marker.api.FilterPresets.Reorder();
    }

    #endregion

    public void RefreshRights()
    {
        // Rights come from the API's check for the ManageIssueFilterSet operation; subscribers are
        // told even when the value is unchanged.
        hasRights = vim.Marker.api.IsEnable(null, vim.Marker.OP.ManageIssueFilterSet);

        if (OnRightsChanged != null)
        {
            OnRightsChanged();
        }
    }

    private Daltalia.Localization.LocalizationImpl localizer
    {
        get { return Daltalia.Localization.LocalizationImpl.Instance; }
    }
}

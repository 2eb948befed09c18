/*
 * Keeps the ids a user has chosen for one filter, plus a filter mode, and splits those ids into
 * ones the current data knows and ones it does not. Every change to the chosen ids (Toggle,
 * MultiToggle, ApplyRule, Clear, Refresh) ends in HandleSelectedChanged. That step runs the
 * subclass ConvertIds over originalIdsSet and stores the known ids as selectedIdsSet. Unknown ids
 * stay in originalIdsSet, so a later Refresh can pick them up once the data has them. Subclasses
 * supply ConvertIds, which also fills their own match state, and MatchFilter, which tests a marker
 * against that state and filterMode.
 */
using System.Collections.Generic;
using System.Linq;

namespace issue.filter;

public abstract class BaseCoreFilter : IRuleBasedCoreFilter, ICoreFilter
{
    /// <summary>
    /// Starts as OR; ToggleItemsState, ApplyRule and SetFilterMode overwrite it.
    /// </summary>
    public IssueFilterMode filterMode { get; private set; }
    
    /// <summary>
    /// Ids as chosen, including ones ConvertIds reports as missing.
    /// </summary>
    private HashSet<string> originalIdsSet = new HashSet<string>();
    /// <summary>
    /// The ids ConvertIds reported as existing at the last change; each change replaces this set
    /// with a new one.
    /// </summary>
    private HashSet<string> selectedIdsSet = new HashSet<string>();

    public BaseCoreFilter()
    {
        filterMode = IssueFilterMode.OR;
    }

    public int GetSelectedCount()
    {
        return selectedIdsSet.Count;
    }
    
    public void ApplyRule(IFilteringRule rule)
    {
        ToggleItemsState(rule.ids, true, false, rule.filterMode);
    }

    /// <summary>
    /// Returns null when no chosen id currently exists, even if originalIdsSet holds missing ones.
    /// Otherwise the rule gets a copy of all chosen ids, missing ones included, so later toggles do
    /// not alter it.
    /// </summary>
    public IFilteringRule GetCurrentRule()
    {
        IFilteringRule rule = null;
        if (selectedIdsSet.Any())
        {
            rule = new FilteringRule(new HashSet<string>(originalIdsSet), filterMode);
        }
        
        return rule;
    }

    public bool IsCurrentOriginalRule(IFilteringRule rule)
    {
        // The mode is checked first, then the count, then every rule id is looked up in the chosen
        // ids.
        if (filterMode != rule.filterMode || rule.ids.Count != originalIdsSet.Count)
        {
            return false;
        }
        
        return rule.ids.All(id => originalIdsSet.Contains(id));
    }

    public bool IsOriginalIdsAny()
    {
        return originalIdsSet.Any();
    }

    public HashSet<string> GetFoundIds()
    {
        // Returns the set itself, not a copy; after the next change, a caller holding it still has
        // the old set.
        return selectedIdsSet;
    }

    public void SetFilterMode(IssueFilterMode filterMode)
    {
        // Does not re-run ConvertIds; the subclasses' MatchFilter reads filterMode directly, so
        // the new mode takes effect on the next match.
        this.filterMode = filterMode;
    }

    protected abstract void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings , out HashSet<string> missings);

    public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings , out HashSet<string> missings)
    {
        // Passing false leaves all selection state untouched, so callers can check which ids would
        // be found without changing the filter.
        ConvertIds(ids, false, out existings, out missings);
    }

    private void HandleSelectedChanged()
    {
        // The missing ids are discarded here; they stay only in originalIdsSet.
        ConvertIds(originalIdsSet, true, out selectedIdsSet , out _);
    }

    public void Refresh()
    {
        HandleSelectedChanged();
    }
    
    public void MultiToggle(HashSet<string> ids, bool state)
    {
        // Passes the current mode, so the mode stays as it is.
        ToggleItemsState(ids, state, false, filterMode);
    }

    public void Toggle(string id)
    {
        // A successful Remove means the id was chosen; otherwise it is added, so each call flips
        // one id.
        if(!originalIdsSet.Remove(id))
        {
            originalIdsSet.Add(id);
        }

        HandleSelectedChanged();
    }

    protected void ToggleItemState(string idString, bool state, bool firstClearAll, IssueFilterMode filterMode)
    {
        ToggleItemsState(new HashSet<string> { idString }, state, firstClearAll, filterMode);
    }
    
    /// <summary>
    /// With firstClearAll set, the given ids replace the chosen ones. filterMode is overwritten
    /// even when idStrings is empty. A true state adds the ids and a false state removes them, then
    /// the selection is rebuilt.
    /// </summary>
    protected void ToggleItemsState(HashSet<string> idStrings, bool state, bool firstClearAll, IssueFilterMode filterMode)
    {
        if (firstClearAll)
        {
            originalIdsSet.Clear();
        }

        this.filterMode = filterMode;
        
        if (state)
        {
            foreach (string idString in idStrings)
            {
                originalIdsSet.Add(idString);
            }
        }
        else
        {
            foreach (string idString in idStrings)
            {
                originalIdsSet.Remove(idString);
            }
        }

        HandleSelectedChanged();
    }
    
    /// <summary>
    /// Example: mode NOT with no ids returns true (the mode changed); mode OR with ids {a} returns
    /// true (the ids were cleared); mode OR with no ids returns false.
    /// </summary>
    public bool Reset()
    {
        bool changed = false;
        
        IssueFilterMode currentFilterMode = filterMode;
        filterMode = IssueFilterMode.OR;
        if (currentFilterMode != filterMode)
        {
            changed = true;
        }

        changed |= Clear();

        return changed;
    }
    
    public virtual bool Clear()
    {
        // An empty set skips the conversion and reports no change.
        if (originalIdsSet.Any())
        {
            originalIdsSet.Clear();
            HandleSelectedChanged();
            return true;
        }

        return false;
    }

    public abstract bool MatchFilter(vim.Marker marker);
}

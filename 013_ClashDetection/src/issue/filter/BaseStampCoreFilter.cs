/*
 * Base for filters whose ids describe stamps. ConvertIds asks the subclass for the ids the project
 * knows and sorts the requested ids into existing and missing. On a real refresh it keeps a copy
 * of the existing ids, or null when there are none. MatchFilter lets every marker through while
 * that copy is null. Otherwise it rejects markers that are not stamps and compares the id the
 * subclass reads off the marker against the copy under the current mode.
 */
using System.Collections.Generic;
using aux;

namespace issue.filter;

public abstract class BaseStampCoreFilter : BaseCoreFilter
{
    /// <summary>
    /// Null means no filter is active; it is never left as an empty set.
    /// </summary>
    private HashSet<string> selectedIds;
    private HashSet<string> currentProjectIds = new HashSet<string>();
    protected static Stamps StampsRef => LSingleton<Stamps>.Instance;

    protected BaseStampCoreFilter()
    {
    }

    protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        
        FillProjectIds(ref currentProjectIds);
        foreach (string id in idsSet)
        {
            if(currentProjectIds.Contains(id))
            {
                existings.Add(id);
            }
            else
            {
                missings.Add(id);
            }
        }

        if (fillSelectedDataFromIds)
        {
            // Example: ids {"1","9"} where only "1" is a project id give existings {"1"}, so
            // selectedIds becomes {"1"}; ids {"9"} alone leave it null.
            selectedIds = existings.Count > 0 ? new HashSet<string>(existings) : null;
        }
    }

    public override bool MatchFilter(vim.Marker marker)
    {
        bool match;
        
        if (selectedIds == null)
        {
            match = true;
        }
        else
        {
            // A marker that is not a stamp fails in both OR and NOT mode once a selection exists.
            if (!StampsHelper.IsStamp(marker))
            {
                match = false;
            }
            else
            {
                string stampId = GetIdFromMarker(marker);
                switch (filterMode)
                {
                    case IssueFilterMode.OR:
                        match = selectedIds.Contains(stampId);
                        break;
                    case IssueFilterMode.NOT:
                        match = !selectedIds.Contains(stampId);
                        break;
                    // Any other mode lets every stamp marker pass.
                    default:
                        match = true;
                        break;
                }
            }
        }
        
        return match;
    }
    
    protected abstract string GetIdFromMarker(vim.Marker marker);

    protected abstract void FillProjectIds(ref HashSet<string> projectIds);
}

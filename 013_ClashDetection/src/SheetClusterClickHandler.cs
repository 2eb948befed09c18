/*
 * Handles single and double clicks on a cluster of issue markers on a sheet. Both paths take the
 * cluster's first entry, call the caller's callback that keeps the sheet from moving, and then
 * select that entry's marker through the Markers2 singleton. A single click first narrows the
 * issue filter panel to the cluster's distinct clashes or issues, and finally switches to issue
 * tracker mode through the action it was given. A double click opens the selected issue in 3D when
 * it has a camera. Whether the entries are treated as clashes or as issues depends only on whether
 * the first entry has a clash id.
 */
using System;
using System.Collections.Generic;

public class SheetClusterClickHandler
{
    Action DontMoveSheetOnMarkerSelect;

    public SheetClusterClickHandler(Action DontMoveSheetOnMarkerSelect)
    {
        this.DontMoveSheetOnMarkerSelect = DontMoveSheetOnMarkerSelect;
    }

    /// <summary>
    /// An empty cluster only logs an error, and no selection or mode switch happens.
    /// </summary>
    public void IssuesSheilds_OnClusterClicked(IssueCluster cluster, UnityEngine.Vector2 posm, Action SetIssueTrackerModeAction)
    {
        List<IssueSheetCache.MarkerCreateData> cachedIssues = cluster.issueClusterInfo.issuesInfo;
        if (cachedIssues.Count == 0)
        {
            UnityEngine.Debug.LogError("no issues in cluster");
            return;
        }

        IssueSheetCache.MarkerCreateData selectedIssueModel = cachedIssues[0];
        // The whole cluster is classified by its first entry. A later entry without a clash id is
        // simply skipped in the clash branch.
        bool isSingle = selectedIssueModel.clashId.HasValue;
        bool addedClusterFilter = false;

        if (cachedIssues.Count > 1)
        {
            if(isSingle)
            {
                // Duplicates collapse in the set. Clash ids A, A, B give two distinct clashes, so
                // a custom clash filter is set. Clash ids A, A give one, so the filter is cleared
                // instead.
                HashSet<ClashPair> clashes = new HashSet<ClashPair>();
                foreach (var cachedIssue in cachedIssues)
                {
                    if(cachedIssue.clashId.HasValue)
                    {
                        clashes.Add(cachedIssue.clashId.Value);
                    }
                }

                if (clashes.Count > 1)
                {
                    aux.Singleton<IssueFiltersPanel>.Instance.SetCustomClashesFilter(clashes);
                    addedClusterFilter = true;
                }
            }
            else
            {
                HashSet<Guid> guids = new HashSet<Guid>();
                foreach (var cachedIssue in cachedIssues)
                {
                    // The marker GUID is what is counted, so several entries of one issue count
                    // once.
                    guids.Add(cachedIssue.marker.data.GUID);
                }

                if (guids.Count > 1)
                {
                    aux.Singleton<IssueFiltersPanel>.Instance.SetCustomIssuesFilter(guids);
                    addedClusterFilter = true;
                }
            }

            // When only one distinct clash or issue exists, the earlier custom cluster filter is
            // cleared rather than left in force. A one-entry cluster never reaches this block, so
            // the filter is left as it was.
            if (!addedClusterFilter)
            {
                aux.Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
            }
        }

        // Called before MarkerClicked, so whatever the callback sets is already in place when the
        // selection happens.
        DontMoveSheetOnMarkerSelect();

        markers2.MarkerClicked(new Markers2.IssueClick(selectedIssueModel.marker, false, selectedIssueModel.clashId), null);

        // The mode switch runs last, after filter and selection are set.
        SetIssueTrackerModeAction();
    }

    public void IssuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, UnityEngine.Vector2 pos)
    {
        List<IssueSheetCache.MarkerCreateData> cachedIssues = cluster.issueClusterInfo.issuesInfo;
        if (cachedIssues.Count == 0)
        {
            UnityEngine.Debug.LogError("no issues in cluster");
            return;
        }

        IssueSheetCache.MarkerCreateData selectedIssueModel = cachedIssues[0];
        DontMoveSheetOnMarkerSelect();

        markers2.MarkerClicked(new Markers2.IssueClick(selectedIssueModel.marker, false, selectedIssueModel.clashId), null);
        // The selection is read back from the markers list after the click, rather than assumed
        // from the clicked entry.
        MarkerComponent selectedIssue = markersList.selectedIssue;

        // Opening in 3D needs both a selection and a stored camera on its data. Otherwise the
        // double click only selects.
        if (selectedIssue != null && selectedIssue.selectedData.Camera != null)
        {
            Markers2.OpenIn3D(selectedIssue, markersList.selectedClashId);
        }
    }

    private Markers2 markers2 => aux.Singleton<Markers2>.Instance;
    private GUIMarkersList markersList => IssueTrackerScreen.markersList;

    /// <summary>
    /// Returns the cluster index of the current selection, or -1. For issue clusters it matches
    /// marker GuidString. For clash clusters it matches only when the selected marker is the first
    /// entry's marker and a clash id is selected. For example, with entries of clash ids A, B, C
    /// and B selected on that marker, the result is 1.
    /// </summary>
    private int SelectedItemIndex(IssueCluster cluster)
    {
        List<IssueSheetCache.MarkerCreateData> cachedIssues = cluster.issueClusterInfo.issuesInfo;
        if (cachedIssues.Count == 0)
        {
            UnityEngine.Debug.LogError("no issues in cluster");
            return -1;
        }

        IssueSheetCache.MarkerCreateData selectedIssueModel = cachedIssues[0];
        bool isSingle = selectedIssueModel.clashId.HasValue;
        MarkerComponent selectedIssue = markersList.selectedIssue;

        if (!isSingle)
        {
            if (selectedIssue != null)
            {
                return cachedIssues.FindIndex(info => info.marker.GuidString == selectedIssue.GuidString);
            }
        }
        else
        {
            if (selectedIssue != null)
            {
                if (markersList.selectedClashId.HasValue)
                {
                    if (selectedIssue.GuidString == selectedIssueModel.marker.GuidString)
                    {
                        // selectedClashId has a value here, so entries without a clash id never
                        // match.
                        return cachedIssues.FindIndex(info => info.clashId.Equals(markersList.selectedClashId));
                    }
                }
            }
        }

        return -1;
    }
}

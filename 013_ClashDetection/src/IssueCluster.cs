/*
 * Keeps one on-sheet bubble in sync with a group of issues located together. RefreshAppearance
 * chooses the bubble kind from the group: none for an empty group; a stamp, a plain marker or a
 * new-clash bubble for a single issue; or a cluster bubble with per-status counts for several
 * issues. EnsureBubbleCreated reuses a bubble of the needed type, or else recycles the current one
 * and spawns a new one from ObjectPool. Selection, scale and ID visibility are stored here and
 * reapplied on each refresh.
 */
using System.Collections.Generic;
using UnityEngine;

public class IssueCluster
{

    public bool pendingVisit = false;

    public IssueClusterInfo issueClusterInfo;
    Stamp2D stampPrefab;
    Marker2D markerPrefab;
    ClashNew2D newClashPrefab;
    Stamp2D clashStampPrefab;
    Cluster2D clusterPrefab;

    //strong links.

    Stamp2D stampIntance;
    ClashNew2D clashNewIntance;
    Marker2D markerIntance;
    Cluster2D clusterIntance;

    //weak links
    ISheetBubble currentBubble;

    /// <summary>
    /// The scale is kept even while no bubble exists and is reapplied at the end of every
    /// RefreshAppearance, so a newly spawned bubble picks up the last scale.
    /// </summary>
    float currentBubbleScale = 1;

    Transform bubblesContainer;
    Transform selectedBubbleContainer;

    bool isSelected;
    bool IsIDsVisible = false;


    public IssueCluster(IssueClusterInfo issueClusterInfo, Marker2D markerPrefab, Stamp2D stampPrefab, Stamp2D clashStampPrefab, ClashNew2D newClashPrefab, Cluster2D clusterPrefab, Transform bubblesContainer, Transform selectedBubbleContainer)
    {

        this.issueClusterInfo = issueClusterInfo;
        this.stampPrefab = stampPrefab;
        this.clashStampPrefab = clashStampPrefab;
        this.markerPrefab = markerPrefab;
        this.clusterPrefab = clusterPrefab;
        this.newClashPrefab = newClashPrefab;
        this.bubblesContainer = bubblesContainer;
        this.selectedBubbleContainer = selectedBubbleContainer;
    }

    public bool IsSingle()
    {
        return issueClusterInfo.issuesInfo.Count == 1;
    }

    public void SetScale(float scale)
    {
        currentBubbleScale = scale;
        if (currentBubble != null)
            currentBubble.SetScale(currentBubbleScale);

    }

    public void SetIsIssueIdVisible(bool value)
    {
        IsIDsVisible = value;

        FullRefreshIdOnCurrentBubble();
    }

    /// <summary>
    /// Only single issues show an ID. The label is hidden when the ID is 0, which GetID returns
    /// when no number could be found.
    /// </summary>
    public void FullRefreshIdOnCurrentBubble()
    {
        if (currentBubble != null && IsSingle())
        {
            var id = GetID();
            currentBubble.SetMarkerID(id);
            currentBubble.SetIsIDVisible(IsIDsVisible && id > 0);
        }
    }

    /// <summary>
    /// Starts from the marker's Id. For an issue with a clashId, that Id is replaced by
    /// GetClashId's result, so a clash whose number cannot be resolved gets 0 even if the marker
    /// has an Id.
    /// </summary>
    public long GetID()
    {
        long id = 0;
        if (issueClusterInfo.issuesInfo.Count == 1)
        {
            var issue = issueClusterInfo.issuesInfo[0];
            if (issue != null)
            {
                id = issue.marker.data.Id;
                if (issue.clashId.HasValue)
                {
                    id = GetClashId(issue);
                }
            }
        }
        return id;
    }

    public void RefreshAppearance()
    {
        var selectedParent = isSelected ? selectedBubbleContainer : bubblesContainer ;
        List<IssueSheetCache.MarkerCreateData> issues = issueClusterInfo.issuesInfo;


        // For an empty group the bubble is returned to the pool and currentBubble becomes null, so
        // the final parent-and-scale step is skipped.
        if (issues.Count == 0)
        {
            Recycle();
        }
        else if (issues.Count == 1) //regular
        {
            var issue = issues[0];
            Color statusColor = MarkersHelper.statuses[issue.marker.data.Status].color;
            //singles that are stamps
            if (StampsHelper.IsStamp(issue.marker.data))
            {
                // Both stamp prefabs fill the same stampIntance slot, so this choice applies only
                // when no stamp instance is held.
                var prefab = issue.marker.data.rclash != null ? clashStampPrefab : stampPrefab;
                var stamp = EnsureBubbleCreated(prefab,  StampSetter, StampGetter, selectedParent);

                var tint = StampsHelper.GetStampColor(issue.marker.data);
                stamp.Refresh(statusColor, isSelected, tint);
                stamp.SetText(StampsHelper.GetABR(issue.marker.data));
            }
            else if (issue.marker.data.rclash == null)            //singles that are regular Markers
            {                    
                var marker = EnsureBubbleCreated(markerPrefab, RegularSetter, RegularGetter,selectedParent);

                var viewMode = GetViewMode(issue);
                marker.RefreshViewMode(viewMode);
                marker.Refresh(statusColor, isSelected);
            }
            else //singles that are clashes
            {
                var marker = EnsureBubbleCreated(newClashPrefab,ClashNewSetter,ClashNewGetter,selectedParent);
                marker.Refresh(statusColor, isSelected);
            }
            // Gives the bubble, whether newly spawned or reused, the current ID and ID visibility.
            FullRefreshIdOnCurrentBubble();

        }
        //on a cluster
        else
        {
            // Solved counts as pending approval and Closed as done; any other status is left out
            // of all four counts. For example, statuses Open, Open, Closed give 2, 0, 0, 1.
            int nbOfOPEN = 0;
            int nbOfINPROGRESS = 0;
            int nbOfPENDINGAPPROVAL = 0;
            int nbOfDONE = 0;

            for (int i = 0; i < issues.Count; i++)
            {

                switch (issues[i].marker.data.Status)
                {
                    case vim.Marker.StatusEnum.Open:
                        nbOfOPEN++;
                        break;
                    case vim.Marker.StatusEnum.InProgress:
                        nbOfINPROGRESS++;
                        break;
                    case vim.Marker.StatusEnum.Solved:
                        nbOfPENDINGAPPROVAL++;
                        break;
                    case vim.Marker.StatusEnum.Closed:
                        nbOfDONE++;
                        break;
                    default:
                        break;
                }
            }

            var cluster = EnsureBubbleCreated(clusterPrefab, ClusterSetter, ClusterGetter, selectedParent);

            cluster.RefreshView(isSelected, nbOfOPEN, nbOfINPROGRESS, nbOfPENDINGAPPROVAL, nbOfDONE);
        }

        if (currentBubble != null)
        {
            // This also runs for reused bubbles, so a selection change moves the bubble between
            // bubblesContainer and selectedBubbleContainer.
            currentBubble.EnsureParentIs(selectedParent);
            currentBubble.SetScale(currentBubbleScale);
        }
    }

    /// <summary>
    /// Reads the selected data's clash lists at the issue's clash index. An rclash takes priority
    /// and gives that item's Number. Otherwise the clash item's Name with "Clash" removed is
    /// parsed, so "Clash12" yields 12. A negative or out-of-range index, null Items or an
    /// unparseable name leaves 0.
    /// </summary>
    long GetClashId(IssueSheetCache.MarkerCreateData issue)
    {
        long id = 0;
        var index = issue.clashId.Value.index;
        var selectedIssue = issue.marker.selectedData;
        var rClash = selectedIssue.rclash;
        var clash = selectedIssue.clash;
        if (rClash != null)
        {
            if (index >= 0)
            {
                // When Items is null the lifted comparison is false, so no indexing happens.
                if (rClash.Items?.Count > index)
                {
                    id = rClash.Items[index].Number;
                }
            }
        }
        else if (clash != null)
        {
            if (index >= 0)
            {
                //attempt to look for 1-based official clash name/number

                if (clash.Items?.Count > index)
                {
                    int num;
                    var name = clash.Items[index].Name.Replace("Clash", "");
                    if (int.TryParse(name, out num))
                    {
                        id = num;
                    }
                }
            }
        }
        return id;
    }

    #region StrongGetters

    Stamp2D StampGetter()
    {
        return stampIntance;
    }

    void StampSetter(Stamp2D inst)
    {
        stampIntance = inst;
    }

    ClashNew2D ClashNewGetter()
    {
        return clashNewIntance;
    }

    void ClashNewSetter(ClashNew2D inst)
    {
        clashNewIntance = inst;
    }


    Marker2D RegularGetter()
    {
        return markerIntance;
    }

    void RegularSetter(Marker2D inst)
    {
        markerIntance = inst;
    }


    Cluster2D ClusterGetter()
    {
        return clusterIntance;
    }

    void ClusterSetter(Cluster2D inst)
    {
        clusterIntance = inst;
    }

    #endregion

    /// <summary>
    /// The getter/setter pair picks which typed slot is checked and filled. Only a null slot
    /// triggers creation, and any current bubble of another kind is recycled first, so at most one
    /// bubble is live per cluster.
    /// </summary>
    T EnsureBubbleCreated<T>(T prefab, System.Action<T> setter, System.Func<T> getter, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
    {
        if (getter() == null)
        {
            Recycle();
            var inst = CreateBubble(prefab, parentTransform);
            setter(inst);
            currentBubble = inst;
        }
        return getter();
    }

    T CreateBubble<T>(T prefab, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
    {
        bool parentSet;
        // The pool reports through parentSet whether it already parented the object. If not, the
        // bubble's containerTransform is attached with worldPositionStays false, so it keeps its
        // local position, rotation and scale.
        var newBubble = ObjectPool.MySpawn(prefab.gameObject, parentTransform, out parentSet).GetComponent<T>();
        if (!parentSet)
        {
            newBubble.containerTransform.SetParent(parentTransform, false);
        }

        return newBubble;
    }

    /// <summary>
    /// Called when the group becomes empty and before a different bubble kind is spawned. When no
    /// bubble is held, it only clears the typed slots.
    /// </summary>
    public void Recycle()
    {
        if (currentBubble != null)
        {
            // The typed instance fields are cleared too, so a later refresh of the same kind
            // creates a fresh object instead of reusing the recycled one.
            currentBubble.CallRecycle(false);
            currentBubble = null;
        }
        stampIntance = null;
        clashNewIntance = null;
        markerIntance = null;
        clusterIntance = null;
    }

    public void RefreshBubblePositionIfSingle(bool strongUpdate)
    {
        if (IsSingle())
        {
            RefreshBubble2dPosition();
        }
    }

    public void RefreshBubble2dPosition()
    {
        if (currentBubble != null)
        {
            Vector2 pos;
            // A single bubble sits at its issue's own position, and a cluster bubble at the
            // group's position.
            if (IsSingle())
            {
                IssueSheetCache.MarkerCreateData issueInfo = issueClusterInfo.issuesInfo[0];
                pos = issueInfo.pos;
            }
            else
            {
                pos = issueClusterInfo.pos;
            }

            currentBubble.SetPosition2D(pos);
        }
        else
        {
            Debug.LogError("currentBubble == null");
        }
    }

    /// <summary>
    /// A full refresh is needed because selection changes both the bubble's look and its parent
    /// container.
    /// </summary>
    public void ToggleSelection(bool select)
    {
        isSelected = select;
        RefreshAppearance();
    }

    /// <summary>
    /// Returns false while no bubble is shown, for example after an empty group was recycled.
    /// </summary>
    public bool IsClicked(Vector2 pos)
    {
        return currentBubble != null && currentBubble.IsClicked(pos);
    }

    /// <summary>
    /// The clash count takes precedence over where the marker was created: 2 or more clashes give
    /// CLASH_MULTI, and exactly 1 gives CLASH_SINGLE. With no clashes, a sheet-created marker gives
    /// ISSUE_2D even if it also has a Camera. A marker with only a Camera gives ISSUE_3D, and
    /// otherwise the mode stays ISSUE.
    /// </summary>
    Marker2D.ViewMode GetViewMode(IssueSheetCache.MarkerCreateData issueData)
    {
        Marker2D.ViewMode viewMode = Marker2D.ViewMode.ISSUE;
        var marker = issueData.marker.selectedData;
        int nbOfClashes = MarkersHelper.GetClashesCount(marker);
        if (nbOfClashes > 0)
        {
            if (nbOfClashes > 1)
            {
                viewMode = Marker2D.ViewMode.CLASH_MULTI;
            }
            else
            {
                viewMode = Marker2D.ViewMode.CLASH_SINGLE;
            }
        }
        else
        {
            bool created2d = MarkersHelper.IsMarkerCreatedOnSheet(marker);
            bool created3d = marker.Camera != null;

            if (created2d)
            {
                viewMode = Marker2D.ViewMode.ISSUE_2D;

            }
            else if(created3d)
            {
                viewMode = Marker2D.ViewMode.ISSUE_3D;
            }
        }
        return viewMode;
    }




}

/// <summary>
/// This is a value type, but issuesInfo is a reference, so copies share one list. IssueCluster
/// reads its Count to choose the bubble kind.
/// </summary>
public struct IssueClusterInfo
{
    public List<IssueSheetCache.MarkerCreateData> issuesInfo;
    public Vector2 pos;

    public IssueClusterInfo(List<IssueSheetCache.MarkerCreateData> issuesInfo, Vector2 pos)
    {
        this.issuesInfo = issuesInfo;
        this.pos = pos;
    }
}

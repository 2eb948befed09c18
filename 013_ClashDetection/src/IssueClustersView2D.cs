/*
 * Groups the 2D sheet's issue markers into clickable clusters and keeps the selected issue's
 * cluster pulsing. Refresh syncs the id-to-cluster map with the incoming marker list, gives each
 * new issue its own cluster, and then starts a background IssuesClasterization2D run. That run's
 * batches come back through Clusterization_OnClustersFound, which rebuilds merged clusters via
 * Reassemble. Each run, radius change or zoom bumps currentProccessId, so batches from older runs
 * are dropped. Init must be called before Start, because Start hands the toolbar slider to the
 * ClusterRadiusLogic that Init creates.
 */
using aux;
using ClashDetection.IssueAutomation;
using Date;
using System;
using System.Collections.Generic;
using System.Linq;
using ui;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class IssueClustersView2D : MonoBehaviour
{
    [SerializeField]
    private Transform regularParent;
    [SerializeField]
    private Transform parentForSelected;

    [SerializeField]
    private Marker2D markerPrefab;
    [SerializeField]
    private Stamp2D stampPrefab;
    [SerializeField]
    private ClashNew2D newClashPrefab;
    [SerializeField]
    private Stamp2D clashStampPrefab;
    [SerializeField]
    private Cluster2D clusterPrefab;

    /// <summary>
    /// Both events start with an empty handler, so they can be raised without a null check.
    /// </summary>
    public event Action<IssueCluster, Vector2> OnClusterClicked = (a, b) => { };
    public event Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a, b) => { };

    /// <summary>
    /// Maps every issue id currently shown to the cluster holding it; after a merge several ids
    /// point to the same IssueCluster, so Values can repeat a cluster.
    /// </summary>
    Dictionary<IssueClashId, IssueCluster> id2cluster = new Dictionary<IssueClashId, IssueCluster>();

    /// <summary>
    /// The list last passed to Refresh, kept so a radius change can rerun clustering on the same
    /// issues.
    /// </summary>
    List<IssueSheetCache.MarkerCreateData> currentRawData = new List<IssueSheetCache.MarkerCreateData>();
    Rect currentImgRect;

    private ClusterRadiusLogic clusterRadiusLogic;
    IssuesClasterization2D clusterization;
    private bool isIssuedIDsVisible;

    /// <summary>
    /// Selection is stored per issue rather than per cluster because clusters are replaced when
    /// results arrive; RefreshSelectedCluster maps it back to the current cluster object.
    /// </summary>
    bool hasSelectedIssue;
    SheetIssuePins.IssueInfo currentSelectedIssue;
    IssueCluster selectedCluster;

    /// <summary>
    /// Incremented before every clustering run; batches tagged with an older id are ignored when
    /// they arrive.
    /// </summary>
    int currentProccessId;
    /// <summary>
    /// Set by Refresh so that only the first accepted batch afterwards triggers the pool relocation
    /// step.
    /// </summary>
    bool firstClusterInfoAfterRefresh;

    Coroutine scaleRoutine;
    
    public void Init()
    {
        clusterization = new IssuesClasterization2D();
        clusterization.OnClustersFound += Clusterization_OnClustersFound;
        clusterRadiusLogic = new ClusterRadiusLogic();
        clusterRadiusLogic.OnRadiusChanged += HandleClusterRadiusChanged;
    }

    void Start()
    {
        InitRadiusLogic();

        ObjectPool.CreatePool(markerPrefab.gameObject, 0);
        ObjectPool.CreatePool(clusterPrefab.gameObject, 0);
        ObjectPool.CreatePool(stampPrefab.gameObject, 0);
    }

    public void ReactivateSelectedClusterAnimation()
    {
        selectedCluster?.RefreshAppearance();
    }

    void InitRadiusLogic()
    {
        MainBottomToolbar.Instance.GetClusterSlider(out ui.FloatHorizontalSliderExtented slider, out iGUIActionSliderValueChanged2 sliderChanged);
        clusterRadiusLogic.SetSlider(slider, sliderChanged);
    }

    /// <summary>
    /// Only clusters holding exactly one issue are checked, and only a change whose fields equal
    /// Header exactly, not a combination containing it, refreshes that bubble's id.
    /// </summary>
    public void MarkersChangeHandler( List<Markers2.IssueChange> changes)
    {
        foreach (IssueCluster cluster in id2cluster.Values.ToList())
        {
            if (cluster.issueClusterInfo.issuesInfo.Count == 1)
            {
                vim.Marker markerData = cluster.issueClusterInfo.issuesInfo[0].marker.data;
                Markers2.IssueChange markerChangeList = changes.Find(ch => ch.issue.data.GUID == markerData.GUID);

                if (markerChangeList != null && markerChangeList.fields == vim.Marker.Field.Header)
                {
                    cluster.FullRefreshIdOnCurrentBubble();
                }
            }
        }
    }

    public void SetIsAllIssuesIDVisible(bool value)
    {
        // Stored so clusters created later by Refresh or Reassemble get the same id visibility.
        isIssuedIDsVisible = value;

        foreach (IssueCluster cl in id2cluster.Values.ToList())
        {
            cl.SetIsIssueIdVisible(value);
        }
    }

    /// <summary>
    /// Update clusters cloud. 
    /// </summary>
    public void Refresh(List<IssueSheetCache.MarkerCreateData> refreshList, Rect imgRect, bool delayClusterisationResults)
    {
        firstClusterInfoAfterRefresh = true;
        currentRawData = refreshList;
        currentImgRect = imgRect;

        int deleted = 0;
        int added = 0;

        // remove ids from clusters
        List<IssueCluster> changedClusters = new List<IssueCluster>();
        // Keys are copied because DeleteIdFromCluster removes dictionary entries during this loop.
        foreach (IssueClashId key in id2cluster.Keys.ToList())
        {
            if (refreshList.Exists(info => info.GetId() == key) == false)
            {
                IssueCluster deletedFromClusterCluster = DeleteIdFromCluster(key);
                if(deletedFromClusterCluster != null)
                {
                    changedClusters.Add(deletedFromClusterCluster);
                }
            }
        }

        // A cluster that lost several ids appears several times in changedClusters; the
        // pendingVisit flag makes each refresh once, so deleted counts distinct clusters.
        changedClusters.ForEach(cl => cl.pendingVisit = true);
        for (int i = 0; i < changedClusters.Count; i++)
        {
            IssueCluster cluster = changedClusters[i];
            if (cluster.pendingVisit)
            {
                cluster.pendingVisit = false;
                ++deleted;
                cluster.RefreshAppearance();
                cluster.RefreshBubblePositionIfSingle(false);
            }
        }

        // Each new id gets its own one-issue cluster at the issue's position; merging with
        // neighbours happens only when the background run reports back.
        for (int i = 0; i < refreshList.Count; i++)
        {
            IssueSheetCache.MarkerCreateData info = refreshList[i];
            IssueClashId id = info.GetId();
            if(!id2cluster.ContainsKey(id))
            {
                IssueClusterInfo ici = new IssueClusterInfo(new List<IssueSheetCache.MarkerCreateData>() { info }, info.pos);
                IssueCluster cluster = new IssueCluster(
                    ici, markerPrefab, stampPrefab, clashStampPrefab, newClashPrefab, clusterPrefab, regularParent, parentForSelected);
                cluster.RefreshAppearance();
                cluster.RefreshBubble2dPosition();
                cluster.SetIsIssueIdVisible(isIssuedIDsVisible);
                id2cluster[id] = cluster;
                ++added;
            }
        }

        // The selected issue may have just appeared or vanished, so its cluster is looked up
        // again.
        RefreshSelectedCluster();

        // A Refresh that neither removes nor adds an id starts no run, even if other data in the
        // list differs.
        if (deleted > 0 || added > 0)
        {
            ++currentProccessId;
            clusterization.Run(currentProccessId, currentRawData, clusterRadiusLogic.currentRadius, currentImgRect.size,
                delayClusterisationResults);
        }
    }

    public void RefreshClustersViewDueToIssuesChange(List<MarkerComponent> issues)
    {
        for (int i = 0; i < issues.Count; i++)
        {
            // Ids are built from the MarkerComponent with no clash pair; issues without a cluster
            // are skipped.
            var id = SheetIssuePins.IssueInfo.GetId(issues[i], null);
            if (id2cluster.TryGetValue(id, out IssueCluster cluster))
            {
                cluster.RefreshAppearance();
            }
        }
    }

    public void HandleZoomChanged(Rect imgRect)
    {
        currentImgRect = imgRect;
        // The new id makes any batch still coming from the previous run stale.
        ++currentProccessId;
        clusterization.HandleZoomChanged(currentProccessId, currentImgRect.size);
    }

    public void Clear()
    {
        // The worker is stopped first so no further batches are applied to the emptied map.
        clusterization.StopAndClear();
        ClearSelection();
        foreach (IssueCluster cluster in id2cluster.Values)
        {
            cluster.Recycle();
        }
        id2cluster.Clear();
    }

    public int GetClusterCount()
    {
        return id2cluster.Count;
    }

    public void SelectIssue(MarkerComponent issue, ClashPair? clashId)
    {
        // A null issue clears the selection; otherwise the issue and optional clash pair form the
        // id RefreshSelectedCluster looks up.
        if (issue == null)
            hasSelectedIssue = false;
        else
        {
            hasSelectedIssue = true;
            currentSelectedIssue = new SheetIssuePins.IssueInfo(issue, clashId);
        }

        RefreshSelectedCluster();
    }

    public void ClearSelection()
    {
        SelectIssue(null, null);
    }

    /// <summary>
    /// Raised by ClusterRadiusLogic; reruns on currentRawData with the new radius and without
    /// delaying results.
    /// </summary>
    void HandleClusterRadiusChanged()
    {
        ++currentProccessId;
        clusterization.Run(currentProccessId, currentRawData, clusterRadiusLogic.currentRadius, currentImgRect.size, false);
    }

    void RefreshSelectedCluster()
    {
        bool foundSomething = false;
        if (hasSelectedIssue)
        {
            IssueClashId id = currentSelectedIssue.GetId();
            if (id2cluster.TryGetValue(id, out IssueCluster cluster))
            {
                SelectCluster(cluster);
                foundSomething = true;
            }
        }

        // Covers both no selected issue and a selected id with no cluster yet.
        if (!foundSomething)
            SelectCluster(null);
    }

    void SelectCluster(IssueCluster marker)
    {
        // Nothing happens for the already selected cluster, so its pulse is not restarted;
        // otherwise StopScaleAnimation resets the old cluster to scale 1 before it is deselected.
        if (selectedCluster != marker)
        {
            StopScaleAnimation();
            if (selectedCluster != null)
            {
                selectedCluster.ToggleSelection(false);
            }

            selectedCluster = marker;

            if (selectedCluster != null)
            {
                selectedCluster.ToggleSelection(true);
            }
            // The pulse is started even when the new selection is null; SetScale then has no
            // target.
            StartScaleAnimation();
        }
    }

    public void StartScaleAnimation()
    {
        StopScaleAnimation();
        // SetScale is the callback, so the pulse always drives whichever cluster is selected at
        // that moment.
        scaleRoutine = StartCoroutine(MarkerPulseAnimation.Scale(1f, 1.2f, SetScale));
    }

    public void StopScaleAnimation()
    {
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
            SetScale(1f);
        }
    }

    void SetScale(float scale)
    {
        selectedCluster?.SetScale(scale);
    }

    /// <summary>
    /// One run may deliver several batches, each arriving here separately.
    /// </summary>
    void Clusterization_OnClustersFound(int finishedProcId, List<IssuesClasterization2D.Cluster> newClusters, Vector2 imgSize)
    {
        if (finishedProcId != currentProccessId)
            return;

        bool refreshedSelection = false;
        for (int i = 0; i < newClusters.Count; i++)
        {
            // The |= keeps every cluster in the batch reassembled while remembering whether any
            // one was rebuilt.
            refreshedSelection |= Reassemble(newClusters[i], imgSize);
            
        }

        if (refreshedSelection)
            RefreshSelectedCluster();

        // Runs only for the first accepted batch after a Refresh, using the cluster counts at that
        // point.
        if (firstClusterInfoAfterRefresh)
        {
            firstClusterInfoAfterRefresh = false;
            RelocateUnusedPrefabsToGlobalTransform(markerPrefab.gameObject, true);
            RelocateUnusedPrefabsToGlobalTransform(stampPrefab.gameObject, true);
            RelocateUnusedPrefabsToGlobalTransform(clusterPrefab.gameObject, false);
        }
    }

    /// <summary>
    /// Counts distinct clusters whose single-or-multi view matches isSingleViewPrefab, with the
    /// pendingVisit flags skipping repeats from shared clusters, and passes that count with
    /// regularParent and the prefab to ObjectPool.
    /// </summary>
    void RelocateUnusedPrefabsToGlobalTransform(GameObject prefab, bool isSingleViewPrefab)
    {
        int currentInstancesCount = 0;
        List<IssueCluster> changedClusters = id2cluster.Values.ToList();
        for (int i = 0; i < changedClusters.Count; i++)
            changedClusters[i].pendingVisit = true;

        for (int i = 0; i < changedClusters.Count; i++)
        {
            IssueCluster cluster = changedClusters[i];
            if (cluster.pendingVisit)
            {
                cluster.pendingVisit = false;
                if (cluster.IsSingle() == isSingleViewPrefab)
                    ++currentInstancesCount;
            }
        }

        ObjectPool.RelocateInstancesToGlobalTransformIfTheyInThePassedParent(regularParent, prefab, currentInstancesCount);
    }

    /// <summary>
    /// Removes the id from its cluster's issue list and from the map, then returns the cluster even
    /// if its list is now empty; an unknown id returns null. If the list lacks the id, an error is
    /// logged but the map entry is still removed.
    /// </summary>
    IssueCluster DeleteIdFromCluster(IssueClashId id)
    {
        if (id2cluster.TryGetValue(id, out IssueCluster cluster))
        {
            List<IssueSheetCache.MarkerCreateData> infos = cluster.issueClusterInfo.issuesInfo;
            int index = infos.FindIndex(issue => issue.GetId() == id);
            if (index >= 0)
            {
                infos.RemoveAt(index);
            }
            else
            {
                UnityEngine.Debug.LogError("id is not in the cluster");
            }
            id2cluster.Remove(id);
            return cluster;
        }
        return null;
    }

    bool Reassemble(IssuesClasterization2D.Cluster clusterData, Vector2 imgSize)
    {
        // A lone issue that is still alone needs no rebuild, so its existing cluster object is
        // kept.
        if (SameSingleClusterExists(clusterData))
            return false;

        // Issues whose ids left the map since the run started are dropped; if none remain, nothing
        // is built.
        List<IssueSheetCache.MarkerCreateData> issuesInfo = FilterByExistingIds(clusterData.issuesInfo);
        if (!issuesInfo.Any())
            return false;

        // Former clusters lose these ids and are refreshed once each, the HashSet removing
        // repeats.
        HashSet<IssueCluster> clusters = RemoveIdsFromCurrentClusters(issuesInfo);
        foreach (IssueCluster cl in clusters)
        {
            cl.RefreshAppearance();
            cl.RefreshBubblePositionIfSingle(false);
        }

        // Converts the pixel centre back to normalized coordinates, e.g. (300, 150) in a 600×300
        // image gives (0.5, 0.5).
        Vector2 nposi = new Vector2(clusterData.posPx.x / imgSize.x, clusterData.posPx.y / imgSize.y);
        IssueClusterInfo updatedInfo = new IssueClusterInfo(issuesInfo, nposi);
        IssueCluster updatedCluster = new IssueCluster(
            updatedInfo, markerPrefab, stampPrefab, clashStampPrefab, newClashPrefab, clusterPrefab, regularParent, parentForSelected);
        updatedCluster.RefreshAppearance();
        updatedCluster.SetIsIssueIdVisible(isIssuedIDsVisible);
        updatedCluster.RefreshBubble2dPosition();

        // Every merged id now points to the new cluster, replacing the entries removed above.
        for (int j = 0; j < updatedInfo.issuesInfo.Count; j++)
        {
            IssueClashId id = updatedInfo.issuesInfo[j].GetId();
            id2cluster[id] = updatedCluster;
        }
        return true;
    }

    public List<IssueSheetCache.MarkerCreateData> FilterByExistingIds(List<IssueSheetCache.MarkerCreateData> list)
    {
        List<IssueSheetCache.MarkerCreateData> result = new List<IssueSheetCache.MarkerCreateData>();
        foreach (var issue in list)
        {
            if(id2cluster.ContainsKey(issue.GetId()))
            {
                result.Add(issue);
            }
        }
        return result;
    }

    bool SameSingleClusterExists(IssuesClasterization2D.Cluster clusterData)
    {
        // True only when the batch cluster has one issue and the map already holds that id in a
        // one-issue cluster.
        if (clusterData.issuesInfo.Count == 1
            && id2cluster.TryGetValue(clusterData.issuesInfo[0].GetId(), out IssueCluster cluster)
            && cluster.issueClusterInfo.issuesInfo.Count == 1)
        {
            return true;
        }
        return false;
    }

    HashSet<IssueCluster> RemoveIdsFromCurrentClusters(List<IssueSheetCache.MarkerCreateData> issuesInfo)
    {
        HashSet<IssueCluster> releasedClusters = new HashSet<IssueCluster>();
        for (int j = 0; j < issuesInfo.Count; j++)
        {
            IssueClashId id = issuesInfo[j].GetId();
            IssueCluster releasedCluster = DeleteIdFromCluster(id);
            if (releasedCluster != null)
            {
                releasedClusters.Add(releasedCluster);
            }
        }
        return releasedClusters;
    }

    public bool ClickAction(Vector2 mousepos)
    {
        IssueCluster under = GetClusterUnderMouse(mousepos);
        if (under != null)
        {
            // The event receives the cluster's stored normalized position, not the mouse position.
            OnClusterClicked(under, under.issueClusterInfo.pos);
        }
        return under != null;
    }

    public bool DoubleClickAction(Vector2 mousepos)
    {
        IssueCluster under = GetClusterUnderMouse(mousepos);
        if (under != null)
        {
            OnClusterDoubleClicked(under, under.issueClusterInfo.pos);
        }
        return under != null;
    }

    IssueCluster GetClusterUnderMouse(Vector2 mousepos)
    {
        mousepos = UnityHelpers.AdoptUIToScreen(mousepos);
        // The first cluster whose IsClicked accepts the converted point wins, in dictionary order;
        // a merged cluster may be tested once per id.
        foreach (IssueCluster cluster in id2cluster.Values)
        {
            if (cluster.IsClicked(mousepos))
            {
                return cluster;
            }
        }
        return null;
    }
}

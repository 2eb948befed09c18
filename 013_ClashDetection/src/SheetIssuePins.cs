/*
 * Shows issue pins on a sheet image as clusters drawn by clustersView. Refresh stores the sheet
 * and mode, subscribes to the marker list, issue tracker and ShowIssueIDs setting, then builds the
 * sheet's marker list filtered by what the marker list currently shows and hands it to
 * clustersView. SetImageRect keeps the pin container aligned with the image and switches
 * pixel-perfect rendering off while it moves; Update switches it back on once movement stops.
 * Clicks are forwarded to clustersView, whose cluster events are raised again by this class, and
 * Clear drops the subscriptions and clusters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using markup;
using ui.clashgroup;
using UnityEngine;
using static ralveto.Project;
using Object = UnityEngine.Object;

/// <summary>
/// Pairs a sheet with a project revision; both fields are readonly, so a value is fixed at
/// construction.
/// </summary>
public struct SheetAndRev
{
    public readonly Sheet sheet;
    public readonly ralveto.db.ProjectRev projRev;

    public SheetAndRev(Sheet sheet, ralveto.db.ProjectRev projRev)
    {
        this.sheet = sheet;
        this.projRev = projRev;
    }
}

public class SheetIssuePins : MonoBehaviour, IGestureHandler
{
    public enum Mode
    {
        SHOW_ALL,
        SHOW_ONLY_SELECTED
    }

    /// <summary>
    /// Holds a marker component and, for clash markers, the clash pair; a null clashId marks a
    /// plain issue.
    /// </summary>
    public struct IssueInfo
    {
        public MarkerComponent comp { get; private set; }
        public ClashPair? clashId { get; private set; }

        public IssueInfo(MarkerComponent comp, ClashPair? clashId = null)
        {
            this.comp = comp;
            this.clashId = clashId;
        }
        
        public IssueClashId GetId()
        {
            return GetId(comp, clashId);
        }

        /// <summary>
        /// Static so IntersectLists can build keys for visible items without creating an IssueInfo.
        /// </summary>
        public static IssueClashId GetId(MarkerComponent comp, ClashPair? clashId)
        {
            return new IssueClashId(comp, clashId);
        }
    }

    /// <summary>
    /// Its pixelPerfect flag is turned off during moves and zooms and restored by Update.
    /// </summary>
    [SerializeField] private Canvas canvasToControlPixelPerfect;
    [SerializeField] private GameObject container;
    /// <summary>
    /// Positioned and sized to match the image rect in SetImageRect, so pins follow pans and zooms.
    /// </summary>
    [SerializeField] private RectTransform movableContainer;
    [SerializeField] private IssueClustersView2D clustersView;

    /// <summary>
    /// Both events start with no-op handlers, so there is always a subscriber.
    /// </summary>
    public event System.Action<IssueCluster, Vector2> OnClusterClicked = (a, b) => { };
    public event System.Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a, b) => { };
    
    private GUIMarkersList markersList;
    private Markers2 markers2;

    /// <summary>
    /// Last time, when markup was moved/scaled
    /// </summary>
    private DateTime lastMoveTime;

    /// <summary>
    /// Actual image rect
    /// </summary>
    private Rect currentImageRect = new Rect(0, 0, Screen.width, Screen.height);

    private Sheet currentSheet;

    /// <summary>
    /// Delta time to go to delayed state
    /// </summary>
    private const double delayToSetPixelPerfectBack = 0.2f;

    /// <summary>
    /// clustersView is initialised before its events are hooked; both singletons are cached here
    /// for later use.
    /// </summary>
    private void Awake()
    {
        clustersView.Init();
        markersList = Singleton<GUIMarkersList>.Instance;
        markers2 = Singleton<Markers2>.Instance;

        clustersView.OnClusterClicked += ClustersView_OnClusterClicked;
        clustersView.OnClusterDoubleClicked += ClustersView_OnClusterDoubleClicked;
    }

    private bool _visible;
    /// <summary>
    /// Hiding deactivates the container and makes Click and DoubleClick return false; showing
    /// restarts the selected cluster animation.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            container.SetActive(value);
            if (value)
            {
                clustersView.ReactivateSelectedClusterAnimation();
            }
        }
    }

    public bool Click(Vector2 mouse)
    {
        return Visible && clustersView.ClickAction(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return Visible && clustersView.DoubleClickAction(mouse);
    }

    /// <summary>
    /// Wheel returns false, so zoom is never consumed here; the remaining gesture members decline
    /// or do nothing too.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Press(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        return false;
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return false;
    }

    public void Drag(Vector2 mouse, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }

    /// <summary>
    /// Approximate comparison ignores tiny float changes. A pan that changes only the position
    /// moves anchoredPosition and leaves sizeDelta and clusters alone; a zoom that changes the size
    /// also resizes the container and reclusters through HandleZoomChanged. Y is negated because
    /// the origin is the upper left corner.
    /// </summary>
    public void SetImageRect(Rect rect)
    {
        bool positionChanged = !MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, rect.position);
        bool sizeChanged = !MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size);

        // 2 times cause "pixel perfect mode"
        if (positionChanged || sizeChanged)
        {
            // The time is recorded even when hidden, but pixel-perfect is only turned off while
            // visible.
            lastMoveTime = DateTime.Now;
            if (this.Visible)
            {
                canvasToControlPixelPerfect.pixelPerfect = false;
            }

            // origin lies in upper left corner
            movableContainer.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
            if (sizeChanged)
            {
                movableContainer.sizeDelta = rect.size;
            }

            currentImageRect = rect;
            if (sizeChanged)
            {
                clustersView.HandleZoomChanged(currentImageRect);
            }
        }
    }

    /// <summary>
    /// Restores pixel-perfect once no move has happened for more than 0.2 s; during a continuous
    /// drag SetImageRect keeps renewing lastMoveTime, so it stays off until motion stops.
    /// </summary>
    private void Update()
    {
        if (!canvasToControlPixelPerfect.pixelPerfect)
        {
            if ((DateTime.Now - lastMoveTime).TotalSeconds > delayToSetPixelPerfectBack)
            {
                canvasToControlPixelPerfect.pixelPerfect = true;
            }
        }
    }

	/// <summary>
	/// Kept so the Refresh overload without a mode reuses the last one.
	/// </summary>
	private Mode currentMode;
	public void Refresh(Sheet sheetDoc, bool forceClear, bool delayClusterisationResults)
	{
		Refresh(sheetDoc, forceClear, delayClusterisationResults, this.currentMode);
	}



	/// <summary>
	/// Refreshes only when the mode differs; the new mode is stored inside Refresh.
	/// </summary>
	public void RefreshIfModeChange(Mode mode, Sheet sheetDoc, bool forceClear, bool delayClusterisationResults)
	{
		if(currentMode != mode)
		{
			Refresh(sheetDoc, forceClear, delayClusterisationResults, mode);
		}
	}

    public void Refresh(Sheet sheetDoc, bool forceClear, bool delayClusterisationResults, Mode mode)
    {
		this.currentMode = mode;
        // Clears when forced, when the sheet goes away, or when a different sheet UUID is opened;
        // refreshing the same sheet keeps existing clusters.
        if (forceClear || (currentSheet != null && sheetDoc == null) ||
            (currentSheet != null && sheetDoc != null && currentSheet.UUID != sheetDoc.UUID))
        {
            this.Clear();
        }

        // Subscribe unsubscribes first, so repeated refreshes do not stack handlers.
        Subscribe();
        currentSheet = sheetDoc;
        Refresh(delayClusterisationResults);
    }

    /// <summary>
    /// Does nothing without a sheet. If every issue moved, a forced refresh rebuilds everything.
    /// Otherwise changes touching the Sheet or Snapshot fields rebuild clusters for those issues,
    /// other changes are passed on as they are, and any position change still forces a full refresh
    /// afterwards.
    /// </summary>
    public void OnMarkersChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
    {
        if (currentSheet != null)
        {
            if (allIssuesPositionChanged)
            {
                Refresh(currentSheet, true, false);
                return;
            }

            var changedIssueProps = changes.FindAll(change =>
                                                        (change.fields & vim.Marker.Field.Sheet) != 0
                                                     || (change.fields & vim.Marker.Field.Snapshot) != 0
                                                     || (change.fields & vim.Marker.Field.Snapshot) != 0)
                                           .ConvertAll(change => change.issue);
            
            if (changedIssueProps.Any())
            {
                clustersView.RefreshClustersViewDueToIssuesChange(changedIssueProps);
            }
            else
            {
                clustersView.MarkersChangeHandler(changes);
            }

            if (changes.Exists(change => change.positionChanged))
            {
                Refresh(currentSheet, true, false);
            }
        }
    }

    /// <summary>
    /// Also resets currentSheet, so the next Refresh treats any sheet as new.
    /// </summary>
    public void Clear()
    {
        Unsubscribe();
        clustersView.Clear();
        currentSheet = null;
    }

    public int GetClusterCount()
    {
        return clustersView.GetClusterCount();
    }

    private void ClustersView_OnClusterClicked(IssueCluster cluster, Vector2 pos)
    {
        OnClusterClicked?.Invoke(cluster, pos);
    }

    private void ClustersView_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        OnClusterDoubleClicked?.Invoke(cluster, pos);
    }

    #region Private

    private void Subscribe()
    {
        Unsubscribe();
        SubscribeForIssueTracker();
        // Registers ShowIssueIDs_OnChanged for the ShowIssueIDs setting; Unsubscribe removes it
        // from OnChanged.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(
            Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueIDs, ShowIssueIDs_OnChanged);
    }

    private void Unsubscribe()
    {
        UnsubscribeFromIssueTracker();
        Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueIDs.OnChanged -= ShowIssueIDs_OnChanged;
    }

    private void ShowIssueIDs_OnChanged(bool value)
    {
        clustersView.SetIsAllIssuesIDVisible(value);
    }

    private void SubscribeForIssueTracker()
    {
        markersList.OnStateChanged += this.MarkersList_OnStateChanged;
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += this.OnIssueTrackerVisibilityChanged;
    }

    private void UnsubscribeFromIssueTracker()
    {
        markersList.OnStateChanged -= this.MarkersList_OnStateChanged;
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged -= this.OnIssueTrackerVisibilityChanged;
    }

    /// <summary>
    /// A change in the visible lists rebuilds pins; a selection change only updates the highlighted
    /// marker.
    /// </summary>
    private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
    {
        if (change.visibleMarkersListChanged || change.visibleClashListChanged)
        {
            Refresh(false);
        }

        if (change.SelectedChanged)
        {
            UpdateSelectedMarker(change.issue, change.clashId);
        }
    }

    /// <summary>
    /// UpdateSelectedMarker clears selection while the tracker is hidden, so it is reapplied
    /// whenever tracker visibility changes.
    /// </summary>
    private void OnIssueTrackerVisibilityChanged(bool vis)
    {
        UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
    }

    /// <summary>
    /// Bubbles are shown for all issues only in SHOW_ALL mode; in SHOW_ONLY_SELECTED mode
    /// visibility depends on the selection and tracker flags passed to the helpers.
    /// </summary>
    private void Refresh(bool delayClusterisationResults)
    {
        if (currentSheet != null)
        {
            bool showBubblesSetting = currentMode == Mode.SHOW_ALL;
            bool issueTrakerVisible = Singleton<IssueTrackerScreen>.Instance.Visible;

            List<IssueSheetCache.MarkerCreateData> fullSheetList;

            // In clash group mode the pins are the selected issue's clashes on this sheet, so the
            // selected issue must be set, since its markerComponent is read directly.
            if (markersList.isClashGroupMode)
            {
                var issue = markersList.selectedIssueElem.markerComponent;
                fullSheetList = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetClashMarkers(currentSheet, issue));
                var visibleList = markersList.ClashesList.FindAll(c => 
                                    markersList.IsSubClashBubbleVisibleIn2d(c, !c.isFiltered, showBubblesSetting, issueTrakerVisible));
                IntersectLists(fullSheetList, visibleList, clash => IssueInfo.GetId(issue, clash.id));
            }
            else
            {
                // The non-short-circuit & evaluates both the selection value and tracker
                // visibility before combining them.
                var visbileList = markersList.MarkersList.FindAll(
                    m => IssueGameObjsctVisibilityProp.IsIssueBubbleVisible(!m.isFiltered, showBubblesSetting, m.markerComponent.IsSelectedInMainList.Value & issueTrakerVisible));
                fullSheetList = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetMarkers(currentSheet));
                IntersectLists(fullSheetList, visbileList, m2 => IssueInfo.GetId(m2.markerComponent, null));
            }

            // The selection is reapplied after the rebuild so the new clusters show the current
            // selected marker.
            clustersView.Refresh(fullSheetList, currentImageRect, delayClusterisationResults);
            UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
        }
        else
        {
            clustersView.Clear();
        }
    }

    /// <summary>
    /// Removes entries of the full list whose id matches no visible item. It walks backwards so
    /// RemoveAt does not shift entries not yet checked. Example: full [A, B, C] with visible [C, A]
    /// leaves [A, C] in the original order.
    /// </summary>
    private void IntersectLists<T>(List<IssueSheetCache.MarkerCreateData> fullSheetList, List<T> visibleList, Func<T, IssueClashId> GetIDFunc)
    {
        for (var j = fullSheetList.Count - 1; j >= 0; j--)
        {
            var key = fullSheetList[j].GetId();
            if(!visibleList.Exists(visibleItem => GetIDFunc.Invoke(visibleItem) == key))
            {
                fullSheetList.RemoveAt(j);
            }
        }
    }

    /// <summary>
    /// Clears the selection when no issue is given or the issue tracker is hidden; otherwise
    /// selects the issue, and the clash when clashId is set.
    /// </summary>
    private void UpdateSelectedMarker(MarkerElement2 issue, ClashPair? clashId)
    {
        if (issue == null || !Singleton<IssueTrackerScreen>.Instance.Visible)
        {
            clustersView.ClearSelection();
        }
        else
        {
            clustersView.SelectIssue(issue.markerComponent, clashId);
        }
    }

    /// <summary>
    /// Runs every frame until stopped and treats a press and release of the left button within 0.2
    /// s as a click. Example: press at 3.00 s and release at 3.15 s calls onClick with the mouse
    /// position, while a release at 3.30 s is ignored.
    /// </summary>
    private IEnumerator MarkerClick(Action<Vector2> onClick)
    {
        float time = 0;
        while (true)
        {
            if (Input.GetMouseButtonDown(0))
            {
                time = Time.time;
            }

            if (Input.GetMouseButtonUp(0) && Time.time - time < .2f)
            {
                // Make sure that we click the marker, not random place,
                // because fullscreen has its own screenshot hide/show logic
                onClick(Input.mousePosition);
            }

            yield return null;
        }
    }

    #endregion
}

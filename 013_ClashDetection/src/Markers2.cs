/*
 * Keeps the in-memory list of issue markers in step with the marker API and the Unity scene. It
 * turns scene, sheet and external-request state into marker data when users create or update
 * issues, and it applies a marker's stored view back to the scene. Awake copies the prefab
 * references into statics and subscribes handlers to API, project, scene and document events.
 * OpenProject loads every marker and starts the syncs. The API handlers then add, change or delete
 * MarkerComponent entries and raise this class's own events. The sheet cache and the best-look
 * pose cache are rebuilt or trimmed whenever marker positions may have moved.
 */
using amazon.lib;
using aux;
using markup.create;
using services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using vim;
using VisualOperation = SceneBuilder.VisualOperation;
using ui.screens;
using application.logic;
using Daltalia.Localization;
using static vim.Marker;
using Prop = vim.Marker.Prop;
using CameraTransform = vim.Marker.CameraTransform;
using static ralveto.Project.Props5;
using amazon;
using CancelToken = SceneBuilder.TreeModelCancelToken;
using ClashDetection;
using RTLTMPro;
using Markers;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Web = amazon.lib.Web;

public class Markers2 : MonoBehaviour
{
    /// <summary>
    /// Resolves through Singleton&lt;Markers2&gt;. The static helpers below reach instance state
    /// the same way.
    /// </summary>
    public static Markers2 Instance => Singleton<Markers2>.Instance;
    /// <summary>
    /// Maps markers to the sheets they appear on. Entries are added per new marker, dropped on
    /// deletion and refreshed on position changes. The whole cache is cleared by OpenProject and
    /// whenever every issue position changes.
    /// </summary>
    private IssueSheetCache issueSheetCache = new IssueSheetCache();

    /// <summary>
    /// The serialized references are copied into static fields in Awake, so the static Create*GO
    /// factories work only after Awake has run.
    /// </summary>
    [SerializeField]
    private Transform issuesContainer;
    [SerializeField]
    private ClashGameObject clashPrefab;
    [SerializeField]
    private ClashGameObject clashNewPrefab;
    [SerializeField]
    private Marker markerPrefab;
    [SerializeField]
    private stamps_optimization_3d.SceneStamps stampsContainer;

    /// <summary>
    /// Static mirrors of the serialized fields. They stay null until Awake assigns them, so any
    /// factory call made before then has no prefab or container to use.
    /// </summary>
    private static Transform issuesContainerStatic;
    private static stamps_optimization_3d.SceneStamps stampsContainerStatic;
    private static Marker markerPrefabStatic = null;
    private static ClashGameObject clashPrefabStatic = null;
    private static ClashGameObject clashNewPrefabStatic = null;
    public static int _layerMarkers = 0;
    /// <summary>
    /// The layer index is resolved lazily and cached in _layerMarkers. Zero marks the value as not
    /// yet looked up, so a layer that resolves to index 0 would be looked up again on every read.
    /// </summary>
    public static int layerMarkers
    {
        get
        {
            if(_layerMarkers == 0)
            {
                _layerMarkers = LayerMask.NameToLayer("markers");
            }
            return _layerMarkers;
        }
    }
    /// <summary>
    /// Awake calls this observer's own Awake before any marker is loaded.
    /// </summary>
    public static ExportSheetToPdfEnabledObserver exportToPdfIneractable = new ExportSheetToPdfEnabledObserver();
    /// <summary>
    /// Both properties are computed once in Start. CaveOrVR is true when VR is forced or CaveSystem
    /// is true.
    /// </summary>
    public static EventedProperty<bool> CaveOrVR = new EventedProperty<bool>();
    public static EventedProperty<bool> CaveSystem = new EventedProperty<bool>();
    /// <summary>
    /// Shared scratch list used by GetSelectionNames. It is cleared before every fill, and
    /// UserFinishedMarkerCreation also clears it at its start and end. Because the list is static,
    /// each fill and read must complete within one synchronous call.
    /// </summary>
    private static List<EntityID> idsForSelectionNameConversion = new List<EntityID>(256);

    
    /// <summary>
    /// Every MarkerComponent of the loaded project. Lookups by data.GUID below are linear Find
    /// calls over this list.
    /// </summary>
    public List<MarkerComponent> markers = new List<MarkerComponent>();
    /// <summary>
    /// Mirror of allTags used for constant-time TagExists. RefreshTags rebuilds both collections
    /// together, so they always hold the same tags.
    /// </summary>
    [NonSerialized]
    private HashSet<string> tagsHashset = new HashSet<string>();
    [NonSerialized]
    private List<string> allTags = new List<string>();

    /// <summary>
    /// Initialised with an empty delegate, so RefreshNotifications can invoke it without a null
    /// check.
    /// </summary>
    public event System.Action<int> OnNotifiactionsChanged = delegate { };

    /// <summary>
    /// Payload of OnMarkerClicked. It states which issue was clicked, whether the click happened in
    /// the scene and whether clash mode applies.
    /// </summary>
    public class IssueClick {
        public MarkerComponent issue { get; private set; }
        public bool InClashMode { get; private set; }
        public ClashPair? clashId { get; private set; }

        public bool inScene { get; private set; }

        /// <summary>
        /// Leaves clashId null, so InClashMode stays false.
        /// </summary>
        public IssueClick(MarkerComponent issue, bool inScene) {
            this.issue = issue;
            this.InClashMode = false;
            this.inScene = inScene;
        }

        /// <summary>
        /// Forwards clickedClashGroup as clashId.HasValue, so InClashMode is true exactly when a
        /// clash id is supplied.
        /// </summary>
        public IssueClick(MarkerComponent issue, bool inScene, ClashPair? clashId) : this(issue, inScene, clashId.HasValue, clashId) {}

        /// <summary>
        /// InClashMode is true when either the group flag is set or a clash id is present. For
        /// example, (issue, false, false, null) gives false and (issue, true, false, pair) gives
        /// true.
        /// </summary>
        public IssueClick(MarkerComponent issue, bool inScene = false, bool clickedClashGroup = false, ClashPair? clashId = null) {
            this.issue = issue;
            this.clashId = clashId;
            this.InClashMode = clickedClashGroup || clashId.HasValue;
            this.inScene = inScene;
        }
    }

    /// <summary>
    /// One entry in the list passed to OnMarkersChanged. fields is a bit mask of the changed marker
    /// fields, and positionChanged says whether the issue position and its caches were
    /// recalculated.
    /// </summary>
    public class IssueChange {
        public MarkerComponent issue;
        public vim.Marker.Field fields;
        public bool positionChanged;

        /// <summary>
        /// Leaves fields at 0 and positionChanged false. IsMarkupsChanged and IsSceneViewChanged
        /// therefore both return false for a change built this way.
        /// </summary>
        public IssueChange(MarkerComponent issue) {
            this.issue = issue;
        }

        public IssueChange(MarkerComponent issue, vim.Marker.Field change, bool positionChanged) {
            this.issue = issue;
            this.fields = change;
            this.positionChanged = positionChanged;
        }

        /// <summary>
        /// For a non-stamp issue, the result is true on a Markups bit, any of the selection-related
        /// bits, or a recalculated position. For example, a change whose only bit is Field.Sheet
        /// returns true for a 2D stamp and false for every other issue.
        /// </summary>
        public static bool IsMarkupsChanged(IssueChange change) {
            if(StampsHelper.IsStamp2D(change.issue.data)) {
                // Stamp 2D issues also redraw when their sheet, compare sheet or pin (which sets their corners) change.
                return (change.fields & Field.Sheet) != 0
                   || (change.fields & Field.CompareSheet) != 0
                   || (change.fields & Field.Pin) != 0
                   || (change.fields & Field.Markups) != 0
                   || (change.fields & (Field.Selections | Field.SelectionNames | Field.VisualOperations)) != 0
                   || change.positionChanged;
            } else {
                return (change.fields & Field.Markups) != 0 || (change.fields & (Field.Selections | Field.SelectionNames | Field.VisualOperations)) != 0 || change.positionChanged;
            }
        }


        public static bool IsSceneViewChanged(IssueChange change) {
            // Any of these bits means the stored view must be reapplied: bindings, camera, section
            // cuts, sheet, props, selection or visual operations. IsChangedSceneView relies on
            // this test.
            Field mask = Field.Bind3d | Field.Camera | Field.Sectioncuts | Field.Sheet | Field.Prop | Field.Selections | Field.SelectionNames | Field.VisualOperations | Field.Camera;
            return (change.fields & mask) != 0;
        }
    }

    /// <summary>
    /// Number of markers with at least one notification. RefreshNotifications recomputes it and
    /// OpenProject resets it to 0.
    /// </summary>
    public int lastNotificationsCount { get; private set; }
    /// <summary>
    /// Starts as LOCKED, so IsMarkersEnabled is false until OpenProject receives an OK result.
    /// ShowMarkersLockedMessage reads the same value to pick its warning.
    /// </summary>
    private amazon.lib.ResultInfo openMarkersResult = new ResultInfo(Result.LOCKED, null, null);
    /// <summary>
    /// Holds camera poses keyed by marker GUID, computed by RepositionCameraOnIssue for
    /// sheet-created issues. The cache is cleared on project change and when every position
    /// changes. Single entries go on marker position changes, replacement views and deletions.
    /// </summary>
    Dictionary<Guid, BestLookAt2DIssue.LookTransform> marker2bestPosCache = new Dictionary<Guid, BestLookAt2DIssue.LookTransform>();

    public event System.Action<ralveto.Project> OnLoadedProjectChanged;
    public event System.Action<MarkerComponent> OnMarkerCreatedByUser;
    public event System.Action<MarkerComponent, bool> OnMarkerClashGroupIconClickedInGUI;
    public event System.Action<IssueClick> OnMarkerClicked;
    public event System.Action<MarkerComponent> OnMarkerDoubleClickedInGUI;
    public event System.Action<List<MarkerComponent>> OnMarkersDeleted;
    public event System.Action<MarkerComponent> OnMarkerCommentsAdded;
    public event System.Action<MarkerComponent, List<vim.Marker.Comment> /* added comments'*/> OnCurrentMarkerCommentsAdded;
    public event System.Action<List<MarkerComponent>> OnMarkersAdded;
    public event MarkersChanged OnMarkersChanged;
    public event System.Action OnPermissionsChanged;
    public event System.Action OnTagsChanged;
    public event System.Action<MarkerComponent> OnCommentsReaded;
    public event System.Action<MarkerComponent> OnMarkerReaded;
    public event System.Action OnMarkersSynced;
    public event System.Action OnMarkersLoaded;
    public event System.Action<List<vim.MarkerFilterPreset>> OnLoadFiltersWhenProjectOpen;
    public event System.Action OnMarkersClosedWhenProjectClosed;

    public event System.Action taskStarted;
    public event System.Action taskFinished;
    
    
    /// <summary>
    /// Wires the component before any project opens. The discarded reads of
    /// markupColorsLocalization and StampsMode3D.Instance force both to initialise early.
    /// forceDisableIssueBubbles must exist before CreateMarkerByData runs, because that method
    /// subscribes to it and hands it to every MarkerComponent.
    /// </summary>
    private void Awake() {
        _ = MarkersHelper.markupColorsLocalization;
        issuesContainerStatic = issuesContainer;
        markerPrefabStatic = markerPrefab;
        clashPrefabStatic = clashPrefab;
        clashNewPrefabStatic = clashNewPrefab;
        stampsContainerStatic = stampsContainer;
        vim.Marker.api.OnMarkersAdded += API_HandleMarkersAdded;
        vim.Marker.api.OnMarkerChanged += API_HandleMarkerChanged;
        vim.Marker.api.OnMarkerDeleted += API_HandleMarkerDeleted;
        vim.Marker.api.OnMarkerAddedComments += API_HandleAddedComments;
        vim.Marker.api.OnCurrentMarkerAddedComments += API_HandleCurrentAddedComments;
        vim.Marker.api.OnTagsChanged += API_HandleTagsChanged;
        vim.Marker.api.OnMarkersSynced += API_OnMarkersSynced;
        vim.Marker.api.OnPermissionsChanged += FirePermissionsChanged;
        vim.Marker.api.OnProjectBeforeClose += Api_OnProjectBeforeClose;
        // Lets the marker API ask which marker is current. GetCurrentMarker answers with the data
        // of the issue selected in GUIMarkersList, or null when nothing is selected.
        vim.Marker.api.SetCurrentMarkerCallback(GetCurrentMarker);

        LoadedProject.OnProjectWillUnloaded += OnBeforeProjectClosed;
        LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
        SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        SceneLoader.Instance.SceneClosed += HandleSceneClosed;
        SceneLoader.Instance.SceneLinksMoved += HandleSceneLinksMoved;
        ProjectManager.Instance.Prj4_AddedDocuments += HandleAddedSheets;
        ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        ProjectManager.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        // Three slots: slot 0 is set by ToogleMarkersForScreenShot, slot 1 by
        // ToogleMarkersForIssuePosition and slot 2 by ToogleMarkersForHomeViewpointScreenShot.
        forceDisableIssueBubbles = new FlagsAnyTrue(3);

        exportToPdfIneractable.Awake();
        _ = StampsMode3D.Instance;
    
        CheckEnumValues();
        Debug.Log($"UserText.currentCultureDateFormat = \"{TypeHelper.currentCultureDateFormat}\"");

    }

    private vim.Marker GetCurrentMarker() {
        // Null-conditional access returns null when no issue is selected.
        return Singleton<GUIMarkersList>.Instance.selectedIssue?.data;
    }

    void CheckEnumValues() {
    }


    /// <summary>
    /// Evaluated once, from the two viewer bridge singletons and VRManager. Later changes in those
    /// sources do not update these properties here.
    /// </summary>
    private void Start() {
        CaveSystem.Value = ViewerIglooControllerBridge.Instance.iglooModeIsActive || SublimeViewerBridge.Instance.IsActive;
        CaveOrVR.Value = VRManager.VRForced || CaveSystem.Value;
    }

    /// <summary>
    /// Sends to the API only the tags that allTags does not already hold; the HashSet drops
    /// duplicates from the input. Example: with allTags ["a"] and input ["a","b","b"], the API
    /// receives ["b"]. allTags itself changes only when RefreshTags runs.
    /// </summary>
    public void CreateTagsInProjectIfAnyNew(List<string> tagslist) {
        if(tagslist == null)
            return;

        HashSet<string> newTags = new HashSet<string>(tagslist.FindAll((t) => {
            return !allTags.Contains(t);
        }));

        if(newTags.Count > 0) {
            List<string> tags = newTags.ToList();

            vim.Marker.api.AddTags(tags);
        }
    }

    /// <summary>
    /// The caller must already have put the components into markers. This method only adds them to
    /// the sheet cache and raises OnMarkersAdded.
    /// </summary>
    private void AddMarkersInternal(List<MarkerComponent> markerComps) {
        // new API added to DB during runtime, need to created visual markers for them
        foreach(var marker in markerComps) {
            issueSheetCache.IncludeNewMarkerIntoSheetsCache(marker);
        }

        if(OnMarkersAdded != null) {
            OnMarkersAdded(markerComps);
        }
    }

    /// <summary>
    /// Keeps only changes whose Body bit is set and whose document is a Sheet. Other document kinds
    /// and other field changes leave the cache untouched.
    /// </summary>
    private void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges) {
        var sheets = docChanges.FindAll(c => (c.fields & ralveto.Project.DocumentChange.Field.Body) != 0).
            ConvertAll((ralveto.Project.DocumentChange c) => { return c.doc as ralveto.Project.Sheet; })
            .FindAll((ralveto.Project.Sheet d2) => { return d2 != null; });
        if(sheets.Any()) {
            Debug.Log($"sheets body changed {sheets.Count}");
            issueSheetCache.HandleDocumentsChanged(sheets);
        }
    }

    /// <summary>
    /// Routes through the same cache path as a changed sheet body, so the sheet's marker entries
    /// are rebuilt.
    /// </summary>
    public void HandleNewPortAddedToTheSheet(ralveto.Project.Sheet sheet) {
        issueSheetCache.HandleDocumentsChanged(new List<ralveto.Project.Sheet>{sheet});
    }

    /// <summary>
    /// Non-sheet documents are dropped by the 'as' cast and the null filter. The cache is touched
    /// only if at least one sheet remains.
    /// </summary>
    private void HandleAddedSheets(List<ralveto.Project.IDocument> docs) {
        var sheets = docs.ConvertAll((ralveto.Project.IDocument d) => { return d as ralveto.Project.Sheet; })
            .FindAll((ralveto.Project.Sheet d2) => { return d2 != null; });
        if(sheets.Any()) {
            issueSheetCache.AddDocuments(sheets);
        }
    }

    /// <summary>
    /// Same filtering as HandleAddedSheets, but the sheets are removed from the cache.
    /// </summary>
    private void HandleRemovedSheets(List<ralveto.Project.IDocument> docs) {
        var sheets = docs.ConvertAll((ralveto.Project.IDocument d) => { return d as ralveto.Project.Sheet; })
            .FindAll((ralveto.Project.Sheet d2) => { return d2 != null; });
        if(sheets.Any()) {
            issueSheetCache.RemoveDocuments(sheets);
        }
    }

    /// <summary>
    /// Best-look poses belong to the previous project's geometry, so they are cleared before
    /// listeners hear about the new project.
    /// </summary>
    private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)  {
        marker2bestPosCache.Clear();

        if(OnLoadedProjectChanged != null) {
            OnLoadedProjectChanged(to);
        }
    }

    /// <summary>
    /// Order matters here. The API is opened first because its result gates IsMarkersEnabled.
    /// Stamps and filter presets are read from data the API has already loaded. The list and sheet
    /// cache are then reset and rebuilt, SyncList starts a counted background sync, and
    /// OnMarkersLoaded fires last.
    /// </summary>
    public void OpenProject(ralveto.Project project) {
        using var sw = ralveto.Utils.LogStopwatch.New("markers", null, true, true, 10);

        // Passed to the API open call together with the project reference.
        bool disabledChangeOps = LoadedProject.AllChangeOperationsDisabled();
        openMarkersResult = RevisionControl.Instance.MarkesrApi_OpenProject(project.GetProjectReference(), project, true, disabledChangeOps);

        lastNotificationsCount = 0;
        LoadStamps();
        LoadPresets();

        // Only empties the list. Game objects of the previous project's components are destroyed
        // in Api_OnProjectBeforeClose.
        if(markers.Any()) {
            markers.Clear();
        }

        issueSheetCache.Clear();

        // Builds one component per marker the API already holds. CreateMarkerByData creates game
        // objects only when a scene is loaded; otherwise HandleSceneLoaded creates them later.
        vim.Marker.api.GetAllLoaded(out var openedMarkers);
        foreach(vim.Marker m in openedMarkers) {
            markers.Add(CreateMarkerByData(m));
        }

        RefreshTags();

        // SyncList increments the task counter, so taskStarted fires until SyncListFinished brings
        // the counter back down.
        SyncList();

        // async call
        vim.Marker.api.FilterPresets.SyncList(null, false);
        // These syncs run without a callback and are not counted in tasks.
        vim.Marker.api.Presets.SyncList(null, false);
        vim.Marker.api.SearchSets.SyncList(null, false);
        vim.Marker.api.FavoriteAttribs.SyncList(null, false);
        vim.Marker.api.LinkPresets.SyncList(null, false);
        vim.Marker.api.AppearSets.SyncList(null, false);

        // lastNotificationsCount was reset to 0 above, so OnNotifiactionsChanged fires whenever
        // the new count is non-zero and the toolbar exists.
        RefreshNotifications();

        OnMarkersLoaded?.Invoke();
    }

    /// <summary>
    /// The stamp catalogue is rebuilt from the marker presets the API loaded. The recent list is
    /// loaded only after Reload has filled the catalogue.
    /// </summary>
    private void LoadStamps() {
        var presets = new List<MarkerPreset>();
        vim.Marker.api.Presets.GetAllLoaded(out presets);
        Stamps.Instance.Reload(presets);
        Stamps.Instance.LoadRecent();
    }

    /// <summary>
    /// The recent list is saved before Clear, while the stamp data it refers to still exists.
    /// </summary>
    private void UnloadStamps() {
        Stamps.Instance.SaveRecent();
        Stamps.Instance.Clear();
    }

    /// <summary>
    /// Passes the filter presets loaded during OpenProject to the OnLoadFiltersWhenProjectOpen
    /// listeners.
    /// </summary>
    private void LoadPresets() {
        vim.Marker.api.FilterPresets.GetAllLoaded(out var result);
        OnLoadFiltersWhenProjectOpen?.Invoke(result);
    }

    public List<IssueSheetCache.MarkerCreateData> GetNonClosedSheetMarkers(ralveto.Project.Sheet sheetDoc) {
        // Same list as GetSheetMarkers but without markers whose status is Closed.
        return issueSheetCache.GetSheetMarkers(sheetDoc, markers).FindAll(m => m.marker.data.Status != vim.Marker.StatusEnum.Closed);
    }

    public List<IssueSheetCache.MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc) {
        return issueSheetCache.GetSheetMarkers(sheetDoc, markers);
    }
    public List<IssueSheetCache.MarkerCreateData> GetSheetClashMarkers(ralveto.Project.Sheet sheetDoc, MarkerComponent marker) {
        return issueSheetCache.GetSheetClashMarkers(sheetDoc, marker);
    }

    public List<IssueSheetCache.Sheet> GetMarkerSheets(MarkerComponent marker, ClashPair? clashId) {
        return issueSheetCache.GetMarkerSheets(marker, clashId);
    }

    public List<IssueSheetCache.Sheet> GetPossibleMarkerSheets(MarkerComponent marker, ClashPair? clashId) {
        return issueSheetCache.GetPossibleMarkerSheets(marker, clashId);
    }

    /// <summary>
    /// Returns the field itself, not a copy. RefreshTags replaces the field through the API's out
    /// parameter, so a caller that keeps the returned reference may hold an older list.
    /// </summary>
    public List<string> GetTags() {
        return allTags;
    }
    public bool TagExists(string tag) {
        return tagsHashset.Contains(tag);
    }

    /// <summary>
    /// Rebuilds allTags from the API and tagsHashset from allTags, then raises OnTagsChanged. It
    /// runs on OpenProject and whenever the API reports a tag change.
    /// </summary>
    private void RefreshTags() {
        tagsHashset.Clear();
        vim.Marker.api.GetTags(out allTags);
        foreach(var tag in allTags) {
            tagsHashset.Add(tag);
        }
        if(OnTagsChanged != null) {
            OnTagsChanged();
        }
    }

    private void API_HandleTagsChanged() {
        RefreshTags();
    }

    /// <summary>
    /// Runs the action only when markers are enabled; a null action is ignored. When markers are
    /// disabled, the locked or not-logged-in warning is shown instead.
    /// </summary>
    public static void CallActionOrShowUnavaliableMessage(Action onCreateMarker) {
        var marks = Singleton<Markers2>.Instance;
        if(marks.IsMarkersEnabled()) {
            if(onCreateMarker != null) {
                onCreateMarker();
            }
        }
        else {
            marks.ShowMarkersLockedMessage();
        }
    }

    /// <summary>
    /// Records the screen state and whether a scene existed before loading. After a successful load
    /// it switches to 3D mode and opens the tracker. The view is applied to the issue selected in
    /// GUIMarkersList. For example, with the scene already shown and loaded but the camera last
    /// placed on another issue, the view is applied with an immediate camera move.
    /// </summary>
    public static void OpenIn3D(MarkerComponent issue, ClashPair? clashId, System.Action onSuccessCallback = null) {
        bool wasSceneScreen = Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
        bool sceneWasLoaded = SceneBuilder.Instance != null;
        Scene3DHelper.LoadTheSceneIfNotLoaded(delegate (SceneLoader.StateEnum state) {
            if(state == SceneLoader.StateEnum.Loaded) {
                var marks = Singleton<Markers2>.Instance;
                Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
                SceneScreenLogic.Instance.OpenWithIssueTracker();

                bool repositioned = marks.IsRepositionedOnThisIssue(issue);
                // Skipped only when the scene screen was already shown, the scene was already
                // loaded and the camera was last placed on this issue; in that case only the
                // callback runs.
                if(!wasSceneScreen || !sceneWasLoaded || !repositioned) {
                    // If the camera already sits on this issue, only the locked view is reapplied
                    // and the camera stays put.
                    if(repositioned) {
                        marks.SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.OnlyViewByLock(), onSuccessCallback);
                    } else {
                        marks.SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.ViewByLockAndCameraImmediately(), onSuccessCallback);
                    }
                } else {
                    onSuccessCallback?.Invoke();
                }
            } else {
                // The load did not succeed, so the tracker is opened on the selected issue or on
                // an empty view.
                Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);
            }
        }, true);
    }

    /// <summary>
    /// Works like OpenIn3D, but only SCENE_SCREEN counts as the prior scene state, and the minimap
    /// opens afterwards. The minimap is told whether the current issue has at least one sheet.
    /// Nothing happens when no issue is selected.
    /// </summary>
    public static void OpenCurrentIssueInMap() {
        var issue = IssueTrackerScreen.markersList.selectedIssue;
        if(issue != null) {
            bool wasSceneScreen = Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN;
            bool sceneWasLoaded = SceneBuilder.Instance != null;
            Scene3DHelper.LoadTheSceneIfNotLoaded(delegate (SceneLoader.StateEnum state) {
                if(state == SceneLoader.StateEnum.Loaded) {
                var marks = Singleton<Markers2>.Instance;

                    bool repositioned = marks.IsRepositionedOnThisIssue(issue);
                    if(!wasSceneScreen || !sceneWasLoaded || !repositioned) {
                        if(repositioned) {
                            marks.SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.OnlyViewByLock());
                        } else {
                            marks.SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.ViewByLockAndCameraImmediately());
                        }
                    }

                int sheetsCount = IssueTrackerScreen.GetSheetsCountForCurrentIssue();
                Singleton<MinimapController>.Instance.OpenOnIssue(issue, sheetsCount > 0);

                } else {
                    Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);
                }
            }, true);
        }
    }

    /// <summary>
    /// Opening on the issue's own sheet is tried first. The 3D markup mode is the fallback when the
    /// issue was not created on a sheet or its sheet is not in the cache.
    /// </summary>
    public static void OpenSelectedIssueMarkup() {
        if(!OpenSelectedMarkupIn2D()) {
            OpenSelectedMarkupIn3D();
        }
    }

    /// <summary>
    /// Opens the sheet only if sheetUUID is among the issue's cached sheets, positioned at the
    /// cached location. Returns false otherwise and opens nothing.
    /// </summary>
    public static bool TryOpenIssueOnSheet(string sheetUUID, MarkerComponent issue, ClashPair? clashId, bool forceFilter) {
        var sheets = Singleton<Markers2>.Instance.GetMarkerSheets(issue, clashId);
        var ind = sheets.FindIndex((s) => { return s.UUID == sheetUUID; });
        if(ind >= 0) {
            var sheet = sheets[ind];
            SheetOpenData data = new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER, forceFilter);
            data.SetPosition(sheet.pos);
            data.issue = issue;
            SheetFullscreenLogic.Instance.Open(data);
            return true;
        }
        return false;
    }

    /// <summary>
    /// With exactly one cached sheet, that sheet is used. With several, the sheet the marker was
    /// created on is used if it is in the list. Example: three sheets including the creation sheet
    /// opens that one; three sheets when the marker was created in 3D returns false.
    /// </summary>
    public static bool TryOpenIssueOnAnySheet(MarkerComponent issue, ClashPair? clashId, bool forceFilter) {
        var sheets = Singleton<Markers2>.Instance.GetMarkerSheets(issue, clashId);
        IssueSheetCache.Sheet sheetPass = null;
        var data = issue.selectedData;
        if(sheets.Count == 1) {
            sheetPass = sheets[0];
        }
        else if(data.IsMarkerCreatedOnSheet())
        {
            sheetPass = sheets.Find(s => s.UUID == data.sheet.UUID);
        }
        if(sheetPass != null) {
            SheetOpenData sheetOpenData = new SheetOpenData(sheetPass.UUID, SheetOpenData.Mode.ISSUE_TRACKER, forceFilter);
            sheetOpenData.SetPosition(sheetPass.pos);
            sheetOpenData.issue = issue;
            SheetFullscreenLogic.Instance.Open(sheetOpenData);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Applies only to markers created on a sheet whose sheet is among the cached sheets. The sheet
    /// opens fullscreen in issue-tracker mode with the markup sub-mode.
    /// </summary>
    private static bool OpenSelectedMarkupIn2D() {
        var issue = Singleton<GUIMarkersList>.Instance.selectedIssue;
        if(issue == null)
            return false;

        if(issue.selectedData.IsMarkerCreatedOnSheet()) {
            var sheets = Singleton<Markers2>.Instance.GetMarkerSheets(issue, null);
            int indSheetForOpen = sheets.FindIndex((s) => { return s.UUID == issue.selectedData.sheet.UUID; });
            if(indSheetForOpen >= 0) {
                var sheet = sheets[indSheetForOpen];
                SheetOpenData sheetOpenData = new SheetOpenData(sheet.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
                SheetOpenData_IssueTrackerMode stampData = new SheetOpenData_IssueTrackerMode(ToggleIssueModes.Mode.ModeMarkup);

                    sheetOpenData.issueTrakerOpenData = stampData;
                    sheetOpenData.issue = issue;
                    sheetOpenData.SetPosition(sheet.pos);
                    SheetFullscreenLogic.Instance.Open(sheetOpenData);

                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Switches the issue modes to markup and shows the scene screen with the tracker. No sheet is
    /// involved.
    /// </summary>
    public static void OpenSelectedMarkupIn3D() {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            SceneScreenLogic.Instance.OpenWithIssueTracker();
    }

    /// <summary>
    /// Uses the possible sheets rather than the confirmed ones. With one sheet, or with
    /// forceOpenFirst, the last opened sheet is preferred if it is in the list, otherwise the first
    /// sheet. With several sheets, a picker is shown instead.
    /// </summary>
    public static void OpenMarkerSheet(MarkerComponent markerComp, ClashPair? clashId, bool forceOpenFirst = false) {
        var sheetFullViewScreen = LSingleton<SheetFullscreenLogic>.Instance;

        var data = markerComp.selectedData;
        var sheets = Singleton<Markers2>.Instance.GetPossibleMarkerSheets(markerComp, clashId);
        if(sheets.Count == 0)
            return;

        if(sheets.Count == 1 || forceOpenFirst) {
            IssueSheetCache.Sheet toOpen = null;
            if(!string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID)) {
                toOpen = sheets.Find(sh => sh.UUID == SheetFullscreenLogic.lastSheetUUID);
            }
            if(toOpen == null) {
                toOpen = sheets[0];
            }
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
            SheetOpenData sheetOpenData = new SheetOpenData(toOpen.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
            sheetOpenData.issue = markerComp;
            sheetOpenData.SetPosition(toOpen.pos);
            sheetOpenData.forceFilter = false;
            SheetFullscreenLogic.Instance.Open(sheetOpenData);
        }
        else if(sheets.Count > 1) {
            var issueTrackerScreen = Singleton<IssueTrackerScreen>.Instance;
            var allSheetDocs = SheetsHelper.GetSheets();
            var docsWithIssue = new List<ralveto.Project.Sheet>();
            for(int i = 0; i < sheets.Count; ++i) {
                // Sheet documents are collected in the order of the cached sheet list, and cache
                // entries with no matching project document are skipped.
                var doc = allSheetDocs.Find(sh => sh.UUID == sheets[i].UUID);
                if(doc != null)
                    docsWithIssue.Add(doc);
            }

            // The sheet already shown fullscreen is preselected in the picker. Example: cached
            // sheets A, B, C with B on screen gives selectedInd 1.
            int selectedInd = 0;
            if(sheetFullViewScreen.IsVisible && sheetFullViewScreen.sheetDocument != null) {
                var ind = docsWithIssue.FindIndex(s => s.UUID == sheetFullViewScreen.sheetDocument.UUID);
                if(ind >= 0) {
                    selectedInd = ind;
                }
            }

            var allSheetWrappers = docsWithIssue.ConvertAll(s => new SheetFilterWarapper(s));
            // A sheet chosen in the picker opens with forceFilter true, while the single-sheet
            // path above opens it with forceFilter false.
            System.Action<SheetFilterWarapper> onSelect = (selected) => {
                if(selected != null) {
                    var sheet = sheets.Find(sh => sh.UUID == selected.sheet.UUID);
                    if(sheet != null) {
                        Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                        SheetOpenData sheetOpenData = new SheetOpenData(sheet.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
                        sheetOpenData.issue = markerComp;
                        sheetOpenData.SetPosition(sheet.pos);
                        sheetOpenData.forceFilter = true;
                        SheetFullscreenLogic.Instance.Open(sheetOpenData);
                    }
                }
            };

            issueTrackerScreen.selectDocumentPanel.Refresh(allSheetWrappers, allSheetWrappers[selectedInd], onSelect);
            issueTrackerScreen.selectDocumentPanel.Visible = true;
        }
    }

    /// <summary>
    /// Converts to local time first, then formats as a short time string.
    /// </summary>
    public static string GetTimeString(DateTime date) {
        return GetTimeStringNoLocalConvert(date.ToLocalTime());
    }

    public static string GetTimeStringNoLocalConvert(DateTime date) {
        // Formatting follows the current thread culture, not the localization culture used for
        // dates.
        return date.ToShortTimeString();
    }

    /// <summary>
    /// Converts to local time, then formats the date.
    /// </summary>
    public static string GetDateString_ToLocal(DateTime date, bool shorterMonth = false, bool showTodayOrYesterday = true) {
        date = date.ToLocalTime();
        return GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday);
    }

    /// <summary>
    /// Compares calendar dates against DateTime.Now.Date, so the argument should already be local
    /// time. A difference of 0 days gives Today and 1 day gives Yesterday. Any other difference,
    /// including future dates, falls through to "month day, year", where the month name comes from
    /// the localization culture and is abbreviated when shorterMonth is true.
    /// </summary>
    public static string GetDateStringNoLocalConvert(DateTime date, bool shorterMonth = false, bool showTodayOrYesterday = true) {
        var localization = LocalizationImpl.Instance;
        if(showTodayOrYesterday) {
            DateTime compDate = date.Date;
            var nowDate = DateTime.Now.Date;
            var diff = nowDate - compDate;

            if(diff.Days == 0) {
                return localization.Localize("Today");
            }

            if(diff.Days == 1) {
                return localization.Localize("Yesterday");
            }
        }
        string datePattern = shorterMonth ? "MMM" : "MMMM";
        var currCulture = localization.currentCulture;
        string strMonth = date.ToString(datePattern, currCulture);
        return string.Format("{0} {1}, {2}", strMonth, date.Day, date.Year);
    }

    /// <summary>
    /// Joins the date text and the short time text with the delimiter, which defaults to one space.
    /// </summary>
    public static string GetDateTimeStringNoLocalConvert(DateTime date, bool shorterMonth, bool showTodayOrYesterday, string delimeter = " ") {
        return $"{GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday)}{delimeter}{GetTimeStringNoLocalConvert(date)}";
    }

    /// <summary>
    /// Each factory instantiates its prefab under the shared issues container and moves it to the
    /// markers layer. All of them rely on the statics assigned in Awake.
    /// </summary>
    public static ClashGameObject CreateOldClashGO() {
        return CreateIssue(clashPrefabStatic, issuesContainerStatic);
    }
    public static Marker CreateMarkerGO() {
        return CreateIssue(markerPrefabStatic, issuesContainerStatic);
    }
    public static SceneIssueBase CreateNewClashGO() {
        return CreateIssue(clashNewPrefabStatic, issuesContainerStatic );
    }

    /// <summary>
    /// Stamp objects are created by the stamps container rather than instantiated here.
    /// </summary>
    public static SceneStampGO CreateStampGO() {
        return stampsContainerStatic.CreateStamp();
    }

    public static SceneIssueBase CreateNewClashStampGO() {
        return stampsContainerStatic.CreateClashStamp();
    }

    /// <summary>
    /// Instantiates under parent and sets only the root object's layer; children keep their prefab
    /// layers.
    /// </summary>
    public static T CreateIssue<T>(T prefab, Transform parent) where T : MonoBehaviour {
        var markerGO = Instantiate(prefab, parent);
        markerGO.gameObject.layer = layerMarkers;
        return markerGO;
    }

    /// <summary>
    /// The first call subscribes the refresh handler to four properties, and the flag stops later
    /// calls from subscribing again. Every component receives the same property instances. A game
    /// object is created only when a scene is loaded; otherwise HandleSceneLoaded creates it.
    /// </summary>
    private MarkerComponent CreateMarkerByData(vim.Marker markerData) {
        var settings = Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueBubblesIn3D;
        var issueList = Singleton<IssueTrackerScreen>.Instance.VisibleProp;
        var stampMode = StampsMode3D.Instance.VisibleProp;
        if(!subscribedForIssueVisiblityOrSelection) {
            subscribedForIssueVisiblityOrSelection = true;
            forceDisableIssueBubbles.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;

            settings.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
            issueList.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
            stampMode.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
        }
        var issue = new MarkerComponent(markerData, forceDisableIssueBubbles, settings, issueList, stampMode);
        if(SceneLoader.IsLoaded)
            issue.CreateGameObject();
        return issue;
    }

    /// <summary>
    /// Refreshes every marker whenever any of the four subscribed properties changes. The bool
    /// value itself is ignored.
    /// </summary>
    private void HandeIssueVisiblityOrSelectionPropChanged(bool obj) {
        foreach(var issue in markers) {
            issue.RefreshVisiblityAndSelection();
        }
    }
    
    [NonSerialized]
    private bool subscribedForIssueVisiblityOrSelection = false;

    /// <summary>
    /// Counts running counted syncs. taskStarted fires on the move from 0 to 1, and taskFinished
    /// fires whenever the count drops to 0 or below.
    /// </summary>
    private int tasks = 0;
    private FlagsAnyTrue forceDisableIssueBubbles;
    /// <summary>
    /// Above this many selected items no selection names are stored. At most MAX_SELECTED_ATIDS
    /// names carry a non-empty ATID.
    /// </summary>
    private const int MAX_SELECTED_NAMES = 256;
    private const int MAX_SELECTED_ATIDS = 32;

    /// <summary>
    /// Takes Camera3d when present, otherwise the optimizer's camera. Returns null when there is no
    /// camera or no scene.
    /// </summary>
    public static vim.Marker.CameraTransform RaycastAndGetVimCameraTransform() {
        var cam = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if(cam != null) {
            var t = cam.transform;
            return RaycastAndGetVimCameraTransform(t.position, t.forward, t.up, cam.fieldOfView);
        }
        return null;
    }

    /// <summary>
    /// The raycast distance goes into the sixth constructor slot, the same slot
    /// UserChangedIssuePosition fills from ViewToWorldScale. Returns null when no SceneBuilder
    /// exists.
    /// </summary>
    public static vim.Marker.CameraTransform RaycastAndGetVimCameraTransform(Vector3 camPosition, Vector3 camForward, Vector3 up, float fov) {
        if(SceneBuilder.Instance != null) {
            var distance = GetViewDistance(camPosition, camForward);
            return new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective, camPosition.ToMrkrV3(),
                camForward.ToMrkrV3(), up.ToMrkrV3(), fov, distance);
        }
        return null;
    }

    /// <summary>
    /// Divides a found hit distance by 3 and uses 0 when nothing was hit. Example: a hit at 30
    /// units gives 10.
    /// </summary>
    private static float GetViewDistance(Vector3 camPosition, Vector3 camForward)
    {
        float distance = 0;
        if(GetViewDistance(camPosition, camForward, out distance)) {
            distance /= 3f;
        }
        else {
            distance = 0;
        }
        return distance;
    }

    /// <summary>
    /// Three passes, each stopping at the first hit. First a straight ray, then 8 rays tilted 20
    /// degrees, then 16 rays tilted 45 degrees. The raw hit distance is returned undivided.
    /// </summary>
    private static bool GetViewDistance(Vector3 camPosition, Vector3 camForward, out float distance) {
        distance = 0;
        RaycastHit hit;
        if(UnityHelpers.Raycast(new Ray(camPosition, camForward), out hit, true)) {
            DebugLog($"hit forward: {hit.distance}");
            distance = hit.distance;
            return true;
        }

        if(RaysInCone(camPosition, camForward, 8, 20, out distance)) {
            return true;
        }

        if(RaysInCone(camPosition, camForward, 16, 45, out distance)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Does nothing without a loaded project or marker data. Each link is first removed by provider
    /// and file id and the marker is saved. Then every link is added, counted in statistics and
    /// saved again. Finally the user is returned through ToMarkerFromGallery.
    /// </summary>
    public void UserRequestedMarkerCDELinksAttach(MarkerComponent issue, eGoBackToChatModes lastView, List<VimCdeLinkData> cdeLinksData) {
        var project = LoadedProject.Instance;
        var data = issue?.data;
        if(project != null && data != null) {

            // The needToChange flags are set on every iteration, so a non-empty list always causes
            // both saves.
            if(cdeLinksData != null && cdeLinksData.Count > 0) {
                bool needToChange = false;
                foreach(var cde in cdeLinksData) {
                    string provider, fileId;
                    GetProviderAndFileId(cde, out provider, out fileId);
                    data.RemoveCDELink(provider, fileId);
                    needToChange = true;
                }
                if(needToChange) {
                    vim.Marker.api.Change(data, vim.SMarkerOperation.Src.Regular, false, false);
                }

                bool needToChange2 = false;
                foreach(var cde in cdeLinksData)
                {
                    string provider, fileId;
                    GetProviderAndFileId(cde, out provider, out fileId);
                    data.AddCDELink(project, provider, fileId, cde.name, cde.url);
                    Statistics.AddStat(StatActionType.BIMeetFileLinked, "ext", GetNotNullExtension(cde.name));
                    needToChange2 = true;
                }
                if(needToChange2) {
                    vim.Marker.api.Change(data, vim.SMarkerOperation.Src.Regular, false, false);
                }
            }

            ToMarkerFromGallery(data.GUID, null, lastView);
        }
    }
    /// <summary>
    /// Example: "plan.pdf" gives ".pdf", and a name without an extension gives an empty string. A
    /// null name is treated as empty.
    /// </summary>
    public static string GetNotNullExtension(string name) {
        var ext = System.IO.Path.GetExtension(name ?? "");
        return ext ?? "none";
    }

    /// <summary>
    /// The provider comes from the link's CDE object, and the file id from the link data itself.
    /// </summary>
    private static void GetProviderAndFileId(VimCdeLinkData newCdeLink, out string provider, out string fileId) {
        provider = newCdeLink.linkData.cdeObj.nn.Provider();
        fileId = newCdeLink.linkData.fileId;
    }

    /// <summary>
    /// name is used both as the link name and for the extension statistic. url is optional.
    /// </summary>
    public struct VimCdeLinkData{
        public readonly string name;
        public readonly CdeFileLink linkData;
        public readonly string url;
        public VimCdeLinkData(string name, CdeFileLink linkData, string url = null) {
            this.name = name;
            this.linkData = linkData;
            this.url = url;
        }
    }

    /// <summary>
    /// Saves an edit made in 2D. The disposer is disposed on every exit path, including early
    /// returns and after the awaits. With sheet data, the camera, sheet and binding are all
    /// replaced. Pin data, compare sheet, location prop, markups and the API change follow, and the
    /// selection is reapplied last.
    /// </summary>
    public async Task UserFinished2DMarkerUpdate(CancellationToken cancelToken, MarkerComponent issue, aux.MarkupHelper.IIssuePinUpdateData pinData, SheetMarkerData? sheetData, SheetCompare.AllData? compareDataP, List<vim.Marker.Markup> markups, issue.TextureInfo? newIssueBackground, SnapshotAndPreview snapshot, System.Action openModeOnFinish) {
        using var _ = new ActionDisposer(openModeOnFinish);
        var cam = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if(cam == null) {
            return;
        }
            
        var markerData = issue.data;
        Bind3d binding = null;
        bool changeBinding = false;
        bool changeCamera = false;
        bool changeSheetPass = false;
        vim.Marker.Sheet sheetPass = null;
        CameraTransform sceneCameraTransform = null;

        DebugLog("issue 2d update");

        if(sheetData.HasValue) {
            SheetMarkerData data = sheetData.Value;

            // The camera comes from the sheet's 3D mapping when there is one. Without a mapping it
            // stays null, and changeCamera below still replaces the stored camera with that null.
            if(data.mappingData != null) {
                DebugLog("Issue createdOnTheSheet and mapsOn3D");
                var md = data.mappingData.Value;
                    
                sceneCameraTransform = GetSheet3dPos(cam, md.position3d, md.forward3d);
            }
            else {
                DebugLog("Issue doesn't have any 3d position");
            }

            changeCamera = true;
            changeSheetPass = true;
            changeBinding = true;
            sheetPass = GetSheetPassFor2DMarker(data);
            // The binding comes from the sheet without raycasts. If that gives nothing, it is
            // derived from the mapped camera, which also yields null when no mapping exists.
            if(binding == null) {
                binding = SceneBinding.GetBindFromSheetNoRaycasts(false, data.sheetDoc);
            }

            if(binding == null)
            {
                binding = GetBindFromVimIssueCamera(false, sceneCameraTransform);
            }
        }

        // The second argument is true here, whereas UserFinishedMarkerCreation passes whether the
        // issue was created on a sheet.
        if(pinData != null) {
            pinData.ApplyTo(markerData, true);
        }

        vim.Marker.CompareSheet compareSheet = null;
        if(compareDataP.HasValue) {
            compareSheet = CreateVimCompareSheet(compareDataP.Value);
        }
        // Assigned even when null, so an update without compare data clears a previous compare
        // sheet.
        markerData.compare_sheet = compareSheet;


        vim.Marker.Prop prop = null;
        bool changeProp = false;
        // The location prop is looked up only when a scene and a camera exist. The camera's target
        // is preferred over its position as the lookup point. Cancelling returns before the marker
        // data is saved.
        if(SceneBuilder.Instance != null && sceneCameraTransform != null)
        {
            var issuePos = sceneCameraTransform.IsExistTarget ? sceneCameraTransform.Target.ToV3() : sceneCameraTransform.Position.ToV3();
            var (resInfo, markerProp) = await GetIssueLocationIfEnabled(cancelToken, issuePos);
            if(resInfo.res == Result.Cancel)
                return;

            prop = markerProp;
            changeProp = true;
        }

        // Each part keeps its current value unless its change flag is set. Without sheet data, the
        // binding, camera and sheet are all kept.
        markerData.Set(changeBinding ? binding : markerData.bind3d,
            changeCamera ? sceneCameraTransform : markerData.Camera,
            markerData.Sectioncuts,
            changeSheetPass ? sheetPass : markerData.sheet,
            true,
            changeProp ? prop : markerData.prop);

        DisableScreenshot.Call();

        SendMarkup(markerData, markups, newIssueBackground, snapshot); // triggers api local changes
        // The markups are sent first and the marker change afterwards, as the inline note says.
        vim.Marker.api.Change(markerData, vim.SMarkerOperation.Src.Regular, false, false);

        // After saving, only the issue's selection is reapplied, with an immediate camera option.
        // The camera is not moved because refresh_view alone is applied.
        var viewOptions = new ApplyIssueView(IssueCameraOptions.IMMEDIATELY, IssueViewOptions.APPLY_ONLY_SELECTION);
        var setViewData = new SetViewFromMarkerData {viewOptions = viewOptions};

        await SetViewFromMarkerAsync(cancelToken, setViewData, issue);
    }

    /// <summary>
    /// Converts the viewer's compare mode settings into a mode and a parameter int. The offset
    /// points become a marker vector, paired with the revision pair.
    /// </summary>
    private static vim.Marker.CompareSheet CreateVimCompareSheet(SheetCompare.AllData compareData) {
        var revPair = compareData.sheet;

        MarkersHelper.ConvertCompareDataViewerToVim(compareData.viewProps.modeSettings, out int compareMode, out int cmpModeParam);

        vim.Marker.Vector2 offset = compareData.viewProps.offsetPoints.ToMrkrV2();
        var compareSheet = new vim.Marker.CompareSheet(revPair.nn, compareMode, cmpModeParam, offset);
        return compareSheet;
    }
    
    /// <summary>
    /// Saves an edit made in 3D. It needs a camera and a tree model and returns silently without
    /// either. Clash issues have isolation operations removed from the stored visual operations. A
    /// failed visual-operation or selection-name step returns before anything is saved.
    /// </summary>
    public async Task UserFinished3DMarkerUpdate(CancellationToken cancelToken, MarkerComponent issue, CameraTransform sceneCameraTransform, Vector3? issuePos, List<Markup> markups, issue.TextureInfo? newIssueBackground, ITextureObject snapshot) {
        var cam = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if(cam == null) {
            return;
        }
        if(SceneBuilder.Instance?.TreeModel == null) {
            return;
        }

        var markerData = issue.data;
        bool isClash = markerData.HasClashes();
        
        var (visualOps, resultInfo) = await GetCurrentVisualOperations(cancelToken, isClash, false);
        if(!resultInfo.IsOk) {
            return;
        }
        markerData.visual_operations = visualOps;

        var (selectedNames, treeModelResult) = await GetCurrentSelectionNamesForIssueSave(HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken));
        if(treeModelResult != SceneBuilder.TreeModelResult.OK) {
            return;
        }
        markerData.selectionNames = selectedNames;
        Bind3d binding = null;

        bool changeCamera = false;
        bool changeSheetPass = false;
        bool changeCutSections = false;

        var markerCamera = markerData.Camera;
        DebugLog("issue 3D update");

        // An explicit issue position becomes the new target. Otherwise a target stored on the
        // previous camera carries over to the new camera.
        if(sceneCameraTransform != null) {
            if(issuePos != null) {
                sceneCameraTransform.SetTarget(issuePos.Value.ToMrkrV3());
            }
            else if(markerCamera != null && markerCamera.IsExistTarget) {
                sceneCameraTransform.SetTarget(markerCamera.Target);
            }
        }
        changeCamera = true;

        SceneSheet sceneSheet = SceneSheet.Instance;
        vim.Marker.Sheet sheetPass = null;
        // When no sheet is visible in the scene, sheetPass stays null. A non-clash update then
        // clears the marker's sheet.
        if(sceneSheet.IsVisible()) {
            DebugLog("sheetPass from sheet in scene");
            sheetPass = GetSheetPassForSheetPalcedIn3D(sceneSheet);
        }

        DebugLog("markerData from local props");
        var cutPlanes = MarkersHelper.GetCurrentCut_VimPlanes();

        // A clash issue keeps its sheet and section cuts unless the current cut has exactly six
        // planes. Every other issue always takes the current cuts.
        if(isClash && cutPlanes.Count != 6) {
            DebugLog("don't change clash box to other type");
        }
        else {
            changeSheetPass = true;
            changeCutSections = true;
        }

        // Both binding helpers return null for clash issues, so a clash issue is saved with a null
        // binding.
        if(binding == null) {
            binding = GetBindFromCurrentSelection(issue.data.HasClashes());
        }

        if(binding == null) {
            binding = GetBindFromVimIssueCamera(isClash, sceneCameraTransform);
        }

        vim.Marker.Prop prop = null;
        bool changeProp = false;
        // The location prop is refreshed only when the issue allows location tag changes. A null
        // prop from the lookup clears the stored one.
        if(MarkersHelper.CanChangeLocationTagOnIssue(issue.data) && SceneBuilder.Instance != null && sceneCameraTransform != null) {
            var locationPos = sceneCameraTransform.IsExistTarget ? sceneCameraTransform.Target.ToV3() : sceneCameraTransform.Position.ToV3();
            var (resInfo, markerProp) = await GetIssueLocationIfEnabled(cancelToken, locationPos);

            if(resInfo.res == Result.Cancel)
                return;

            prop = markerProp;
            changeProp = true;
        }

        markerData.Set(binding,
            changeCamera ? sceneCameraTransform : markerCamera,
            changeCutSections ? cutPlanes : markerData.Sectioncuts,
            changeSheetPass ? sheetPass : markerData.sheet,
            true,
            changeProp ? prop : markerData.prop);

        SendMarkup(markerData, markups, newIssueBackground, new SnapshotAndPreview(snapshot, toJpg: true)); // triggers api local changes
        vim.Marker.api.Change(markerData, vim.SMarkerOperation.Src.Regular, false, false);
                
        DisableScreenshot.Call();

        // Same post-save step as the 2D path: only the selection is reapplied.
        var viewOptions = new ApplyIssueView(IssueCameraOptions.IMMEDIATELY, IssueViewOptions.APPLY_ONLY_SELECTION);
        var setViewData = new SetViewFromMarkerData { viewOptions = viewOptions };
        
        await SetViewFromMarkerAsync(cancelToken, setViewData, issue);
    }

    /// <summary>
    /// Copies the selected camera, retargets it at the new position and derives a binding from it.
    /// For clash issues the binding comes back null, so the existing binding is kept. The prop is
    /// passed as null. No API change call is made here.
    /// </summary>
    public void UserChangedIssuePosition(MarkerComponent issue, Vector3 newIssuePos) {
        Bind3d bind = null;

        var markerData = issue.data;
        var camera = issue.selectedData.Camera;
        vim.Marker.CameraTransform cameraTransform = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective,
            camera.Position, camera.Forward, camera.Up, camera.Fov, camera.ViewToWorldScale);

        cameraTransform.SetTarget(newIssuePos.ToMrkrV3());

        if(bind == null) {
            bind = GetBindFromVimIssueCamera(markerData.HasClashes(), cameraTransform);
        }

        markerData.Set(bind ?? markerData.bind3d, cameraTransform, markerData.Sectioncuts, markerData.sheet, true, null);
    }

    /// <summary>
    /// Builds creation data from an external request. When a scene is loaded, the request's
    /// selection operation (op 0) is applied before the selection names are read. A user cancel
    /// returns null. Any other non-OK names result continues without selection names.
    /// </summary>
    public async Task<MarkerComponent> UserFinishedExternalMarkerCreation(CancellationToken cancelToken, NN<IssueTemplateData> template, ITextureObject issueScreenshot, vim.Switchback.ToIssue_Request externalCadData, issue.TextureInfo? textureBackground, List<Markup> markups = null) {
        var creationData = new IssueCreateData {
            templateDataNN = template,
            issueScreenshot = new SnapshotAndPreview(issueScreenshot, toJpg: true),
            applyIssueView = true,
            externalCadData = externalCadData,
            textureBackground = textureBackground,
            markups = markups
        };

        if(externalCadData.VisualOperations != null && externalCadData.VisualOperations.Count > 0 ) {
            // Stored visual operations come straight from the request, whether or not a scene is
            // loaded.
            creationData.visual_operations = SceneBuilder.makeVisualOperationsStorage(externalCadData.VisualOperations);
        }

        if(SceneLoader.IsLoaded && SceneBuilder.Instance != null && externalCadData.VisualOperations != null) {
            var selectionOp = externalCadData.VisualOperations.Find(v => v.op == 0);
            if(selectionOp?.selection != null) {
                bool doingSelectionAsync = true;
                // The guard flag stops the token callback from cancelling tree model work once
                // this selection step has finished.
                cancelToken.Register(() => { if(doingSelectionAsync)  SceneBuilder.Instance?.TreeModel.RequestCancel(null); });

                var firstSelectionResult = await SceneBuilder.Instance.TreeModel.SetIsSelectedAsync(new ralveto.Project.Props5.Search.SmartSelectionCondition(selectionOp.selection), null);

                doingSelectionAsync = false;
                if(firstSelectionResult == SceneBuilder.TreeModelResult.UserCancel) {
                    return null;
                }

                var (selectedNames, treeModelResult) = await GetCurrentSelectionNamesForIssueSave(HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken), false, EntityID.Empty);
                if(treeModelResult == SceneBuilder.TreeModelResult.UserCancel) {
                    return null;
                }
                if(treeModelResult == SceneBuilder.TreeModelResult.OK) {
                    creationData.selectionNames = selectedNames;
                }
            }
        }

        return await UserFinishedMarkerCreation(cancelToken, creationData);
    }

    /// <summary>
    /// Returns next alone for an empty original; otherwise the two are joined with a newline.
    /// </summary>
    private string AddNextLine(string orig, string next) {
        if(string.IsNullOrEmpty(orig))
            return next;
        else
            return $"{orig}\n{next}";
    }

    /// <summary>
    /// The selection operation is the one whose Op is None. Every such operation is removed, then
    /// one built from the override is appended. With a null override, the selection operation is
    /// simply removed.
    /// </summary>
    private static void ReplaceSelectionOperation(List<VisualOperation> visualOperations, SceneBuilder.SmartSelection selectionOverride) {
        RemoveSelectionOP(visualOperations);
        AddSelectionOP(visualOperations, selectionOverride);
    }

    private static void RemoveSelectionOP(List<VisualOperation> visualOperations) {
        if(visualOperations != null) {
            visualOperations.RemoveAll(v => v.Op == SceneBuilder.VisualOperationEnum.None);
        }
    }

    private static void AddSelectionOP(List<VisualOperation> visualOperations, SceneBuilder.SmartSelection selectionOverride) {
        if(visualOperations != null && selectionOverride != null) {
            var selectionOp = VisualOperation.CreateNone(selectionOverride);
            visualOperations.Add(selectionOp);
        }
    }

    /// <summary>
    /// The hide-unloaded-links operation is appended first, and the selection operation is then
    /// moved to the end. The selection therefore finishes last even after that append.
    /// </summary>
    private static async Task<SceneBuilder.VisualOperationsPrepareForSaveResult> CheckAndPrepareOperationsForSave(CancellationToken cancelToken, List<VisualOperation> visualOperations) {
        AddHideUnloadedLinksVisualOP(visualOperations);
        MoveSelectionOperationToTheLastPlace(visualOperations);
        return await SceneBuilder.Instance.VisualOperationsPrepareForSaveToMarker(visualOperations, cancelToken);
    }

    /// <summary>
    /// Only the first None operation moves. Example: [None, Hide, Isolate] becomes [Hide, Isolate,
    /// None]. A list already ending with it is left alone.
    /// </summary>
    private static void MoveSelectionOperationToTheLastPlace(List<VisualOperation> visualOperations) {
        if(visualOperations != null) {
            var ind = visualOperations.FindIndex((vop) => { return vop.Op == SceneBuilder.VisualOperationEnum.None; });
            if(ind >= 0 && ind != visualOperations.Count - 1) {
                var selectionOP = visualOperations[ind];
                visualOperations.RemoveAt(ind);
                visualOperations.Add(selectionOP);
            }
        }
    }


    /// <summary>
    /// Logs and returns on a null list. Nothing is appended when the helper returns no operation.
    /// </summary>
    private static void AddHideUnloadedLinksVisualOP(List<VisualOperation> visualOperations) {
        if(visualOperations == null) {
            Debug.LogError("Exception: AddHideUnloadedLinksVisualOP unexpected null visualOperations list");
            return;
        }

        var hideLoadedLinks = HelperV5.GetVisualOperationToHideNotLoadedHeads();
        if(hideLoadedLinks != null) {
            visualOperations.Add(hideLoadedLinks);
        }
    }

    /// <summary>
    /// Camera sources are checked in a fixed priority: a sheet first, then an external request,
    /// then the live scene, and otherwise no camera. The sheet pass and the binding follow the same
    /// order. The marker is added to the API, mirrored locally, announced, and its view is
    /// optionally applied.
    /// </summary>
    public async Task<MarkerComponent> UserFinishedMarkerCreation(CancellationToken cancelToken, IssueCreateData creationData)  {
        // Clears the shared scratch list before use; it is cleared again before returning.
        idsForSelectionNameConversion.Clear();


        var data = creationData.templateDataNN.nn;
        var sceneCameraTransform = creationData.sceneCameraTransform;

        var requestedExternalData = creationData.externalCadData;
        var textureBackground = creationData.textureBackground;
        var sheetData = creationData.sheetData;
        var markups = creationData.markups;
        var compareData = creationData.compareData;
        var createdByHelper = creationData.createdByHelper;
        var issuePos = creationData.issuePos;

        string title = data.title ?? string.Empty;
        string creationMessage = $"Creating issue {title}";

        // logging is a constant false, so only the short creation message is built. DebugLog never
        // prints it.
        if(logging) {
            int notesCount = markups?.Count ?? 0;
            creationMessage = AddNextLine(creationMessage, $"external data: {requestedExternalData != null}"
                                                         + $" sheetData: {sheetData.HasValue}"
                                                         + $" markups: {notesCount} ");
        }

        Bind3d binding = null;

        vim.Marker.CameraTransform __3dCameraPos = null;
        bool createdOnTheSheet = sheetData.HasValue;

        if(createdOnTheSheet) {
            var sheet = sheetData.Value;
            // A sheet-created issue takes its binding from the sheet without raycasts. The camera
            // exists only when the sheet maps to 3D and a camera is available.
            binding = SceneBinding.GetBindFromSheetNoRaycasts(false, sheet.sheetDoc);
            var cam = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
            if(sheet.mappingData != null && cam != null) {
                var md = sheet.mappingData.Value;
                creationMessage = AddNextLine(creationMessage, $"Issue createdOnTheSheet and mapsOn3D");
                __3dCameraPos = GetSheet3dPos(cam, md.position3d, md.forward3d);
            }
            else {
                creationMessage = AddNextLine(creationMessage, $"Issue doesn't have any 3d position");
            }
        }
        else if(requestedExternalData != null) {
            if(requestedExternalData.Camera != null) {
                creationMessage = AddNextLine(creationMessage, $"Issue has external CAD camera 3d position");
                __3dCameraPos = new vim.Marker.CameraTransform(true, new vim.MarkerAPI.BindTransform(true), requestedExternalData.Camera);
                var vimCamera = __3dCameraPos;
                // A scale within 0.001 of 1 is treated as unset and replaced by the raw hit
                // distance, not divided by 3. Example: scale 1.0005 with a hit at 12 gives 12.
                if(Math.Abs(vimCamera.ViewToWorldScale - 1) < 0.001 && GetViewDistance(vimCamera.Position.ToV3(), vimCamera.Forward.ToV3(), out var distance)) {
                    vimCamera.SetViewToWorldScale(distance);
                }
            }
            else {
                creationMessage = AddNextLine(creationMessage, $"Issue external marker doesn't have camera");
            }
        }
        else if(SceneBuilder.Instance != null) {
            // Falls back to raycasting the live camera when the caller did not supply a transform.
            // An explicit issuePos becomes the target.
            if(sceneCameraTransform==null) {
                Debug.LogError("CameraTransform should be provided");
                sceneCameraTransform = RaycastAndGetVimCameraTransform();
            }
            if(sceneCameraTransform != null) {
                creationMessage = AddNextLine(creationMessage, $"Issue camera 3d position from current viewer scene");
                __3dCameraPos = sceneCameraTransform;
                if(issuePos != null) {
                    __3dCameraPos.SetTarget(issuePos.Value.ToMrkrV3());
                }
            }
            else {
                Debug.LogError("CameraTransform should be provided");
            }
        }
        else {
            creationMessage = AddNextLine(creationMessage, $"Issue doesn't have any 3d position");
        }

        vim.Marker.Prop prop = null;

        // The location lookup uses the target when present, otherwise the camera position.
        // Cancelling returns null before anything reaches the API.
        if(SceneBuilder.Instance != null && __3dCameraPos != null) {
            var issuePos3 = __3dCameraPos.IsExistTarget ? __3dCameraPos.Target.ToV3() : __3dCameraPos.Position.ToV3();
            var (resInfo, markerProp) = await GetIssueLocationIfEnabled(cancelToken, issuePos3);

            if(resInfo.res == Result.Cancel)
                return null;

            prop = markerProp;
        }

        vim.Marker.Snapshot snaphot = null;
        // The background texture is encoded with a preview, and its etype is stored as the
        // snapshot's type.
        if(textureBackground != null) {
            var bytescreenshot = new SnapshotAndPreview(textureBackground.Value.texture, false, true);
            Debug.LogWarning("bytes screenshot: " + (bytescreenshot.Snapshot.Length / 1024) + " KB");

            var ms = new System.IO.MemoryStream(bytescreenshot.Snapshot);
            var msp = new System.IO.MemoryStream(bytescreenshot.Preview);
            snaphot = new vim.Marker.Snapshot("snapshot.jpg", ms, msp, (int)textureBackground.Value.etype);
        }
                
                
        SceneSheet sceneSheet = SceneSheet.Instance;
        vim.Marker.Sheet sheetPass = null;
        // Mirrors the camera priority: the sheet the issue was created on, then the external
        // request's sheet, then a sheet visible in the scene.
        if(createdOnTheSheet) {
            creationMessage = AddNextLine(creationMessage, $"sheetPass from viewer existing Sheet");
            sheetPass = GetSheetPassFor2DMarker(sheetData.Value);
        }
        else if(requestedExternalData != null) {
            if(requestedExternalData.Sheet != null) {
                creationMessage = AddNextLine(creationMessage, $"sheetPass from external CAD sheet");
                sheetPass = new vim.Marker.Sheet(true, new vim.MarkerAPI.BindTransform(true), requestedExternalData.Sheet);
            }
        }
        else if(sceneSheet.IsVisible()) {
            creationMessage = AddNextLine(creationMessage, $"sheetPass from sheet in scene");
            sheetPass = GetSheetPassForSheetPalcedIn3D(sceneSheet);
        }

        string userEmail = services.AccountController.Instance.UserEmail;
        vim.Marker markerData;
        int activeObjectsCount;
        // The external path takes the GUID, reporter and section cuts from the request. Guid.Parse
        // throws on a malformed GUID string. The binding is tried from the request's link, then
        // the current selection, then the camera.
        if(requestedExternalData != null) {
            activeObjectsCount = SceneBuilder.Instance?.TreeModel.CountSelected ?? 0;

            if(binding==null) {
                binding = GetBindFromExternalData(requestedExternalData);
            }

            if(binding==null) {
                binding = GetBindFromCurrentSelection(false);
            }

#pragma warning disable CS0618 // Type or member is obsolete
            if(binding==null) {
                binding = GetBindFromVimIssueCamera(false, __3dCameraPos);
            }
#pragma warning restore CS0618 // Type or member is obsolete

            markerData = new vim.Marker(new vim.Marker.NewArgs {
                GUID = System.Guid.Parse(requestedExternalData.Guid),
                title = title,
                reporter = requestedExternalData.Reporter, // external clients should always have valid reporter
                bind3d = binding,
                camera = __3dCameraPos,
                snapshot = snaphot,
                sectioncuts = requestedExternalData.SectionCuts?.ConvertAll((sectionCut) => { return new vim.Marker.Plane(sectionCut); }),
                sheet = sheetPass,
                markups = markups,
                prop = prop
            });

        }
        else {
            // Sheet-created issues get an empty cut list; all others take the current scene cuts.
            // The reporter is the signed-in user.
            var cutPlanes = createdOnTheSheet ? new List<vim.Marker.Plane>() : MarkersHelper.GetCurrentCut_VimPlanes();
            activeObjectsCount = SceneBuilder.Instance?.TreeModel.CountSelected ?? 0;
#pragma warning disable CS0618 // Type or member is obsolete
            if(binding == null) {
                binding = GetBindFromCurrentSelection(false);
            }

            if(binding == null) {
                binding = GetBindFromVimIssueCamera(false, __3dCameraPos);
            }
#pragma warning restore CS0618 // Type or member is obsolete

            markerData = new vim.Marker(new vim.Marker.NewArgs {
                title = title,
                reporter = userEmail,
                bind3d = binding,
                camera = __3dCameraPos,
                snapshot = snaphot,
                sectioncuts = cutPlanes,
                sheet = sheetPass,
                markups = markups,
                prop = prop
            });
        }
        // Assigned after construction. Fields left unset in creationData write null into the
        // marker.
        markerData.visual_operations = creationData.visual_operations;
        markerData.selectionNames = creationData.selectionNames;

        if(compareData!=null) {
            markerData.compare_sheet = CreateVimCompareSheet(compareData.Value);
        }

        // Applied after construction, so template values such as Reporter or Assignee override
        // what the constructor set.
        ApplyTemplateDataToVimMarker(data, createdOnTheSheet, userEmail, markerData);

        // An issue counts as a stamp when its StampAbbr is non-empty.
        bool isStamp = !string.IsNullOrEmpty(markerData.StampAbbr);

        creationMessage = AddNextLine(creationMessage, $"createdByHelper: {createdByHelper}");
        creationMessage = AddNextLine(creationMessage, $"IsStamp: {isStamp}");


        DebugLog(creationMessage);

        {
            // One statistics record per creation, with every flag written as "true" or "false"
            // text.
            Dictionary<string, string> stats = new Dictionary<string, string>();
            stats["CreatedFromCAD"] = (requestedExternalData != null ? "true" : "false");
            stats["CreatedOn2D"] = (sheetPass != null && !sheetPass.Is3d ? "true" : "false");
            stats["Has3DCamera"] = (__3dCameraPos != null ? "true" : "false");
            stats["HasTexture"] = (snaphot != null ? "true" : "false");
            stats["Markups"] = (markups?.Count ?? 0).ToString();
            stats["SheetIn3D"] = (sheetPass != null && sheetPass.Is3d ? "true" : "false");
            stats["highlighted"] = activeObjectsCount.ToString();
            stats["IsStamp"] = (isStamp ? "true" : "false");
            stats["CreatedFromCopy"] = (createdByHelper == CreatedByHelper.COPY ? "true" : "false");
            stats["CreatedFromRecent"] = (createdByHelper == CreatedByHelper.RECENT ? "true" : "false");
            stats["CreatedFromMultiStamp"] = (createdByHelper == CreatedByHelper.MULTI_STAMP ? "true" : "false");
            Statistics.AddStat(StatActionType.TaskCreation, stats);
        }

        // With a screenshot, the marker is added together with a first markup comment. That
        // comment names the marker's background snapshot and its type, or null and 0 when there is
        // no snapshot.
        if(creationData.issueScreenshot != null) {
            var snapshot = creationData.issueScreenshot;

            var markerSnapshoot = markerData.GetSnapshot();
            var backgroundName = markerSnapshoot?.Filename;
            int backgroundType = markerSnapshoot?.sub_markups_type ?? 0;

            var newMarkupComment = CreateMarkupComment(snapshot, markups, backgroundName, backgroundType);

            vim.Marker.api.Add(markerData, newMarkupComment, vim.SMarkerOperation.Src.Regular);
        }
        else {
            vim.Marker.api.Add(markerData);
        }

        // Adds the component locally right after the API add. If the API later reports the same
        // GUID, API_HandleMarkersAdded raises a change instead of creating a duplicate.
        MarkerComponent newIssue = CreateInnerIssue(markerData);
        DisableScreenshot.Call();

        OnMarkerCreatedByUser?.Invoke(newIssue);

        // Optionally reapplies only the selection, with an immediate camera option, before
        // returning.
        if(creationData.applyIssueView) {
            var viewSetup = new SetViewFromMarkerData { viewOptions = new ApplyIssueView(Markers2.IssueCameraOptions.IMMEDIATELY, Markers2.IssueViewOptions.APPLY_ONLY_SELECTION)};
            await SetViewFromMarkerAsync(cancelToken, viewSetup, newIssue);
        }

        idsForSelectionNameConversion.Clear();
        return newIssue;
    }

    /// <param name="cancelToken"> The same cancel token of the selection operation that this async method also uses </param>
    /// <param name="isOverrideSelection"> Allows to override the selection from the viewer with some other selection. Used when selection is incomplete.</param>
    public static async Task<(vim.SMarker.VisualOperations visual_operations, vim.Marker.SelectionNames selectionNames)?> GetCurrentVisualOpsAndSelectionData(CancellationToken cancelToken, bool isOverrideSelection = false, ralveto.Project.Props5.EntityID selectionOverrideId = default, bool addIsolateSelectionInTransparencyOperation = false) {
        // Returns null as soon as either step fails. Otherwise both results are paired.
        var opsPair = await GetCurrentVisualOperationsForIssueSave(cancelToken, isOverrideSelection, selectionOverrideId, addIsolateSelectionInTransparencyOperation);
        if(!opsPair.resultInfo.IsOk) {
            return null;
        }
        var namesAndResult = await GetCurrentSelectionNamesForIssueSave(HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken), isOverrideSelection, selectionOverrideId);

        if(namesAndResult.Item2 != SceneBuilder.TreeModelResult.OK) {
            return null;
        }
        return (opsPair.visual_operations, namesAndResult.Item1);
    }
    
    public static async Task<(vim.SMarker.VisualOperations visual_operations, ResultInfo resultInfo)> GetCurrentVisualOperations(CancellationToken cancelToken, bool removeIsolation, bool removeSelection) {
        // Without a tree model the result is (null, OK), which callers treat as success with no
        // operations.
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if(treeModel != null) {
            var operations = treeModel.GetVisualOperations();
            if(removeIsolation) {
                HelperV5.RemoveIsolateOperations(operations);
            }

            if(removeSelection) {
                HelperV5.RemoveSelectOperations(operations);
            }
            var result = await CheckAndPrepareOperationsForSave(cancelToken, operations);
            return (result.visual_operations, result.resInfo);
        }

        return (null, new ResultInfo(Result.OK));
    }


    /// <summary>
    /// Same as GetCurrentVisualOperations, except that the selection can be replaced by a single
    /// entity and an isolate-in-transparency operation can be placed first.
    /// </summary>
    public static async Task<(vim.SMarker.VisualOperations visual_operations, ResultInfo resultInfo)> GetCurrentVisualOperationsForIssueSave(CancellationToken cancelToken, bool isOverrideSelection, ralveto.Project.Props5.EntityID selectionOverrideId, bool addIsolateSelectionInTransparencyOperation) {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if(treeModel != null) {
            var operations = treeModel.GetVisualOperations();
            if(isOverrideSelection) {
                var selectionOverride = HelperV5.GetSelection(selectionOverrideId);
                Markers2.ReplaceSelectionOperation(operations, selectionOverride);
            }

            // The isolate-in-transparency operation is built from the current selection
            // operation's entities and placed first. Nothing is added when no selection operation
            // exists.
            if(addIsolateSelectionInTransparencyOperation) {
                var selectionOp = operations.Find(vop => vop.Op == SceneBuilder.VisualOperationEnum.None);
                if(selectionOp != null) {
                    var op = SceneBuilder.VisualOpData.DefaultIsolateInTransparency();
                    HelperV5.RemoveIsolationAndPlaceAsFirst(VisualOperation.SafeCreate(selectionOp.Selection, op), operations);
                }
            }

            var result = await CheckAndPrepareOperationsForSave(cancelToken, operations);
            amazon.lib.Log.Write("VisualOperationsPrepareForSaveToMarker result:" + result.resInfo.ToString());
            return (result.visual_operations, result.resInfo);
        }

        return (null, new ResultInfo(Result.OK));
    }

    ///<summary> Returns selected items from the viewer, intended to be used when creating markers and switchbacks. </summary>
    ///<returns> Returns a tuple. First item is a list of names. Second item is the result code.
    ///<para> Returns null and an OK result if the number of selected items exceeds <see cref="MAX_SELECTED_NAMES"/>. This is because the viewer is unlikely to be able to restore such a large selection. Use the visual operations for this case. </para>
    ///<para> Returns selected names and an OK result if the operation succeeded. </para>
    ///</returns>
    /// <param name="cancelToken"> The same cancel token of the selection operation that this async method also uses </param>
    public static async Task<(vim.Marker.SelectionNames selectedNames, SceneBuilder.TreeModelResult resultCode)> GetCurrentSelectionNamesForIssueSave(CancelToken cancelToken) {
        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null) {
            
            vim.Marker.SelectionNames selectedNames = null;
            // Exactly 256 selected items still get names. PrepareForSaveAsync's result is passed
            // through unchanged.
            if(model.CountSelected <= MAX_SELECTED_NAMES) {
                selectedNames = GetCurrentSelectionNames();
                var prepareForSaveResult = await model.PrepareForSaveAsync(selectedNames, cancelToken);
                return (selectedNames, prepareForSaveResult);
            }
            
            return (selectedNames, SceneBuilder.TreeModelResult.OK);
        }

        return (null, SceneBuilder.TreeModelResult.OK);
    }

    /// <summary>
    /// With an override, names are built for that single entity. Otherwise the current selection
    /// path is used. A non-OK result is logged and returned with whatever names exist.
    /// </summary>
    public static async Task<(vim.Marker.SelectionNames selectedNames, SceneBuilder.TreeModelResult resultCode)> GetCurrentSelectionNamesForIssueSave(CancelToken cancelToken, bool isOverrideSelection, ralveto.Project.Props5.EntityID selectionOverrideId) {
        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null) {
            vim.Marker.SelectionNames selectedNames = null;
            SceneBuilder.TreeModelResult result;
            if(isOverrideSelection) {
                selectedNames = Markers2.GetSelectionNames(selectionOverrideId);
                result = await model.PrepareForSaveAsync(selectedNames, cancelToken);
            }
            else {
                var (namesList, namesResult) = await GetCurrentSelectionNamesForIssueSave(cancelToken);
                selectedNames = namesList;
                result = namesResult;
            }

            if(result != SceneBuilder.TreeModelResult.OK) {
                Debug.LogError($"PrepareForSaveAsync selected names: {result}");
            }
            return (selectedNames, result);
        }

        return (null, SceneBuilder.TreeModelResult.OK);
    }

    /// <summary>
    /// Looks up the location prop only when the rights helper allows it. Otherwise it returns OK
    /// with a null prop, which the update paths then store, clearing the prop.
    /// </summary>
    public static async Task<(ResultInfo, vim.Marker.Prop)> GetIssueLocationIfEnabled(CancellationToken cancellationToken, Vector3 pos) {
        if(ClashTestsRightsHelper.IsEvvirelPlusEnabledOrLocalProject()) {
            var (resInfo, prop) = await SceneBuilder.Instance.FillMarkerProp(cancellationToken, pos);
            return (resInfo, prop);
        }
        return (new ResultInfo(Result.OK, null, null), null);
    }

    /// <summary>
    /// Do not use for conversion of selected names operation within the viewer. Use <see cref="GetCurrentSelectionNamesForIssueSave"/> for this.
    /// </summary>
    private static vim.Marker.SelectionNames GetCurrentSelectionNames() {
        // Fills the scratch list with every selected entity, from index 0 up to CountSelected.
        return GetSelectionNames((list) => {
            var m = SceneBuilder.Instance?.TreeModel; 
            if (m != null) {
                m.GetSelected(list, 0, m.CountSelected);
            }
        });
    }

    /// <summary>
    /// Builds names for just the given entity.
    /// </summary>
    private static vim.Marker.SelectionNames GetSelectionNames(EntityID selectionOverride) {
        return GetSelectionNames((list) => { list.Add(selectionOverride); });
    }

    /// <summary>
    /// Every id yields one name. ATIDs are fetched only until 32 non-empty ones have been
    /// collected, and empty ATIDs do not use up that budget. Example: 40 ids that all have ATIDs
    /// leave the last 8 names with empty ATIDs. Returns null without a tree model.
    /// </summary>
    private static vim.Marker.SelectionNames GetSelectionNames(Action<List<EntityID>> FillEntityIds) {
        var m = SceneBuilder.Instance?.TreeModel;
        if(m != null) {
            idsForSelectionNameConversion.Clear(); 
            FillEntityIds.Invoke(idsForSelectionNameConversion);
            var names = new List<vim.Marker.SelectionName>(idsForSelectionNameConversion.Count);
            int IDsInSelectedNamesCount = 0;
            foreach(var id in idsForSelectionNameConversion) {
                string evvirelName = m.GetEvvirelName(id);

                string atid = string.Empty;
                if(IDsInSelectedNamesCount < MAX_SELECTED_ATIDS) {
                    atid = m.GetATID(id);
                    if(!string.IsNullOrEmpty(atid)) {
                        ++IDsInSelectedNamesCount;
                    }
                }

                names.Add(new vim.Marker.SelectionName(evvirelName, atid, id));
            }

            return new vim.Marker.SelectionNames(names);
        }
        return null;
    }

    /// <summary>
    /// Resolves the sheet document by UUID, then the project revision by its UUID. A CDE file is
    /// added only when the link's provider matches a known CDE. Returns null when the sheet or
    /// revision is missing.
    /// </summary>
    public static SheetRevision TryGetRevisionByVimData(vim.Marker.SheetRevision revision) {
        SheetRevision sheetCompare = null;
        if(revision != null) {
            var sheetNN = GeneralHelper.CreateNN(SheetsHelper.GetSheetDocByUUID(revision.uuid));
            if(sheetNN.HasValue) {
                var sheet = sheetNN.Value;
                var projectRevisionNN = GeneralHelper.CreateNN(sheet.nn.Revisions().Find(pr => pr?.uuid == revision.project_revision_uuid));
                if(projectRevisionNN.HasValue) {
                    ISheetCdeRevision sheetCdeRevision = null;
                    var cdeLink = revision.cde_link;
                    if(cdeLink != null) {
                        int cdeIndex = CdeHelper.CDEs.FindIndex(cde => cde.nn.Provider() == cdeLink.Provider);
                        if(cdeIndex >= 0) {
                            var file = CdeHelper.CDEs[cdeIndex].nn.TryCreateFile(cdeLink);
                            sheetCdeRevision = new SheetCdeRevizion(file);
                        }
                    }
                    sheetCompare = new SheetRevision(sheet, projectRevisionNN.Value, sheetCdeRevision);
                }
            }
        }
        return sheetCompare;
    }

    /// <summary>
    /// Returns null for clash issues. Otherwise it binds to the lowest head with the most selected
    /// children, keeping the first on ties. Example: heads with 3, 5 and 5 selected children pick
    /// the first head with 5. The fallback is the first selected head among all heads.
    /// </summary>
    private static Bind3d GetBindFromCurrentSelection(bool hasClash) {
        if(hasClash == true) {
            return null;
        }

        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null && model.CountSelected > 0) {
            EntityID? maxSelectedHead = null;
            // Starts at int.MinValue; the > 0 check keeps heads with no selected children out.
            int maxSelectedCount = int.MinValue;
            foreach(var head in HelperV5.GetAllLowestHeads()) {
                var selectionInhead = model.GetAllSelectedChildrenCount(head);
                if(selectionInhead > 0 && selectionInhead > maxSelectedCount) {
                    maxSelectedCount = selectionInhead;
                    maxSelectedHead = head;
                }
            }

            if(maxSelectedHead != null) {
                return SceneBinding.CreateBind(maxSelectedHead.Value);
            }

            foreach(var head in HelperV5.GetAllHeads()) {
                if(model.GetIsSelected(head)) {
                    return SceneBinding.CreateBind(head);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Restores the request's link into entities and binds to the last element of the first
    /// entity's path. Returns null when there is no link, no tree model or no restored entity.
    /// </summary>
    private Bind3d GetBindFromExternalData(vim.Switchback.ToIssue_Request externalCadData) {
        if(externalCadData.SwitchbackLink == null) {
            return null;
        }
        var item = externalCadData.SwitchbackLink.LIIL;
        var model = SceneBuilder.Instance?.TreeModel;
        if(model == null) {
            return null;
        }
        var list = new List<EntityID>();
        model.Restore(item, list);

        if(list.Count == 0) {
            return null;
        }

        var path = model.GetPath(list[0]);
        return SceneBinding.CreateBind(path.Last());
    }

    /// <summary>
    /// Returns null for clash issues, when no scene is loaded or when there is no camera. The
    /// anchor point is the target when present, otherwise the camera position.
    /// </summary>
    private Bind3d GetBindFromVimIssueCamera(bool hasClash, vim.Marker.CameraTransform cameraTransform) {
        if(hasClash == true) {
            return null;
        }

        if(SceneLoader.IsLoaded && cameraTransform != null) {
            var wrap = new SceneBinding(cameraTransform.IsExistTarget ? cameraTransform.Target.ToV3() : cameraTransform.Position.ToV3(),
                cameraTransform.Position.ToV3(),
                cameraTransform.Forward.ToV3());

            var bind = wrap.GetBind();

            if(bind != null) {
                DebugLog("bind found by camera: " + bind.SceneId);
            }

            return bind;
        }
        return null;
    }

    /// <summary>
    /// The 2D view fields are zeroed, because only the port id, the container's world position and
    /// is3d = true matter for a sheet placed in 3D. The aspect is width divided by height.
    /// </summary>
    private vim.Marker.Sheet GetSheetPassForSheetPalcedIn3D(SceneSheet sheet3d) {
        bool is3d = true;
        var ssheet = sheet3d.currentSSheet;
        Vector2 sheetSize = SheetsHelper.GetSheetSize(ssheet);
        return new vim.Marker.Sheet(ssheet.name, ssheet.number, ssheet.id, ssheet.guid,
            Vector2.zero.ToMrkrV2(), 0f, Vector2.zero.ToMrkrV2(),
            sheet3d.sheetPort.Id, sheet3d.GetSheetContainer().position.ToMrkrV3(), is3d,
            sheetSize.x / sheetSize.y, sheet3d.currentSheetDoc.UUID);
    }

    /// <summary>
    /// The port id is empty without mapping data, and the aspect is 0 when the sheet has no
    /// outline. Without an SSheet, the document name, id 0 and aspect 1 are used. position3d is
    /// always zero for 2D markers.
    /// </summary>
    private vim.Marker.Sheet GetSheetPassFor2DMarker(SheetMarkerData sheetData) {
        var sheetDoc = sheetData.sheetDoc;
        var ssheet = sheetDoc.sheet;
        string portId = sheetData.mappingData.HasValue ? sheetData.mappingData.Value.portId : "";
        bool is3d = false;
        if(ssheet != null) {
            DebugLog("has SSheet");
            float aspect = 0f;
            if(ssheet.outline != null) {
                Vector2 sheetSize = SheetsHelper.GetSheetSize(ssheet);
                aspect = sheetSize.x / sheetSize.y;
            }
            return CreateVimMarkerSheet(ssheet.name, ssheet.number, ssheet.id, ssheet.guid, sheetData.viewCenter, sheetData.viewZoom, sheetData.markerPosSheet,
                portId, default(Vector3), is3d, aspect, sheetDoc.UUID, sheetData.sheetRevision);
        }

        DebugLog("no SSheet");
        return CreateVimMarkerSheet(ProjectHelper.Name(sheetDoc), "TODO number", 0, null, sheetData.viewCenter, sheetData.viewZoom, sheetData.markerPosSheet,
            portId, default(Vector3), is3d, 1f, sheetDoc.UUID, sheetData.sheetRevision);
    }

    /// <summary>
    /// With a revision, the marker sheet is built from the revision. Otherwise it is built from the
    /// document UUID; all other arguments are the same.
    /// </summary>
    private vim.Marker.Sheet CreateVimMarkerSheet(string name, string number, int id, string guid, Vector2 viewCenter, float viewScale, Vector2 viewMarker, string portId, Vector3 position3d, bool is3d, float aspect, string UUID, vim.Marker.SheetRevision revision) {
        if(revision != null) {
            return new vim.Marker.Sheet(name, number, id, guid, viewCenter.ToMrkrV2(), viewScale, viewMarker.ToMrkrV2(), portId, position3d.ToMrkrV3(), is3d, aspect, revision);
        }
        return new vim.Marker.Sheet(name, number, id, guid, viewCenter.ToMrkrV2(), viewScale, viewMarker.ToMrkrV2(), portId, position3d.ToMrkrV3(), is3d, aspect, UUID);
    }

    /// <summary>
    /// When the view direction lies within about 45.6 degrees of vertical (|dot| &gt;= 0.7), the
    /// defaults forward = right and up = up are used. Otherwise forward is the view direction and
    /// up is perpendicular to it, pointing upward. Example: view (0,0,1) gives up (0,1,0).
    /// </summary>
    private vim.Marker.CameraTransform GetSheet3dPos(Camera cam, Vector3 position3d, Vector3 forward3d) {
        Vector3 forward = Vector3.right;
        Vector3 up = Vector3.up;
        Vector3 viewDir = forward3d.normalized;
        if(Mathf.Abs(Vector3.Dot(viewDir, Vector3.up)) < 0.7f) {
            up = Vector3.Cross(Vector3.Cross(viewDir, Vector3.up), viewDir);
            if(up.y < 0f) {
                up *= -1f;
            }
            up.Normalize();
            forward = viewDir;
        }
        return new vim.Marker.CameraTransform(position3d.ToMrkrV3(), forward.ToMrkrV3(), up.ToMrkrV3(), cam.fieldOfView);
    }


    /* ISSUE TOOL */

    public static void ApplyTemplateDataToVimMarker(IssueTemplateData templateData, bool createdOnTheSheet, string userEmail, vim.Marker markerData) {
        // Non-null template fields override the marker's values. Watchers are replaced by the
        // creator, the assignee and the template watchers, with duplicates dropped. Example: user
        // u, assignee a and watchers [a,b] give {u,a,b}; HashSet order is not guaranteed. Tags are
        // copied into a new list.
        if(templateData.pinData != null) {
            templateData.pinData.ApplyTo(markerData, createdOnTheSheet);
        }
        else if(createdOnTheSheet) {
            Debug.LogError("not supported");
        }

        if(templateData.Assignee != null)
            markerData.Assigned = templateData.Assignee;

        if(templateData.Reporter != null)
            markerData.Reporter = templateData.Reporter;

        if(templateData.Priority != null)
            markerData.Priority = templateData.Priority.Value;

        if(templateData.Deadline != null)
            markerData.Deadline = templateData.Deadline.Value;

        if(templateData.IsPublic != null)
            markerData.Visibility = templateData.IsPublic.Value ? VisibilityEnum.All : VisibilityEnum.Watchers;

        if(templateData.Tags != null)
            markerData.Tags = new List<string>(templateData.Tags);

        HashSet<string> watchers = new HashSet<string> {
            userEmail
        };
        if(templateData.Assignee != null)
            watchers.Add(templateData.Assignee);

        if(templateData.Watchers != null)
            templateData.Watchers.ForEach((w) => { watchers.Add(w); });

        markerData.Watchers = watchers.ToList();
    }


    public MarkerComponent CreateInnerIssue(vim.Marker markerData) {
        // creatying marker
        var markerComponent = CreateMarkerByData(markerData);
        // No API call happens here; the caller must already have added markerData to the API.
        markers.Add(markerComponent);

        AddMarkersInternal(new List<MarkerComponent> { markerComponent });

        return markerComponent;
    }

    /// <summary>
    /// Each ray is forward tilted by angleDeg around the right axis, then spun around forward by
    /// i*360/raysCount degrees. Example: 8 rays sit at 0, 45, ... 315 degrees. The first hit sets
    /// distance and returns true.
    /// </summary>
    private static bool RaysInCone(Vector3 position, Vector3 forward, int raysCount, float angleDeg, out float distance) {
        distance = 0;
        Vector3 rigth = SceneBinding.FindRight(forward);

        Quaternion q = Quaternion.AngleAxis(angleDeg, rigth); // offset from forward vector to right

        DebugLog(raysCount + " RaysInCone around " + forward);

        for(int i = 0; i < raysCount; i++) {
            float angOffsetAroundforwardVector = i * 360f / raysCount;

            var dir = q * forward;
            dir = Quaternion.AngleAxis(angOffsetAroundforwardVector, forward) * dir; // rotation around forward vector

            RaycastHit hit;
            if(UnityHelpers.Raycast(new Ray(position, dir), out hit, true)) {
                DebugLog("hit: " + hit.distance);
                distance = hit.distance;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Constant false, so DebugLog never prints.
    /// </summary>
    static bool logging => false;

    private static void DebugLog(string str)
    {
        if(logging)
            Debug.LogWarning(str);
    }

    private static ToggleIssueModes issueModes
    {
        get
        {
            return ToggleIssueModes.Instance;
        }
    }

    /// <summary>
    /// Snapshots the selected issue and clash, raises the event (listeners may change the
    /// selection), then compares. In markup mode with clash mode requested and a scene available,
    /// the issue opens in 3D. In 3D mode the camera flies only when the issue itself changed.
    /// </summary>
    public void MarkerClashGroupIconClickedInGUI(MarkerComponent component, bool openClashMode) {
        var il = Singleton<GUIMarkersList>.Instance;
        var prevIssue = il.selectedIssueElem;
        ui.clashgroup.ClashModel prevSelectedClash = il.selectedClash;
        OnMarkerClashGroupIconClickedInGUI?.Invoke(component, openClashMode);
        bool issueChanged = prevIssue != Singleton<GUIMarkersList>.Instance.selectedIssueElem;
        bool clashChanged = prevSelectedClash != Singleton<GUIMarkersList>.Instance.selectedClash;

        if(issueChanged || clashChanged) {
            if(openClashMode && issueModes.current == ToggleIssueModes.Mode.ModeMarkup && LoadedProject.HasScene()) {
                OpenIn3D(component, il.selectedClashId);
            }
            else if(issueModes.current == ToggleIssueModes.Mode.Mode3D) {
                if(issueChanged) {
                    SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.ViewByLockAndCameraFly());
                }
            }
        }
    }

    public void MarkerDoubleClickedInGUI(MarkerComponent component) {
        // Switchback without a clash id, then the double-click event.
        SwitchbackHelper.SwitchbackIssue(component.selectedData, null, true);
        if(OnMarkerDoubleClickedInGUI != null)
            OnMarkerDoubleClickedInGUI(component);
    }

    #region ClashList
    /// <summary>
    /// Flies to a point 9 units back from the clash centre, along the line from the current camera.
    /// The switchback callback runs after the flight with a fresh raycast camera. Example: camera
    /// at (0,0,0) and centre (0,0,20) gives position (0,0,11). Without a scene or a centre, or with
    /// the camera exactly at the centre, the callback runs at once.
    /// </summary>
    public void ClashDoubleClickedInGUI(MarkerComponent component, ClashPair clashId)
    {
        Action callback = () => {
            var camera = RaycastAndGetVimCameraTransform();
            SwitchbackHelper.SwitchbackIssue(component.selectedData, clashId, true, camera);
        };

        bool focusedOnClash = false;
        if(SceneLoader.IsLoaded) {
            var camera = UnityHelpers.Camera3d;
            var clashPos = MarkersHelper.GetClashItemCenter(component.data, clashId);
            if(clashPos != null) {
                var clashCenter = clashPos.Value;
                var cameraPos = camera.transform.position;
                if(clashCenter != cameraPos) {
                    float distance = 9f;
                    var forward = (clashCenter - cameraPos).normalized;
                    var up = AdvancedCamera.CalculateUp(forward);
                    var pos = clashCenter - forward * distance;

                    // The move is instant when the tracker is hidden or not in 3D mode, and
                    // animated otherwise.
                    bool immediately = !Singleton<IssueTrackerScreen>.Instance.Visible || issueModes.current != ToggleIssueModes.Mode.Mode3D;
                    focusedOnClash = true;
                    Singleton<AdvancedCamera>.Instance.FlyCamera(pos, forward, up, immediately, callback);
                }
            }
        }
        if(!focusedOnClash) {
            callback();
        }
    }
    #endregion

    #region MarkerClicks

    /// <summary>
    /// Ignored while markers are disabled. Non-clash bubbles, and any bubble on the map screen, fly
    /// the camera. Clash bubbles in the scene only reapply the view and leave the camera in place.
    /// </summary>
    public void HandleMarkerMouseDown(SceneIssueBase gObj) {
        if(!IsMarkersEnabled())
            return;

        var component = gObj.issue;
        if(component != null) {
            ApplyIssueView? defaultOption;
            if(!gObj.IsClash() || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
                defaultOption = ApplyIssueView.ViewByLockAndCameraFly();
            }
            else {
                defaultOption = ApplyIssueView.OnlyViewByLock();
            }
            HandleMarkerMouseDown(component, defaultOption);
        }
    }
    /// <summary>
    /// Matches on the selected data's Id. Returns false when markers are disabled or no marker has
    /// that id.
    /// </summary>
    public bool SimulateMarkerClick(int issueId) {
        if(!IsMarkersEnabled())
            return false;

        var issue = markers.Find(m => m.selectedData.Id == issueId);
        if(issue != null) {
            OpenIssue(issue, ApplyIssueView.ViewByLockAndCameraFly());
            return true;
        }
        return false;
    }

    /// <summary>
    /// VR always keeps the default. Outside VR, a visible tracker not in 3D mode returns null,
    /// meaning no view is applied.
    /// </summary>
    public static ApplyIssueView? GetViewOptionsFromIssueClick(IssueClick clickData, ApplyIssueView? defaultChoise) {
        if(VRManager.VRForced) {
            return defaultChoise;
        }
        else {
            var issueTracker = Singleton<IssueTrackerScreen>.Instance;

            if(issueTracker.Visible && issueModes.current != ToggleIssueModes.Mode.Mode3D) {
                return null;
            }
            return defaultChoise;
        }
    }

    public void MarkerClicked(IssueClick clickData, ApplyIssueView? defaultOption = null) {
        // Listeners run first, so the selection in GUIMarkersList is updated before
        // SetCurrentMarkerView_WithBlockerUI reads it.
        OnMarkerClicked?.Invoke(clickData);

        var viewOptions = GetViewOptionsFromIssueClick(clickData, defaultOption);
        if(viewOptions != null) {
            SetCurrentMarkerView_WithBlockerUI(viewOptions.Value);
        }
    }

    void HandleMarkerMouseDown(MarkerComponent marker, ApplyIssueView? viewOptions) {
        if(Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
            Statistics.AddStat(StatActionType.MinimapIssueClick);
        }

        var list = Singleton<IssueTrackerScreen>.Instance;
        // 3D mode when the tracker and the VR GUI are both visible, markup mode otherwise.
        if(list.Visible && VRGUI.IsGUIVisible()) {
            issueModes.ToggleOn(ToggleIssueModes.Mode.Mode3D);
        }
        else {
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        }

        OpenIssue(marker, viewOptions);
    }

    /// <summary>
    /// Sheet-created issues outside VR go to the 2D markup path. All others open the scene with the
    /// tracker and apply the view only in tracker 3D mode or VR.
    /// </summary>
    public void OpenIssue(MarkerComponent marker, ApplyIssueView? viewOptions) {
        if(OnMarkerClicked != null) {
            IssueClick clickData = new IssueClick(marker, true);
            OnMarkerClicked(clickData);
        }

        if(marker.selectedData.IsMarkerCreatedOnSheet() && !VRManager.VRForced) {
            OpenSelectedIssueMarkup();
        }
        else {
            SceneScreenLogic.Instance.OpenWithIssueTracker();

            if(viewOptions != null) {
                if(IsIssueTracker3dMode || VRManager.VRForced) {
                    SetCurrentMarkerView_WithBlockerUI(viewOptions.Value);
                }
            }
        }
    }
    #endregion


    #region Markup

    /// <summary>
    /// A GUID with no live component is treated as deleted.
    /// </summary>
    public void ToMarkerFromGallery(Guid mrkGuid, IAttachId attach, eGoBackToChatModes mode) {
        var issue = markers.Find(m => m.data.GUID == mrkGuid);
        if(issue == null) {
            ToDeletedMarkerFromGallery(mode);
        }
        else {
            ToExistingMarkerFromGallery(issue, attach, mode);
        }
    }

    /// <summary>
    /// Returns to 2D stamps on the last sheet, to 3D stamps, or to the chat panel with the markup
    /// view.
    /// </summary>
    public void ToDeletedMarkerFromGallery(eGoBackToChatModes mode) {
        if(mode == eGoBackToChatModes.Stamps2D) {
            SheetOpenData data = new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.STAMPS);
            SheetFullscreenLogic.Instance.Open(data);
        }
        else if(mode == eGoBackToChatModes.Stamps3D) {
            var data = new SelectStampMode3D.SpecificOpenData();
            Scene3DHelper.LoadSceneAndOpenStamps3D(data);
        }
        else {
            Singleton<GUIMarkers>.Instance.OpenChatPanel(null);
            OpenSelectedIssueMarkup();
        }
    }


    /// <summary>
    /// Selects the issue first if needed; the null view options leave the camera alone. Stamp modes
    /// apply only to matching stamp kinds. Any other case opens the chat focused on the attachment.
    /// </summary>
    private void ToExistingMarkerFromGallery(MarkerComponent issue, IAttachId attach, eGoBackToChatModes mode) {
        if(Singleton<GUIMarkersList>.Instance.selectedIssue != issue) {
            MarkerClicked(new IssueClick(issue, false), null);
        }

        bool finalStepCompleted = false;

        if(mode == eGoBackToChatModes.Stamps2D) {
            var stampData = PrepareDataForOpeningStampMode2D(issue, null);
            if(stampData != null) {
                stampData.stampOpenData.attachIdToSelect = attach;

                SheetFullscreenLogic sheetLogic = SheetFullscreenLogic.Instance;
                sheetLogic.Open(stampData);

                finalStepCompleted = true;
            }
        }
        else if(mode == eGoBackToChatModes.Stamps3D) {
            SelectStampMode3D.SpecificOpenData data;

            if(PrepareDataForOpeningStampMode3D(issue, ApplyIssueView.ViewByLockAndCameraImmediately(), null, attach, out data)) {

                Scene3DHelper.LoadSceneAndOpenStamps3D(data);

                finalStepCompleted = true;
            }
        }
        if(!finalStepCompleted) { 
            Singleton<GUIMarkers>.Instance.SetChatFocusAttach(attach);
            Singleton<GUIMarkers>.Instance.OpenChatPanel(null);
            OpenSelectedIssueMarkup();
        }
    }

    /// <summary>
    /// Same routing as ToExistingMarkerFromGallery, carrying chat input instead of an attachment to
    /// focus.
    /// </summary>
    public void OpenIssueChat(MarkerComponent issue, ChatMessageController.Data inputData, eGoBackToChatModes mode) {
        if(Singleton<GUIMarkersList>.Instance.selectedIssue != issue) {
            MarkerClicked(new IssueClick(issue, false), null);
        }

        bool finalStepCompleted = false;

        if(mode == eGoBackToChatModes.Stamps2D) {
            var stampData = PrepareDataForOpeningStampMode2D(issue, inputData);
            if(stampData != null) {
                SheetFullscreenLogic sheetLogic = SheetFullscreenLogic.Instance;
                sheetLogic.Open(stampData);

                finalStepCompleted = true;
            }
        }
        else if(mode == eGoBackToChatModes.Stamps3D) {
            SelectStampMode3D.SpecificOpenData data;

            if(PrepareDataForOpeningStampMode3D(issue, null, inputData, null, out data)) {

                Scene3DHelper.LoadSceneAndOpenStamps3D(data);

                finalStepCompleted = true;
            }
        }
        if(!finalStepCompleted) {
            Singleton<GUIMarkers>.Instance.OpenChatPanel(inputData);
            OpenSelectedIssueMarkup();
        }
    }

    /// <summary>
    /// Returns null for anything other than a 2D stamp. The sheet position is set only if the
    /// stamp's sheet is among the cached sheets.
    /// </summary>
    private SheetOpenData PrepareDataForOpeningStampMode2D(MarkerComponent issue, ChatMessageController.Data? inputData) {
        if(issue != null && issue.data.IsStamp2D()) {
            SheetOpenData sheetData = new SheetOpenData(issue.selectedData.sheet.UUID, SheetOpenData.Mode.STAMPS, true);
            SheetOpenData_StampMode stampData = new SheetOpenData_StampMode(issue);
            stampData.chatInputData = inputData;
            sheetData.stampOpenData = stampData;

            var sheets = issueSheetCache.GetMarkerSheets(issue, null);

            int indSheetForOpen = sheets.FindIndex((s) => { return s.UUID == issue.selectedData.sheet.UUID; });
            if(indSheetForOpen >= 0) {
                var selectedSheet = sheets[indSheetForOpen];
                sheetData.SetPosition(selectedSheet.pos);
            }

            return sheetData;
        }
        return null;
    }


    private bool PrepareDataForOpeningStampMode3D(MarkerComponent issue, ApplyIssueView? applyView, ChatMessageController.Data? inputData, IAttachId attach, out SelectStampMode3D.SpecificOpenData spcificData)
    {
        // chatInputData is set before the stamp check; callers use the data only when the method
        // returns true.
        spcificData = default(SelectStampMode3D.SpecificOpenData);
        spcificData.chatInputData = inputData;
        if(issue != null && issue.data.IsStamp3D()) {
            spcificData.SetStampToSelect(issue, applyView);
            spcificData.attachToFocus = attach;
            return true;
        }
        return false;
    }


    /// <summary>
    /// Appends the edited paste as a new image attachment named "clipboard.jpg" and returns to the
    /// chat panel.
    /// </summary>
    public static void CameBackFromEditionPasteTexture(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, ReturnData returnData, eGoBackToChatModes goBackTo) {
        var finishRetData = new ChatMessageController.PasteFinishTextureData(pasteData, inputData, returnData);
        vim.Marker.AttachmentComment attach = Singleton<Markers2>.Instance.CreateAttach(finishRetData, "clipboard");

        List<MarkerMessageContent.Attach> attaches = new List<MarkerMessageContent.Attach>(inputData.attaches);
        attaches.Add(new MarkerMessageContent.Attach(attach, MarkerMessageContent.eAttachType.IMG));

        var data = new ChatMessageController.Data(attaches, inputData.text);

        Singleton<Markers2>.Instance.ReturnToChatPanel(pasteData.marker, data, goBackTo);
    }

    /// <summary>
    /// Replaces the edited attachment at its index, keeping its base file name and its 360 flag.
    /// Example: "photo.png" comes back as "photo.jpg".
    /// </summary>
    public static void CameBackFromEditionTexture(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, ReturnData returnData, eGoBackToChatModes goBackTo) {
        var finishRetData = new ChatMessageController.PasteFinishTextureData(pasteData, inputData, returnData);

        var originalAttach = (vim.Marker.BaseAttachmentComment)inputData.attaches[inputData.editedTextureIndex].attach;

        bool is360 = originalAttach.Is360;

        string fileName = System.IO.Path.GetFileNameWithoutExtension(originalAttach.Filename);

        vim.Marker.AttachmentComment attach = Singleton<Markers2>.Instance.CreateAttach(finishRetData, fileName, is360);
        
        List<MarkerMessageContent.Attach> attaches = new List<MarkerMessageContent.Attach>(inputData.attaches);
        attaches[inputData.editedTextureIndex] = new MarkerMessageContent.Attach(attach, MarkerMessageContent.eAttachType.IMG);

        var data = new ChatMessageController.Data(attaches, inputData.text);

        Singleton<Markers2>.Instance.ReturnToChatPanel(pasteData.marker, data, goBackTo);
    }

    /// <summary>
    /// The texture is fitted within 4096x4096 and encoded as JPEG. Zero-size textures return null,
    /// and encodings larger than Web.MAX_UPLOAD_SIZE show a message and return null. The attachment
    /// is authored by the signed-in user.
    /// </summary>
    private vim.Marker.AttachmentComment CreateAttach(ChatMessageController.PasteFinishTextureData data, string fileName, bool is360 = false)
    {
        var editedTexture = new LocalTexture(data.editedPastedTexture.texture.FitTextureIfLarger(4096, 4096));
        if(editedTexture.texture.height == 0 || editedTexture.texture.width == 0) {
            return null;
        }

        var snapshot = new SnapshotAndPreview(editedTexture, toJpg: true);
        if(snapshot.Snapshot.Length > Web.MAX_UPLOAD_SIZE) {
            TextureOperations.ShowAttachmentTooLargeMsg();
            return null;
        }

        var ms = new System.IO.MemoryStream(snapshot.Snapshot);
        var msp = new System.IO.MemoryStream(snapshot.Preview);

        string mime = vim.Marker.AttachmentComment.Mime[(int)vim.Marker.AttachmentComment.MimeEnum.Jpeg];

        return new vim.Marker.AttachmentComment(
                services.AccountController.Instance.UserEmail,
                mime,
                ms.Length,
                $"{fileName}.jpg",
                ms,
                msp,
                is360
            );
    }

    /// <summary>
    /// Same routing as OpenIssueChat. In the fallback case the markup view is opened and then the
    /// chat, whose texture editing ends with the given input.
    /// </summary>
    private void ReturnToChatPanel(MarkerComponent issue, ChatMessageController.Data inputData, eGoBackToChatModes mode) {
        if(Singleton<GUIMarkersList>.Instance.selectedIssue != issue) {
            MarkerClicked(new IssueClick(issue, false), null);
        }

        bool finalStepCompleted = false;

        if(mode == eGoBackToChatModes.Stamps2D) {
            var stampData = PrepareDataForOpeningStampMode2D(issue, inputData);
            if(stampData != null) {
                stampData.stampOpenData.chatInputData = inputData;

                SheetFullscreenLogic sheetLogic = SheetFullscreenLogic.Instance;
                sheetLogic.Open(stampData);

                finalStepCompleted = true;
            }
        }
        else if(mode == eGoBackToChatModes.Stamps3D) {
            SelectStampMode3D.SpecificOpenData data;

            if(PrepareDataForOpeningStampMode3D(issue, null, inputData, null, out data)) {
                data.chatInputData = inputData;

                Scene3DHelper.LoadSceneAndOpenStamps3D(data);

                finalStepCompleted = true;
            }
        }

        if(!finalStepCompleted) {
            OpenSelectedIssueMarkup();
            Singleton<GUIMarkers>.Instance.OpenChatPanel(null);
            var chat = Singleton<GUIMarkers>.Instance.markerChat;
            chat.EndEditTexture(inputData);
        }
    }
    #endregion

    #region Best look position
    /// <summary>
    /// Read-only cache access; returns null until RepositionCameraOnIssue has computed a pose for
    /// this marker.
    /// </summary>
    public BestLookAt2DIssue.LookTransform TryGetBestIssueLookPosition(MarkerComponent comp) {
        if(!marker2bestPosCache.TryGetValue(comp.data.GUID, out var bestPos)) {
            bestPos = null;
        }

        return bestPos;
    }
    #endregion


    #region Event handlers


    /// <summary>
    /// True when any change for this issue touches a scene-view bit. A null issue gives false.
    /// </summary>
    public bool IsChangedSceneView(MarkerComponent issue, List<IssueChange> changes) {
        var mark = issue;

        if(mark != null) {
            var changedIssues = new HashSet<MarkerComponent>(changes.FindAll((change) => { return IssueChange.IsSceneViewChanged(change); })
                .ConvertAll((ch) => { return ch.issue; })
                );

            if(changedIssues.Contains(mark)) {
                return true;
            }
        }
        return false;
    }

    public struct SetViewFromMarkerData {
        /// <summary>
        /// The camera and refresh rules for SetViewFromMarkerAsync.
        /// </summary>
        public Markers2.ApplyIssueView viewOptions;
        /// <summary>
        /// this marker will be used instead issue.selectedData, used in Stamp3DCreationOrEditMode
        /// </summary>
        public vim.Marker overrideWithThis;
    }
    
    /// <summary>
    /// Uses the issue and clash selected in GUIMarkersList and queues the work through the waiting
    /// window, which supplies the cancel token. Nothing happens without a selection.
    /// </summary>
    public async void SetCurrentMarkerView_WithBlockerUI(ApplyIssueView viewOptions, System.Action onSuccessCallback = null) {
        var list = Singleton<GUIMarkersList>.Instance;
        var issue = list.selectedIssueElem;
        if(issue != null) {
            SetViewFromMarkerData param = new Markers2.SetViewFromMarkerData { viewOptions = viewOptions };
            await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("SetCurrentMarkerView", (cancelToken) => {
                return SetViewFromMarkerAsync(cancelToken, param, issue.markerComponent, list.selectedClashId, onSuccessCallback);
            });
        }
    }

    /// <summary>
    /// Set by RepositionCameraOnIssue and read by IsRepositionedOnThisIssue, so OpenIn3D can skip
    /// moving a camera that is already placed.
    /// </summary>
    private MarkerComponent lastRepositionedOnIssue;
    private bool paused = false;

    public bool IsRepositionedOnThisIssue(MarkerComponent component) {
        return component == lastRepositionedOnIssue;
    }

    /// <summary>
    /// The callback runs after the queued operation completes, whatever its result.
    /// </summary>
    public async void RequestSetViewFromMarker_WithBlockerUI(SetViewFromMarkerData viewParams, MarkerComponent component, ClashPair? clashId = null, Action callback = null) {
        await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("RequestSetViewFromMarker", (cancelToken) => {
            return SetViewFromMarkerAsync(cancelToken, viewParams, component, clashId);
        });
        callback?.Invoke();
    }

    /// <summary>
    /// DONT_MOVE leaves the camera; IMMEDIATELY and FLY differ only in the immediately flag passed
    /// to RepositionCameraOnIssue.
    /// </summary>
    public enum IssueCameraOptions {
        DONT_MOVE,
        FLY,
        IMMEDIATELY
    }
    
    /// <summary>
    /// USE_CURRENT_LOCK_VARIABLE is resolved inside SetViewFromMarkerAsync: a locked appearance
    /// gives APPLY_LAST_APPEARANCE_AND_SELECTION, and an unlocked one gives APPLY_ALL.
    /// </summary>
    public enum IssueViewOptions
    {
        DONT_APPLY,
        APPLY_ONLY_SELECTION,
        APPLY_LAST_APPEARANCE_AND_SELECTION,
        APPLY_ALL,
        USE_CURRENT_LOCK_VARIABLE
    }
    
    /// <summary>
    /// Each factory keeps the default applyClashColors = true.
    /// </summary>
    public struct ApplyIssueView {
        public IssueCameraOptions moveCamera;
        public IssueViewOptions refresh_view;
        public bool applyClashColors;

        public ApplyIssueView(IssueCameraOptions moveCamera, IssueViewOptions refresh_view, bool applyClashColors = true) {
            this.moveCamera = moveCamera;
            this.refresh_view = refresh_view;
            this.applyClashColors = applyClashColors;
        }

        public static ApplyIssueView ViewByLockAndCameraFly() { return new ApplyIssueView(IssueCameraOptions.FLY, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE); }

        public static ApplyIssueView ViewByLockAndCameraImmediately() { return new ApplyIssueView(IssueCameraOptions.IMMEDIATELY, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE); }

        public static ApplyIssueView OnlyViewByLock() { return new ApplyIssueView(IssueCameraOptions.DONT_MOVE, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE); }
    }
    
    /// <summary>
    /// Changes are accumulated for undo. It returns OK without a scene or tree model and
    /// Disconnected without a component. In order, it moves the camera, applies section and sheet,
    /// resolves the lock and restores appearance and selection, then applies clash colours. Any
    /// non-OK step returns early, and only success runs the callback.
    /// </summary>
    public async Task<Result> SetViewFromMarkerAsync(CancellationToken cancelTokenParam, SetViewFromMarkerData viewParams, MarkerComponent component, ClashPair? clashId = null, System.Action onSuccessCallback = null) {
        V50.UndoRedo3D.Instance.NotifyCameraChanged(true);
        using(V50.UndoRedo3D.AccumulateChangesS()) {
            if(SceneBuilder.Instance == null) {
                return Result.OK;
            }
            var model = SceneBuilder.Instance?.TreeModel;
            if(model == null) {
                return Result.OK;
            }

            if(component == null) {
                return Result.Disconnected;
            }

            // overrideWithThis takes precedence over the component's selected data.
            var markerData = (viewParams.overrideWithThis != null) ? viewParams.overrideWithThis : component.selectedData;
            var sheetData = markerData.sheet;
            if(viewParams.viewOptions.moveCamera != IssueCameraOptions.DONT_MOVE) {
                var immediately = viewParams.viewOptions.moveCamera == IssueCameraOptions.IMMEDIATELY;
                RepositionCameraOnIssue(immediately, component, markerData, sheetData);
            }

            // Section and sheet are skipped only for DONT_APPLY. APPLY_ONLY_SELECTION still
            // applies them.
            if(viewParams.viewOptions.refresh_view != IssueViewOptions.DONT_APPLY) {
                ApplySection(markerData);
            }

            if(viewParams.viewOptions.refresh_view != IssueViewOptions.DONT_APPLY) {
                ApplySheet(sheetData);
            }

            var refresh = viewParams.viewOptions.refresh_view;
            if(refresh == IssueViewOptions.USE_CURRENT_LOCK_VARIABLE) {
                if(IssueAppearanceLockedState.Instance.Value) {
                    refresh = IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION;
                }
                else {
                    refresh = IssueViewOptions.APPLY_ALL;
                }
            }
            
            switch(refresh) {
                // The clash isolation operation is placed before the last used appearance, and the
                // current selection is kept during that step. The issue's own selection is then
                // restored.
                case IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION: {
                    var before = new List<SceneBuilder.VisualOperation>();
                    {
                        var clashIsolationSettings = ClashSettings.Isolation;
                        var (resOfIsolationOP, clashIsolationOP) = await ClashHelper.GetClashIsolationOperationButChangeSelection(markerData, clashId, clashIsolationSettings);
                        if(resOfIsolationOP != Result.OK) {
                            return resOfIsolationOP;
                        }
                        if(clashIsolationOP != null) {
                            before.Add(clashIsolationOP);
                        }
                    }
                    var extraVOPs = new HelperV5.ExtraVOPs(before, null);
                    var resApplyAppearance = await HelperV5.ApplyLastUsedAppearanceAsync(cancelTokenParam, preserveCurrentSelection: true, extras: extraVOPs);
                    if(resApplyAppearance != SceneBuilder.TreeModelResult.OK) {
                        return HelperV5.TreeModelResult2amazonLibResult(resApplyAppearance);
                    }

                    Result resultOfRestore = await ApplySelectionFromIssue(model, markerData, cancelTokenParam);

                    if(resultOfRestore != Result.OK) {
                        return resultOfRestore;
                    }
                    break;
                }
                case IssueViewOptions.APPLY_ONLY_SELECTION: {
                    Result resultOfRestore = await ApplySelectionFromIssue(model, markerData, cancelTokenParam);
                    if(resultOfRestore != Result.OK) {
                        return resultOfRestore;
                    }
                    break;
                }
                // The stored operations are used with the clash isolation operation inserted
                // first. The selection operation is replaced from the selection names, and
                // everything is applied in one call.
                case IssueViewOptions.APPLY_ALL: {
                    var clashIsolationSettings = ClashSettings.Isolation;
                    var (resOfIsolationOP, clashIsolationOP) = await ClashHelper.GetClashIsolationOperationButChangeSelection(markerData, clashId, clashIsolationSettings);
                    if(resOfIsolationOP != Result.OK) {
                        return resOfIsolationOP;
                    }


                    var ret = await SceneBuilder.Instance.GetVisualOpsFromMarker(cancelTokenParam, markerData);
                    if(ret.resInfo.res != Result.OK) {
                        return ret.resInfo.res;
                    }
                    var before = ret.visual_operations ?? new List<VisualOperation>();
                    if(clashIsolationOP != null) {
                        before.Insert(0, clashIsolationOP);
                    }
                    var cancelTokenTreeModel = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam);
                    var selectionReplaceRes = await TryReplaceSelectionOperationWithOperationFromSelectedNames(markerData.selectionNames, before, cancelTokenTreeModel);
                    if(selectionReplaceRes != SceneBuilder.TreeModelResult.OK) {
                        return HelperV5.TreeModelResult2amazonLibResult(selectionReplaceRes);
                    }
                    // Without any selection operation, the model is explicitly unselected so no
                    // older selection survives.
                    if(!before.Exists((vop => { return vop.Op == SceneBuilder.VisualOperationEnum.None; }))) {
                        model.UnSelectedAll();
                    }
                    var res = await HelperV5.SetVisualOperationsAsync(cancelTokenParam, before, false);
                    if(res != SceneBuilder.TreeModelResult.OK) {
                        return HelperV5.TreeModelResult2amazonLibResult(res);
                    }
                    break;
                }
            }

            if(viewParams.viewOptions.applyClashColors) {
                await ClashHelper.ApplyClashes(cancelTokenParam, markerData, clashId);
            }
        }
        
        onSuccessCallback?.Invoke();
        return Result.OK;
    }

    private List<SceneBuilder.VisualOperation> ExtractHidingOperations(List<VisualOperation> visual_operations) {
        if(visual_operations == null) {
            return null;
        }
        return visual_operations.FindAll(v => v.Op == SceneBuilder.VisualOperationEnum.Hide);
    }

    /// <summary>
    /// Stored selection names take priority, and the selection is set only when restoring them
    /// succeeds. Without names, the last None operation of the stored visual operations is
    /// selected, or everything is unselected when there is none.
    /// </summary>
    private async Task<Result> ApplySelectionFromIssue(SceneBuilder.ITreeModel model, vim.Marker data, CancellationToken cancelTokenParam) {
        if(data.selectionNames?.Items != null) {
            var cancelTokenTreeModel = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam);
            var resultOfRestore =  await model.RestoreEntitiesAsync(data.selectionNames, cancelTokenTreeModel);
            if(resultOfRestore == SceneBuilder.TreeModelResult.OK) {
                var selectionForIssue = CreateSmartSelectionFromRestoredSelectionNames(data.selectionNames);
                await model.SetIsSelectedAsync(selectionForIssue, null);
            }
        }
        else {
            var visualOperationsResult = await SceneBuilder.Instance.GetVisualOpsFromMarker(cancelTokenParam, data);
            if(visualOperationsResult.resInfo.res != Result.OK) {
                return visualOperationsResult.resInfo.res;
            }
            VisualOperation isolateOperation = (visualOperationsResult.visual_operations ?? new List<VisualOperation>()).FindLast(
                (vop => { return vop.Op == SceneBuilder.VisualOperationEnum.None; }));
            if(isolateOperation != null) {
                await model.SetIsSelectedAsync(isolateOperation.Selection, null);
            }
            else {
                model.UnSelectedAll();
            }
        }
        return Result.OK;
    }

    /// <summary>
    /// Acts only on a non-empty names list. When the restore succeeds, the selection operation is
    /// replaced with one built from the restored entities. The restore result is returned;
    /// otherwise the result is OK and the list is unchanged.
    /// </summary>
    private async Task<SceneBuilder.TreeModelResult> TryReplaceSelectionOperationWithOperationFromSelectedNames(vim.Marker.SelectionNames selectionNames, List<VisualOperation> vpos, CancelToken cancelToken) {
        var model = SceneBuilder.Instance?.TreeModel;
        if(vpos != null && model != null) {
            if(selectionNames?.Items != null && selectionNames.Items.Count > 0) {
                var resultOfRestore = await model.RestoreEntitiesAsync(selectionNames, cancelToken);
                if(resultOfRestore == SceneBuilder.TreeModelResult.OK) {
                    var selectionForIssue = CreateSmartSelectionFromRestoredSelectionNames(selectionNames);
                    RemoveSelectionOP(vpos);
                    AddSelectionOP(vpos, selectionForIssue);
                }
                return resultOfRestore;
            }
        }
        return SceneBuilder.TreeModelResult.OK;
    }

    /// <summary>
    /// Concatenates the entities of all names, skipping null entity lists, into one condition with
    /// default mode and operation values.
    /// </summary>
    private static SceneBuilder.SmartSelection CreateSmartSelectionFromRestoredSelectionNames(vim.Marker.SelectionNames selectionNames) {
        var entities = new List<EntityID>();
        foreach(var selectionName in selectionNames.Items) {
            if(selectionName.Entities != null) {
                entities.AddRange(selectionName.Entities);
            }
        }
        var mode = default(ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum);
        var condition = new ralveto.Project.Props5.Search.SelectionCondition(default(ralveto.Project.Props5.Search.SelectionCondition.OperationEnum), entities);
        return new SceneBuilder.SmartSelection(mode, new List<ralveto.Project.Props5.Search.Condition> { condition });
    }

    /// <summary>
    /// Shows a 3D sheet only when its document and matching port exist. In every other case,
    /// including 2D-only sheets, the scene sheet is cleared.
    /// </summary>
    private static void ApplySheet(vim.Marker.Sheet sheetData) {
        bool appliedSheet = false;
        if(sheetData != null && sheetData.Is3d) {
            var vibSheet = sheetData.GetSheetDoc();
            if(vibSheet != null && vibSheet.sheet != null) {
                var viewPort = vibSheet.sheet.viewPorts.Find(p => p.Id == sheetData.PortId);
                if(viewPort != null) {
                    appliedSheet = true;
                    Singleton<SceneSheet>.Instance.SetSheet(vibSheet, viewPort, sheetData.Position3d.ToV3(), false);
                }
            }
        }

        if(!appliedSheet) {
            Singleton<SectionPlaneModel>.Instance.ClearSheet();
        }
    }

    /// <summary>
    /// One plane sets a section plane. Six planes set a clash section or a section box. Any other
    /// non-zero count changes nothing, and no cuts at all disable clipping.
    /// </summary>
    private static void ApplySection(vim.Marker data) {
        var cuts = data.Sectioncuts;
        if(cuts != null && cuts.Count > 0) {
            if(cuts.Count == 1) {
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(cuts[0].toMinusUnityPlane(), Vector3.zero);
            }
            else if(cuts.Count == 6) {
                if(data.HasClashes()) {
                    ClashHelper.ApplyClashSectionSettings(data);
                }
                else {
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(data);
                }
            }
        }
        else {
            SceneBuilder.Instance.DisableClipping(false);
        }
    }
    
    private static bool IsIssueTracker3dMode {
        get {
            var issueTracker = Singleton<IssueTrackerScreen>.Instance;
            // True only while the tracker is visible and in 3D mode.
            return issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D;
        }
    }

    private static bool IsStamps3dMode {
        get {
            return StampsMode3D.Instance.VisibleProp.Value;
        }
    }

    #endregion

    /// <summary>
    /// Sets the orbit point first. A sheet-created issue with a known 3D position uses the cached
    /// pose, or computes one from the sheet port and caches it. Otherwise the stored camera is used
    /// after viewer preparation. When neither applies, the camera stays.
    /// </summary>
    private void RepositionCameraOnIssue(bool immediately, MarkerComponent component, vim.Marker data, vim.Marker.Sheet sheetData) {
        lastRepositionedOnIssue = component;

        PositionOrbitPointOnIssue(data);

        bool focused = false;

        if(data.IsMarkerCreatedOnSheet() && component != null) {
            if(component.issuePos != null) {
                Vector3 issuePos = component.issuePos.Value;
               
                {
                    if(marker2bestPosCache.TryGetValue(data.GUID, out var bestPos)) {
                        Singleton<AdvancedCamera>.Instance.FlyCamera(bestPos.bestPos, bestPos.forward, bestPos.up, immediately, null);
                        focused = true;
                    } else {
                        var sheetDoc = SheetsHelper.GetSheets().Find(sh => sh.UUID == data.sheet.UUID);
                        if(sheetDoc != null && sheetDoc.sheet != null && sheetDoc.sheet.viewPorts != null && !string.IsNullOrEmpty(sheetData.PortId)) {
                            var viewPort = sheetDoc.sheet.viewPorts.Find(p => p.Id == sheetData.PortId);
                            if(viewPort != null) {
                                // The port's view direction is negated before the best-look
                                // position is computed.
                                var viewDir = -sheetDoc.GetPortViewDir(viewPort);
                                var up = sheetDoc.GetPortUp(viewPort);
                                var pos = new BestLookAt2DIssue(issuePos, viewDir, up).pos;
                                var dir2 = (issuePos - pos).normalized;
                                var up2 = AdvancedCamera.CalculateUp(dir2);
                                bestPos = new BestLookAt2DIssue.LookTransform { bestPos = pos, forward = dir2, up = up2 };
                                marker2bestPosCache[data.GUID] = bestPos;

                                Singleton<AdvancedCamera>.Instance.FlyCamera(pos, dir2, up2, immediately, null);
                                focused = true;
                            }
                        }
                    }
                }
            }
        }

        if(!focused && data.Camera != null) {
            var cameraData = data.Camera;

            Vector3 forward = cameraData.Forward.ToV3();
            Vector3 up = cameraData.Up.ToV3();

            UnityHelpers.PrepareCameraForViewer(ref forward, ref up);

            var pos = cameraData.Position.ToV3();
            Singleton<AdvancedCamera>.Instance.FlyCamera(pos, forward, up, immediately, null);
        }
    }
    
    private void PositionOrbitPointOnIssue(vim.Marker data) {
        // Only issues with a derivable 3D position move the orbit point.
        var issuePos = data.TryGetIssue3dPos();
        if(issuePos != null) {
            Scene3DHelper.SetOrbitPoint(issuePos.Value);
        }
    }

    /// <summary>
    /// The comment is authored by the signed-in user, named "snapshot" and uses the snapshot's mime
    /// type.
    /// </summary>
    public static vim.Marker.MarkupsComment CreateMarkupComment(SnapshotAndPreview snapshot, List<vim.Marker.Markup> vimMarkups, string backgroundName, int backgroundType) {
        var ms = new System.IO.MemoryStream(snapshot.Snapshot);
        var msp = new System.IO.MemoryStream(snapshot.Preview);
        string mime = snapshot.MimeType;
        return new vim.Marker.MarkupsComment(services.AccountController.Instance.UserEmail, vimMarkups, mime, ms.Length, "snapshot", ms, msp, backgroundName, backgroundType);
    }

    /// <summary>
    /// Any new background is sent first, and then the marker's snapshot name and type are read for
    /// the comment. They fall back to null and 0 without a snapshot.
    /// </summary>
    public static void SendMarkup(vim.Marker marker, List<vim.Marker.Markup> markups, issue.TextureInfo? newIssueBackground, SnapshotAndPreview snapshot) {
        if(newIssueBackground.HasValue) {
            var background = new SnapshotAndPreview(newIssueBackground.Value.texture, false, true);
            var ms = new System.IO.MemoryStream(background.Snapshot);
            var msp = new System.IO.MemoryStream(background.Preview);
            vim.Marker.api.ChangeSnapshot(marker, ms, msp, (int)newIssueBackground.Value.etype, vim.SMarkerOperation.Src.Regular, false, false);
        }

        string backgroundName = null;
        int backgroundType = 0;
        var markerSnapshot = marker.GetSnapshot();
        if(markerSnapshot != null) {
            backgroundName = markerSnapshot.Filename;
            backgroundType = markerSnapshot.sub_markups_type;
        }

        var markupComment = CreateMarkupComment(snapshot, markups, backgroundName, backgroundType);
        Send(marker, new List<vim.Marker.Comment> { markupComment });
    }

    /// <summary>
    /// Stamps the created time before adding the comments.
    /// </summary>
    public static void Send(vim.Marker marker, List<vim.Marker.Comment> comments) {
        vim.Marker.api.UpdateCreatedTime(comments);
        vim.Marker.api.AddComments(marker, comments);
    }

    #region Api handlers
    /// <summary>
    /// Deletes through the API, then locally. A later API delete event for the same GUID finds no
    /// component and does nothing.
    /// </summary>
    public void DeleteMarkers(List<MarkerComponent> components) {
        List<vim.Marker> datas = new List<vim.Marker>(components.Count);

        foreach(var marker in components) {
            datas.Add(marker.data);
        }
        vim.Marker.api.Delete(datas);

        DeleteMarkersLocaly(components);
    }

    /// <summary>
    /// Each component is removed from the list, its object destroyed and its pose dropped. The
    /// sheet cache is updated, then the event is raised and notifications are recounted.
    /// </summary>
    private void DeleteMarkersLocaly(List<MarkerComponent> components) {
        foreach(var mark in components) {
            markers.Remove(mark);
            mark.DestroyGameObject();
            marker2bestPosCache.Remove(mark.data.GUID);
        }
        DisableScreenshot.Call();

        issueSheetCache.RemoveMarkersFromSheetsCache(components);

        if(OnMarkersDeleted != null) {
            OnMarkersDeleted(components);
        }
        RefreshNotifications();
    }


    #endregion
    /// <summary>
    /// Null gives false. Otherwise this is a reference lookup in markers.
    /// </summary>
    public bool MarkerExists(MarkerComponent component) {
        if(component == null)
            return false;

        return markers.Contains(component);
    }

    public bool IsMarkersEnabled() {
        // Enabled only when the API open in OpenProject returned OK.
        return openMarkersResult.res == Result.OK;
    }

    public bool IsMarkersEnabledForView() {
        // Also true when the startup settings mark a consolidated binary, even if markers are not
        // enabled.
        return IsMarkersEnabled() || config.StartupSettings.IsBinaryConsolidated;
    }

    public void ShowMarkersLockedMessage() {
        ShowMarkersLockedMessage(true);
    }

    public void ShowAttachmentsLockedMessage() {
        ShowMarkersLockedMessage(false);
    }

    /// <summary>
    /// NOT_LOGIN shows the markers or attachments text, and LOCKED shows the locked text. Any other
    /// result shows nothing.
    /// </summary>
    void ShowMarkersLockedMessage(bool markers) {
        if(openMarkersResult.res == Result.NOT_LOGIN) {
            if(markers) {
                Trace.Warning(UserText.issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
            }
            else {
                Trace.Warning(UserText.attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
            }
        }

        else if(openMarkersResult.res == Result.LOCKED) {
            Trace.Warning(UserText.issuesAreLockedByAnotherProgram);
        }
    }

    /// <summary>
    /// The event and the recount happen only if comments were unread before the call.
    /// </summary>
    public void ReadComments(MarkerComponent markerComp) {
        bool hadNotifications = markerComp.data.UnreadComments > 0;

        vim.Marker.api.ReadedComments(markerComp.data);
        if(hadNotifications) {
            OnCommentsReaded?.Invoke(markerComp);
            RefreshNotifications();
        }
    }

    /// <summary>
    /// The event and the recount happen only if the marker was unread before the call.
    /// </summary>
    public void ReadMarker(MarkerComponent markerComp) {
        bool hadNotifications = markerComp.data.Unread;

        vim.Marker.api.Readed(markerComp.data);
        if(hadNotifications) {
            OnMarkerReaded?.Invoke(markerComp);
            RefreshNotifications();
        }
    }

    public void ToogleMarkersForScreenShot(bool isScreenshot) {
        // Slot 0 of the bubble-disable flags.
        forceDisableIssueBubbles.Set(0, isScreenshot);
    }
    public void ToogleMarkersForIssuePosition(bool isPositioning) {
        forceDisableIssueBubbles.Set(1, isPositioning);
    }
    public void ToogleMarkersForHomeViewpointScreenShot(bool isScreenshot) {
        forceDisableIssueBubbles.Set(2, isScreenshot);
    }

    #region Api Event handlers
    /// <summary>
    /// Unknown GUIDs become new components and are announced together. Known GUIDs raise an empty
    /// change, which covers markers already added locally by CreateInnerIssue.
    /// </summary>
    private void API_HandleMarkersAdded(List<vim.Marker> datas) {
        List<MarkerComponent> newMarkers = new List<MarkerComponent>();
        foreach(var data in datas) {
            var exist = markers.Find(m => m.data.GUID == data.GUID);
            if(exist == null) {
                var marker = CreateMarkerByData(data);
                markers.Add(marker);
                newMarkers.Add(marker);
            }
            else {
                CallMarkerChange(exist);
            }
        }
        if(newMarkers.Any()) {
            AddMarkersInternal(newMarkers);
        }

        RefreshNotifications();
    }

    /// <summary>
    /// The change carries no fields, so both change tests on it return false.
    /// </summary>
    private void CallMarkerChange(MarkerComponent issue) {
        if(OnMarkersChanged != null) {
            var changes = new List<IssueChange>() { new IssueChange(issue) };
            OnMarkersChanged(changes, false);
        }
    }

    private void API_OnMarkersSynced() {
        RefreshNotifications();
        DisableScreenshot.Call();
        OnMarkersSynced?.Invoke();
    }

    private void FirePermissionsChanged() {
        OnPermissionsChanged?.Invoke();
    }

    /// <summary>
    /// Wraps the single API change into the list form used by HandleMarkersChanged.
    /// </summary>
    private void API_HandleMarkerChanged(vim.Marker data, Field changed) {
        var m = new MarkerAPI.MarkerChanged {
            filds = changed,
            marker = data
        };
        HandleMarkersChanged(new List<MarkerAPI.MarkerChanged>{m});
    }

    void HandleMarkersChanged(List<MarkerAPI.MarkerChanged> changes) {
        var changesIssues = new List<IssueChange>();
        for(int i = 0; i < changes.Count; ++i) {
            var data = changes[i].marker; var field = changes[i].filds;
            var mark = markers.Find(m => m.data.GUID == data.GUID);
            if(mark != null) {
                // A changed camera moves the bubble only for clash issues. A changed sheet (its 3D
                // position included) moves any issue. Only then are the position caches rebuilt.
                bool positionChanged = (field & Field.Camera) != 0;
                
                bool sheet3dPos = (field & Field.Sheet) != 0;
                bool sheetChanged = (field & Field.Sheet) != 0;
                bool hasClasses = data.HasClashes() && positionChanged;

                bool recalculatePos = sheetChanged || sheet3dPos || hasClasses;

                // The status colour is refreshed for every known marker, whatever field changed.
                mark.SetStatusColor(data.Status);
                if(recalculatePos) {
                    mark.RefreshIssuePosition();
                    issueSheetCache.RefreshMarkerCache(mark);
                    marker2bestPosCache.Remove(mark.data.GUID);
                }
                // Changes for GUIDs with no component are skipped. The event and the recount run
                // only when at least one known marker changed.
                changesIssues.Add(new IssueChange(mark, field, recalculatePos));
            }
        }

        if(changesIssues.Any()) {
            if(OnMarkersChanged != null) {
                OnMarkersChanged(changesIssues, false);
            }
            RefreshNotifications();
        }
    }

    private void HandleSceneLoaded() {
        // Positions are refreshed before the game objects are created for every marker.
        HandleAndNotifyAllIssuesPositionChanged();
        foreach(var mark in markers) {
            mark.CreateGameObject();
        }
    }

    private void HandleSceneClosed() {
        // Skipped while the application quits.
        if(ApplicationQuitter.IsQuitting) {
            return;
        }
        HandleAndNotifyAllIssuesPositionChanged();
    }

    private void HandleSceneLinksMoved() {
        HandleAndNotifyAllIssuesPositionChanged();
    }

    /// <summary>
    /// Clears both caches and refreshes every position. It then signals a full change with an empty
    /// list and the flag set to true.
    /// </summary>
    private void HandleAndNotifyAllIssuesPositionChanged() {
        issueSheetCache.Clear();
        marker2bestPosCache.Clear();

        for(int i = 0; i < markers.Count; ++i) {
            markers[i].RefreshIssuePosition();
        }

        OnMarkersChanged(new List<IssueChange>(), true);
    }

    /// <summary>
    /// Caches are refreshed even when changes is 0. The event is raised only for a non-zero mask
    /// and is marked as a position change.
    /// </summary>
    public void SetIssueReplacementView(MarkerComponent issue, vim.Marker data, vim.Marker.Comment cmnt, Field changes) {
        issue.SetReplacementData(data, cmnt);
        issueSheetCache.RefreshMarkerCache(issue);
        marker2bestPosCache.Remove(issue.data.GUID);

        if(changes != 0 && OnMarkersChanged != null) {
            var list = new List<IssueChange>() { new IssueChange(issue, changes, true) };
            OnMarkersChanged(list, false);
        }
    }

    private void API_HandleMarkerDeleted(vim.Marker data) {
        var issue = markers.Find(m => m.data.GUID == data.GUID);
        if(issue != null) {
            DeleteMarkersLocaly(new List<MarkerComponent> { issue });
        }
    }

    private void API_HandleAddedComments(vim.Marker marker) {
        HandleMarkerAddedComments(marker);
    }

    private void API_HandleCurrentAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments) {
        HandleCurrentMarkerAddedComments(marker, comments);
    }

    /// <summary>
    /// The event and the recount happen only when the marker is known and a listener is subscribed.
    /// </summary>
    private void HandleCurrentMarkerAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments) {
        var issue = markers.Find(m => m.data.GUID == marker.GUID);
        if(issue != null && OnCurrentMarkerCommentsAdded != null) {
            OnCurrentMarkerCommentsAdded(issue, comments);
            RefreshNotifications();
        }
    }

    private void HandleMarkerAddedComments(vim.Marker marker) {
        var issue = markers.Find(m => m.data.GUID == marker.GUID);
        if(issue != null && OnMarkerCommentsAdded != null) {
            OnMarkerCommentsAdded(issue);
            RefreshNotifications();
        }
    }

    #endregion

    #region SyncList
    /// <summary>
    /// Counted in tasks until the callback reports completion or failure.
    /// </summary>
    private void SyncList() {
        IncreaseTasks();
        vim.Marker.api.SyncList(SyncListFinished, false);
    }

    private void SyncListFinished(amazon.lib.ResultInfo result, int progress) {
        // Progress below 100 with an OK result is ignored. Example: callbacks at 40 and then 100
        // decrement once.
        if(progress == 100 || result.res != Result.OK) {
            DecreaseTasks();
        }
    }

    /// <summary>
    /// Counted in tasks. onFinish runs once, at completion or at the first failure.
    /// </summary>
    public void SyncComments(vim.Marker marker, Action onFinish = null) {
        IncreaseTasks();
        Action<ResultInfo, int, vim.Marker> cb = delegate (ResultInfo result, int progress, vim.Marker mrk) {
            if(progress == 100 || result.res != Result.OK) {
                DecreaseTasks();

                if(onFinish != null) {
                    onFinish();
                }
            }
        };

        vim.Marker.api.SyncComments(marker, cb);
    }

    public void IncreaseTasks() {
        tasks++;
        if(tasks == 1 && taskStarted != null) {
            taskStarted();
        }
    }

    public void DecreaseTasks() {
        tasks--;
        if(tasks <= 0 && taskFinished != null) {
            taskFinished();
        }
    }

    /// <summary>
    /// The event needs both a changed count and a toolbar instance, but the stored count is updated
    /// in every case.
    /// </summary>
    private void RefreshNotifications() {
        int newCount = ListUtil.Count(markers, m => MarkersHelper.HasAnyNotification(m.data));
        if(lastNotificationsCount != newCount && Singleton<SuperTopToolbar>.Instance != null) {
            OnNotifiactionsChanged(newCount);
        }

        lastNotificationsCount = newCount;
    }

    #endregion

    #region Event handlers
    /// <summary>
    /// The API is told first. Clash operations are cleared and notifications recounted only when
    /// the application is not quitting.
    /// </summary>
    private void OnBeforeProjectClosed(ralveto.Project project, bool onApplicatioQuit) {
        vim.Marker.api.BeforeCloseProject();
        if(!onApplicatioQuit) {
            ClashOperation.Instance.Clear();
            RefreshNotifications();
        }
    }

    /// <summary>
    /// Destroys every component's object and empties the list. Stamps are saved and unloaded, then
    /// listeners are told.
    /// </summary>
    private void Api_OnProjectBeforeClose() {
        if(LoadedProject.Instance == null) {
            Debug.LogError("NULL PROJECT");
        }

        foreach(var issue in markers) {
            issue.DestroyGameObject();
        }
        DisableScreenshot.Call();
        markers.Clear();

        UnloadStamps();

        OnMarkersClosedWhenProjectClosed?.Invoke();
    }

    /// <summary>
    /// Unity pause callback; it only records the paused state.
    /// </summary>
    void OnApplicationPause(bool _paused) {
        if(paused == _paused) {
            return;
        }
        paused = _paused;
    }

    #endregion
    
    /// <summary>
    /// Input to UserFinishedMarkerCreation. sheetData, externalCadData and the scene camera each
    /// select a different camera and sheet source.
    /// </summary>
    public struct IssueCreateData {
        public NN<IssueTemplateData> templateDataNN;
        public SnapshotAndPreview issueScreenshot;
        public bool applyIssueView;
        public Vector3? issuePos;
        public issue.TextureInfo? textureBackground;
        public SheetMarkerData? sheetData;
        public SheetCompare.AllData? compareData;
        public List<Markup> markups;
        public CameraTransform sceneCameraTransform;
        public CreatedByHelper createdByHelper;
        public vim.SMarker.VisualOperations visual_operations;
        public vim.Marker.SelectionNames selectionNames;
        public vim.Switchback.ToIssue_Request externalCadData;
    }
    
    /// <summary>
    /// Used only to set the CreatedFromCopy, Recent and MultiStamp statistics flags.
    /// </summary>
    public enum CreatedByHelper
    {
        NONE,
        RECENT,
        COPY,
        MULTI_STAMP,
        EVVIREL_CLASH
    }

    /// <summary>
    /// allIssuesPositionChanged is true only for the full refresh, which passes an empty list.
    /// </summary>
    public delegate void MarkersChanged(List<IssueChange> changedIssues, bool allIssuesPositionChanged);

    /// <summary>
    /// Selects where the gallery and chat flows return: 2D stamps, 3D stamps or the tracker.
    /// </summary>
    public enum eGoBackToChatModes
    {
        Stamps2D,
        Stamps3D,
        IssueTracker
    }
}

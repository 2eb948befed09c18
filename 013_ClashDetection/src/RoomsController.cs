/*
 * Scrolling list of levels and rooms backed by RoomsModel, with a toolbar for visibility, data
 * type, search and a selected level header. Model and filter events only set flags or request
 * refreshes; data updates run in LateUpdateImpl and layout in RefreshNodes, which walks every node
 * id, skips excluded ones and spawns views only for rows inside the visible range. Search results
 * are kept as a set of excluded node ids rebuilt whenever the filter or data type changes.
 * Clicking a room selects it, flies the camera to a spot near it and raises an event for the
 * object tree.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using ui5;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

public sealed class RoomsController : ListController
{
    [Header("Toolbar")]
    [SerializeField]
    private MultistateArea5 hideElement;
    [SerializeField]
    private ExpandableComboBox5 dataTypeCombobox;
    [Space]
    [SerializeField]
    private LayoutElement toolbarLayout;
    [SerializeField]
    private LayoutElement searchLayout;
    [SerializeField]
    private LayoutElement selectedLevelLayout;
    [Header("Search")]
    [SerializeField]
    SimpleFilterViewImpl5 searchFilter;
    [SerializeField]
    private ZText noMatchesFoundElement;
    //Selected level
    [Header("Selected level")]
    [SerializeField]
    private RectTransform selectedLevelGroup;
    [SerializeField]
    private Area5 backElement;
    [SerializeField]
    private LevelNodeView selectedLevelView;
    

    public event Action<ralveto.Project.Props5.EntityID> OnShowProperties;
    public event Action<ralveto.Project.Props5.EntityID> OnSelectAndExpandObjectTree;

    /// <summary>
    /// Node ids hidden by the current search; empty when search is inactive.
    /// </summary>
    readonly HashSet<int> exludedNodes = new HashSet<int>();
    /// <summary>
    /// List height reported to the base list; it only grows while search is off and is set to the
    /// exact height while search is on.
    /// </summary>
    float heightCache;
    FilterImpl<int> listFilter = new FilterImpl<int>();
    /// <summary>
    /// Set when scene data changes and consumed in LateUpdateImpl, so several changes in one frame
    /// cause one model update.
    /// </summary>
    bool doesNeedUpdateData;
    public readonly RoomsModel Model = new RoomsModel();

    private sealed class NodeSearchRequest : SearchRequest5<int>
    {

        private readonly RoomsController controller;

        /// <summary>
        /// Clears the search text; the field's change then refreshes the request and the list.
        /// </summary>
        public void ResetRequest()
        {
            view?.Clear();
        }

        /// <summary>
        /// Rooms and levels are matched by their own name types; a node that is not a room is
        /// looked up as a level.
        /// </summary>
        public override bool MatchFilter(int nodeId) {
            if (controller?.Model.IsRoom(nodeId) ?? false)
            {
                var room = controller?.Model.GetRoom(nodeId);
                return MatchFilter(room);
            }
            var level = controller?.Model.GetLevel(nodeId);
            return MatchFilter(level);
        }

        private bool MatchFilter(SceneBuilder.RoomData room)
        {
            // A blank or whitespace request matches everything, while a missing room or empty name
            // never matches an active request.
            if (string.IsNullOrEmpty(StringRequest.Trim())) return true;
            if (room == null) return false;
            var name = room.Name;
            if (string.IsNullOrEmpty(name)) return false;
            return wildcardRegex.IsMatch(name);
        }

        private bool MatchFilter(SceneBuilder.LevelMem level)
        {
            if (string.IsNullOrEmpty(StringRequest.Trim())) return true;
            if (level == null) return false;
            var name = level.name;
            if (string.IsNullOrEmpty(name)) return false;
            return wildcardRegex.IsMatch(name);
        }

        public NodeSearchRequest(RoomsController controller, SimpleFilterViewImpl5 view,
            int orderId = 0) : base(view, orderId) {
            this.controller = controller;
        }
    }

    protected override void Refresh() {
        RepaintToolbar();
        base.Refresh();
        // The no matches label appears only when a search is active and the computed height is
        // zero.
        noMatchesFoundElement.gameObject.SetActive(Mathf.Approximately(heightCache,0) && IsSearchActive);
    }

    /// <summary>
    /// Example: element height 30, 10 nodes and 2 excluded give y 240; with search on the height
    /// becomes 240, with search off it stays at the larger of 240 and the cached value.
    /// </summary>
    protected override float RefreshNodes(float minY, float maxY) {
        var curruntSiblingIndex = 0;
        var y = .0f;
        var total = Model.TotalElementCount;
        for (var nodeId = 0; nodeId < total; nodeId++)
        {
            y = RefreshNode(nodeId, y, minY, maxY, ref curruntSiblingIndex);
        }
        if (IsSearchActive) {
            heightCache = y;
        } else if (y > 0) {
            heightCache = Mathf.Max(y, heightCache);
        } else {
            ResetHeight();
        }
        return heightCache;
    }

    /// <summary>
    /// Example: element height 30, y 60, range 0 to 50: nextY is 90 but the row starts below 50, so
    /// nothing is spawned, yet y still advances to keep later rows placed correctly. Only spawned
    /// rows take a sibling index.
    /// </summary>
    private float RefreshNode(int nodeId, float y, float minY, float maxY, ref int siblingIndex) {
        if (exludedNodes.Contains(nodeId)) {
            return y;
        }
        var absY = y;
        var nextY = y + elemHeight;
        if (nextY >= minY && absY <= maxY) {
            RepaintNode(nodeId, y, siblingIndex++);
        }
        return nextY;
    }

    private void RepaintNode(int nodeId, float y, int siblingIndex) {
        var isRoom = Model.IsRoom(nodeId);
        var viewId = isRoom ? RoomsNodeViewBuilder.RoomViewId : RoomsNodeViewBuilder.LevelViewId;
        // Rooms and levels get different spawn keys for the same node id: node 3 gives 4 as a room
        // and 393216 as a level.
        var dataIndex = isRoom ? nodeId + 1: nodeId << 17;
        if ((Spawn(dataIndex, viewId) as ListNodeView) is not { } nodeView) {
            return;
        }
        var isInFocus = isRoom && nodeId == Model.SelectedRoomId;
        nodeView.Refresh(-y, siblingIndex,0, isInFocus);
        nodeView.Refresh(nodeId);
    }

    private void RepaintToolbar() {
        // State 0 while rooms are visible, 1 while hidden.
        hideElement.State = Model.AreRoomsVisible ? 0 : 1;
        dataTypeCombobox.Items.SelectedItem = (ulong)(int)Model.DataType;
        RepaintSelectedLevel(Model.SelectedLevel);
    }
    
    private void RepaintSelectedLevel(SceneBuilder.LevelMem level)
    {
        var isSelected = level != null;
        selectedLevelGroup.gameObject.SetActive(isSelected);
        // Example: search height 40 and selected level height 30 give a 70 high toolbar when a
        // level is selected, 40 otherwise.
        var height = isSelected
            ? searchLayout.preferredHeight + selectedLevelLayout.preferredHeight
            : searchLayout.preferredHeight;
        toolbarLayout.minHeight = toolbarLayout.preferredHeight = height;
        if (isSelected)
        {
            selectedLevelView.Repaint(level);
        }
    }

    /// <summary>
    /// In Levels mode a room that passes the filter un-excludes its level so the level row stays
    /// visible; the removal only holds if the level's node id is lower than the room's, since a
    /// later pass over the level would add it again.
    /// </summary>
    private void FormFilteredNodesCache() {
        exludedNodes.Clear();
        if (!Model.IsSearchActive) {
            return;
        }
        var total = Model.TotalElementCount;
        for (var nodeId = 0; nodeId < total; nodeId++) 
        {
            if (IsNodeFiltered(nodeId)) {
                exludedNodes.Add(nodeId);
            } else if (Model.DataType == RoomsModel.DataTypeEnum.Levels && Model.IsRoom(nodeId)) {
                SceneBuilder.RoomData room = Model.GetRoom(nodeId);
                int levelId = Model.GetNodeIdForLevel(room?.LevelMem);
                if( levelId != -1 ) {
                    exludedNodes.Remove( levelId );
                }
            }
        }
    }

    private bool IsNodeFiltered(int nodeId) {
        if (!IsSearchActive) {
            return false;
        }
        return !listFilter.PassFilter(nodeId);
    }
    
    private bool IsSearchActive => listFilter.IsActive;

    void ResetHeight() {
        heightCache = 0;
    }

    protected override void ResetCaches() {
        ResetHeight();
    }

    private void FireUpdateDataReqest() {
        doesNeedUpdateData = true;
    }

    protected override void Start() {
        base.Start();
        Model.Initialize();
        Model.OnChanged += FireRefreshRequest;
        Model.OnViewReseted += ResetHeight;
        Model.OnDataTypeChanged += FormFilteredNodesCache;
        // Scene change notifications are hooked only after a scene has loaded, and one update is
        // requested immediately for the new scene.
        SceneLoader.Instance.SceneLoaded += () =>
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged += FireUpdateDataReqest;
            FireUpdateDataReqest();
        };
        SceneLoader.Instance.SceneClosed += () =>
        {
            Model.ResetCaches();
        };
        // Camera elevation only moves the current level while the list shows levels.
        CameraPositionProvider.Instance.OnCameraElevationChanged += (value) =>
        {
            if (Model.DataType == RoomsModel.DataTypeEnum.Levels) {
                Model.UpdateCurrentLevel(value);
                FireRefreshRequest();
            }
        };
        var nodeSearchRequest = new NodeSearchRequest(this, searchFilter, 0);
        listFilter.ConnectRequest(nodeSearchRequest);
        // Order matters: the model learns the search state, exclusions are rebuilt, the height
        // cache is reset because the list may shrink, then a repaint is requested.
        listFilter.OnFilterChanged += () => {
            Model.IsSearchActive = listFilter.IsActive;
            FormFilteredNodesCache();
            ResetHeight();
            FireRefreshRequest();
        };
        Model.OnSearchReseted += nodeSearchRequest.ResetRequest;
        hideElement.Area.onPointerClickWasOccurred += _ => {
            Model.AreRoomsVisible = !Model.AreRoomsVisible;
        };
        dataTypeCombobox.Items.OnItemWasClicked += (id) => {
            Model.DataType = id.FromInt(RoomsModel.DataTypeEnum.RoomsByName);
        };
        backElement.onPointerClickWasOccurred += _ => {
            Model.SelectedLevel = null;
        };
    }

    public override void ResetController() {
        base.ResetController();
        exludedNodes.Clear();
        searchFilter.Clear();
        dataTypeCombobox.Expanded = false;
        Model.Reset();
    }

    protected override void LateUpdateImpl()
    {
        if (doesNeedUpdateData)
        {
            Model.UpdateData();
            doesNeedUpdateData = false;
        }
    }

    /// <summary>
    /// Room views get an extra details handler; level views only report clicks.
    /// </summary>
    protected override void Initialize(NodeView view)
    {
        (view as ListNodeView).OnWasClicked += NodeWasClickedHandler;
        if (view is RoomNodeView roomNodeView) {
            roomNodeView.OnDetailsWasClicked += ShowDetailsHandler;
        }
    }

    /// <summary>
    /// Room ids are looked up as rooms; any other id is treated as a level and becomes the selected
    /// level.
    /// </summary>
    private void NodeWasClickedHandler(int nodeId)
    {
        if (Model.IsRoom(nodeId))
        {
            Model.SelectedRoomId = nodeId;
            var room = Model.GetRoom(nodeId);
            Teleport(room.ObjectsLink);
            OnSelectAndExpandObjectTree?.Invoke(room.EntityId);
        }
        else
        {
            Model.SelectedLevel = Model.GetLevel(nodeId);
        }
    }

    /// <summary>
    /// Runs the normal click first, then raises the properties event only when the id resolves to a
    /// room.
    /// </summary>
    private void ShowDetailsHandler(int nodeId) {
        NodeWasClickedHandler(nodeId);
        var room = Model.GetRoom(nodeId);
        if (room == null) {
            return;
        }
        OnShowProperties?.Invoke(room.EntityId);
    }

    /// <summary>
    /// The target is the footprint position of the room's objects raised by eye height.
    /// </summary>
    private static void Teleport(List<SceneBuilder.ObjID> objsId) {
        SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(objsId, out var newCameraPos, out _);
        var eyeHeight = Singleton<SettingsService>.Instance.CurrentSettings.EyeHeight;
        newCameraPos += new Vector3(0, eyeHeight, 0);
        FlyToRoomLabel(newCameraPos);
    }
    
    /// <summary>
    /// Steps 3 back from the target along the flattened view direction and casts down. If floor is
    /// found within twice eye height and any ceiling above it is more than eye height away, the
    /// camera lands at floor plus eye height; otherwise it stays at the stepped point with fly mode
    /// on. Example: eye height 1.7, floor 2.5 below (under 3.4) and ceiling 2.8 above it give a
    /// landing 1.7 above the floor.
    /// </summary>
    private static void FlyToRoomLabel(Vector3 roomPos) {
        // Get camera direction without Y compinent.
        var direction = UnityHelpers.Camera3d.transform.forward;
        direction = CameraHelper.FlattenVectorByYAndNormalize(direction);
        
        // Calculate point 3 meters nearer to the camera
        const float nearer = 3.0f;
        var pDerection = roomPos - nearer * direction;
        
        // Sink point, until it hits the floor
        var eyeHeight = Singleton<SettingsService>.Instance.CurrentSettings.EyeHeight;
        Vector3? destination = null;
        var ray = new Ray(pDerection, Vector3.down);
        if (SceneBuilder.Instance.Raycast(ray, out var hit)) 
        {
            if ((hit.point - pDerection).magnitude < eyeHeight * 2f)
            {
                var checkUpRay = new Ray(hit.point + Vector3.up*0.1f, Vector3.up);
                var closeToUp = SceneBuilder.Instance.Raycast(checkUpRay, out var closeToUpHit);
                if (!closeToUp || closeToUp && (closeToUpHit.point - hit.point).magnitude > eyeHeight) {
                    destination = hit.point + Vector3.up*eyeHeight;
                }
            }
        }
        if (!destination.HasValue) {
            destination = pDerection;
            Singleton<FeaturesHlp>.Instance.FlyMode = true;
        }
        var destinationUp = AdvancedCamera.CalculateUp(direction);
        Singleton<AdvancedCamera>.Instance.FlyCamera(destination.Value, direction, destinationUp); 
    }

    /// <summary>
    /// Raises the tree event first, then selects and focuses the matching room row if one exists.
    /// </summary>
    public void HandleClick(ralveto.Project.Props5.EntityID entityId) {
        OnSelectAndExpandObjectTree?.Invoke(entityId);
        SelectInCollection(entityId);
    }

    private void SelectInCollection(ralveto.Project.Props5.EntityID entityId) {
        var nodeId = Model.GetNodeIdForRoom(entityId);
        // -1 means the entity has no room node, so the selection is left as it was.
        if (nodeId != -1) {
            Model.SelectedRoomId = nodeId;
            _focusedElementIndex = nodeId;
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Empty overrides: this list reacts to neither letter keys nor up and down arrows.
    /// </summary>
    protected override void OnKeyPressedHandler(IReusableData inputData)
    {
    }

    protected override void OnUpDownArrowPressedHandler(bool isDown, IReusableData inputData)
    {
    }
}

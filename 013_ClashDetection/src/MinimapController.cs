/*
 * Switches the main camera between the normal 3D view and an orthographic top-down minimap as the
 * feature state enters or leaves MAP_SCREEN, and handles input while the map is shown.
 * LogicStateChanged calls SwitchCameraTo2D, which saves the 3D pose, creates a fresh MapModel,
 * raises and tilts the camera rig, and clips the scene at a cut height. SwitchCameraTo3D restores
 * the saved pose and releases the model by setting Model to null. While the map is current,
 * LateUpdate runs drag panning, short clicks on issues and double clicks that move the 3D camera
 * and revert the state. Zoom goes through ZoomFarLevel, and the Model setter links level,
 * eye-offset and grid changes to clipping and the grid.
 */
using application.logic;
using aux;
using input2;
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using ui5;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class MinimapController : MonoBehaviour, IToggleConsumer
{
    [SerializeField]
    Transform InteractiveCamera;

    [SerializeField]
    Transform headCamera;

    [SerializeField]
    Camera MainCamera;

    [SerializeField]
    float delta = 0.02f;

    [SerializeField]
    List<MonoBehaviour> controlsToSwitch;

    /// <summary>
    /// Squared pixel distance, about 7.7 pixels, that the pointer must move before a drag pans the
    /// map.
    /// </summary>
    float dragThresholdSqr = 60;

    Vector3 originMinimap = Vector3.zero;
    Vector3 dragOrigin = Vector3.zero;
    int dragButton = 1;

    /// <summary>
    /// Squared limit of 40 pixels between the two presses of a double click.
    /// </summary>
    float doubleClickThresholdDistanceSqr = 1600;

    float doubleClickInterval = 0.35f;

    Vector3 doubleClickOrigin = Vector3.zero;

    float isometricAngle = 5;

    /// <summary>
    /// Vertical distance the rig rises when entering 2D; see SwitchCameraTo2D.
    /// </summary>
    float Camera2dHeight = 800;

    float heightFar = 2000;

    /// <summary>
    /// Element [1,1] of the rig's local-to-world matrix, set on entering 2D. With no scaling it is
    /// the cosine of the rig's tilt, and it converts vertical distances into distances along the
    /// view axis.
    /// </summary>
    float yCos = 1;

    float mouseWheelSensitivity = 3;

    #region Camera

    float ORTOSIZE_MIN = 10;

    /// <summary>
    /// Maps a non-negative zoom level quadratically to the orthographic half-height: size = 10 +
    /// 2·z². Example: Start sets 7, giving 10 + 98 = 108; zooming in to 6 gives 82. The far plane
    /// is recomputed only while the map screen is current.
    /// </summary>
    public float ZoomFarLevel
    {
        get => _zoomFar;
        set
        {
            _zoomFar = Mathf.Max(0, value);
            MainCamera.orthographicSize = ORTOSIZE_MIN + 2 * _zoomFar * _zoomFar;
            if (FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
            {
                RecalculateFarClipPlane();
                DisableScreenshot.Call();
            }
        }
    }

    int minimapLayer;

    #endregion

    SceneBuilder builder { get => SceneBuilder.Instance; }

    bool wasDown;

    float firstClickTime;
    /// <summary>
    /// Camera height saved on entering 2D: the rig's world height plus the head camera's local
    /// height.
    /// </summary>
    public float LastCameraHeight()
    {
        return lastIntercativeCameraHeight + lastLocalCameraHeight;
    }

    public Quaternion LastInteractiveCameraRotation
    {
        get => lastInteractiveCameraRotation;
    }

    public float IsometricAngle
    {
        get => isometricAngle;
    }

    float sinIso;

    float lastLocalCameraHeight;
    float lastIntercativeCameraHeight;

    Quaternion lastCameraRotation;
    Quaternion lastInteractiveCameraRotation;

    float lastCameraFar;
    float _zoomFar;

    private MapModel _model;
    bool returnedByReposition = false;

    /// <summary>
    /// Assigning the same instance does nothing. Otherwise the previous model is disposed, which
    /// clears its events and database subscription, and the new model, null included, is pushed to
    /// the map screen if it exists.
    /// </summary>
    MapModel Model
    {
        get { return _model; }
        set
        {
            if (_model == value)
            {
                return;
            }
            _model?.Dispose();
            _model = value;
            if (_model != null)
            {
                _model.SelectedLevel.OnChanged += (selectedLevel) =>
                {
                    // A new level selection animates the clipping plane to that level's adjusted
                    // elevation.
                    SetClippingLevel(LevelElevation(selectedLevel), true);
                };
                _model.IsEyeOffsetEnabled.OnChanged += (isEyeOffsetEnabled) =>
                {
                    // Re-applies clipping for the selected level, because the eye offset changes
                    // its adjusted elevation.
                    if (_model.SelectedLevel.Value != null)
                    {
                        SetClippingLevel(LevelElevation(_model.SelectedLevel.Value), true);
                    }
                };
                _model.IsGridEnabled.OnChanged += (isGridEnabled) =>
                {
                    if (isGridEnabled)
                    {
                        // The grid is rebuilt just above the current clipping height so it sits
                        // over the cut floor.
                        grid.Create(SceneBuilder.Instance.MapClippingLevel + 0.1f);
                    }
                    else
                    {
                        grid.Clear();
                    }
                    DisableScreenshot.Call();
                };
            }

            if (MapScreen.IsViewInstantiated)
            {
                MapScreen.Instance.Model.Value = _model;
            }
        }
    }

    MapGrid grid;

    void Awake()
    {
        grid = MapGrid.Instance;
    }

    void Start()
    {
        // Stores a bit mask rather than a layer index, so it can be ORed into and masked out of
        // cullingMask.
        minimapLayer = 1 << LayerMask.NameToLayer("minimap");


        ZoomFarLevel = 7;

        sinIso = Mathf.Sin(isometricAngle * Mathf.PI / 180);

        SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        Events.Subscribe<MouseWheel>(OnMouseWheel);

        // The map view may not exist yet; in that case subscription waits for its instantiation
        // event.
        if (MapScreen.IsViewInstantiated)
        {
            SubscribeToMapView();
        }
        else
        {
            Singleton<MapScreen>.OnInstantiated += SubscribeToMapView;
        }

        FeaturesController.Instance.ChangeValidators += IsLogicStateChangeValid;
        FeaturesController.Instance.CurrentStateChanged += LogicStateChanged;

        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    private void SubscribeToMapView()
    {
        MapScreen.Instance.OnCloseWasClicked += HandleCloseMap;
        MapScreen.Instance.OnZooomInWasClicked += OnZoomIn;
        MapScreen.Instance.OnZoomOutWasClicked += OnZoomOut;
        MapScreen.Instance.mode2d.clickCallback += Mode2d_clickCallback;
        MapScreen.Instance.mode3d.clickCallback += Mode3d_clickCallback;
        MapScreen.Instance.modeMarkup.clickCallback += ModeMarkup_clickCallback;
        triggers.AddRange(MapScreen.Instance.Hotkeys);

        MapScreen.Instance.Model.Value = Model;
    }

    private void ModeMarkup_clickCallback()
    {
        Markers2.OpenSelectedIssueMarkup();
    }

    /// <summary>
    /// Without a selected issue, this falls back to opening the markup of the selected issue.
    /// </summary>
    private void Mode3d_clickCallback()
    {
        MarkerComponent selectedIssue = IssueTrackerScreen.markersList.selectedIssue;
        if (selectedIssue != null)
        {
            Markers2.OpenIn3D(selectedIssue, IssueTrackerScreen.markersList.selectedClashId);
        }
        else
        {
            Markers2.OpenSelectedIssueMarkup();
        }
    }

    private void Mode2d_clickCallback()
    {
        MarkerComponent selectedIssue = IssueTrackerScreen.markersList.selectedIssue;
        if (selectedIssue != null)
        {
            Markers2.OpenMarkerSheet(selectedIssue, IssueTrackerScreen.markersList.selectedClashId, false);
        }
        else
        {
            Markers2.OpenSelectedIssueMarkup();
        }
    }

    private void HandleSceneLoaded()
    {
        // Each scene load hooks grid refreshes to link moves and database changes.
        SceneLoader.Instance.SceneLinksMoved += grid.FireUpdateRequest;
        Scene.vimRoot.DBScenesManager.OnWasChanged += grid.FireUpdateRequest;
    }

    void HandleCloseMap()
    {
        if (FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
        {
            FeaturesController.Instance.RevertState();
        }
    }

    /// <summary>
    /// The wheel is ignored outside the map or over UI. The delta is negated, so a positive wheel
    /// delta lowers the zoom level; with sensitivity 3, a delta of 1 changes the level by -3.
    /// </summary>
    void OnMouseWheel(MouseWheel ev)
    {
        if (FeaturesController.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            return;
        }

        if (UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered)
        {
            return;
        }

        ZoomBy(UnityHelpers.camera3dMousePosition, -ev.delta * mouseWheelSensitivity);
    }

    void OnZoomIn()
    {
        ZoomFarLevel -= 1;
    }

    void OnZoomOut()
    {
        ZoomFarLevel += 1;
    }

    Transform HeadCamera => UnityHelpers.CameraHead;

    public void ZoomBy(Vector2 posOnCameraScreen, float deltaZoom)
    {
        float aspect = (float) UnityHelpers.Width3d / UnityHelpers.Height3d;

        float childSize = MainCamera.orthographicSize;

        float childX = aspect * childSize;

        ZoomFarLevel += deltaZoom;

        float childXNew = aspect * childSize;

        Vector3 pos = HeadCamera.localPosition;

        // Converts the cursor's pixel offset from the screen centre into a world offset using the
        // half-width. Example: width 1000, cursor x 750, half-width 100 gives 2·100·250/1000 = 50.
        float posOnCameraX = pos.x + 2 * childX * (posOnCameraScreen.x - UnityHelpers.Width3d / 2f) / UnityHelpers.Width3d;
        float posOnCameraZ = pos.z + 2 * childSize * (posOnCameraScreen.y - UnityHelpers.Height3d / 2f) / UnityHelpers.Height3d;

        float xNew = childXNew / childX * (pos.x - posOnCameraX) + posOnCameraX;

        float z = pos.z;

        float zNew = z - posOnCameraZ + posOnCameraZ;

        pos = new Vector3(xNew, pos.y, zNew);
        HeadCamera.localPosition = pos;
    }

    IEnumerator routine;

    /// <summary>
    /// Any running clipping animation is stopped first so two coroutines never drive the clipping
    /// at once. The grid height is set right away, even when the clipping animates or no builder
    /// exists.
    /// </summary>
    void SetClippingLevel(float height, bool animate)
    {
        DisableScreenshot.Call();

        if (routine != null)
        {
            StopCoroutine(routine);
        }

        if (builder != null)
        {
            if (animate)
            {
                routine = AnimateClipping(builder.MapClippingLevel, height);
                StartCoroutine(routine);
            }
            else
            {
                builder.SetMapClipping(height, false);
            }
        }
        // The grid should be above the floor-level models.
        grid.SetHeight(height + 0.1f, 0);
    }

    /// <summary>
    /// Lerps the clipping linearly over 0.4 seconds, so with 0.1 seconds left the factor is 0.75.
    /// The final exact assignment covers the last frame, which usually stops short of factor 1.
    /// </summary>
    IEnumerator AnimateClipping(float from, float to)
    {
        float time = 0.4f;
        float timeLeft = time;

        while (timeLeft > 0)
        {
            if (builder != null)
            {
                builder.SetMapClipping(Mathf.Lerp(from, to, 1 - (timeLeft / time)), false);
            }

            timeLeft = timeLeft - Time.deltaTime;
            yield return null;
        }

        if (builder != null)
        {
            builder.SetMapClipping(to, false);
        }
    }

    /// <summary>
    /// Only entering the map is ever refused, and only when no SceneBuilder exists, unless the
    /// change comes from a message box.
    /// </summary>
    bool IsLogicStateChangeValid(ScreensEnum from, ScreensEnum to)
    {
        if (to != ScreensEnum.MAP_SCREEN)
        {
            return true;
        }

        if (from == ScreensEnum.MEASSAGE_BOX)
        {
            return true;
        }

        if (SceneBuilder.Instance == null)
        {
            Debug.LogError("cant open minimap: SceneBuilder.Instance == null");
            return false;
        }

        return true;
    }

    void LogicStateChanged(ScreensEnum from, ScreensEnum to)
    {
        // Overlay boxes leave the camera as it is.
        if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }

        // Closing a box that lay over the map leaves the map already in 2D; switching again would
        // store the overhead pose as the 3D pose.
        if (to == ScreensEnum.MAP_SCREEN && (from == ScreensEnum.MODAL_BOX || from == ScreensEnum.MEASSAGE_BOX)
            && MapScreen.IsViewInstantiated && !MapScreen.Instance.IsMinimized)
        {
            return;
        }

        if (to == ScreensEnum.MAP_SCREEN)
        {
            float? customCutHeight = null;

            // An issue with a known position cuts at that position's height instead of at the
            // camera height.
            if (currentIssue != null)
            {
                if (currentIssue.issuePos.HasValue)
                {
                    customCutHeight = currentIssue.issuePos.Value.y;
                }
            }

            SwitchCameraTo2D(customCutHeight);
            MapScreen mapScreen = MapScreen.Instance;
            mapScreen.issueModesToolbar.SetActive(currentIssue != null);
            mapScreen.mode2d.SetInteractable(issue2DEnabled);
        }
        else
        {
            // The minimized check ensures the 3D pose is restored only while the map is actually
            // showing in 2D; SwitchCameraTo3D sets the flag, so a second leave does nothing.
            if (MapScreen.IsViewInstantiated && !MapScreen.Instance.IsMinimized)
            {
                SwitchCameraTo3D();
                currentIssue = null;
            }
        }
    }

    void SwitchCameraTo2D(float? customCutHeight = null)
    {
        Singleton<AdvancedCamera>.Instance.StopCameraFlyRoutine();

        // A fresh model per visit; the setter disposes any earlier one, and construction reads the
        // current database state.
        Model = new MapModel();

        if (Model.IsGridEnabled.Value)
        {
            grid.Create();
        }

        MainCamera.cullingMask |= minimapLayer;

        SwitchControls(false);

        MainCamera.orthographic = true;

        // The 3D pose must be saved before the rotations and positions below overwrite it;
        // SwitchCameraTo3D restores from these fields.
        lastIntercativeCameraHeight = InteractiveCamera.position.y;
        lastInteractiveCameraRotation = InteractiveCamera.rotation;

        lastLocalCameraHeight = headCamera.localPosition.y;
        lastCameraRotation = HeadCamera.localRotation;

        InteractiveCamera.rotation = Quaternion.Euler(new Vector3(-isometricAngle, 180, -isometricAngle));
        HeadCamera.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
        HeadCamera.localPosition = Vector3.zero;

        lastCameraFar = MainCamera.farClipPlane;

        Vector3 cameraForwardAxis = HeadCamera.forward;
        // The forward axis points downward, so ii is negative and the rig moves back along its
        // view axis, rising by exactly Camera2dHeight (800 units).
        float ii = Camera2dHeight / cameraForwardAxis.y;

        Vector3 rootPos = InteractiveCamera.position;
        rootPos += ii * cameraForwardAxis;

        InteractiveCamera.position = rootPos;

        // If a height was specified, use that for the cut level. Else, use the height of the camera.
        var cutHeight = customCutHeight ?? LastCameraHeight();

        // CurrentLevel's elevation is the cut height, which LevelElevation later uses without an
        // eye offset.
        Model.CurrentLevel.elevation = cutHeight;

        // No eye offset is added, because the camera height already includes the head's height.
        SetClippingLevel(AdoptElevation(cutHeight, false), false);

        MainCamera.clearFlags = CameraClearFlags.SolidColor;
        MainCamera.backgroundColor = Color.white;

        // yCos must be set before RecalculateFarClipPlane and before any drag or position
        // conversion uses it.
        yCos = this.InteractiveCamera.localToWorldMatrix[1, 1];
        RecalculateFarClipPlane();

        SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = true;

        MapScreen.Instance.IsMinimized = false;
    }

    void SelectCurrentCameraClippingLevel()
    {
        float height = LastCameraHeight();
        SetClippingLevel(AdoptElevation(height, false), false);
    }

    void RecalculateFarClipPlane()
    {
        // Far plane = (2000 + 2·size·sin5°·(1 + aspect)) / yCos. Example: size 108 and aspect 16/9
        // give about 2000 + 52.3, divided by yCos.
        MainCamera.farClipPlane = (heightFar + 2 * MainCamera.orthographicSize * sinIso * (1 + (float) UnityHelpers.ui3ScreenWidth / UnityHelpers.ui3ScreenHeight)) / yCos;
    }

    float LevelElevation(vim.LevelDef level)
    {
        // The eye offset is added to real levels but not to CurrentLevel, whose elevation is
        // already the camera height.
        bool applyEyeOffset = !ReferenceEquals(Model.CurrentLevel, level);
        return AdoptElevation(level.elevation, applyEyeOffset);
    }

    float AdoptElevation(float elevation, bool applyEyeOffset)
    {
        // Adds the configured camera height when asked and enabled, plus the small delta. Example:
        // level 3.0, camera height 1.7 and delta 0.02 give 4.72.
        float eyeOffset = applyEyeOffset && Model.IsEyeOffsetEnabled.Value
            ? Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight
            : 0.0f;
        return elevation + eyeOffset + delta;
    }

    void SwitchCameraTo3D()
    {
        if (routine != null)
        {
            StopCoroutine(routine);
        }

        // A model is needed because LevelElevation reads it.
        if (Model == null)
        {
            Model = new MapModel();
        }

        grid.Clear();

        MainCamera.cullingMask = ~minimapLayer & MainCamera.cullingMask;

        headCamera.localPosition = new Vector3(0, lastLocalCameraHeight, 0);

        // After a double-click reposition, subtracting the head's local height places the head
        // itself at the selected level's adjusted elevation.
        float height = returnedByReposition && Model.SelectedLevel.Value != null
            ? LevelElevation(Model.SelectedLevel.Value) - lastLocalCameraHeight  // workaround,  CameraPoint is attached to ground
            : lastIntercativeCameraHeight;
        // Computed while the camera is still orthographic and top-down, before the rotations and
        // the perspective projection are restored below.
        InteractiveCamera.position = GetWorldPositionByHeightFrom2D(height, UnityHelpers.Width3d / 2f, UnityHelpers.Height3d / 2f);
        InteractiveCamera.rotation = lastInteractiveCameraRotation;
        headCamera.localRotation = lastCameraRotation;

        MainCamera.farClipPlane = lastCameraFar;

        MainCamera.orthographic = false;

        SwitchControls(true);

        if (MapScreen.IsViewInstantiated)
        {
            MapScreen.Instance.IsMinimized = true;
        }

        MainCamera.clearFlags = CameraClearFlags.Skybox;

        if (builder != null)
        {
            builder.DisableMapClipping(false);
        }

        // The reposition flag enables fly mode once and is then cleared.
        if (returnedByReposition)
        {
            FeaturesHlp.Instance.FlyMode = true;
        }

        returnedByReposition = false;

        SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = false;
        // Setting null disposes the model and clears it on the map screen.
        Model = null;
    }

    MarkerComponent currentIssue = null;
    bool issue2DEnabled;

    public void OpenOnIssue(MarkerComponent issue, bool issue2DEnabled)
    {
        if (FeaturesController.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            // Issue data is stored before the state change, because LogicStateChanged reads it.
            this.currentIssue = issue;
            this.issue2DEnabled = issue2DEnabled;
            FeaturesController.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
        }
    }

    void SwitchControls(bool enable)
    {
        controlsToSwitch.ForEach((control) =>
        {
            control.enabled = enable;
        });
    }

    void LateUpdate()
    {
        if (FeaturesController.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            return;
        }

        // Input is dropped while a text field has focus, and on a frame where a button press
        // starts over UI.
        if (UIHelper.IsSomeInputFieldFocused)
        {
            return;
        }
        if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            && UIHelper.IsAnyElementHovered)
        {
            return;
        }
        Drag();
        Click();
        DoubleClick();
        if (MapScreen.IsViewInstantiated)
        {
            MapScreen.Instance.Repaint3d(MainCamera);
        }
    }

    void Drag()
    {
        // Multi-touch cancels any drag in progress.
        if (Input.touches.Length > 1)
        {
            wasDown = false;
            return;
        }

        if (Input.GetMouseButtonDown(dragButton) || Input.GetMouseButtonDown(0))
        {
            wasDown = true;
            dragOrigin = UnityHelpers.uiMousePosition;
            originMinimap = headCamera.localPosition;
        }
        else if (Input.GetMouseButton(dragButton) || Input.GetMouseButton(0))
        {
            if (wasDown)
            {
                Vector3 delta = UnityHelpers.uiMousePosition - dragOrigin;
                if (delta.sqrMagnitude > dragThresholdSqr)
                {
                    float prevHeadCameraHeight = headCamera.position.y;

                    // Pixel deltas map to the head's local x and z, scaled by world units per
                    // pixel.
                    headCamera.localPosition = originMinimap - Pixel2Unit() * new Vector3(delta.x, 0, delta.y);

                    // Panning in the tilted rig's plane changes the head's world height. Moving
                    // along forward, whose y component is about -yCos, restores the previous
                    // height.
                    float dH = (headCamera.position.y - prevHeadCameraHeight) / yCos;


                    headCamera.position += dH * headCamera.forward;
                }
            }
        }
        else if (Input.GetMouseButtonUp(dragButton) || Input.GetMouseButtonUp(0))
        {
            wasDown = false;
        }
    }

    void DoubleClick()
    {
        if (Input.GetMouseButtonDown(0))
        {
            // A press later than 0.35 seconds after the last first press starts a new pair. A
            // second press in time resets the timer, so a third press begins a fresh pair.
            if (Time.time - firstClickTime > doubleClickInterval)
            {
                doubleClickOrigin = UnityHelpers.camera3dMousePosition;
                firstClickTime = Time.time;
            }
            else
            {
                firstClickTime = 0;
                if ((UnityHelpers.camera3dMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr)
                {
                    RepositionByMouse();
                }
            }
        }
    }

    float mouseDownTime;
    bool holdingClick;
    Vector2 clickPos = Vector2.zero;

    void Click()
    {
        if (Input.GetMouseButtonDown(0))
        {
            clickPos = UnityHelpers.camera3dMousePosition;
            mouseDownTime = Time.time;
            holdingClick = true;
        }

        if (holdingClick && Input.GetMouseButtonUp(0))
        {
            // Counts as a click only when press and release are under 0.15 seconds apart and less
            // than 10 pixels apart.
            if (Time.time - mouseDownTime < 0.15f)
            {
                if (((Vector2)UnityHelpers.camera3dMousePosition - clickPos).sqrMagnitude < 100)
                {
                    Clicks3D.Instance?.ClickOnIssueFromMap(clickPos);
                }
            }
            holdingClick = false;
            mouseDownTime = 0;
        }
    }

    void RepositionByMouse()
    {
        Statistics.AddStat(vim.StatActionType.MapDoubleClick);

        Vector3 mousePosOn3dCamera = UnityHelpers.camera3dMousePosition;

        // Places the rig at the saved 3D height under the cursor. The flag makes SwitchCameraTo3D
        // use the selected level's height and enable fly mode.
        InteractiveCamera.position = GetWorldPositionByHeightFrom2D(lastIntercativeCameraHeight, mousePosOn3dCamera.x, mousePosOn3dCamera.y);
        returnedByReposition = true;

        Singleton<FeaturesController>.Instance.RevertState();
    }

    float Pixel2Unit()
    {
        // The orthographic size is half the view height, so 2·size/screenHeight gives world units
        // per pixel. Example: 108 on 1080 pixels gives 0.2.
        return MainCamera.orthographicSize / UnityHelpers.ui3ScreenHeight * 2;
    }

    Vector3 GetWorldPositionByHeightFrom2D(float height, float screenX, float scrennY)
    {
        // Depth along the view axis is the vertical gap divided by yCos; y is then forced to the
        // requested height exactly.
        float dH = (headCamera.position.y - height) / yCos;

        Vector3 pos = MainCamera.ScreenToWorldPoint(new Vector3(screenX, scrennY, dH));
        pos.y = height;
        return pos;
    }

    public void Consume(IReusableData inputData)
    {
        // Routes input to the map hotkeys collected from the map screen.
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Map");
        TriggerData.Fill(log, triggers, true);
    }

    readonly List<TriggerData> triggers = new List<TriggerData>();
    public bool IsActive => MapScreen.IsViewInstantiated && MapScreen.Instance.IsVisible;
}

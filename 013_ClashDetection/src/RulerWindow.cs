/*
 * Runs the ruler screen: it opens and closes the ruler tools as the app's screen state changes,
 * binds hotkeys, and turns the current view into a new issue. Start picks either the VR or the
 * standard set of scene references, and all later work goes through that set. Most showing and
 * hiding happens in the IsMinimized setter, which ProcessStateChanging drives, except around
 * message and modal boxes. Issues start from a GUI screenshot. Outside VR they go to the normal
 * issue dialog; in VR they go to a queued background task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using application.logic;
using aux;
using input2;
using input2.tools;
using issue;
using RulerSystem;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;

public class RulerWindow : Screen5, IToggleConsumer, IConsumer
{
    [SerializeField]
    private RulerWindowData _standardData;

    [SerializeField]
    private RulerWindowData _vrData;

    [SerializeField]
    private VRGUI _vrGUi;

    /// <summary>
    /// This is true only while the ruler screen is the current state and the ruler editor's
    /// strategy reports a drag in progress.
    /// </summary>
    public static bool IsDragging()
    {
        return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.RULER_SCREEN &&
               Singleton<RulerEditor>.Instance.EditStrategy != null &&
               Singleton<RulerEditor>.Instance.EditStrategy.IsDragging();
    }

    private RulerWindowData _currentData;

    private MainBottomToolbar.Connection toolbarConnection;

    private EventedProperty<RectOffsetStruct> cameraConnection;

    private ConsumersQueueAll queue;

    protected override void Awake()
    {
        base.Awake();
        // Sets which 3D controls the bottom toolbar offers while the ruler is open. The connection
        // is attached only when the ruler becomes visible.
        var view3D = new MainBottomToolbar.ViewBlock3D
        {
            visible = true
        };
        view3D.SetSceneButtonsVisible();
        view3D.showIssueBubblesToggle3D = true;
        view3D.showGridsIn3D = true;
        view3D.walkVisible = true;
        view3D.gyroscopeVisible = true;
        view3D.viewpointVisible = true;
        view3D.cameraButtonsVisible = true;
        toolbarConnection = new MainBottomToolbar.Connection
        {
            visible = true,
            view3D = view3D
        };
        // These camera area insets are applied by ProcessStateChanging while the ruler is open
        // outside VR.
        cameraConnection = new EventedProperty<RectOffsetStruct>
        {
            Value = new RectOffsetStruct(0, 0, 81, 33)
        };
    }

    protected override void Start()
    {
        base.Start();

        // The keyboard and gamepad handlers that toggle the canvas are subscribed only in VR.
        if (IsVR())
        {
            Events.Subscribe<GamepadButtonsHolded>(GamePadHandler);
            Events.Subscribe<KeyboardButtonsDown>(KeyHandler);
        }

        // All later code goes through _currentData, so the IsMinimized setter and the handlers
        // depend on Start having run first.
        _currentData = IsVR() ? _vrData : _standardData;

        _currentData.AddMarkerButton.onCreateMarker += CreateNewIssueHandler;

        _currentData.CloseButton.onClick.AddListener(HandleClose);

        _currentData.rulerText.Init(_currentData.ruler);

        toolbarConnection.OnCreateViewpoint += () =>
        {
            Statistics.AddStat(StatActionType.CREATE_VIEWPOINT, "initiator", "ruler");
            DocumentHelper.CreateNewViewpoint();
        };

        InitHotkeys();
    }

    private void HandleClose()
    {
        Singleton<FeaturesController>.Instance.RevertState();
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // A message or modal box opening over the ruler leaves the ruler open. In VR, the main VR
        // GUI is shown for the dialog.
        if (!IsMinimized && ignoreScreens.Contains(to))
        {
            if (IsVR())
            {
                _vrGUi.ShowGUIFromRuler();
            }

            return;
        }
        // Closing such a dialog returns to the ruler without a minimize change, and in VR the main
        // VR GUI is hidden again.
        if (!IsMinimized && ignoreScreens.Contains(from))
        {
            if (IsVR())
            {
                _vrGUi.HideGUIFromRuler();
            }

            return;
        }

        IsMinimized = to != ScreensEnum.RULER_SCREEN;

        // The camera area insets apply only while the ruler is open and not in VR.
        CameraArea.ToggleHandler(cameraConnection, !IsMinimized && !IsVR());
    }

    private HashSet<ScreensEnum> ignoreScreens = new HashSet<ScreensEnum>
    {
        ScreensEnum.MEASSAGE_BOX, ScreensEnum.MODAL_BOX
    };


    public void OnRulerProgressVisibilityChanged(bool progress)
    {
        // Hides the bottom toolbar while the progress panel is visible and restores it when the
        // panel goes away.
        toolbarConnection.visible = !progress;
        toolbarConnection.CallChange();
    }

    /// <summary>
    /// The screen starts minimized, so the first switch to the ruler screen runs the full show
    /// logic in the setter.
    /// </summary>
    private bool _minimized = true;

    public override bool IsMinimized
    {
        get => _minimized;

        set
        {
            // This guard stops the toolbar connection from being connected or disconnected twice.
            if (value == IsMinimized)
            {
                return;
            }

            var makeVisible = !value;

            // In VR, the main VR GUI and the ruler take turns: showing the ruler hides the GUI,
            // and hiding the ruler brings it back.
            if (IsVR())
            {
                if (makeVisible)
                {
                    _vrGUi.HideGUIFromRuler();
                }
                else
                {
                    _vrGUi.ShowGUIFromRuler();
                }
            }

            _currentData.RulerPresenter.SetPresenterActive(makeVisible);
            _currentData.rulerText.ToggleVisible(makeVisible);
            if (_currentData.Canvas)
            {
                _currentData.Canvas.enabled = makeVisible;
            }

            _currentData.XYZDsplay.Visible = makeVisible;

            VRLazer.BlockColorSet = makeVisible;
            if (makeVisible)
            {
                MainBottomToolbar.Instance.ConnectHandler(toolbarConnection);
            }
            else
            {
                MainBottomToolbar.Instance.DisconnectHandler(toolbarConnection);
            }

            _minimized = !makeVisible;
        }
    }

    #region input2

    bool IToggleConsumer.IsActive => IsVisible;

    private void InitHotkeys()
    {
        // Hotkeys run through this queue, which the screen feeds from Consume and Fill after
        // registering as main logic.
        queue = new ConsumersQueueAll("Ruler", true);
        queue.Register(GetHotkeys());
        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    private IToggleConsumer GetHotkeys()
    {
        // Hotkeys bind to the standard layout's buttons: Escape presses Close, and the
        // create-issue shortcut presses the add-marker button area.
        var rulerHotkeys = new List<TriggerData>()
        {
            TriggerData.Generate(_standardData.CloseButton,
                new HotKeyConfig(KeyCode.Escape)),
            TriggerData.Generate(_standardData.AddMarkerButton.GetAreaForHotKey(), Input2.createIssueConfig)
        };
        return new TriggersContainer("", rulerHotkeys);
    }

    #endregion

    #region VR

    private void KeyHandler(KeyboardButtonsDown key)
    {
        if (IsMinimized)
        {
            return;
        }

        // Only in VR and while the main VR GUI is hidden, O or backquote toggles the ruler canvas;
        // the gamepad handler below does the same with Y.
        if (IsVR() && !VRGUI.IsGUIVisible())
        {
            if (key.buttons.Contains(KeyCode.O) || key.buttons.Contains(KeyCode.BackQuote))
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }
    }

    private void GamePadHandler(GamepadButtonsHolded ev)
    {
        if (IsMinimized)
        {
            return;
        }

        if (IsVR() && !VRGUI.IsGUIVisible())
        {
            if (ev.buttons.Contains(GamepadButtons.Y))
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }
    }

    #endregion

    void Update()
    {
        if (IsMinimized)
        {
            return;
        }

        // With SteamVR forced, each right-controller press reported by CheckRightDown toggles the
        // ruler canvas.
        if (IsVR() && VRManager.SteamVRForced)
        {
            if (Singleton<ViveControllersInput>.Instance.CheckRightDown())
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }
        
        // This is refreshed every frame while the ruler is open, so camera navigation is off
        // during a ruler drag and back on afterwards. While minimized, the setting is left as it
        // was.
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
    }

    private void CreateNewIssueHandler()
    {
        // The toolbar is hidden before the screenshot so it is not captured. restoreUi shows it
        // again once the issue flow ends or is handed off.
        _currentData.Toolbar.SetActive(false);
        Action restoreUi = () => { _currentData.Toolbar.SetActive(true); };

        Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(true,
            tex =>
            {
                CreateMarkerWithImage(new LocalTexture(tex), restoreUi);
            });
    }

    private void CreateMarkerWithImage(ITextureObject texture2Markup, Action restoreUiAct)
    {
        if (texture2Markup == null)
        {
            Debug.LogError("not supported");
            return;
        }
        
        
        var camPos = Markers2.RaycastAndGetVimCameraTransform();

        // Large screenshots are scaled down to fit issue limits, and smaller ones keep their size.
        texture2Markup = new LocalTexture(TextureOperations.Scale2FitIfLargerForIssue(texture2Markup.texture));
        
        Action restore = () => { restoreUiAct(); };
        
        if (IsVR())
        {
            // In VR, a queued background operation with its own cancel token creates the issue.
            // The toolbar is restored right away, without waiting for that operation.
            WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Ruler > CreateVRIssue", cancelToken => CreateVRIssue(cancelToken, texture2Markup, camPos));
            restore();
            return;
        }
        
        // Outside VR, the toolbar comes back whether the user finishes or cancels the issue
        // dialog.
        Action into = () => { restore(); };

        Action cancel = () => { restore(); };

        LSingleton<ui.screens.SceneScreenLogic>.Instance.CreateNewIssue(false, null, into, cancel,
            new TextureInfo(texture2Markup, BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN));
    }

    /// <summary>
    /// Fetches the current visual operations and selection names, and creates no issue when none
    /// are returned. Otherwise it builds a "VR Measurement" issue placed at the camera position,
    /// with the screenshot as both image and background and no issue view applied.
    /// </summary>
    private static async Task CreateVRIssue(CancellationToken cancelToken, ITextureObject texture2Markup,
        vim.Marker.CameraTransform camPos)
    {
        var visualOperationsResult = await Markers2.GetCurrentVisualOpsAndSelectionData(cancelToken, false, ralveto.Project.Props5.EntityID.Empty, false);
        if (visualOperationsResult.HasValue)
        {
            var data = new Markers2.IssueCreateData
            {
                templateDataNN = GeneralHelper.CreateNN(new IssueTemplateData("VR Measurement")).Value,
                issueScreenshot = new SnapshotAndPreview(texture2Markup, true),
                applyIssueView = false,
                issuePos = Extension.toUnity2(camPos.Position),
                textureBackground = new TextureInfo(texture2Markup, BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN),
                sceneCameraTransform = camPos,
                visual_operations = visualOperationsResult.Value.Item1,
                selectionNames = visualOperationsResult.Value.Item2
            };

            await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, data);
        }
    }

    private bool IsVR()
    {
        return VRManager.VRForced;
    }
}

/// <summary>
/// Groups the scene references for one ruler layout. RulerWindow holds a standard and a VR instance
/// and picks one in Start.
/// </summary>
[Serializable]
public sealed class RulerWindowData
{
    public Button CloseButton => _closeButton;

    [SerializeField]
    public Ruler ruler;
    [SerializeField]
    public RulerText rulerText;
    public RulerEditorPresenter RulerPresenter => _rulerPresenter;
    public UIRulerXYZ XYZDsplay => _xyzDsplay;
    public GameObject Toolbar => _toolbar;
    public AddMarkerButton5 AddMarkerButton => _addMarkerButton;
    [SerializeField]
    private GameObject _panelObject;
    public GameObject PanelObject => _panelObject;
    public Canvas Canvas => _canvas;

    [SerializeField]
    private Button _closeButton;
    [SerializeField]
    private RulerEditorPresenter _rulerPresenter;
    [SerializeField]
    private UIRulerXYZ _xyzDsplay;
    [SerializeField]
    private GameObject _toolbar;
    [SerializeField]
    private AddMarkerButton5 _addMarkerButton;
    [SerializeField]
    private Canvas _canvas;
}

/*
 * Canvas-based UI for the 3D stamps mode that exposes its toolbars and buttons through the select
 * and create interfaces. Start registers the gesture-blocking elements of the super top toolbar,
 * the bottom toolbar, the presets dropdown and, once it exists, the right panel. Open and Close
 * toggle the canvas, the stamp list and the bottom toolbar. A change subscription keeps the fake
 * right panel in step with the real right panel's visibility. The create-mode Update event is
 * raised from this component's Unity Update.
 */
using System;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;
using vim;
using iGUI;
using ui;

public class StampsMode3DUI : MonoBehaviour, IStamp3DCreateUI, IStamp3DSelectUI
{
    [SerializeField]
    Canvas canvas;

    [SerializeField]
    public StampsListUI list;

    [SerializeField]
    public StampsModeBottomToolbar bottomToolbar;

    [SerializeField]
    public GUIGesturesHandler5 guiBlockers5;

    [SerializeField]
    public GUIGesturesHandler guiBlockers;

    [SerializeField]
    public GestureSystem gestureSystem;

    #region standard select mode

    public StampModeRightPanel rightPanel => StampModeRightPanel3D.Instance;
    /// <summary>
    /// Fill and Start check this before they use rightPanel.
    /// </summary>
    bool isRightPanelExist => Singleton<StampModeRightPanel3D>.IsInstantiated();

    [Header("standard select mode")]
    [SerializeField]
    GameObject standardTopToolBar;

    [SerializeField]
    Button manageStamps;
    Button IStamp3DSelectUI.manageStamps => manageStamps;

    [SerializeField]
    Button createStamp;
    Button IStamp3DSelectUI.createStamp => createStamp;

    [SerializeField]
    Button createMultipleStamps;
    Button IStamp3DSelectUI.createMultipleStamps => createMultipleStamps;

    [SerializeField]
    Button close;
    Button IStamp3DSelectUI.close => close;

    [SerializeField]
    GameObject fakeRightPanel;

    bool Visible
    {
        get => canvas.enabled;
        set
        {
            canvas.enabled = value;
            
            if (value)
            {
                list.Actiate();
            }
            else
            {
                list.Deactivate();
            }
        }
    }

    void IStamp3DSelectUI.ToggleVisible(bool visible)
    {
        standardTopToolBar.SetActive(visible);
    }

    #endregion

    #region create mode

    [Header("create mode")]
    [SerializeField]
    GameObject createStampTopToolBar;

    [SerializeField]
    Button createStampCancel;
    Button IStamp3DCreateUI.cancel => createStampCancel;

    [SerializeField]
    SceneStampPositionningGO stampPrefab;
    SceneStampPositionningGO IStamp3DCreateUI.stampPrefab => stampPrefab;

    event Action _Update;
    /// <summary>
    /// The explicit accessors forward subscriptions to the private _Update event, which Update
    /// invokes on every frame.
    /// </summary>
    event Action IStamp3DCreateUI.Update
    {
        add { _Update += value; }
        remove { _Update -= value; }
    }

    void IStamp3DCreateUI.ToggleVisible(bool visible)
    {
        createStampTopToolBar.SetActive(visible);
    }

    #endregion

    public void Fill(Input2Log log)
    {
        if (isRightPanelExist)
        {
            ((IConsumer)rightPanel).Fill(log);
        }
    }

    void Awake()
    {
        if (bottomToolbar == null)
        {
            Debug.LogError("bottomToolbar == null");
        }
    }

    void Start()
    {
        // Null entries are logged and skipped, so one missing blocker does not stop the others
        // from being registered.
        foreach (var blocker in SuperTopToolbar.Instance.gestureBlockers)
        {
            if (blocker != null)
            {
                guiBlockers.runtimeblockContainers.Add(blocker);
            }
            else
            {
                Debug.LogError("one of supertop toolbar blockers is null");
            }
        }

        // These elements are read in Start, so the bottom toolbar and its dropdown must be
        // assigned by then; Awake only logs a missing toolbar.
        guiBlockers.runtimeblockContainers.Add(bottomToolbar.GestureBlockerElement);
        guiBlockers.runtimeblockContainers.Add(bottomToolbar.presetsDropDown.GestureBlockerElement);

        // If the right panel does not exist yet, its setup waits for the OnInstantiated event, so
        // the setup runs in either case.
        if (isRightPanelExist)
        {
            InitRightPanel();
        }
        else
        {
            Singleton<StampModeRightPanel3D>.OnInstantiated += InitRightPanel;
        }

    }

    public void Open()
    {
        Visible = true;
        bottomToolbar.SetVisible(true);
        Subscribe();
        RefreshRightPanel();
    }

    public void Close()
    {
        Visible = false;
        bottomToolbar.SetVisible(false);
        Subscribe();
    }

    void Subscribe()
    {
        // Removing the handler before adding it keeps repeated calls from attaching the same
        // handler more than once.
        Unsubscribe();
        rightPanel.IsVisible.OnChanged += HandleRightVisibilityChange;
    }

    void Unsubscribe()
    {
        rightPanel.IsVisible.OnChanged -= HandleRightVisibilityChange;
    }

    void HandleRightVisibilityChange(bool value)
    {
        RefreshRightPanel();
    }

    void InitRightPanel()
    {
        rightPanel.SetChatType(Markers2.eGoBackToChatModes.Stamps3D);
        guiBlockers.runtimeblockContainers.Add(rightPanel.GestureBlockerElement);
    }

    void RefreshRightPanel()
    {
        // Keeps the placeholder active exactly when the real panel is visible.
        fakeRightPanel.SetActive(rightPanel.Visible);
    }

    void Update()
    {
        _Update?.Invoke();
    }

}

/*
 * Holds the scene references for the 3D panels canvas: toolbar buttons with their toggled
 * containers, the windows tree, drag handlers and the properties viewer, all assigned in the Unity
 * inspector. It raises OnSaveCurrentLayoutNeeded when the application's pause state changes and
 * again when it quits, so subscribers can save the current layout.
 */
using PropsHelper;
using System;
using ui5;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;


public class Panels3D_UI : MonoBehaviour
{
    [SerializeField]
    public Canvas canvas;

    [Header("toolbar")]
    [SerializeField]
    public AddMarkerButton5 stampsBtn;

    [SerializeField]
    public AddMarkerButton5 addMarker;

    [Space()]
    [SerializeField]
    public ToggleButton6 viewPointTreeToggleBtn;
    [SerializeField]
    public Button mapMode;
    [SerializeField]
    public ToggleActive5 mapContainer;
    [SerializeField]
    public ToggleButton6 rooms;

    [Space()]
    [SerializeField]
    public Button rullerMode;

    [SerializeField]
    public Button sectionCut;
    [SerializeField]
    public ToggleActive5 sectionCutContainer;

    [Space()]
    [SerializeField]
    public ToggleButton6 selectionTreeToggleBtn;
    [SerializeField]
    public ToggleButton6 propertiesToggleBtn;

    [SerializeField]
    public ToggleButton6 searchSetToggleBtn;
    [SerializeField]
    public ToggleActive5 searchSetContainer;

    [SerializeField]
    public ToggleButton6 findItemsToggleBtn;
    [SerializeField]
    public ToggleActive5 findItemsContainer;

    [SerializeField]
    public ToggleButton6 selectionInspectorToggleBtn;
    [SerializeField]
    public ToggleActive5 selectionInspectorContainer;

    [SerializeField]
    public ToggleButton6 appearanceProfilerToggleBtn;
    [SerializeField]
    public ToggleActive5 appearanceProfilerContainer;

    [SerializeField]
    public ToggleButton6 appearanceSetsToggleBtn;
    [SerializeField]
    public ToggleActive5 appearanceSetsContainer;

    [SerializeField]
    public ToggleButton6 clashDetectionToggleBtn;
    [SerializeField]
    public ToggleActive5 clashDetectionContainer;

    [SerializeField]
    public ToggleButton6 cameraShareToggleBtn;
    [SerializeField]
    public ToggleActive5 cameraShareContainer;

    [Space()]
    [SerializeField]
    public Button LoadUnloadLinksBtn;

    [Space()]
    [SerializeField]
    public Button video;
    [SerializeField]
    public ToggleActive5 videoContainer;

    /// <summary>
    /// This field has no SerializeField attribute, but it is still shown in the inspector because
    /// it is public.
    /// </summary>
    [Space]
    public ToggleButton6 MaximizeMinimizeToggleButton;
    [SerializeField]
    public ButtonToggle5 switchToolbarMode;

    [Space()]
    [SerializeField]
    public GestureSystem gestureSystem;

    [SerializeField]
    public WindowsTree tree;

    [SerializeField]
    public WindowsDragHandler windowsDragHandler;

    [SerializeField]
    public BordersDragHandler bordersDragHandler;

    [SerializeField]
    public Transform hiddenPanelsHolder;

    [Space]
    public PropertiesViewer propertiesViewer;
    public PropertiesFacade propertiesFacade;

    /// <summary>
    /// Assumes the canvas transform is a RectTransform. Otherwise the as-cast gives null.
    /// </summary>
    public RectTransform RectTransform => this.canvas.transform as RectTransform;

    /// <summary>
    /// Last pause state seen, so the save event fires only when the state really changes, not on
    /// repeated calls with the same value.
    /// </summary>
    private bool isPaused;

    public event Action OnSaveCurrentLayoutNeeded;

    private void OnApplicationPause(bool pause)
    {
        if (pause != this.isPaused)
        {
            this.isPaused = pause;
            this.OnSaveCurrentLayoutNeeded?.Invoke();
        }
    }

    /// <summary>
    /// Raised on quit whatever the pause state, so the layout is saved once more before exit.
    /// </summary>
    private void OnApplicationQuit()
    {
        this.OnSaveCurrentLayoutNeeded?.Invoke();
    }
}

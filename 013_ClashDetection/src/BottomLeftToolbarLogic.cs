using application.logic;
using iGUI;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using vim;

/// <summary>
/// Use one instance per specific button
/// </summary>
public class GyroscopeToggleLogic
{
    /// <summary>
    /// A single toggle per instance; Init adds handlers each call, so calling it twice doubles
    /// them.
    /// </summary>
    private ToggleButton gyroscopeTgl;

    public static bool IsGyroscopeActivated
    {
        get => GyroscopeController.Instance.IsActivated;
        private set => GyroscopeController.Instance.IsActivated = value;
    }

    public GyroscopeToggleLogic(ToggleButton tgl)
    {
        gyroscopeTgl = tgl;
    }

    public void Init()
    {
        gyroscopeTgl.clickCallback += ToggleGyroscopeMode;
        aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;

        GyroscopeController.Instance.OnIsActivatedWasChanged += RefreshGyroState;
        // Sync once now, because the handler only fires on later changes.
        RefreshGyroState();
    }

    public void ToggleGyroscopeCanBeVisible(bool isEnabled)
    {
        // The toggle is shown only when the device supports a gyroscope and the caller allows it.
        gyroscopeTgl.setEnabled(GyroscopeController.IsGyroscopeSupported & isEnabled);
    }

    private void ToggleGyroscopeMode()
    {
        // Clicks outside the 3D state are ignored, leaving the gyroscope as it was.
        if (aux.Singleton<FeaturesController>.Instance.Is3dState())
        {
            IsGyroscopeActivated = !IsGyroscopeActivated;
        }
    }

    private void RefreshGyroState()
    {
        gyroscopeTgl.CurrentState = IsGyroscopeActivated ? 1 : 0;
    }

    /// <summary>
    /// Any screen change switches the gyroscope off, whatever the screens are.
    /// </summary>
    private void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        IsGyroscopeActivated = false;
    }
}

/// <summary>
/// One button that either shows everything or unisolates, depending on the current visual
/// operations.
/// </summary>
public class ShowAllUnisolateLogic
{
    ui.common.MultistateButton toggleBtn;
    AllTrueProps visibleRegularToolbar;
    StaticTooltipIGUI tooltipElement;


    StatActionType statistics;
    System.Action clickAction;

    public ShowAllUnisolateLogic(AllTrueProps visibleRegularToolbar, ui.common.MultistateButton toggleBtn, StaticTooltipIGUI tooltipElement)
    {
        this.visibleRegularToolbar = visibleRegularToolbar;
        this.toggleBtn = toggleBtn;
        this.tooltipElement = tooltipElement;
        if (tooltipElement == null)
            Debug.LogError("tooltipElement is null");
        // Wired in the constructor, so clicks work even before Init; clickAction is null until the
        // first RefreshState.
        toggleBtn.clickCallback += ToggleBtn_clickCallback;
    }

    public void Init()
    {
        visibleRegularToolbar.OnChanged += VisibleRegularToolbar_OnChanged;

        SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
        SceneLoader.Instance.SceneLoaded += RefreshState;
        SceneLoader.Instance.SceneClosed += RefreshState;
        RefreshState();
    }

    void ToggleBtn_clickCallback()
    {
        Statistics.AddStat(
            statistics
        );
        clickAction?.Invoke();
    }

    void SceneBuilder_OnChangedVisualState(SceneBuilder.ChangedVisualState states)
    {
        // Only hide and transparency changes can change what the button offers.
        if (states.Transparency || states.Hidden)
        {
            RefreshState();
        }
    }

    void VisibleRegularToolbar_OnChanged(bool obj)
    {
        RefreshState();
    }

    /// <summary>
    /// Unisolate wins over show all: if any isolate operation exists, the button unisolates.
    /// </summary>
    void RefreshState()
    {
        toggleBtn.setEnabled(visibleRegularToolbar.Value);
        BtnState state;
        var unisolateState = TryGetUnisolateState();
        if (!unisolateState.HasValue)
        {
            bool hasAnyChange = false;
            var model = SceneBuilder.Instance?.TreeModel;
            if (model != null)
            {
                List<VisualOperation> list = model.GetVisualOperations();
                // Show all is active only when a hide, isolate or transparency operation is
                // present; otherwise the button shows but cannot be pressed.
                hasAnyChange = list != null && list.Exists(vop => vop.Op == VisualOperationEnum.Hide ||
                                                                  vop.Op == VisualOperationEnum.Isolate ||
                                                                  vop.Op == VisualOperationEnum.IsolateInTransparency ||
                                                                  vop.Op == VisualOperationEnum.Transparent);
            }

            // State 0 is show all; unisolate uses 1 for plain isolate and 2 for isolate in
            // transparency.
            state = new(0, hasAnyChange, ShowAll, "Show all", StatActionType.BL_ShowAll);
        }
        else
        {
            state = unisolateState.Value;
        }

        var tooltipKey = state.tooltipKey;
        if (tooltipElement != null)
        {
            // A missing key gives an empty tooltip instead of a lookup.
            string tooltip = !string.IsNullOrEmpty(tooltipKey) ? aux.UserText.GetLocalizedString(tooltipKey) : "";
            tooltipElement.SetText(tooltip);
        }

        toggleBtn.CurrentState = state.toggleState;
        toggleBtn.Interactable = state.interactable;

        clickAction = state.pClickAction;
        statistics = state.statistics;
    }

    BtnState? TryGetUnisolateState()
    {
        List<VisualOperation> list = SceneBuilder.Instance?.TreeModel.GetVisualOperations();
        if (list != null)
        {
            // Only the first isolate operation is considered; later ones stay in place.
            int idx = list.FindIndex(op => op.Op == VisualOperationEnum.Isolate || op.Op == VisualOperationEnum.IsolateInTransparency);
            if (idx >= 0)
            {
                
                var text = "Unisolate";

                if (list[idx].Op == VisualOperationEnum.Isolate)
                    return new(1, true, Unisolate, text, StatActionType.BL_Unisolate);
                else
                    return new(2, true, Unisolate, text, StatActionType.BL_Unisolate);
            }

        }
        return null;
    }
    struct BtnState
    {
        public int toggleState;
        public bool interactable;
        public string tooltipKey;
        public Action pClickAction;
        public StatActionType statistics;
        public BtnState(int toggleState,
                        bool interactable,
                        Action pClickAction,
                        string tooltipKey,
                        StatActionType statistics)
        {
            this.toggleState = toggleState;
            this.interactable = interactable;
            this.pClickAction = pClickAction;
            this.tooltipKey = tooltipKey;
            this.statistics = statistics;
        }
    }
    //Button Logic

    private async void Unisolate()
    {
        List<VisualOperation> list = SceneBuilder.Instance?.TreeModel.GetVisualOperations();
        if (list != null)
        {
            int idx = list.FindIndex(op => op.Op == VisualOperationEnum.Isolate || op.Op == VisualOperationEnum.IsolateInTransparency);
            if (idx >= 0)
            {
                // Removing that one operation and reapplying the rest keeps other hides and
                // transparency in place.
                list.RemoveAt(idx);
                await HelperV5.SetVisualOperationsAsync_WithBlockerUI(list, true);
            }
        }
        else
        {
            Debug.LogError("unexpected operation");
        }
    }

    private void ShowAll()
    {
        DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ShowAll));
    }

    void DoVisualOP(SceneBuilder.VisualOpData op)
    {
        AppearanceProfilerController.DoVisualOperationS(op);
    }
}

/// <summary>
/// Isolate button enabled only while some 3D object is selected; supports Isolate and
/// IsolateInTransparency.
/// </summary>
public class SimpleIsolateToggle
{
    ui.common.Element btn;
    AllTrueProps visibleRegularToolbar;
    SceneBuilder.VisualOperationEnum targetOperation;

    System.Action clickAction;

    StatActionType stat;

    public SimpleIsolateToggle(SceneBuilder.VisualOperationEnum targetOperation, AllTrueProps visibleRegularToolbar, ui.common.Element btn, StatActionType stat)
    {
        this.targetOperation = targetOperation;
        this.visibleRegularToolbar = visibleRegularToolbar;
        this.btn = btn;
        this.stat = stat;
        btn.clickCallback += ClickCallback;
    }
    public void Init()
    {
        visibleRegularToolbar.OnChanged += VisibleRegularToolbar_OnChanged;
        GlobalObservers.hasAny3dObjectSelected.OnChanged += HasAny3dObjectSelected_OnChanged;
        RefreshState();
    }

    void HasAny3dObjectSelected_OnChanged(bool obj)
    {
        RefreshState();
    }

    void ClickCallback()
    {
        Statistics.AddStat(
            stat
        );
        clickAction?.Invoke();
    }

    void VisibleRegularToolbar_OnChanged(bool obj)
    {
        RefreshState();
    }

    void RefreshState()
    {
        btn.setEnabled(visibleRegularToolbar.Value);
        bool interactable;
        Action pClickAction;
        // Without a selection the click action is cleared as well, so a stray click does nothing.
        if (GlobalObservers.hasAny3dObjectSelected.Value)
        {
            interactable = true;
            pClickAction = Isolate;
        }
        else
        {
            interactable = false;
            pClickAction = null;
        }

        btn.Interactable = interactable;

        clickAction = pClickAction;
    }

    //Button Logic

    private void Isolate()
    {
        // Isolate in transparency uses its default parameters; plain isolate takes none.
        if (targetOperation == SceneBuilder.VisualOperationEnum.IsolateInTransparency)
        {
            DoVisualOP(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
        }
        else if (targetOperation == SceneBuilder.VisualOperationEnum.Isolate)
        {
            DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(targetOperation));
        }
        else
        {
            Debug.LogError("unexpected operation");
        }
    }
    void DoVisualOP(SceneBuilder.VisualOpData op)
    {
        AppearanceProfilerController.DoVisualOperationS(op);
    }
}

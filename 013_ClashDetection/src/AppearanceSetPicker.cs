/*
 * Shows a modal list of appearance sets and reports the user's choice through a callback. Open
 * records the caller's options, rebuilds one presenter per set and shows the canvas. It then
 * installs a single- or multiple-selection mode object, and from then on presenter clicks, toggle
 * clicks, the OK button and key input are routed to that mode. When the mode raises its
 * end-of-selection event, the chosen sets go to the callback and the picker hides; Cancel only
 * hides it. The text filter flags presenters by name, and the list builder draws from the shared
 * presenters list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using input2;
using JetBrains.Annotations;
using aux;

public class AppearanceSetPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    [SerializeField] private Canvas canvas;
    [SerializeField] private Button buttonOk;
    [SerializeField] private Button buttonCancel;
    [SerializeField] private CustomHeightListBuilder listBuilder;
    [SerializeField] private AppSetPicker.SetElement setElementPrefab;
    [SerializeField] private SimpleFilterViewImpl5 filterView;
    [SerializeField] private GUIGesturesHandler5 gestureHandler;

    /// <summary>
    /// Readonly list that the list builder's holder and each mode are given; LoadSets clears and
    /// refills this same instance.
    /// </summary>
    private readonly List<AppSetPicker.SetPresenter> presenters = new List<AppSetPicker.SetPresenter>();
    private readonly FilterImpl<string> filter = new FilterImpl<string>();
    private EventedProperty<bool> VisibleProp;
    /// <summary>
    /// Starts false; only the multiple-selection mode receives it, and Awake mirrors every change
    /// into the OK button's interactable flag.
    /// </summary>
    private readonly EventedProperty<bool> buttonOkInteractable = new EventedProperty<bool>(false);
    private bool canSelectSharedSetWithoutRights;
    private Action<SelectionResult> onSetSelected;
    private AppSetPicker.IMode currentMode;
    private bool isMultiselectEnabled;
    private List<TriggerData> triggers;

    public static AppearanceSetPicker Instance => aux.Singleton<AppearanceSetPicker>.Instance;
    public bool IsActive => canvas.enabled;

    private void Awake()
    {
        VisibleProp = new EventedProperty<bool>(false);
        // SetIsVisible keeps this property equal to the canvas state after it is registered here.
        iGUIHelper.RegisterUI5Msg(VisibleProp);
        buttonOk.onClick.AddListener(ButtonOkClickHandler);
        buttonCancel.onClick.AddListener(Hide);

        var holder = new ElementsHolderCustom<AppSetPicker.SetPresenter>(presenters);
        listBuilder.LinkList(holder);

        // Registers the serialized gesture handler with Panels3D at blocker priority; GetBlocker
        // returns the same handler.
        aux.LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true);

        filter.OnFilterChanged += RefreshFilter;
        filter.ConnectRequest(new StringFilterRequest5(filterView, (int)StringFilteringTarget5.AppearanceSetName));

        buttonOkInteractable.SetHandlerAndRefresh(value => buttonOk.interactable = value);

        aux.LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
        InitHotkeys();
    }

    public void Open(bool canSelectSharedSetWithoutRights, Action<SelectionResult> callback, bool enableMultiselect = false)
    {
        // Both flags must be set before LoadSets, because SpawnPresenter passes
        // isMultiselectEnabled to each new presenter and uses canSelectSharedSetWithoutRights for
        // its interactability.
        this.isMultiselectEnabled = enableMultiselect;
        this.canSelectSharedSetWithoutRights = canSelectSharedSetWithoutRights;
        onSetSelected = callback;

        filterView.Clear();
        LoadSets();
        SetIsVisible(true);
        // The mode is created after LoadSets, so it is built over the freshly loaded presenters.
        if (enableMultiselect)
            EnterToMultipleSelectionMode();
        else
            EnterToSingleSelectionMode();
        OnInteracted?.Invoke();
    }

    public IGestureHandler GetBlocker()
    {
        return gestureHandler;
    }

    private void RefreshFilter()
    {
        // Empty filter text clears the filtered flag on every presenter; otherwise a presenter is
        // flagged when its Name does not pass the string filter.
        if (filterView.IsNullOrEmpty)
            presenters.ForEach(p => p.SetIsFiltered(false));
        else
            presenters.ForEach(p => p.SetIsFiltered(!filter.PassFilter(p.Name)));
        listBuilder.SetDirty();
    }

    private void ButtonOkClickHandler()
    {
        currentMode?.ButtonOkClickHandler();
    }

    private void Hide()
    {
        SetIsVisible(false);
    }

    public event Action OnInteracted;

    private void LoadSets()
    {
        // Each call releases every existing presenter and rebuilds the list from the sorted sets;
        // only the set equal to the controller's home set is flagged as home.
        presenters.ForEach(p => p.Release());
        presenters.Clear();

        var appearSetsList = HelperV5.LoadSortedAppearSetsList();
        var controller = AppearanceTemplatesController.Instance;
        var homeSet = controller.GetHomeSet();
        foreach (var set in appearSetsList)
        {
            var presenter = SpawnPresenter(set);
            if (homeSet == set)
                presenter.SetIsHome(true);
        }

        listBuilder.SetDirty();
    }

    private AppSetPicker.SetPresenter SpawnPresenter(vim.AppearSet data)
    {
        AppSetPicker.SetPresenter presenter = new AppSetPicker.SetPresenter(data, setElementPrefab, isMultiselectEnabled);
        // Both handlers read currentMode at click time, so they follow whichever mode ApplyMode
        // installed last.
        presenter.OnClick += () => Presenter_OnClickHandler(presenter);
        presenter.OnToggleClicked += () => currentMode?.PresenterToggleClicked(presenter);
        presenters.Add(presenter);

        // A set is interactable when it is not shared, the user may change shared sets, or the
        // caller allowed shared sets without rights; a shared set with neither right nor flag is
        // listed but not interactable.
        var canApplySet = !presenter.IsShared || AppearanceTemplatesController.CanChangeSharedAppearanceSets || canSelectSharedSetWithoutRights;
        presenter.SetIsInteractable(canApplySet);

        return presenter;
    }

    private void Presenter_OnClickHandler(AppSetPicker.SetPresenter presenter)
    {
        currentMode?.PresenterClicked(presenter);
    }

    private void SetIsVisible(bool value)
    {
        canvas.enabled = value;
        listBuilder.IsActive = value;
        VisibleProp.Value = value;

        HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
    }

    private void EnterToSingleSelectionMode()
    {
        var mode = new AppSetPicker.SingleSelectMode(presenters);
        ApplyMode(mode);
    }

    private void EnterToMultipleSelectionMode()
    {
        var mode = new AppSetPicker.MultipleSelectMode(presenters, buttonOkInteractable,
            (presenter) => listBuilder.FocusOnElem(presenter, 0, false, false));
        ApplyMode(mode);
    }

    private void ApplyMode(AppSetPicker.IMode mode)
    {
        // The previous mode is deactivated before the new one is activated, and the OK button is
        // shown only when the new mode can finish via OK.
        if (currentMode != null)
            currentMode.Deactivate();
        currentMode = mode;
        if (mode != null)
        {
            mode.Activate();
            buttonOk.gameObject.SetActive(mode.CanEndWithOkButton);
            mode.OnEndSelectionRequested += ModeEndSelectionRequestHandler;
        }
    }

    private void ModeEndSelectionRequestHandler(List<vim.AppearSet> sets)
    {
        // The callback runs before the picker hides.
        onSetSelected?.Invoke(new SelectionResult(sets));
        Hide();
    }

    /// <summary>
    /// The constructor always sets IsOk to true; a default SelectionResult has IsOk false and Sets
    /// null.
    /// </summary>
    public struct SelectionResult
    {
        public bool IsOk;
        public List<vim.AppearSet> Sets;

        public SelectionResult(List<vim.AppearSet> sets)
        {
            Sets = sets;
            IsOk = true;
        }
    }

    #region Hotkeys

    private void InitHotkeys()
    {
        var elemDatas = new List<TriggerData>();
        // Return triggers OK and Escape triggers Cancel, so Escape closes the picker without
        // invoking the callback.
        elemDatas.Add(TriggerData.Generate(buttonOk, new HotKeyConfig(KeyCode.Return)));
        elemDatas.Add(TriggerData.Generate(buttonCancel, new HotKeyConfig(KeyCode.Escape)));
        triggers = elemDatas;
    }

    public void Consume(input2.IReusableData inputData)
    {
        // Button hotkeys are matched first, then the active mode receives the same input.
        input2.Strategy.Consume(inputData, triggers);
        currentMode.Consume(inputData);
    }

    public void Fill(input2.Input2Log log)
    { }

    #endregion
}

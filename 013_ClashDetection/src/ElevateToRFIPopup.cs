/*
 * Runs a singleton popup that lets the user search RFIs and elevate one or more markers to the
 * selected RFI, with an ElevateToRFIModel holding the state. Show builds a new model from the
 * markers and makes the holder visible, which sends the model's rights request. Model OnChanged
 * events and search text edits only set a dirty flag, and Update repaints at most once per frame
 * while the popup is visible. Elevation success, the cancel area, the Escape hotkey or a screen
 * change hides the popup, which releases the model and clears the search text; the finalizer then
 * gets the outcome.
 */
using System;
using System.Collections.Generic;
using ui.common;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using application.logic;
using aux;
using rfi.elevating;
using ui.text;
using input2;
using Color = UnityEngine.Color;

public sealed class ElevateToRFIPopup : MonoBehaviour
    , IToggleConsumer, IConsumer
{
    [Header ("common")]
    [SerializeField]
    private Area contentHolder;
    [SerializeField]
    private Area elevateElement;
    [SerializeField]
    private Area cancelElement;
    [SerializeField]
    private Color regularColor = Color.gray;
    [SerializeField]
    private Color errorColor = Color.red;
    [Header ("Search")]
    [SerializeField]
    private Area searchGroup;
    [SerializeField]
    private TextControl searchInputField;
    [SerializeField]
    private Area searchElement;
    [Header ("List")]
    [SerializeField]
    private Area scrollGroup;
    [SerializeField]
    private CustomHeightListBuilderIGUI scrollController;
    [SerializeField]
    private RFIView itemListPrefab;
    [Header ("Info")]
    [SerializeField]
    private Area extaSpace12;
    [Space]
    [SerializeField]
    private Area indicatorElement;
    [SerializeField]
    private Element messageElement;

    /// <summary>
    /// Set by FireRepaintRequest and cleared in Update after Repaint, so several change
    /// notifications in one frame cause a single repaint.
    /// </summary>
    private bool _doesNeedRepaint;
    private ElevateToRFIModel _model;

    private ElementsHolderCustom<RFIPresenter> elementsHolder;

    /// <summary>
    /// Set by Show and invoked by Close with true after elevation and false on cancel.
    /// </summary>
    private Action<bool> finalizer;
    private Area holder;

    private List<TriggerData> triggers;

    /// <summary>
    /// Mirrors IsVisible for the iGUI registration done in Start.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    public Area Holder => holder;

    public bool IsVisible
    {
        get { return holder.enabled; }
        // Hiding calls Reset first, so the model is unsubscribed and released and the list is
        // unlinked before the holder is disabled. Showing asks the existing model for access
        // rights, and the answer arrives through OnChanged.
        set
        {
            // Without this guard a repeated assignment would reset again or send another rights
            // request.
            if (IsVisible == value)
                return;
            if (!value)
                Reset();
            else Model?.SendRightRequest();
            holder.enabled = value;
            VisibleProp.Value = IsVisible;
            scrollController.IsActive = IsVisible;
            FireRepaintRequest();
        }
    }

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
        scrollController.SetDirty();
    }

    private void Reset()
    {
        Model = null;
        searchInputField.Value = string.Empty;
    }

    /// <summary>
    /// Recomputes every control from model state; a null model reads as no access, no requests and
    /// no error. Each is...Updated flag also carries the flags before it, so the content holder is
    /// resized whenever any group toggled its enabled state.
    /// </summary>
    private void Repaint()
    {
        //hierarhy : more generals model highers
        bool isAccessAllowed = Model?.IsAccessAllowed.Value ?? false;
        bool isSearchElementsUpdated = searchGroup.enabled != isAccessAllowed;
        searchGroup.enabled = isAccessAllowed;
        // Focuses the field only when the search group has just become enabled, not on every
        // repaint.
        if (isSearchElementsUpdated && isAccessAllowed)
            searchInputField.focus();
        searchGroup.passive = Model?.IsElevationRequestActive.Value ?? false;
        // The search button stays passive while the text is empty or a search or elevation request
        // is running.
        searchElement.Passive = string.IsNullOrEmpty(searchInputField.Value) ||
                                (Model?.IsSearchRequestActive.Value ?? false) ||
                                (Model?.IsElevationRequestActive.Value ?? false);
        // Model.RFIs is only read when access is allowed, which requires a non-null model because
        // of the ?? false above.
        bool isScrollEnabled = isAccessAllowed && Model.RFIs.Count > 0;
        bool isScrollElementsUpdated = isSearchElementsUpdated | scrollGroup.enabled != isScrollEnabled;
        scrollGroup.enabled = isScrollEnabled;
        scrollGroup.passive = Model?.IsElevationRequestActive.Value ?? false;
        bool isRecievingData = Model?.IsBackgroundProcessActive.Value ?? false;
        bool isIndicatorElementsUpdated = isScrollElementsUpdated | indicatorElement.enabled != isRecievingData;
        indicatorElement.enabled = isRecievingData;
        messageElement.labelColor = (Model?.IsAnErrorOccured.Value ?? false) ? errorColor : regularColor;
        messageElement.Title = Model?.Message.Value;
        bool isInfoElementsUpdated = isIndicatorElementsUpdated | extaSpace12.enabled != !isAccessAllowed;
        extaSpace12.enabled = !isAccessAllowed;
        // Short-circuiting on !isAccessAllowed keeps the Model accesses off a null model.
        elevateElement.Passive = !isAccessAllowed || Model.SelectedRFI == null || Model.IsElevationRequestActive.Value;
        //contentHolder hight
        int contentHolderHeight = UnityHelpers.ui3ScreenHeight - 128 - 73;
        bool hasUpdatedHight = isInfoElementsUpdated | !Mathf.Approximately(contentHolder.rect.height, contentHolderHeight);
        if (hasUpdatedHight)
        {
            contentHolder.positionAndSize.height = contentHolderHeight;
            contentHolder.refreshRect();
        }
    }

    private ElevateToRFIModel Model
    {
        get { return _model; }
        // The old model is unsubscribed and released before the swap. A new ElementsHolderCustom
        // wraps the new model's RFIs and is linked to the scroll list; null is linked when the
        // model is cleared.
        set
        {
            if (_model == value)
                return;
            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.Release();
            }
            _model = value;
            if (_model != null)
                _model.OnChanged += FireRepaintRequest;
            elementsHolder = _model != null ? new ElementsHolderCustom<RFIPresenter>(_model.RFIs) : null;
            scrollController.LinkList(elementsHolder);
            FireRepaintRequest();
        }
    }

    public static ElevateToRFIPopup Instance => Singleton<ElevateToRFIPopup>.Instance;

    public void Show(vim.Marker issue, Action<bool> finilizer)
    {
        // A null marker is ignored and the finalizer is never called.
        if (issue == null)
            return;
        var issues = new List<vim.Marker> {issue};
        Show(issues, finilizer);
    }

    public void Show(List<vim.Marker> issues, Action<bool> finalizer)
    {
        // While the popup is visible, a second Show returns without replacing the model or
        // finalizer, and the finalizer it was given is not called.
        if (issues == null || IsVisible)
            return;
        Model = new ElevateToRFIModel(issues, itemListPrefab);
        this.finalizer = finalizer;
        // Visibility is set last, so SendRightRequest in the setter reaches the new model.
        IsVisible = true;
    }

    private void Awake()
    {
        holder = GetComponent<Area>();
        holder.clickCallback += () => { };
        searchInputField.enterKeyCallback += control =>
        {
            SerachRFIs();
        };
        searchInputField.valueChangeCallback += control =>
        {
            FireRepaintRequest();
        };
        searchElement.clickCallback += SerachRFIs;
        elevateElement.clickCallback += EleavateToRFI;
        cancelElement.clickCallback += CancelHandler;
        // Any screen change cancels the open popup unless the change is to or from the message
        // box.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (to == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MEASSAGE_BOX)
                return;
            if (IsVisible)
                CancelHandler();
        };
        InitHotkeys();
    }
    
    private void Start()
    {
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
        ObjectPoolExtensions.CreatePool(itemListPrefab, 10);
        FireRepaintRequest();
    }

    /// <summary>
    /// A flag set while the popup is hidden waits here until it is shown again.
    /// </summary>
    private void Update()
    {
        if (!IsVisible)
            return;
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }
    private void EleavateToRFI()
    {
        // The popup closes with success only when the model invokes this callback.
        Model?.SendElevateRFIRequest(() =>
        {
            Close(true);
        });
    }
    private void CancelHandler()
    {
        Close(false);
    }

    private void Close(bool success)
    {
        // Visibility is read before hiding, so only the first Close calls the finalizer and later
        // calls do nothing.
        var isCompleted = IsVisible;
        IsVisible = false;
        if (isCompleted)
            finalizer?.Invoke(success);
    }

    private void SerachRFIs()
    {
        Model?.SendSearchRequest(searchInputField.Value);
    }

    #region IToggleConsumer

    bool IToggleConsumer.IsActive => IsVisible;

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        // All remaining input is marked consumed, whether or not a trigger matched.
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Elevate to RFI popup");
        TriggerData.Fill(log, triggers, true);
    }

    /// <summary>
    /// Return maps to the elevate area and Escape to the cancel area.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(GetTrigger_Ok());
        triggers.Add(GetTrigger_Cancel());
    }

    private TriggerData GetTrigger_Ok()
    {
        return TriggerData.Generate(elevateElement, new HotKeyConfig(KeyCode.Return));
    }

    private TriggerData GetTrigger_Cancel()
    {
        return TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape));
    }

    #endregion
}

/*
 * Unity component for a popup that collects a subject and a question and creates an RFI from one
 * or more markers through a CreateNewRFIModel. Show builds a fresh model, prefills the subject and
 * makes the popup visible, which sends the permissions request; hiding resets the inputs and
 * releases the model. Model events only set a repaint flag, and Update applies the model state to
 * the controls at most once per frame while visible, re-laying out only when some element's
 * visibility changed. Close calls the finalizer passed to Show, with true after a successful
 * creation and false on cancel, and Return and Escape hotkeys are bound to create and cancel.
 */
using input2;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using ui.text;

using aux;
using static amazon.lib.MarkerWebAPI;
using vim;
using Color = UnityEngine.Color;

public sealed class CreateNewRFIPopup : MonoBehaviour, IToggleConsumer, IConsumer
{
    [Header("common")]
    [SerializeField] private Area contentHolder;
    [SerializeField] private Area createElement;
    [SerializeField] private Area cancelElement;

    [Header("Data")]
    [SerializeField] private Area dataGroup;
    [SerializeField] private TextControl subjectElement;
    [SerializeField] private TextControl questionElement;

    [Space]
    [SerializeField] private DynamicComboBox managersCombobox;
    [SerializeField] private Area managersIndicatorElement;
    [SerializeField] private Area managersWarningElement;

    [Space]
    [SerializeField] private Area infoExtaSpace15;
    [SerializeField] private Area infoGroup;
    [SerializeField] private Area infoIndicatorElement;
    [Header("Info")]
    [SerializeField] private Color regularColor = Color.gray;
    [SerializeField] private Color errorColor = Color.red;
    [SerializeField] private Element infoMessageElement;

    /// <summary>
    /// Set by key callbacks and applied, then cleared, on the next Repaint.
    /// </summary>
    private TextControl _focusedInputElement;
    /// <summary>
    /// Dirty flag set by FireRepaintRequest and consumed in Update, so several model changes within
    /// one frame cost a single Repaint.
    /// </summary>
    private bool _doesNeedRepaint;
    private CreateNewRFIModel _model;

    /// <summary>
    /// Callback from Show, invoked by Close with the success value.
    /// </summary>
    private Action<bool> finalizer;
    private Area holder;
    /// <summary>
    /// Mirrors IsVisible for the iGUI message registration made in Start.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private List<TriggerData> triggers;

    public Area Holder { get { return holder; } }

    /// <summary>
    /// Visibility is the holder Area's enabled state. Hiding resets the inputs and releases the
    /// model; showing sends the permissions request on the current Model, so Show must assign Model
    /// before setting this.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            return holder.enabled;
        }
        set
        {
            if (IsVisible == value) { return; }

            if (value == false)
            {
                Reset();
            } else {
                Model.SendRightRequest();
            }
            holder.enabled = value;
            // Read back from holder so the mirror matches the actual enabled state.
            VisibleProp.Value = IsVisible;

            FireRepaintRequest();
        }
    }

    private TextControl FocusedInputElement
    {
        get { return _focusedInputElement; }
        set
        {
            if (_focusedInputElement == value) { return; }

            _focusedInputElement = value;
            FireRepaintRequest();
        }
    }

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    /// <summary>
    /// Setting Model to null unsubscribes and releases the old model through the Model setter.
    /// </summary>
    private void Reset()
    {
        Model = null;
        subjectElement.Value = string.Empty;
        questionElement.Value = string.Empty;
        FocusedInputElement = null;
    }

    /// <summary>
    /// Applies model state to the controls; with no model every flag reads false and the message is
    /// null. doesNeedResize accumulates any change in an element's enabled state, so contentHolder
    /// is re-laid out only when needed.
    /// </summary>
    private void Repaint()
    {
        // Holds IsAccessAllowed; the data group, the extra spacer and the create button are all
        // driven by it.
        bool isBackgroundingActive = Model?.IsAccessAllowed.Value ?? false;
        bool doesNeedResize = dataGroup.enabled != isBackgroundingActive;

        dataGroup.enabled = isBackgroundingActive;

        // Subject takes focus only on the transition to visible, not on every repaint.
        if (doesNeedResize && isBackgroundingActive) { subjectElement.focus(); }

        bool isManagersBackgroundingActive = Model?.IsManagersRequestActive.Value ?? false;
        doesNeedResize |= managersIndicatorElement.enabled != isManagersBackgroundingActive;
        managersIndicatorElement.enabled = isManagersBackgroundingActive;

        bool isManagersErrorOccured = Model?.IsManagersErrorOccured.Value ?? false;
        doesNeedResize |= managersWarningElement.enabled != isManagersErrorOccured;
        // The warning's tooltip carries the managers error text; clicking the warning also logs
        // it.
        managersWarningElement.label.tooltip = Model?.ManagersErrorMessage.Value;
        managersWarningElement.enabled = isManagersErrorOccured;

        bool isAnyBackgroundProcessActive = Model?.IsBackgroundProcessActive.Value ?? false;
        doesNeedResize |= infoIndicatorElement.enabled != isAnyBackgroundProcessActive;
        infoIndicatorElement.enabled = isAnyBackgroundProcessActive;

        // ?? binds tighter than ?:, so this reads as (flag ?? false) ? errorColor : regularColor.
        infoMessageElement.labelColor = Model?.IsAnErrorOccured.Value ?? false ? errorColor : regularColor;
        infoMessageElement.Title = Model?.Message.Value;

        // The spacer is shown exactly when the data group is hidden.
        bool doesExtaSpaceNeedBeShown = !isBackgroundingActive;
        doesNeedResize |= infoExtaSpace15.enabled != doesExtaSpaceNeedBeShown;
        infoExtaSpace15.enabled = doesExtaSpaceNeedBeShown;

        // Create stays passive until access is granted, and while a creation request is pending.
        createElement.Passive = !isBackgroundingActive || (Model?.IsCreationRequestActive.Value ?? false);

        // Clearing the focused input calls FireRepaintRequest, but Update resets the flag right
        // after Repaint returns, so this adds no extra pass.
        if (FocusedInputElement != null) {
            FocusedInputElement.focus();
            FocusedInputElement = null;
        }

        if (doesNeedResize) {
            contentHolder.refreshRect();
        }
    }

    /// <summary>
    /// Swapping models moves the Managers and OnChanged subscriptions to the new model and releases
    /// the old one, then resets the combobox to just the default entry and requests a repaint.
    /// </summary>
    private CreateNewRFIModel Model
    {
        get { return _model; }
        set
        {
            if (_model == value) { return; }

            if (_model != null)
            {
                _model.Managers.OnChanged -= UpdateManagers;
                _model.OnChanged -= FireRepaintRequest;
                _model.Release();
            }

            _model = value;

            if (_model != null)
            {
                _model.Managers.OnChanged += UpdateManagers;
                _model.OnChanged += FireRepaintRequest;
            }

            UpdateManagers(null);
            FireRepaintRequest();
        }
    }

    public static CreateNewRFIPopup Instance { get { return Singleton<CreateNewRFIPopup>.Instance; } }

    /// <summary>
    /// Wraps a single marker in a list; a null marker is ignored and the finalizer is then never
    /// called.
    /// </summary>
    public void Show(vim.Marker issue, Action<bool> finilizer)
    {
        if (issue == null) { return; }

        List<vim.Marker> issues = new List<vim.Marker>() { issue };
        Show(issues, finilizer);
    }

    /// <summary>
    /// Ignored when issues is null or the popup is already open, so an open session's model and
    /// finalizer are not replaced.
    /// </summary>
    public void Show(List<vim.Marker> issues, Action<bool> finalizer)
    {
        if (issues == null || IsVisible) { return; }

        Model = new CreateNewRFIModel(issues);

        subjectElement.Value = FindSubject(issues);

        this.finalizer = finalizer;

        IsVisible = true;
    }

    /// <summary>
    /// Returns the shared title when every marker has the same non-empty title, otherwise an empty
    /// string. For titles "Pipe clash", "Pipe clash" it returns "Pipe clash"; for "A", "B", or when
    /// the first title is empty, it returns an empty string.
    /// </summary>
    private string FindSubject(IList<vim.Marker> issues)
    {
        if (issues == null || issues.Count == 0) { return String.Empty; }

        string subject = String.Empty;

        foreach (var item in issues)
        {
            if (String.IsNullOrEmpty(subject))
            {
                if (!String.IsNullOrEmpty(item.Title))
                {
                    subject = item.Title;
                    continue;
                }
                else
                {
                    return String.Empty;
                }
            }

            if (!String.Equals(subject, item.Title))
            {
                return String.Empty;
            }
        }

        return subject;
    }

    private void Awake()
    {
        // IsVisible and Start depend on this Area from the same GameObject.
        holder = GetComponent<Area>();
    }

    private void Start()
    {
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);

        holder.clickCallback += () => { };

        cancelElement.clickCallback += CancelHandler;
        createElement.clickCallback += CreateHandler;

        managersWarningElement.clickCallback += () => Trace.Information(Model?.ManagersErrorMessage.Value);

        managersCombobox.SelectedItemWasChanged += item =>
        {
            // A selected item that is not an RFIManagerMediator clears the model's selection.
            if (Model != null) { Model.SelectedManager.Value = (item as RFIManagerMediator)?.Id; }
        };

        // Enter in the subject moves to the question, and Tab toggles between the two; the focus
        // change itself is applied in the next Repaint.
        subjectElement.enterKeyCallback += (element) => FocusedInputElement = questionElement;

        subjectElement.tabKeyPressedCallback += () => FocusedInputElement = questionElement;
        questionElement.tabKeyPressedCallback += () => FocusedInputElement = subjectElement;

        // Any screen change closes an open popup as a cancel, except transitions into or out of
        // the message box screen.
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || from == application.logic.ScreensEnum.MEASSAGE_BOX) { return; }

            if (IsVisible) { CancelHandler(); }
        };

        InitHotkeys();

        FireRepaintRequest();
    }

    /// <summary>
    /// Repaints at most once per frame and not at all while hidden; a request raised while hidden
    /// stays pending until the popup is shown.
    /// </summary>
    void Update()
    {
        if (!IsVisible) { return; }

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    private void CancelHandler()
    {
        Close(false);
    }

    /// <summary>
    /// wasVisible is read before hiding, so the finalizer runs only when an open popup is actually
    /// closed, not on a repeated call.
    /// </summary>
    private void Close(bool success)
    {
        bool wasVisible = IsVisible;
        IsVisible = false;

        if (wasVisible && finalizer != null)
        {
            finalizer(success);
        }
    }

    /// <summary>
    /// Close(true) is passed as the model's finalizer, which the model calls only after a
    /// successful creation; on failure the popup stays open and shows the error message.
    /// </summary>
    private void CreateHandler()
    {
        Model.SendCreationRequest(subjectElement.Value, questionElement.Value, () => Close(true));
    }

    private void UpdateManagers(IList<RfiManager> managers)
    {
        UpdateManagers(managers, null);
    }

    /// <summary>
    /// The list always begins with RFIManagerMediator.DefaultManager, which stays selected unless a
    /// manager's id equals selectedManagerId, in which case that manager's mediator is selected
    /// instead.
    /// </summary>
    private void UpdateManagers(IList<RfiManager> managers, long? selectedManagerId)
    {
        List<ui5.INamed> models = new List<ui5.INamed>() { RFIManagerMediator.DefaultManager };
        RFIManagerMediator selectedManager = RFIManagerMediator.DefaultManager;

        if (managers != null)
        {
            foreach (var item in managers)
            {
                var mediator = new RFIManagerMediator(item);
                models.Add(mediator);

                if (item.id == selectedManagerId)
                {
                    selectedManager = mediator;
                }
            }
        }

        managersCombobox.Models.Value = models;
        managersCombobox.SelectedItem = selectedManager;
    }

    #region hotkeys

    /// <summary>
    /// Reports active exactly while the popup is visible.
    /// </summary>
    bool IToggleConsumer.IsActive
    {
        get { return IsVisible; }
    }

    /// <summary>
    /// Runs the matching triggers, then marks all input consumed whether or not a trigger matched.
    /// </summary>
    void IConsumer.Consume(input2.IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Create New RFI popup");
        TriggerData.Fill(log, triggers, true);
    }

    /// <summary>
    /// Binds Return to the create element and Escape to the cancel element.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();

        triggers.Add(GetTrigger_Ok());
        triggers.Add(GetTrigger_Cancel());
    }

    private TriggerData GetTrigger_Ok()
    {
        return TriggerData.Generate(createElement,
            new HotKeyConfig(KeyCode.Return));
    }

    private TriggerData GetTrigger_Cancel()
    {
        return TriggerData.Generate(cancelElement,
            new HotKeyConfig(KeyCode.Escape));
    }
    #endregion
}

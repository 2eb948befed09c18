/*
 * Draws one preset row from a MarkerFilterPresetModel and turns its controls into plain events.
 * Refresh is the only entry point for redrawing: from the model it sets the label, colours, broken
 * button, selection state, rename field, mode toggles, drag markers and share icon, then refreshes
 * the container rect. Clicks on the row, the broken button, the rename field and the three mode
 * toggles are wired in Awake and raised again as events, which ResetEvents can drop all at once.
 */
using System;
using iGUI;
using issue;
using ui.common;
using ui.text;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class MarkerFilterPresetView : MonoBehaviour, IView
{

    [SerializeField]
    public iGUIElement container;

    /// <summary>
    /// Right label margins: textRightOffsetNormal is used when no mode is active and no broken
    /// button shows, and textRightOffsetInMode otherwise (see RefreshText).
    /// </summary>
    [SerializeField]
    int textRightOffsetNormal = 52;
    [SerializeField]
    int textRightOffsetInMode = 87;

    [SerializeField]
    private ToggleButton toggle;

    [SerializeField]
    Element labelElem, passiveLabelElem;

    [SerializeField]
    iGUIElement containerInputName;
    [SerializeField]
    OnelineField inputName;

    [SerializeField]
    ToggleButton toggleDelete, toggleSelect, toggleShare;

    [SerializeField]
    Element brokenBtn;

    [SerializeField]
    iGUIElement topDragHighlight;
    [SerializeField]
    iGUIElement bottomDragHighlight;

    [SerializeField]
    iGUIElement shareButtonRightSlot, shareButtonLeftSlot;

    /// <summary>
    /// Remembers which of the two margins was last applied, so RefreshText changes the label margin
    /// only when that choice flips.
    /// </summary>
    bool lastTwoButtonsOffset;

    public event Action OnClick;
    public event Action OnBrokenClick;
    public event Action OnDoubleClick;
    public event Action OnInputFinish;
    public event Action<string> OnInputChanged;
    public event Action OnSomeModeToggleClicked;
    public event Action OnSomeModeToggleShiftClicked;

    /// <summary>
    /// Drops every subscriber, whichever object added it.
    /// </summary>
    public void ResetEvents()
    {
        OnClick = null;
        OnBrokenClick = null;
        OnDoubleClick = null;
        OnInputFinish = null;
        OnInputChanged = null;
        OnSomeModeToggleClicked = null;
        OnSomeModeToggleShiftClicked = null;
    }

    public GameObject gObject
    {
        get
        {
            return gameObject;
        }
    }

    void Awake()
    {
        toggle.clickCallback += HandleClick;
        toggle.doubleClickCallback += HandleDoubleClick;

        inputName.OnExternalClick += HandleInputExternalClick;
        inputName.valueChangeCallback += HandleInputValueChanged;
        // Pressing Enter in the name field finishes input just as clicking outside it does.
        inputName.enterKeyCallback += t => HandleInputExternalClick();

        toggleDelete.clickCallbackWithDetails += SomeModeToggleClickCallback;
        toggleSelect.clickCallbackWithDetails += SomeModeToggleClickCallback;
        toggleShare.clickCallbackWithDetails += SomeModeToggleClickCallback;

        // Plain clicks on any mode toggle raise OnSomeModeToggleClicked; the detailed callback
        // above raises only the Shift event.
        toggleDelete.clickCallback += SomeModeToggleClickCallback;
        toggleSelect.clickCallback += SomeModeToggleClickCallback;
        toggleShare.clickCallback += SomeModeToggleClickCallback;

        brokenBtn.clickCallback += BrokenBtn_clickCallback;
    }

    void Start()
    {
        // The passive label gets the in-mode margin once here, since it is shown only outside
        // normal mode.
        var m = passiveLabelElem.margin;
        m.right = textRightOffsetInMode;
        passiveLabelElem.setMargin(m);
    }

    #region methods

    public void SetY(float y)
    {
        container.positionAndSize.y = y;
    }

    public void Refresh(MarkerFilterPresetModel model)
    {
        // The broken button shows only in normal mode; in other modes a broken preset is marked by
        // a yellow label instead.
        bool brokenVisible = model.isBroken && model.CurrentState == MarkerFilterPresetModel.State.NORMAL;

        RefreshText(model, brokenVisible);
        if (model.isBroken && model.CurrentState != MarkerFilterPresetModel.State.NORMAL)
        {
            labelElem.labelColor = ColorsDef.warningYellow;
        }
        else
        {
            labelElem.labelColor = model.headerSelected ? Color.white : ColorsDef.gb_def;
        }

        brokenBtn.setEnabled(brokenVisible);

        SetState(model.headerSelected);
        RefreshRenameState(model);
        RefreshModeButtons(model);
        RefreshDragHover(model.dragHighlight);

        RefreshShareIconVisibility(model);

        container.refreshRect();
    }

    public static bool CanRemovePreset(MarkerFilterPresetModel model, bool hasRights)
    {
        // Personal presets can always be removed, shared ones only with rights, and any other
        // type, such as hardcoded, never.
        return model.type == issue.PresetCore.pType.PERSONAL || (model.type == issue.PresetCore.pType.SHARED && hasRights);
    }

    void RefreshRenameState(MarkerFilterPresetModel model)
    {
        containerInputName.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.RENAME);
        if (model.CurrentState == MarkerFilterPresetModel.State.RENAME)
        {
            SetRenameStringSilent(model.currentRenameString);
        }
    }

    void RefreshText(MarkerFilterPresetModel model, bool brokenButtonEnabled)
    {
        labelElem.Title = model.nameStr;
        passiveLabelElem.Title = model.nameStr;

        // Hardcoded presets get no mode toggle, so outside normal mode their name moves to the
        // passive label.
        bool isPassive = model.CurrentState != MarkerFilterPresetModel.State.NORMAL && model.type == issue.PresetCore.pType.HARDCODED;
        passiveLabelElem.setEnabled(isPassive);
        labelElem.setEnabled(!isPassive);

        bool oldLastRightOffset = lastTwoButtonsOffset;
        // Example: in normal mode with no broken button the flag is false and the normal margin
        // applies. Entering export mode makes it true, so the margin switches to the in-mode value
        // and the visible text is recomputed.
        lastTwoButtonsOffset = model.CurrentState != MarkerFilterPresetModel.State.NORMAL || brokenButtonEnabled;
        if (oldLastRightOffset != lastTwoButtonsOffset)
        {
            var m = labelElem.margin;
            m.right = lastTwoButtonsOffset ? textRightOffsetInMode : textRightOffsetNormal;
            labelElem.setMargin(m);
            labelElem.RefreshVisibleText();
        }
        // The full name is offered as a tooltip only when the label is clipped.
        labelElem.Tooltip = labelElem.IsClipped ? labelElem.Title : "";
    }

    void RefreshShareIconVisibility(MarkerFilterPresetModel model)
    {
        // Shared presets show the icon in the right slot in normal mode and in the left slot in
        // delete or export mode; the icon is hidden while sharing or renaming.
        bool isShared = model.type == PresetCore.pType.SHARED &&
            (model.CurrentState == MarkerFilterPresetModel.State.DELETE ||
            model.CurrentState == MarkerFilterPresetModel.State.EXPORT ||
            model.CurrentState == MarkerFilterPresetModel.State.NORMAL);

        var isNormal = model.CurrentState == MarkerFilterPresetModel.State.NORMAL;
        shareButtonRightSlot.setEnabled(isShared && isNormal);
        shareButtonLeftSlot.setEnabled(isShared && !isNormal);
    }

    void RefreshModeButtons(MarkerFilterPresetModel model)
    {
        // Each mode shows only its own toggle, never for hardcoded presets, and only the active
        // mode's toggle takes its checked state from selectedForCurrentMode.
        toggleDelete.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.DELETE && CanRemovePreset(model, model.hasRightsToDeleteShared));
        toggleSelect.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.EXPORT && model.type != PresetCore.pType.HARDCODED);
        toggleShare.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.SHARE && model.type != PresetCore.pType.HARDCODED);

        if (model.CurrentState == MarkerFilterPresetModel.State.DELETE)
        {
            toggleDelete.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
        else if (model.CurrentState == MarkerFilterPresetModel.State.EXPORT)
        {
            toggleSelect.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
        else if (model.CurrentState == MarkerFilterPresetModel.State.SHARE)
        {
            toggleShare.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
    }

    public void FocusRenameField()
    {
        inputName.focus();
    }

    public void SetRenameStringSilent(string text)
    {
        // Writing only when the text differs means the model's echo of typed text leaves the field
        // untouched.
        if (inputName.Value != text)
        {
            inputName.ValueSilent = text;
        }
    }

    void SetState(bool selected)
    {
        toggle.CurrentState = selected ? 1 : 0;
    }

    #endregion

    #region handlers

    private void HandleClick()
    {
        if (OnClick != null)
        {
            OnClick.Invoke();
        }
    }

    private void HandleDoubleClick()
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick.Invoke();
        }
    }

    private void HandleInputValueChanged(TextControl txc)
    {
        if (OnInputChanged != null)
        {
            OnInputChanged.Invoke(txc.Value);
        }
    }

    void HandleInputExternalClick()
    {
        if (OnInputFinish != null)
        {
            OnInputFinish.Invoke();
        }
    }

    void SomeModeToggleClickCallback()
    {
        if (OnSomeModeToggleClicked != null)
        {
            OnSomeModeToggleClicked.Invoke();
        }
    }
    void BrokenBtn_clickCallback()
    {
        if (OnBrokenClick != null)
        {
            OnBrokenClick.Invoke();
        }
    }

    void SomeModeToggleClickCallback(EventWrapper evt)
    {
        // Detailed clicks without Shift are ignored here, since the plain click callback already
        // reports them.
        if (evt.Modifiers.Has(EventModifiers.Shift))
        {
            if (OnSomeModeToggleShiftClicked != null)
            {
                OnSomeModeToggleShiftClicked.Invoke();
            }
        }
    }

    #endregion

    public void RefreshDragHover(MarkerFilterPresetModel.DragHighlight dargHover)
    {
        // NONE hides both markers.
        topDragHighlight.setEnabled(dargHover == MarkerFilterPresetModel.DragHighlight.TOP);
        bottomDragHighlight.setEnabled(dargHover == MarkerFilterPresetModel.DragHighlight.BOTTOM);
    }

}

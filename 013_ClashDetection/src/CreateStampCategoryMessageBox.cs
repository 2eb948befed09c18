/*
 * A modal dialog that asks for a new category name and reports the result through callbacks. Open
 * stores the cancel and done callbacks, clears the input and the error, shows the container and
 * focuses the field. Escape or the close button closes the dialog and calls the cancel callback.
 * Return or the done button validates the name and calls the done callback only when the name is
 * not empty. On every frame while the dialog is visible, Update refreshes the error text and
 * placeholder and resizes the panel to fit the error.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using input2;
using iGUI;
using ui;
using ui.common;
using ui.text;
using UnityEngine;

public class CreateStampCategoryMessageBox : MonoBehaviour, IToggleConsumer
{
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    [SerializeField] private iGUIElement container;
    [SerializeField] private iGUIElement panelContainer;

    [Header("Create New Category")] [SerializeField]
    private iGUIElement categoryInputEmptyText;

    [SerializeField] private ui.text.OnelineField categoryInput;

    [Header("Error message")] [SerializeField]
    private iGUIElement messageContainer;

    [SerializeField] private Element messageElement;

    [Header("finish buttons")] [SerializeField]
    private Element closeBtn;

    [SerializeField] private Element doneBtn;

    [Space] [SerializeField] private Element blocker;

    private string _errorMessage;

    private Action OnCancel;
    private Action<string> OnDone;

    private List<TriggerData> triggers;
    /// <summary>
    /// The panel height without the error area. It is captured in Start and serves as the base when
    /// an error message makes the panel taller.
    /// </summary>
    private float initialPanelHeight;

    private void FireRepaintRequest()
    {
    }

    string ErrorMessage
    {
        get { return _errorMessage; }

        set
        {
            if (_errorMessage == value) return;
            _errorMessage = value;
            FireRepaintRequest();
        }
    }

    private bool IsVisible
    {
        get
        {
            return VisibleProp.Value;
        }
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }

    public bool IsActive
    {
        get { return IsVisible; }
    }

    private void Awake()
    {
        triggers = new List<TriggerData>
        {
            TriggerData.Generate(closeBtn,
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            new TriggerData("HandleInputEnter", TryFinish,
                new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
        };

        blocker.clickCallback += () => { }; // this makes the background blocked from input

        closeBtn.clickCallback += CloseBtn_clickCallback;
        doneBtn.clickCallback += TryFinish;

        categoryInput.valueChangeCallback += CategoryInput_TitleChanged;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }

    private void Start()
    {
        initialPanelHeight = panelContainer.rect.height;
        // If the error area starts out enabled, its height is subtracted so that the base excludes
        // it.
        initialPanelHeight -= messageContainer.enabled ? messageContainer.rect.height : 0;
    }

    void Update()
    {
        if (!IsVisible) return;
        Repaint();
    }

    private void Repaint()
    {
        messageElement.Title = ErrorMessage;
        // The placeholder appears only when the field is unfocused and empty.
        categoryInputEmptyText.setEnabled(!categoryInput.Focused && string.IsNullOrEmpty(categoryInput.Value));
        UpdateLayout();
    }

    readonly GUIContent contentCache = new GUIContent();

    private void UpdateLayout()
    {
        contentCache.text = ErrorMessage;
        // For example, a base height of 120 and an error measuring 36 give a panel of 156. With no
        // error, the panel returns to 120 and the error area shrinks to 0 and is disabled.
        var errorMsgHeight = string.IsNullOrEmpty(ErrorMessage)
            ? 0
            : messageElement.Style.CalcHeight(contentCache, messageElement.rect.width);
        var newPanelHeight = initialPanelHeight + errorMsgHeight;
        // Layout work is skipped when the panel already has the target height, which is the usual
        // case because this runs every frame.
        if (Mathf.Approximately(newPanelHeight, panelContainer.rect.height))
            return;
        
        messageContainer.setHeight(errorMsgHeight);
        messageContainer.enabled = !string.IsNullOrEmpty(ErrorMessage);
        panelContainer.setHeight(newPanelHeight);
    }

    // ### CALLBACKS

    public void Open(Action OnCancel, Action<string> OnDone)
    {
        this.OnCancel = OnCancel;
        this.OnDone = OnDone;

        categoryInput.ValueSilent = string.Empty;
        ErrorMessage = string.Empty;

        IsVisible = true;

        categoryInput.focus();
    }

    void CategoryInput_TitleChanged(TextControl textInput)
    {
        // Each edit is passed through CheckCategoryName, and the result is written back silently.
        textInput.ValueSilent = StampsHelper.CheckCategoryName(textInput.Value);
    }

    void ClearAndClose()
    {
        categoryInput.ValueSilent = string.Empty;
        categoryInput.unFocus();
        IsVisible = false;
    }

    
    void TryFinish()
    {
        // The name is checked and trimmed, then written back so the field shows the value that
        // will be used. A name that is empty after trimming keeps the dialog open and shows an
        // error.
        string newCategoryName =  StampsHelper.CheckCategoryName(categoryInput.Value).Trim();
        categoryInput.ValueSilent = newCategoryName;
        
        if (newCategoryName == "")
        {
            newCategoryName = null;
            ErrorMessage = UserText.GetLocalizedString("Please specify category");
        }

        if (newCategoryName != null)
        {
            // The dialog is cleared and closed before OnDone runs.
            ClearAndClose();
            OnDone(newCategoryName);
        }
    }

    void CloseBtn_clickCallback()
    {
        ClearAndClose();
        OnCancel();
    }

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("CreateStampCategoryMessageBox");
        TriggerData.Fill(log, triggers, true);
    }
}

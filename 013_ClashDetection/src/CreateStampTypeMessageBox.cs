/*
 * Runs a modal dialog that collects a stamp type abbreviation, a description and a category, then
 * returns them through callbacks. The category is either a new name typed into a field or an entry
 * picked from a dropdown, and only one of the two views is shown at a time. Open resets the
 * fields, chooses the category view and shows the dialog. While visible, Update repaints every
 * frame, resizing the panel to fit any error message. Enter or Done runs TryFinish, which
 * validates through CreateData; Escape or Close clears and hides the dialog, then calls the cancel
 * callback. Open must run first, because both finish paths invoke callbacks and a checker stored
 * there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using input2;
using ui.common;
using ui.text;

public class CreateStampTypeMessageBox : MonoBehaviour, IToggleConsumer
{
    /// <summary>
    /// Backs IsVisible and is registered with iGUIHelper in Awake.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    /// <summary>
    /// The setter keeps the property and the container's enabled state in step. IsActive reports
    /// this value.
    /// </summary>
    private bool IsVisible
    {
        get { return VisibleProp.Value; }
        set { VisibleProp.Value = value;
            container.setEnabled(value);
        }
    }

    [SerializeField]
    private iGUIElement container;
    [SerializeField]
    private iGUIElement panelContainer;
    [SerializeField]
    private OnelineField abrInput;
    [SerializeField]
    private MultilineField descriptionInput;
    
    [Header("Create New Category")]
    [SerializeField]
    private iGUIElement containerCategoryInput;
    [SerializeField]
    private iGUIElement categoryInputEmptyText;
    [SerializeField]
    private OnelineField categoryInput;
    [SerializeField]
    private Element clearCategoryInput;
    
    [Header("Select Category")]
    [SerializeField]
    private iGUIElement containerDropDown;
    [SerializeField]
    private StampCategoryDropDown dropDown; 
    [SerializeField]
    private Element addCategory;
    
    [Header("Error message")]
    [SerializeField]
    private iGUIElement messageContainer;
    [SerializeField]
    private Element messageElement;
    
    [Header("finish buttons")]
    [SerializeField]
    private Element closeBtn;
    [SerializeField]
    private Element doneBtn;
    
    [SerializeField]
    [Space]
    private Element blocker;
    
    /// <summary>
    /// Passed to dropDown.Refresh as the number of visible items.
    /// </summary>
    private int dropDownVisibleItems = 6;
    /// <summary>
    /// True while the typed-name view is shown. It decides whether Enter requires a category name
    /// and which branch CreateData takes.
    /// </summary>
    private bool isCreatingNewCategory = true;
    
    private string _errorMessage;
    /// <summary>
    /// The setter ignores an equal value. The text reaches the screen through Repaint, which Update
    /// runs each frame while the dialog is visible.
    /// </summary>
    private string ErrorMessage
    {
        get { return _errorMessage; }
        set
        {
            if (_errorMessage == value)
            {
                return;
            }

            _errorMessage = value;
            FireRepaintRequest();
        }
    }

    private Action OnCancel;
    private Action<ReturnData> OnDone;

    public bool IsActive
    {
        get { return IsVisible; }
    }

    /// <summary>
    /// Hotkey table that Consume dispatches and Fill logs. It pairs Escape with the close button
    /// and Return with HandleEnterClick.
    /// </summary>
    private     System.Collections.Generic.List<TriggerData> triggers;

    private void Awake()
    {
        triggers = new System.Collections.Generic.List<TriggerData>()
        {
            TriggerData.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape)),
            new TriggerData("HandleInputEnter", HandleEnterClick, new HotKeyConfig(KeyCode.Return)),
        };

        blocker.clickCallback += ()=> { }; // to intercept clicks 
        this.closeBtn.clickCallback += CloseBtn_clickCallback;
        this.doneBtn.clickCallback += DoneBtn_clickCallback;
        
        this.abrInput.valueChangeCallback += NameInput_TitleChanged;
        this.abrInput.ShouldChangeValue += NameInput_ShouldChangeValue;

        this.descriptionInput.valueChangeCallback += DescriptionInput_ValueChanged;

        this.categoryInput.valueChangeCallback += CategoryInput_TitleChanged;
        this.clearCategoryInput.clickCallback += ClearCategoryInput_clickCallback;
        
        this.addCategory.clickCallback += ShowNewCategoryView;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }
    
    

    /// <summary>
    /// Panel height without the error area. With a 300-high panel and a 40-high message container
    /// enabled at Start, it becomes 260.
    /// </summary>
    private float initialPanelHeight;
    private void Start()
    {
        initialPanelHeight = panelContainer.rect.height;
        initialPanelHeight -= messageContainer.enabled ? messageContainer.rect.height : 0;

        abrInput.keyPressedCallback += KeuPressedHandler;
        descriptionInput.keyPressedCallback += KeuPressedHandler;
        categoryInput.keyPressedCallback += KeuPressedHandler;
    }

    /// <summary>
    /// Only Tab is handled. Plain Tab moves focus forward and Shift+Tab moves it backward; any
    /// other modifier combination does nothing. When there is no FocusManager, the focused control
    /// is null, no branch matches, and focus stays put.
    /// </summary>
    private void KeuPressedHandler(EventWrapper wrapper)
    {
        if (wrapper.KeyCode != KeyCode.Tab)
        {
            return;
        }

        var focusedElement = FocusManager.Instance != null ? FocusManager.Instance.FocusedControl : null;
        if (wrapper.Modifiers == EventModifiers.None)
        {
            ForwardFocus(focusedElement);
        }
        else if (wrapper.Modifiers == EventModifiers.Shift)
        {
            BackwardFocus(focusedElement);
        }
    }

    /// <summary>
    /// Cycles abbreviation, description, then category, and back to abbreviation. The category
    /// field is skipped while its container is disabled, that is, in dropdown mode.
    /// </summary>
    private void ForwardFocus(TextControl focusedElement)
    {
        if (focusedElement == abrInput)
        {
            descriptionInput.focus();
        }
        else if (focusedElement == descriptionInput)
        {
            if (containerCategoryInput.enabled)
            {
                this.categoryInput.focus();
            }
            else
            {
                abrInput.focus();
            }
        }
        else if (focusedElement == categoryInput)
        {
            abrInput.focus();
        }
    }

    /// <summary>
    /// Reverse of ForwardFocus: abbreviation goes to category when that field is shown, otherwise
    /// to description.
    /// </summary>
    private void BackwardFocus(TextControl focusedElement)
    {
        if (focusedElement == abrInput)
        {
            if (containerCategoryInput.enabled)
            {
                this.categoryInput.focus();
            }
            else
            {
                descriptionInput.focus();
            }
        }
        else if (focusedElement == categoryInput)
        {
            descriptionInput.focus();
        }
        else if (focusedElement == descriptionInput)
        {
            abrInput.focus();
        }
    }
    
    void Update()
    {
        if (!IsVisible)
            return;

        Repaint();
    }

    void FireRepaintRequest()
    {
    }

    /// <summary>
    /// The category placeholder shows only when the category field is both unfocused and empty.
    /// </summary>
    void Repaint()
    {
        this.messageElement.Title = ErrorMessage;
        this.categoryInputEmptyText.setEnabled(!categoryInput.Focused && string.IsNullOrEmpty(categoryInput.Value));

        UpdateLayout();
    }

    GUIContent contentCache = new GUIContent();
    /// <summary>
    /// The message height is measured with the element's style at its current width, then added to
    /// the base height. For example, 260 plus a 40-high wrapped message gives 300. When the panel
    /// already has that height, nothing is resized.
    /// </summary>
    private void UpdateLayout()
    {
        contentCache.text = ErrorMessage;
        var messageHeight = string.IsNullOrEmpty(ErrorMessage) ? 0 : messageElement.Style.CalcHeight(contentCache, messageElement.rect.width);
        var panelHeight = initialPanelHeight + messageHeight;

        if (Mathf.Approximately(panelHeight, panelContainer.rect.height))
            return;
        
        messageContainer.setHeight(messageHeight);
        messageContainer.enabled = !string.IsNullOrEmpty(ErrorMessage);
        panelContainer.setHeight(panelHeight);
    }

    /// <summary>
    /// Stores the callbacks and the checker and looks up the no-category entry, logging an error
    /// when the list has none. It then clears all fields without change events, picks the category
    /// view, shows the dialog, focuses the abbreviation field and clears any error.
    /// </summary>
    public void Open(IStampExistsChecker stampExistsChecker, bool openInCreateNewCategory, List<StampsCategory> categories, Action OnCancel, Action<ReturnData> OnDone,
        StampsCategory selectCategory = null)
    {
        this.OnCancel = OnCancel;
        this.OnDone = OnDone;
        this.stampExistsChecker = stampExistsChecker;

        this.noCategory = categories.Find((cat) => cat.IsNoCategory);
        if (noCategory == null)
        {
            Debug.LogError("no category is not found");
        }
        
        abrInput.ValueSilent = string.Empty;
        descriptionInput.ValueSilent = string.Empty;
        categoryInput.ValueSilent = string.Empty;
        RefreshDropDownAndEnterCorrespondingMode(openInCreateNewCategory, categories, selectCategory);
        
        IsVisible = true;
        abrInput.focus();
        ErrorMessage = string.Empty;
    }
    
    /// <summary>
    /// The dropdown view is used only when create-new mode is not requested, a category was passed,
    /// and the dropdown actually ends up selecting it. Otherwise the typed-name view is shown. For
    /// example, a category missing from the list gives index -1, and the selection then differs
    /// from it.
    /// </summary>
    private void RefreshDropDownAndEnterCorrespondingMode(bool openInCreateNewCategory, List<StampsCategory> categories, StampsCategory selectCategory = null)
    {
        var selectedIndex = -1;
        if (selectCategory != null)
        {
            selectedIndex = categories.FindIndex((category) => category == selectCategory);
        }

        RefreshDropDown(categories, selectedIndex);

        var openUpDownList = !openInCreateNewCategory && selectCategory != null && dropDown.SelectedItem == selectCategory;
        ToggleCategoryView(!openUpDownList);
    }

    /// <summary>
    /// The clear button empties the typed name, switches to the dropdown view and expands the list.
    /// </summary>
    private void ClearCategoryInput_clickCallback()
    {
        categoryInput.ValueSilent = string.Empty;
        ShowDropDownCategoryView();
        dropDown.Expanded = true;
    }

    /// <summary>
    /// Enter moves focus to the first empty required field. The category name counts as required
    /// only in create-new mode. Once every required field is filled, the entry is submitted.
    /// </summary>
    void HandleEnterClick()
    {
        if (string.IsNullOrEmpty(abrInput.Value))
        {
            abrInput.focus();
            return;
        }

        if (string.IsNullOrEmpty(descriptionInput.Value))
        {
            descriptionInput.focus();
            return;
        }

        if (isCreatingNewCategory && string.IsNullOrEmpty(categoryInput.Value))
        {
            categoryInput.focus();
            return;
        }
        
        TryFinish();
    }

    /// <summary>
    /// Rejects any edit that would make the abbreviation longer than three characters.
    /// </summary>
    private bool NameInput_ShouldChangeValue(string wasABR, string newABR)
    {
        return newABR.Length <= 3;
    }

    /// <summary>
    /// Each change is normalized by StampsHelper.CheckABR and written back through ValueSilent. The
    /// description and category handlers below work the same way.
    /// </summary>
    private void NameInput_TitleChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelper.CheckABR(textInput.Value);
    }

    private void DescriptionInput_ValueChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelper.CheckStampTypeDescription(textInput.Value);
    }

    private void CategoryInput_TitleChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelper.CheckCategoryName(textInput.Value);
    }

    void RefreshDropDown(List<StampsCategory> categories, int selectIndex)
    {
        this.dropDown.Refresh(categories, dropDownVisibleItems, selectIndex, true);
        RefreshStampColor();
    }

    void ShowDropDownCategoryView()
    {
        ToggleCategoryView(false);
    }

    void ShowNewCategoryView()
    {
        ToggleCategoryView(true);
    }

    /// <summary>
    /// Exactly one of the two category containers is enabled, matching the isCreatingNewCategory
    /// flag.
    /// </summary>
    void ToggleCategoryView(bool createNewCategory)
    {
        this.isCreatingNewCategory = createNewCategory;
        containerCategoryInput.setEnabled(createNewCategory);
        containerDropDown.setEnabled(!createNewCategory);

        RefreshStampColor();
    }

    void RefreshStampColor()
    {
    }

    /// <summary>
    /// Resets the fields, focus and dropdown, then hides the dialog. Both the finish path and the
    /// cancel path go through here.
    /// </summary>
    void ClearAndClose()
    {
        abrInput.ValueSilent = string.Empty;
        descriptionInput.ValueSilent = string.Empty;
        categoryInput.ValueSilent = string.Empty;
        abrInput.unFocus();
        descriptionInput.unFocus();
        categoryInput.unFocus();
        dropDown.Expanded = false;
        this.dropDown.Clear();
        IsVisible = false;
    }

    private void DoneBtn_clickCallback()
    {
        TryFinish();
    }
    
    /// <summary>
    /// A null result leaves the dialog open with its error shown. On success the dialog is cleared
    /// and hidden before OnDone runs.
    /// </summary>
    void TryFinish()
    {
        var data = CreateData();
        if (data == null)
            return;

        ClearAndClose();
        this.OnDone(data.Value);
    }

    /// <summary>
    /// Only one of selectedCategory and newCategoryName is set by CreateData.
    /// </summary>
    public struct ReturnData
    {
        public string ABR;
        public string Description;
        public StampsCategory selectedCategory;
        
        public string newCategoryName;
    }

    /// <summary>
    /// Checks run in order: empty abbreviation, empty description, then an abbreviation that
    /// already exists; each sets a user error and returns null. In create-new mode, a typed name
    /// that matches an existing category reuses that category. Otherwise a non-blank normalized
    /// name is returned as newCategoryName, and a blank one falls back to the no-category entry. In
    /// dropdown mode the selected item is used. A missing fallback or selection only logs an error
    /// and returns null.
    /// </summary>
    ReturnData? CreateData()
    {
        ErrorMessage = string.Empty;

        var newAbr = StampsHelper.CheckABR(abrInput.ValueSilent);
        var newDescr = descriptionInput.Value;
        this.abrInput.ValueSilent = newAbr;
        
        if (newAbr == string.Empty)
        {
            ErrorMessage = UserText.StampTypeAbrRequired;
        }
        else if (string.IsNullOrEmpty(newDescr))
        {
            ErrorMessage = UserText.StampTypeDescriptionRequired;
        }
        else if (stampExistsChecker.IsExistsAbreviation(newAbr))
        {
            ErrorMessage = UserText.StampTypeAbrAlreadyExists;
        }
        else if (isCreatingNewCategory)
        {
            var existedCategory = CheckCategoryExist(categoryInput.Value);
            if (existedCategory != null)
            {
                categoryInput.ValueSilent = existedCategory.nameStr;
                return new ReturnData { ABR = newAbr, Description = newDescr, selectedCategory = existedCategory };
            }

            var newName = StampsHelper.CheckCategoryName(categoryInput.Value).Trim();
            categoryInput.ValueSilent = newName;
            if (newName != string.Empty)
            {
                return new ReturnData { ABR = newAbr, Description = newDescr, newCategoryName = newName };
            }

            if (noCategory != null)
            {
                return new ReturnData { ABR = newAbr, Description = newDescr, selectedCategory = noCategory };
            }

            Debug.LogError("no category is not found");
        }
        else
        {
            StampsCategory selectedCategory = dropDown.SelectedItem;
            if (selectedCategory != null)
            {
                return new ReturnData { ABR = newAbr, Description = newDescr, selectedCategory = selectedCategory };
            }
            
            Debug.LogError("dropDown.selectedItem is null");
        }

        return null;
    }

    /// <summary>
    /// The name is normalized and trimmed, then compared ordinally and case-sensitively against the
    /// categories in Stamps.Instance, not the list given to Open. A name that is blank after
    /// trimming matches nothing.
    /// </summary>
    private StampsCategory CheckCategoryExist(string name)
    {
        name = StampsHelper.CheckCategoryName(name).Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return Stamps.Instance.GetCategories().Find((x) => string.Equals(x.nameStr, name));
    }

    IStampExistsChecker stampExistsChecker;

    void CloseBtn_clickCallback()
    {
        ClearAndClose();
        this.OnCancel();
    }

    StampsCategory noCategory;

    /// <summary>
    /// Dispatches the hotkeys, then consumes all remaining input data.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, this.triggers);
        inputData.ConsumeAllData();
    }

    /// <summary>
    /// Logs the dialog's name followed by its triggers.
    /// </summary>
    public void Fill(Input2Log log)
    {
        log.Add("CreateStampTypeMessageBox");
        TriggerData.Fill(log, triggers, true);
    }
}

/*
 * Displays one sheet-import row and turns its button clicks into plain events, which the model
 * re-raises through its own events. Refresh copies the model's state into the row: stub rows get
 * an error panel, and other rows get names, edit fields, the replacement preview, warnings and
 * button visibility by exclusion state. Text typed in the edit fields, and names picked from the
 * drop-down of existing sheets, are written straight into the model's editing fields. Update shows
 * that drop-down only while editing with the name field focused. Refresh must run before any
 * input, since every handler uses the stored model.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using static ralveto.Project;
using Image = UnityEngine.UI.Image;
using Text = UnityEngine.UI.Text;

/// <summary>
/// View для учаточка страницы импорта листов
/// </summary>
public class SheetImportElementView : MonoBehaviour, IView5
{
    #region UI Elements
    [SerializeField]
    private RectTransform rect;
    [SerializeField]
    private Toggle5 toggleErrorPanel;
    [SerializeField]
    private Toggle5 toggleEditMode;
    // AddNomralMode
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Text importErrorText;
    [SerializeField]
    private Text stickText;
    [SerializeField]
    private Text descText;
    // AddEditMode
    [SerializeField]
    private InputField nameInputField;
    [SerializeField] 
    private InputField descInputField;
    [SerializeField]
    private Button startEditBtn;
    [SerializeField]
    private Button confirmEditBtn;
    [SerializeField]
    private Button cancelEditBtn;
    [SerializeField]
    private ListSelectName selectNameScroll;
    // AddRejectPanel
    [SerializeField]
    private Toggle5 toggleExclude;
    [SerializeField]
    private Button excludeBtn;
    [SerializeField]
    private Button includeBtn;
    // AddPreviews
    [SerializeField]
    private Image regognitionImg;
    [SerializeField]
    private Text nameText2;
    [SerializeField]
    private Button importedImgBtn;
    [SerializeField]
    private Image importedImg;
    [SerializeField]
    private Button rotateBtn;
    // sheetElement
    [SerializeField]
    private Toggle5 selectedNewToggle;
    [SerializeField]
    private ToggleActive5 wouldRemove3dOverlayWarningContainer;
    [SerializeField]
    private Button wouldRemove3dOverlayWarningButton;
    [SerializeField]
    private Toggle5 toggleEmptyConnection;
    [SerializeField]
    private ColorToggle5 greyBackgroundToggle;
    [SerializeField]
    private UIDocumentPreview oldImg;
    [SerializeField]
    private Text replaceText;
    [SerializeField]
    private Button oldImgBtn;
    [SerializeField]
    private Button disconnectBtn;
    [SerializeField]
    private Button changeConnectionBtn;
    [SerializeField]
    private Toggle5 selectedOldToggle;
    [SerializeField]
    private Image triangleTo;
    [SerializeField]
    private Button connectBtn;
    #endregion

    private SheetImportElementModel model;

    public bool reparentOnRecycle => true;

    public event Action OnEdit = () => {};
    public event Action OnEditCancel = () => {};
    public event Action OnEditConfirm = () => {};
    public event Action OnConnectClicked = () => {};
    public event Action OnDisconnectClicked = () => {};
    public event Action OnExcludeClicked = () => {};
    public event Action OnIncludeClicked = () => {};
    public event Action OnImportedDocClicked = () => {};
    public event Action OnOldDocClicked = () => {};
    public event Action OnRotateClicked = () => {};

    /// <summary>
    /// Replaces every handler with an empty one, so a reused view stops calling the model it served
    /// before; the model calls this right before subscribing again.
    /// </summary>
    public void ResetEvents()
    {
        OnEdit = () => {};
        OnEditCancel = () => {};
        OnEditConfirm = () => {};
        OnConnectClicked = () => {};
        OnDisconnectClicked = () => {};
        OnExcludeClicked = () => {};
        OnIncludeClicked = () => {};
        OnImportedDocClicked = () => {};
        OnOldDocClicked = () => {};
        OnRotateClicked = () => {};
    }

    void Awake()
    {
        // Each listener calls the event field at click time, so it keeps working after ResetEvents
        // swaps the delegates. Binding the delegates themselves would keep calling the old
        // handlers.
        startEditBtn.onClick.AddListener(() => OnEdit());
        cancelEditBtn.onClick.AddListener(() => OnEditCancel());
        confirmEditBtn.onClick.AddListener(() => OnEditConfirm());
        connectBtn.onClick.AddListener(() => OnConnectClicked());
        // Changing an existing connection raises the same event as making a new one.
        changeConnectionBtn.onClick.AddListener(() => OnConnectClicked());
        disconnectBtn.onClick.AddListener(() => OnDisconnectClicked());
        excludeBtn.onClick.AddListener(() => OnExcludeClicked());
        includeBtn.onClick.AddListener(() => OnIncludeClicked());
        oldImgBtn.onClick.AddListener(() => OnOldDocClicked());
        importedImgBtn.onClick.AddListener(() => OnImportedDocClicked());
        rotateBtn.onClick.AddListener(() => OnRotateClicked());
        nameInputField.onValueChanged.AddListener(NameVauleChange);
        descInputField.onValueChanged.AddListener(DescValueChange);
        wouldRemove3dOverlayWarningButton.onClick.AddListener(ShowOverlaysWarning);

        selectNameScroll.Init();
        selectNameScroll.OnSelected += HandleNameSelected;
    }

    /// <summary>
    /// Picking an existing sheet fills both name and description from that sheet. Any other entry
    /// only sets the name and leaves the description being edited unchanged.
    /// </summary>
    private void HandleNameSelected(IGotName name)
    {
        if (name is SheetFilterWarapper wrapper)
        {
            if (wrapper.sheet is Sheet sheet)
            {
                nameInputField.text = aux.ProjectHelper.Name(sheet);
                model.editingName = nameInputField.text;
                descInputField.text = aux.DocumentHelper.GetDescription(sheet);
                model.editingDescription = descInputField.text;
            }
        }
        else
        {
            nameInputField.text = name.nameStr;
            model.editingName = name.nameStr;
        }
    }
    
    void NameVauleChange(string name)
    {
        model.editingName = name;
    }
    
    void DescValueChange(string desc)
    {
        model.editingDescription = desc;
    }

    /// <summary>
    /// Places the row y units below the parent's top edge.
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(SheetImportElementModel _model)
    {
        model = _model;
        
        // Stub rows show only the error text; the rest of the row is left as it was.
        toggleErrorPanel.SetState(model.isFailedDocumentStub);
        if (model.isFailedDocumentStub)
        {
            importErrorText.text = string.Format(aux.UserText.InvalidDocument, Path.GetFileName(model.filePath));
            return;
        }
        
        nameText.text = model.sheetName;
        // The label in front of the description is hidden when there is no description.
        stickText.gameObject.SetActive(!string.IsNullOrEmpty(model.description));
        descText.text = model.description ?? string.Empty;
        toggleEditMode.SetState(model.isEditing);

        nameInputField.text = model.editingName;
        descInputField.text = model.editingDescription;
        RefreshNameScroll();

        wouldRemove3dOverlayWarningContainer.SetState(model.connectionWouldRemove3DOverlays);
        
        nameText2.text = model.pagedDocName;
        selectedNewToggle.SetState(model.selectedNew);
        selectedOldToggle.SetState(model.selectedOld);
        var doc = model.doc2Replace;
        // With no replacement target, the empty-connection state shows, the arrow hides and the
        // old preview is cleared.
        toggleEmptyConnection.SetState(doc == null);
        triangleTo.gameObject.SetActive(doc != null);
        if (doc != null)
        {
            replaceText.text = aux.DocumentHelper.GetFullNameWithRevision(doc);
            oldImg.Refresh(doc);
        }
        else
        {
            oldImg.Clear();
        }
        
        greyBackgroundToggle.SetState(model.isExcluded);
        toggleExclude.SetState(model.isExcluded);
        startEditBtn.gameObject.SetActive(!model.isExcluded);
        rotateBtn.gameObject.SetActive(!model.isExcluded);
        disconnectBtn.gameObject.SetActive(!model.isExcluded);
        // Shown only for included rows, like the disconnect button.
        changeConnectionBtn.gameObject.SetActive(!model.isExcluded);
        // The connect button appears only when the project has at least one sheet to connect to
        // and the row is included.
        var sheets = SheetsHelper.GetSheets();
        bool anySheetExists = sheets.Count > 0;
        connectBtn.gameObject.SetActive(anySheetExists && !model.isExcluded);
    }

    private void ShowOverlaysWarning()
    {
        // For example, name "A-101" and description "Floor Plan" give "A-101-Floor Plan"; a null
        // name becomes an empty string.
        string name = model.sheetName ?? "";
        if (!string.IsNullOrEmpty(model.description))
        {
            name += "-" + model.description;
        }
        var msg = string.Format(aux.UserText.SheetOverlaysWillBeLostFormat, name);
        MessageBoxPopup.Instance.ShowWarning(msg);
    }

    void Update()
    {
        // When clicking score - no need display list because it is via PointerClick
        if (!Input.GetMouseButton(0) && model != null)
        {
            // Visibility stays unchanged while the left mouse button is held and is re-evaluated
            // after release. This way, a press that moves focus off the name field doesn't hide
            // the list mid-click.
            selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
        }
    }
    
    /// <summary>
    /// текстура изображения импортированного документа
    /// </summary>
    public void UpdateThumbnailTexture(Sprite img) => this.importedImg.sprite = img;

    /// <summary>
    /// текстура символа возможно обнаруженного документа
    /// </summary>
    public void UpdateStampTexture(Sprite img) => this.regognitionImg.sprite = img;

    /// <summary>
    /// Отображаем данные выпадающего списка
    /// </summary>
    private void RefreshNameScroll()
    {
        // Uses the same visibility rule as Update. The list is filled with all existing sheets
        // only in edit mode and is cleared otherwise.
        selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
        selectNameScroll.IsActive = model.isEditing;
        if (model.isEditing)
        {
            // Each sheet is wrapped so HandleNameSelected can recognise it and copy its name and
            // description.
            selectNameScroll.Refresh(model.existingSheets.ConvertAll(m => (IGotName)new SheetFilterWarapper(m)));
        }
        else
        {
            selectNameScroll.Clear();
        }
    }
    
    public void BeforeRelease()
    {
        // Clears both images before the model returns their textures to the cache.
        UpdateThumbnailTexture(null);
        UpdateStampTexture(null);
    }
}

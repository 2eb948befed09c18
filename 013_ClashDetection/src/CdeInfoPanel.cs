/*
 * Drives an info panel that shows either a document preview or a folder or file-type icon, along
 * with the document name, a list of key/value property rows and optional related-issues,
 * available-offline, open-as-document and open-file/folder controls. Callers push data through the
 * ICdeInfoView methods. Each method stores a click handler, a show flag or a new State and then
 * updates visibility. DisplayAll derives the visibility of every block from State combined with
 * those flags, so Hidden turns everything off. Awake has to run first: it wires the buttons to the
 * stored handlers, prepares the row pool and starts the panel Hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using paramData;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;

public class CdeInfoPanel : MonoBehaviour, ICdeInfoView
{
    //Icons
    [Header("Displaying Icon/Image")]
    [SerializeField] private GameObject documentPreviewParent;
    [SerializeField] private CdeDocumentPreviewFromTexture documentPreview;
    [SerializeField] private GameObject definedTypesImageParent;
    [SerializeField] private Image definedTypesImage;
    [SerializeField] private Text definedTypesText;
    [Header("Releated Issues")]
    [SerializeField] private GameObject relatedIssuesBlock;
    [SerializeField] private Text releatedIssuesText;
    [SerializeField] private Button releatedIssuesButton;
    [Header("Open File/Folder")]
    [SerializeField] private GameObject openFileFolderBlock;
    [SerializeField] private Button openFileFolderButton;
    [Header("Open As Document")]
    [SerializeField] private GameObject openAsDocBlock;
    [SerializeField] private Button openAsDocumentButton;
    [Header("")]
    [SerializeField] private Text documentNameText;
    [SerializeField] private GameObject availableOfflineContainer;
    [SerializeField] private ToggleButton6 availableOfflineToggle;
    [SerializeField] private RectTransform ContentRectTransform;

    [Header("Display Properties Prefabs")]
    [SerializeField] CdeInfoStringedPropertyDisplayer StringedPropertyPrefab;

    /// <summary>
    /// Spawned property rows, kept so ClearProperties can recycle them and DisplayAll can show or
    /// hide them with the panel.
    /// </summary>
    private List<IPropertyDataDisplayer> propertiesGameObjects = new List<IPropertyDataDisplayer>();
    private Action refreshRelatedIssuesClick;
    private Action<bool> refreshAvailableOfflineClick;
    private Action openAsDocumentClick;
    private Action openFileFolderClick;
    /// <summary>
    /// Last folder flag and extension drawn by RefreshIcon; a repeat call with the same pair skips
    /// rebuilding the sprite.
    /// </summary>
    private string currentDisplayedFileExtension;
    private bool currentDisplayFolderOrFile;
    /// <summary>
    /// Offline state last pushed by the caller; the toggle reports its negation but never flips
    /// this field itself, so it changes only on the next RefreshAvaliableOffline call.
    /// </summary>
    private bool refreshAvaliableOfflineState;
    private bool showRelatedIssues;
    private bool showAvailableOffline;
    private bool showOpenAsDoc;
    private bool showOpenFileFolder;
    private IUIDocumentPreview documentPreviewFassad;

    private void Awake()
    {
        // Listeners call whatever handler is stored at click time, so the Refresh methods can swap
        // handlers without re-subscribing; the statistic is recorded only when a handler is set.
        releatedIssuesButton.onClick.AddListener(()=>
        {
            if (refreshRelatedIssuesClick != null)
            {
                refreshRelatedIssuesClick.Invoke();
                Statistics.AddStat(StatActionType.PopupInfoIssuesRelated);
            }
        });

        availableOfflineToggle.OnClick.AddListener(() =>
        {
            refreshAvailableOfflineClick?.Invoke(!refreshAvaliableOfflineState);
        });

        openAsDocumentButton.onClick.AddListener(() =>
        {
            openAsDocumentClick?.Invoke();
        });

        openFileFolderButton.onClick.AddListener(() =>
        {
            openFileFolderClick?.Invoke();
        });

        // One pooled row is prepared before any property is added, and State starts Hidden so
        // nothing shows until data arrives.
        StringedPropertyPrefab.CreatePool(1);
        State = CdeInfoState.Hidden;
        DisplayAll();
        // Created here as false; nothing else in this class changes it.
        loading = new EventedProperty<bool>(false);
        documentPreviewFassad = documentPreview;
    }

    private void DisplayAll()
    {
        // Preview and icon exclude each other: Loading and Texture show the preview, Folder and
        // FileExt show the icon, and only FileExt also shows the extension text.
        documentPreviewParent.gameObject.SetActive(State == CdeInfoState.Loading || State == CdeInfoState.Texture);
        documentPreview.gameObject.SetActive(State == CdeInfoState.Loading || State == CdeInfoState.Texture);
        definedTypesImageParent.gameObject.SetActive(State == CdeInfoState.FileExt || State == CdeInfoState.Folder);
        definedTypesImage.gameObject.SetActive(State == CdeInfoState.FileExt || State == CdeInfoState.Folder);
        definedTypesText.gameObject.SetActive(State == CdeInfoState.FileExt);
        documentNameText.gameObject.SetActive(State != CdeInfoState.Hidden);
        // Optional blocks need both a non-Hidden state and their show flag; the Refresh method for
        // each block repeats this rule for its own block.
        relatedIssuesBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showRelatedIssues);
        availableOfflineContainer.gameObject.SetActive(State != CdeInfoState.Hidden && showAvailableOffline);
        openAsDocBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showOpenAsDoc);
        openFileFolderBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showOpenFileFolder);
        propertiesGameObjects.ForEach(x => x.go.SetActive(State != CdeInfoState.Hidden));
    }

    private void AddProperty(IParamData x)
    {
        // Each row is spawned under the content transform and given a minimum layout height of 23.
        var uiPosBlock = StringedPropertyPrefab.Spawn(ContentRectTransform);
        uiPosBlock.Refresh(x);
        uiPosBlock.GetComponent<LayoutElement>().minHeight = 23;
        propertiesGameObjects.Add(uiPosBlock);
    }

    private void ClearProperties()
    {
        // Each row is passed back through its Recycle before the list is emptied.
        propertiesGameObjects.ForEach(x => x.Recycle(true));
        propertiesGameObjects.Clear();
    }

    #region ICdeInfoView Implementation
    /// <summary>
    /// Current display state.
    /// </summary>
    public CdeInfoState State { get; private set; }

    public void HideAndClear()
    {
        ClearProperties();
        State = CdeInfoState.Hidden;
        DisplayAll();
    }

    public void RefreshAllCustomParams(List<IParamData> paramsData)
    {
        ClearProperties();
        // A null or empty list leaves no rows and skips DisplayAll, so State and block visibility
        // stay as they were.
        if (paramsData == null || !paramsData.Any()) return;
        paramsData.ForEach(x =>
        {
            // A parameter whose key equals aux.UserText.Name fills the name text instead of
            // becoming a row; this return only skips that one item inside ForEach.
            if (x.Key == aux.UserText.Name)
            {
                RefreshName(x.ToDisplayableString());
                return;
            }

            AddProperty(x);
        });
        DisplayAll();
    }

    /// <summary>
    /// Shows or hides all available offline toggle
    /// </summary>
    /// <param name="show"></param>
    /// <param name="state"></param>
    /// <param name="interactable"></param>
    /// <param name="ClickHandler"></param>
    public void RefreshAvaliableOffline(bool show, bool state, bool interactable, Action<bool> ClickHandler)
    {
        // The container follows show directly, regardless of State; toggle state, interactability
        // and handler are updated only when shown, so hiding keeps the previous handler.
        availableOfflineContainer.SetActive(show);
        showAvailableOffline = show;
        refreshAvaliableOfflineState = state;
        if (show)
        {
            availableOfflineToggle.SetState(refreshAvaliableOfflineState);
            availableOfflineToggle.SetInteractable(interactable);
            refreshAvailableOfflineClick = ClickHandler;
        }
    }

    public void RefreshIcon(bool trueFolder_falseIcon, string extension)
    {
        // A null extension counts as empty. The leading dot is removed only when at least two
        // characters follow it: ".pdf" becomes "pdf", while ".a" stays unchanged.
        extension ??= string.Empty;
        State = trueFolder_falseIcon ? CdeInfoState.Folder : CdeInfoState.FileExt;
        DisplayAll();
        if (extension.StartsWith(".") && extension.Length > 2)
            extension = extension.Substring(1);
        // State and visibility are always updated above, but the sprite is rebuilt only when the
        // folder flag or extension differs from the previous call.
        if (currentDisplayFolderOrFile == trueFolder_falseIcon &&
            currentDisplayedFileExtension == extension)
            return;
        currentDisplayedFileExtension = extension;
        currentDisplayFolderOrFile = trueFolder_falseIcon;
        var holder = Singleton<SerializedDataHolder>.Instance;
        Texture2D tex;
        Color texColor;
        if (trueFolder_falseIcon)
        {
            tex = holder.folderTexture216;
            texColor = holder.folderColor;
        }
        else
        {

            // Files take their icon, tint, label color and short label from the holder's
            // per-extension data at the 216x216 resolution, and the label is shown upper-cased.
            var data = holder.filesColors.GetFullData(currentDisplayedFileExtension, SerializedDataHolder.IconResolutions.icon216_x_216);
            tex = data.icon;
            texColor = data.iconColor;
            var textColor = data.extColor;
            var extText = data.shortExtString;
            definedTypesText.text = extText.ToUpperInvariant();
            definedTypesText.color = textColor;
        }
        // Both branches end by creating a new sprite from the chosen texture and tinting the image
        // with the chosen color.
        definedTypesImage.overrideSprite = TextureHelper.CreateSprite(tex);
        definedTypesImage.color = texColor;
    }

    public void RefreshName(string objectName)
    {
        documentNameText.text = objectName;
    }

    public void RefreshRelatedIssues(int? count, Action ClickHandler)
    {
        // A null, zero or negative count hides the block; text and handler are replaced only for a
        // positive count, e.g. 3 shows "3".
        var show = count != null && count.Value > 0;
        showRelatedIssues = show;
        relatedIssuesBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showRelatedIssues);
        if (show)
        {
            releatedIssuesText.text = count.Value.ToString();
            refreshRelatedIssuesClick = ClickHandler;
        }
    }

    public void SetLoadingPreview()
    {
        // Switching State first activates the preview objects; the preview then clears its texture
        // and shows its loading state.
        State = CdeInfoState.Loading;
        DisplayAll();
        documentPreviewFassad.ClearTextureAndShowLoadingState();
    }

    public void RefreshPreviewImage(Texture2D texture)
    {
        State = CdeInfoState.Texture;
        DisplayAll();
        // Same order as SetLoadingPreview: the preview is made visible before it receives the
        // texture.
        documentPreviewFassad.RefreshTexture(texture);
    }

    public void RefreshOpenAsDocButton(Action ClickHandler)
    {
        openAsDocumentClick = ClickHandler;
        // Passing null both clears the stored action and hides the block.
        showOpenAsDoc = openAsDocumentClick != null;
        openAsDocBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showOpenAsDoc);
    }

    public void RefreshOpenFileFolderButton(Action ClickHandler)
    {
        openFileFolderClick = ClickHandler;
        showOpenFileFolder = openFileFolderClick != null;
        openFileFolderBlock.gameObject.SetActive(State != CdeInfoState.Hidden && showOpenFileFolder);
    }

    public IEventedProperty<bool> loading { get; private set; }
    #endregion
}

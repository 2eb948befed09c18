/*
 * Shows the details of one selected sheet in a gallery panel and switches between three modes:
 * info, revision history and tag editing. Refresh stores the sheet and repaints the info fields on
 * every call. The revision table is rebuilt only when that mode is on screen, and
 * revisionsHasActualInfo records whether the table already matches the current sheet. Finishing a
 * tag edit or choosing make-current in the revision table writes back to the sheet and then calls
 * Refresh again with the same sheet. While a sheet is shown, the component listens to the date
 * loader's change event so the date row can repaint; Clear removes that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using cde.maingallery;
using embedded_viewer;
using info;
using RevisionStory;
using SheetCDEDate;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static ralveto.Project;
using Document = ralveto.Project.Document;

public class GalleryDocumentPreview : MonoBehaviour
{
    /// <summary>
    /// Root of the info view; ToggleMode activates it only in INFO mode.
    /// </summary>
    [SerializeField] private GameObject prevewContent;
    [SerializeField] private UIDocumentPreview preview;
    [SerializeField] private Text authorField;
    /// <summary>
    /// Row for the last body sync date, shown only when the sheet has no CDE date.
    /// </summary>
    [SerializeField] private GameObject evvirelRevizionContainer;
    [SerializeField] private Text evvirelRevizionLabel;
    [SerializeField] private SheetCdeDateDisplay cdeDateDisplay;
    [SerializeField] private GameObject hasLocalChangesField;
    [SerializeField] private GameObject revitRevisionContainer;
    [SerializeField] private Text revitRevisionLabel;

    [SerializeField] private Button editTags;
    [SerializeField] private Text tagsList;

    [SerializeField] private DoubleClickButton previewDoubleClickBtn;

    [SerializeField] private DocumentTagsEdit tagsEdit;
    [SerializeField] private MainGalleryInfoRevisionsPanel.SelectableButton infoButton;
    [SerializeField] private MainGalleryInfoRevisionsPanel.SelectableButton revisionHistoryButton;
    [SerializeField] private GameObject revisionHistoryContent;
    [SerializeField] private RevisionsStoryTable revisionStoryTablePrefab;
    /// <summary>
    /// Created once in Awake under revisionHistoryContent and reused for every sheet the panel
    /// shows.
    /// </summary>
    private RevisionsStoryTable storyTable;

    [SerializeField] private GameObject sourceFileHolder;
    [SerializeField] private Text sourceFileLabel;

    [SerializeField] private GameObject internalIdHolder;
    [SerializeField] private Text internalIdLabel;

    /// <summary>
    /// Current sheet; null before the first Refresh and after Clear.
    /// </summary>
    private Sheet document;
    /// <summary>
    /// Flag set from outside through ToggleTagsEditable; RefeshTagsAccess combines it with the
    /// sheet's TAG right.
    /// </summary>
    private bool tagsEnabled;
    /// <summary>
    /// True once the revision table has been filled for the current sheet; Refresh resets it when a
    /// different sheet arrives, so the next ShowRevisions rebuilds the table.
    /// </summary>
    private bool revisionsHasActualInfo;

    enum MODE
    {
        INFO,
        REVISIONS,
        TAGS
    }

    private MODE currentMode;

    /// <summary>
    /// Both events start with an empty delegate, so they are raised without a null check.
    /// </summary>
    public event Action<bool> OnBlockerDialogToggled = delegate { };
    public event Action<Document> OnPreviewDoubleClick = delegate { };

    private void Awake()
    {
        editTags.onClick.AddListener(ShowTags);
        tagsEdit.OnDone += tagsEdit_OnDone;

        previewDoubleClickBtn.onDoubleClick.AddListener(() =>
        {
            OnPreviewDoubleClick(document);
        });

        // Sets the starting visibility and also raises OnBlockerDialogToggled(false) before any
        // caller has subscribed.
        ToggleMode(MODE.INFO);
        infoButton.Button.onClick.AddListener(ShowInfo);
        revisionHistoryButton.Button.onClick.AddListener(ShowRevisions);

        // The table is built once here and then refreshed with new data, never created again.
        storyTable = Instantiate(revisionStoryTablePrefab, revisionHistoryContent.gameObject.transform);
        storyTable.OnRevisionMakeCurrent += MakeCurrent;
        storyTable.OnRevisionDoubleClicked += StoryTable_OnRevisionDoubleClicked;

    }

    /// <summary>
    /// Re-checks access at once, so turning editing off while the tag editor is open drops back to
    /// info mode.
    /// </summary>
    public void ToggleTagsEditable(bool tagsEnabled)
    {
        this.tagsEnabled = tagsEnabled;
        RefeshTagsAccess();
    }

    public void Refresh(NN<Sheet> docNN)
    {
        // Leaves the tag editor before the sheet is replaced, so the editor never stays open
        // showing the old sheet's tags.
        if (document != docNN.nn && tagsEdit.Visible)
        {
            ShowInfo();
        }

        if (document != docNN.nn)
        {
            revisionsHasActualInfo = false;
        }

        document = docNN.nn;

        RefeshTagsAccess();

        RefreshInfoContent();

        // Outside REVISIONS mode the rebuild waits, and ShowRevisions performs it later if the
        // flag was reset.
        if (currentMode == MODE.REVISIONS)
        {
            RefreshRevisionsContent();
        }
    }

    public void Clear()
    {
        preview.Clear();
        document = null;
        // Without this handler removal, later loader changes would still repaint the dates of a
        // cleared panel.
        LSingleton<Loader>.Instance.OnChanged -= DatesLoader_OnChanged;
    }

    private void ShowInfo()
    {
        ToggleMode(MODE.INFO);
    }

    /// <summary>
    /// Fills every info field from the current sheet; the source file and internal ID rows are
    /// hidden when their value is null or empty.
    /// </summary>
    private void RefreshInfoContent()
    {
        LSingleton<Loader>.Instance.OnChanged -= DatesLoader_OnChanged; //prevent duplications
        if (document != null)
        {
            LSingleton<SheetCDEDate.Loader>.Instance.OnChanged += DatesLoader_OnChanged;
            preview.Refresh(document);

            // The author comes from the sheet's current revision and is turned into a display name
            // by the account controller.
            authorField.text = Singleton<services.AccountController>.Instance.GetUserName(document.Revision().author);

            RefreshDates();

            var hasLC = SheetsHelper.HasLocalChanges(document);
            hasLocalChangesField.SetActive(hasLC);

            RefreshRevitRevizion();

            tagsList.text = ListUtil.FormString(document.tags);

            var sourceFileName = DocumentHelper.GetSourceFileName(this.document);

            var internalId = DocumentHelper.GetInternalId(this.document);

            sourceFileHolder.SetActive(!string.IsNullOrEmpty(sourceFileName));
            internalIdHolder.SetActive(!string.IsNullOrEmpty(internalId));

            sourceFileLabel.text = sourceFileName;
            internalIdLabel.text = internalId;
        }
        else
            Debug.LogError("info doc is null");
    }

    /// <summary>
    /// Reads the "Revision Number" description; null becomes an empty label and the row is hidden,
    /// as it is for an empty string.
    /// </summary>
    private void RefreshRevitRevizion()
    {
        var desc = document == null ? null : DocumentHelper.GetDescription(document, "Revision Number");
        revitRevisionLabel.text = desc ?? "";
        revitRevisionContainer.SetActive(!string.IsNullOrEmpty(desc));
    }

    private void DatesLoader_OnChanged()
    {
        RefreshDates();
    }

    /// <summary>
    /// The CDE date takes priority. If the loader returns a value, the CDE display is shown and the
    /// sync-date row hidden; if it returns none, the reverse happens.
    /// </summary>
    void RefreshDates()
    {
        var hasCdeDate = RefreshCdeDateField();
        RefreshDateField(hasCdeDate);
    }

    bool RefreshCdeDateField()
    {
        var cdeDate = LSingleton<Loader>.Instance.GetCdeDate_UTC(document);
        if (cdeDate.HasValue)
        {
            cdeDateDisplay.SetVisible(true);
            cdeDateDisplay.Display(cdeDate.Value);
            return true;
        }
        else
        {
            cdeDateDisplay.SetVisible(false);
            return false;
        }
    }

    void RefreshDateField(bool hasCdeDate)
    {
        if (document != null && !hasCdeDate)
        {
            evvirelRevizionContainer.SetActive(true);
            evvirelRevizionLabel.text = SheetsHelper.GetLastBodySyncDateString_Local(document);
        }
        else
        {
            evvirelRevizionContainer.SetActive(false);
        }
    }

    /// <summary>
    /// Switching back and forth between info and revisions reuses the filled table unless the sheet
    /// changed in the meantime.
    /// </summary>
    private void ShowRevisions()
    {
        ToggleMode(MODE.REVISIONS);
        if (!revisionsHasActualInfo)
        {
            RefreshRevisionsContent();
        }
    }

    private void RefreshRevisionsContent()
    {
        revisionsHasActualInfo = true;

        // With no sheet, the table is refreshed with null.
        var src = document == null ? null : new SheetRevisionsHolder(document);

        storyTable.Refresh(src);
    }

    private void tagsEdit_OnDone(List<string> selected)
    {
        // The write-back goes ahead only when CreateNN yields a value; the switch back to info
        // mode below runs either way.
        var docNN = document.CreateNN();
        if (docNN.HasValue)
        {
            // An empty selection is stored as null, so a sheet without tags holds null rather than
            // an empty list.
            if (selected.Count == 0)
            {
                selected = null;
            }

            document.tags = selected;
            // The statistic, the save and the collector notification happen only when assigning
            // the tags actually changed the sheet.
            if (document.IsChanged())
            {
                Statistics.AddStat(vim.StatActionType.REV_EDIT_TAGS);

                document.SaveChanges();
                LSingleton<SheetsTagsCollector>.Instance.FIRE_tagsChanged();
            }

            // Repaints the tag list in the info view from the saved sheet.
            Refresh(docNN.Value);
        }

        ShowInfo();
    }

    private void RefeshTagsAccess()
    {
        // Editing is allowed only when all three hold: the external flag is on, a sheet is present
        // and the sheet grants the TAG action.
        var doTagsEnable = tagsEnabled && document != null && SheetsHelper.HasActionRights(document, SheetsHelper.eSheetActions.TAG);
        editTags.interactable = doTagsEnable;
        if (!doTagsEnable && tagsEdit.Visible)
        {
            ShowInfo();
        }
    }

    /// <summary>
    /// The mode is switched first; the editor is then filled with every known tag, wrapped in
    /// StringWrapper, with the sheet's current tags preselected.
    /// </summary>
    private void ShowTags()
    {
        ToggleMode(MODE.TAGS);
        RefreshTagsContent();
    }

    private void RefreshTagsContent()
    {
        if (document != null)
        {
            var tagStrings = LSingleton<SheetsTagsCollector>.Instance.GetAll().ToList().ConvertAll(
                t => new StringWrapper(t));

            tagsEdit.Reset(UserText.Tag, tagStrings, document.tags, true);
        }
        else
        {
            Debug.LogError("Exception: info tags doc is null");
        }
    }

    /// <summary>
    /// Exactly one of the preview, the revision content and the tag editor is visible. The blocker
    /// event is true only for TAGS. In TAGS mode the revision switch button is styled as selected,
    /// because only INFO selects the info button.
    /// </summary>
    private void ToggleMode(MODE mode)
    {
        currentMode = mode;
        tagsEdit.Visible = mode == MODE.TAGS;
        OnBlockerDialogToggled(mode == MODE.TAGS);
        prevewContent.SetActive(mode == MODE.INFO);
        revisionHistoryContent.SetActive(mode == MODE.REVISIONS);

        DisplaySwitchButtons(mode == MODE.INFO);
    }

    private void DisplaySwitchButtons(bool info)
    {
        MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle infoStyle = info ?
            MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle.Selected :
            MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle.Unselected;

        MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle revisionStyle = !info ?
            MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle.Selected :
            MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.SwitchStyle.Unselected;

        MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.DisplaySelection(infoButton, infoStyle);
        MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles.DisplaySelection(revisionHistoryButton, revisionStyle);
    }

    /// <summary>
    /// Makes the chosen revision's project revision current on the sheet, then refreshes. Refresh
    /// rebuilds the revision table again only while REVISIONS mode is active.
    /// </summary>
    private void MakeCurrent(NN<IEvvirelSheetRevizion> rev)
    {
        var docNN = document.CreateNN();
        if (docNN.HasValue)
        {
            var projRevNN = rev.nn.GetProjectRev();
            SheetsHelper.MakeCurrent(document, projRevNN.nn);

            Refresh(docNN.Value);
        }
    }

    /// <summary>
    /// Opens a double-clicked revision in the viewer: it looks up the revision item, builds a
    /// viewer caller from the sheet plus that item's project revision and CDE file, and shows it in
    /// a single-item container.
    /// </summary>
    private void StoryTable_OnRevisionDoubleClicked(NN<IRevision> rev)
    {
        var revNN = rev.nn.GetRevisionItem();

        var docNN = document.CreateNN();
        if (docNN.HasValue)
        {
            ProjectRev projectRev = revNN.nn.TryGetCorrespondingEvvirelRevision();
            ICdeFile cdeFile = revNN.nn.TryCreateCdeFile();

            var sheetAsViewerCaller = CdeHelper.GetSheetViewerCaller(docNN.Value, new RevisionItemStruct(projectRev, cdeFile));
            var container = new SingleItemContainer(sheetAsViewerCaller.nn, false);

            LSingleton<Controller>.Instance.Show(container, null);
        }
        else
        {
            Debug.LogError("Exception: document is null");
        }
    }
}

/*
 * Shows the project's sheets as a folder tree built from each sheet's path, keeps that tree in
 * step with project document events, and lets the user filter, sort, select and run bulk actions
 * on its nodes. Document events call Refresh, which marks the nodes that still match a sheet,
 * deletes the rest, adds new sheets and then re-applies the filter. Most other changes only set
 * rightPanelIsDirty and call listBuilder.SetDirty, so the list and the side panel are redrawn
 * later, the panel from Update. Bulk actions follow a mode machine: OpenSelectMode puts every node
 * into multi-select, ApplyMode dispatches on currentMode, and CancelMode returns to NONE. Text
 * search goes through ContentSearchRequest, which can also ask full-text indexes for matching ids,
 * and the sort rules are saved to and read back from the visual tab model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using Project = ralveto.Project;
using Debug = UnityEngine.Debug;
using issue;
using vim;
using ui5;
using ui6;
using application.logic;

/// <summary>
/// The gallery registers itself as the main input consumer in Awake; the IToggleConsumer.IsActive
/// property limits its hotkeys to when the screen is visible, the tree exists and multi-select mode
/// is off.
/// </summary>
public class DocumentsGallery : Screen5, input2.IToggleConsumer, input2.IConsumer
{
    /// <summary>
    /// One sort key: the name of a description parameter and its direction. In a list of these,
    /// earlier entries take priority and later ones only break ties.
    /// </summary>
    public struct SortingCondition
    {
        public readonly string parameter;
        public readonly bool accending;

        public SortingCondition(string parameter, bool acsending)
        {
            this.parameter = parameter;
            accending = acsending;
        }
    }

    /// <summary>
    /// Orders nodes so that folders always come before files. Folders are ordered only by the
    /// natural order of their names. Files are compared on each condition in turn, the first
    /// nonzero result wins, and the name is the final tie-break. With null conditions, files sort
    /// by name alone.
    /// </summary>
    private class CustomSorting : IComparer<DocumentNode>
    {
        private List<SortingCondition> conditions;

        private readonly aux.NaturalOrderComparer naturalOrderComparer = new aux.NaturalOrderComparer();

        public CustomSorting(List<SortingCondition> conditions = null)
        {
            this.conditions = conditions;
        }

        public int Compare(DocumentNode x, DocumentNode y)
        {
            // Two folders or two files are compared by the rules below; a mixed pair falls to the
            // else branch.
            if (x.isFolder == y.isFolder)
            {
                if (x.isFolder) return naturalOrderComparer.Compare(x.name, y.name);
                else
                {
                    if (conditions != null)
                    {
                        foreach (var condition in conditions)
                        {
                            var valueComparisonResult = CompareProperty(x, y, condition);
                            if (valueComparisonResult != 0) return valueComparisonResult;
                        }
                    }

                    // Every condition tied, or no conditions were given, so the natural name order
                    // decides.
                    return naturalOrderComparer.Compare(x.name, y.name);
                }
            }
            else
            {
                // In a mixed pair the folder is always the smaller item, whatever the conditions
                // say.
                if (x.isFolder) return -1;
                else return 1;
            }
        }

        /// <summary>
        /// When both values are present, their natural-order result is negated for descending keys.
        /// A missing value sorts after a present one in either direction: x with a value and y
        /// without gives -1. When both are missing the result is 0, so the next condition decides.
        /// </summary>
        private int CompareProperty(DocumentNode x, DocumentNode y, SortingCondition sortingCondition)
        {
            var key = sortingCondition.parameter;

            var valueX = GetParameterValue(x, key);
            var valueY = GetParameterValue(y, key);
            if (valueX != null && valueY != null)
            {
                var compareValuesResult = naturalOrderComparer.Compare(valueX, valueY);
                return sortingCondition.accending ? compareValuesResult : -compareValuesResult;
            }
            else
            {
                if (valueX == null && valueY == null)
                    return 0;
                else if (valueY != null)
                    return 1;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Reads the value for the key from the node's description dictionary. It returns null when
        /// there is no description or the key is absent, and CompareProperty treats null as a
        /// missing value.
        /// </summary>
        private static string GetParameterValue(DocumentNode item, string key)
        {
            var description = item.description;
            if (description == null) return null;
            if (description.TryGetValue(key, out var value)) return value;
            return null;
        }
    }

    /// <summary>
    /// Matches on name first and then on the cached description, using the wildcard regex kept by
    /// the base request. An empty request string lets every item pass.
    /// </summary>
    private class ItemSearchRequest : SearchRequest5<DocumentNode>
    {
        public override bool MatchFilter(DocumentNode item)
        {
            if (StringRequest == string.Empty) return true;


            if (wildcardRegex.IsMatch(item.name))
                return true;

            var description = item.GetCashedDescription();
            if (description != null && wildcardRegex.IsMatch(description))
            {
                return true;
            }

            return false;
        }

        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, false)
        {

        }
    }

    /// <summary>
    /// Adds optional full-text matching on top of the name and description matching. Content
    /// matching applies only while FilterByContentEnabled is on, and only against the id sets
    /// filled by the last completed lookup in RequestStringUpdated.
    /// </summary>
    private sealed class ContentSearchRequest: ItemSearchRequest
    {
        // How long to wait after typing before search执行
        private const float UserInputDelayThresholdMilliseconds = 300;

        /// <summary>
        /// Counter that lets each async run of RequestStringUpdated tell whether a newer request
        /// has started since it began.
        /// </summary>
        private int _requestId = 0;

        public ContentSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) { }

        /// <summary>
        /// Ids returned by the local full-text store for the processed request. It is null after an
        /// empty request, and MatchByContentFilter then matches nothing.
        /// </summary>
        private HashSet<string> DocIdsInStoredFts { get; set; } = new HashSet<string>();
        /// <summary>
        /// File ids from the remote content search. It is null when that search was not run, either
        /// because the request was empty or because it was unavailable.
        /// </summary>
        private HashSet<string> BoxIdsSet { get; set; }

        public bool FilterByContentEnabled { get; private set; } = false;
        public string ProcessedRequestString { get; private set; }

        /// <summary>
        /// Re-runs RequestStringUpdated with the current string, so the results reflect the new
        /// setting without further typing.
        /// </summary>
        public void ToggleFilterByContent()
        {
            FilterByContentEnabled = !FilterByContentEnabled;
            RequestStringUpdated(StringRequest);
        }

        /// <summary>
        /// 是否具有访问 Box 服务的功能
        /// </summary>
        private bool IsBoxCdeAvailable => amazon.lib.Web.IsConnected == true && GlobalObservers.isBoxIntegrationActive.Value;

        /// <summary>
        /// Each call bumps _requestId and keeps its own copy. An empty string clears the id sets at
        /// once. With content search off, the name and description filter is reapplied right away.
        /// Otherwise the call waits 300 ms, gives up if a newer call arrived, runs the lookups,
        /// checks again, stores the id sets and reapplies the filter. Example: typing "ab" and then
        /// "abc" within 300 ms leaves the first run holding id 1 while _requestId is 2, so that run
        /// returns without querying.
        /// </summary>
        protected override async void RequestStringUpdated(string requestString)
        {
            //  Increment at EVERY call to abandon running tasks if newer one exists
            _requestId++;
            // Freeze current _requestId (and its uniqueness) for duration of current task
            var thisRequestId = _requestId;

            // Resetting the processed string and both sets means that a later toggle of content
            // search never matches against stale ids.
            if (string.IsNullOrWhiteSpace(requestString))
            {
                ProcessedRequestString = string.Empty;
                DocIdsInStoredFts = null;
                BoxIdsSet = null;
                RequestStringUpdatedImpl();
                return;
            }

            // Don't query for docs that contain filter string; Fm will perform filtering via regexes


            if (!FilterByContentEnabled)
            {
                RequestStringUpdatedImpl();
                return;
            }

            // Add short delay to address typing while request is being performed

            await Task.Delay(TimeSpan.FromMilliseconds(UserInputDelayThresholdMilliseconds));

            if (thisRequestId != _requestId)
            {
                // New request came. Drop current one
                return;
            }

            // Ok, no new requests came. Lets proceed to query

            ProcessedRequestString = ProcessRequestString(requestString);

            // Stays null unless remote content search is available. The later await and the
            // BoxIdsSet assignment both depend on that null check.
            Task<IEnumerable<string>> getBoxFileIdsTask = null;

            if ( IsBoxCdeAvailable )
            {
                // Do search in Box CDE
                getBoxFileIdsTask = BoxHelper.GetFilesByContentTextAsync(ProcessedRequestString);
            }

            // Performing awaits on already created tasks to be executed in parallel

            var getDocIdsWithinStoredFtsDb = fts.FtsManager.Instance.FtsWrapper.GetDocIdsByTextAsync(ProcessedRequestString);

            // Both tasks are already running, so awaiting them together lets the local and remote
            // lookups overlap.
            if (getBoxFileIdsTask != null)
            {
                await Task.WhenAll(getDocIdsWithinStoredFtsDb, getBoxFileIdsTask);
            }
            else
            {
                await getDocIdsWithinStoredFtsDb;
            }

            // This second check drops results that arrived after a newer keystroke, so an older
            // query can never overwrite the sets of a newer one.
            if (thisRequestId != _requestId)
            {
                // New request came. Drop current one
                return;
            }

            // Reading Result is non-blocking here because the task was awaited above.
            DocIdsInStoredFts = new HashSet<string>(getDocIdsWithinStoredFtsDb.Result);
            BoxIdsSet = getBoxFileIdsTask != null ? new HashSet<string>(getBoxFileIdsTask.Result) : null;

            RequestStringUpdatedImpl();
        }

        /// <summary>
        /// Trims the input and wraps it in double quotes unless it is already wrapped: wall panel
        /// becomes "wall panel", and "x" stays as it is. The caller has already rejected empty and
        /// whitespace-only input, so index 0 exists after Trim.
        /// </summary>
        private string ProcessRequestString(string userInput)
        {
            userInput = userInput.Trim();

            if ( userInput[0] == '"' && userInput[userInput.Length - 1] == '"' )
                return userInput;

            return '"'+userInput+'"';
        }


        /// <summary>
        /// Nodes without a document, such as folders, never match by content. For the "box"
        /// provider the node's CdeFileId is looked up: in the remote result set when the remote
        /// search is available, otherwise in the local full-text set. For every other provider the
        /// document UUID is looked up in the local set. A null set gives false.
        /// </summary>
        private bool MatchByContentFilter(DocumentNode item)
        {
            if (string.IsNullOrWhiteSpace(StringRequest))
            {
                return true;
            }

            if (item.nodeDocument == null)
            {
                return false;
            }

            if ( item.nodeDocument.CdeProvider == "box" )
            {
                // 特殊节点Box，我们检查CdeFileId
                var cdeFileId = item.nodeDocument.CdeFileId;
                if (!IsBoxCdeAvailable)
                {
                    // The local full-text ids are checked against the CDE file id here, not the
                    // UUID, so this fallback only matches if the local store holds the provider's
                    // file id.
                    return DocIdsInStoredFts?.Contains(cdeFileId) == true ;
                }

                return BoxIdsSet?.Contains(cdeFileId) == true;
            }
            else
            {
                // Default處理透過 UUID
                var uuid = item.nodeDocument.UUID;
                return DocIdsInStoredFts?.Contains(uuid) == true;
            }
        }

        /// <summary>
        /// A name or description match wins even when content search is on; content matching can
        /// only add items, never remove them.
        /// </summary>
        public override bool MatchFilter(DocumentNode item)
        {
            // 名稱和描述符窒息查詢 - 我們甚至不會訪問 CDE 來嘗試匹配文字
            if (base.MatchFilter(item)) return true;

            // 禁用文字支持的搜尋 - 退出
            if (!FilterByContentEnabled) return false;

            // 檢查檔案或節點 ID 是否存在於 FTS 中
            return MatchByContentFilter(item);
        }
    }

    /// <summary>
    /// Read by other code to learn whether content search is on and which quoted string it last
    /// queried.
    /// </summary>
    public bool FilterByContentEnabled => _contentSearchRequest.FilterByContentEnabled;

    public string FilterByContentString => _contentSearchRequest.ProcessedRequestString;

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private MyRadioGroup toolbarsGroup;

    [SerializeField]
    private GameObject selectFolderToolbar;

    [SerializeField]
    private DropdownWithCanvas importDropdown;

    [SerializeField]
    private Button importSheetFilesBtn;

    [SerializeField]
    private Button importSheetDocsBtn;

    [SerializeField]
    private Button createNewFolderBtn;

    [SerializeField]
    private Button renameBtn;

    [SerializeField]
    private ButtonToggle5 reorderBtn;

    [SerializeField]
    private NotificationTip5 reorderNotification;

    [SerializeField]
    private ButtonToggle5 deleteBtn;

    [SerializeField]
    private ButtonToggle5 exportBtn;

    [SerializeField]
    private ButtonToggle5 moveToBtn;

    [SerializeField]
    private ButtonToggle5 multitagBtn;

    [SerializeField]
    private ButtonToggle5 detachBtn;

    [SerializeField]
    private GameObject exportBtnLayoutContainer;

    [SerializeField]
    private ZText applyModeText;

    [SerializeField]
    private Button applyModeBtn;

    [SerializeField]
    private Button cancelModeBtn;

    [SerializeField]
    private Button moveToCancelBtn;

    [SerializeField]
    private Button moveToApplyBtn;

    [SerializeField]
    private Button refreshCdeDatesBtn;

    [SerializeField]
    private DocumentsRightPanel rightPanel;

    [SerializeField]
    private DocumentsListBuilder listBuilder;

    /// <summary>
    /// Combines the connected requests. Awake connects the content search and the sheet filter
    /// panel, and the filter's change event drives HandleOnFilterChanged.
    /// </summary>
    [NonSerialized]
    public FilterImpl<DocumentNode> filter = new FilterImpl<DocumentNode>();

    [SerializeField]
    private SheetFilters2 oldSheetFilters;

    [SerializeField]
    private ButtonToggle5 toggleFiltersBtn;

    [SerializeField]
    private SpriteToggle5 filterIconToggle;

    [SerializeField]
    private ButtonToggle5 togglePreviewBtn;

    [SerializeField]
    private GameObject topAreaBlocker;

    [SerializeField]
    private GameObject filtersAreaBlocker;

    [SerializeField]
    private GameObject treeAreaBlocker;

    [SerializeField]
    private GameObject noFtsSheetsWarningContent;

    [SerializeField]
    private Button noFtsSheetsWarningButton;

    private UpDownArrowsConsumer arrowsHotkeys2;

    public SimpleFilterViewImpl5 filterInput;

    [SerializeField]
    private MultistateArea5 searchContentToggle;

    /// <summary>
    /// Root folder of the hierarchy, created in Awake with no parent. CheckIfSelectedElementRemoved
    /// relies on every live node's parent chain ending at this instance.
    /// </summary>
    private DocumentFolder tree;

    /// <summary>
    /// The single highlighted node, kept separate from the multi-select flags. It is the anchor for
    /// shift ranges, arrow navigation, rename and the move destination.
    /// </summary>
    private DocumentNode selectedElement;

    /// <summary>
    /// True only while currentMode is NONE; it is one of the flags that decide whether the export
    /// button is interactable.
    /// </summary>
    private EventedProperty<bool> isNormalMode = new EventedProperty<bool>(true);

    /// <summary>
    /// Passed to every folder created later, so new folders order their children the same way as
    /// the resorted tree.
    /// </summary>
    private IComparer<DocumentNode> currentSortingComparer = new CustomSorting();

    /// <summary>
    /// True only while normal mode, the PC standalone flag and the export permission flag are all
    /// true.
    /// </summary>
    private AllTrueProps exportPDFButtonInteractableFlags;

    private settings.Paramerters settings => aux.Singleton<SettingsService>.Instance.CurrentSettings;

    /// <summary>
    /// Backing field for operationsEnabled. Its setter also refreshes every button.
    /// </summary>
    private bool _operationsEnabled = true;

    /// <summary>
    /// Indices passed to toolbarsGroup.Select by SetCurrentViewMode: 0 for normal mode, 1 for
    /// element-selection modes, 2 for choosing a move destination.
    /// </summary>
    private const int DEFAULT_TOOLBAR = 0;

    private const int SELECT_ELEMENTS_TOOLBAR = 1;

    private const int SELECT_MOVE_TO_FOLDER_TOOLBAR = 2;

    private DocumentsGallery.eMode currentMode = DocumentsGallery.eMode.NONE;

    private ContentSearchRequest _contentSearchRequest;

    /// <summary>
    /// Deferred refresh flag. Update consumes it while the screen is visible, so several changes in
    /// one frame lead to a single panel refresh.
    /// </summary>
    private bool rightPanelIsDirty = false;

    /// <summary>
    /// Throttle for notification redraws. UpdateNotifications restarts a one-second countdown, and
    /// Update applies the change once the countdown drops below zero, so a burst of calls produces
    /// one redraw.
    /// </summary>
    private bool updateNotifications = false;

    private float updateNotifTime = 1f;

    private float updateNotifTimeLeft = 1f;

    private ShowSheetsWithoutIndexWarning showNoFtsSheetsWarning;

    /// <summary>
    /// Set in OnDestroy so that document-closed events arriving after destruction do not touch the
    /// tree.
    /// </summary>
    private bool destroyed;

    /// <summary>
    /// Builds the hotkeys and the root tree before linking the list builder, connects the search
    /// requests before the many event subscriptions, and sets initial visibility and button states
    /// last.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        showNoFtsSheetsWarning = new ShowSheetsWithoutIndexWarning();

        InitHotkeys();
        reorderNotification.Init("Reorder_tipSaveKey", () => (aux.UserText.ReorderTooltip1 + "\n\n" + aux.UserText.ReorderTooltip2), true);

        //  THIS root node is NOT in List builder!
        tree = CreateFolder(aux.UserText.All, null);
        tree.isOpen = true;
        tree.HideTriangle = true;

        //  So list builder does NOT know about it
        listBuilder.LinkList(tree);

        // The content search request is created and connected only when a filter object exists;
        // most later code dereferences _contentSearchRequest without a check.
        if (filter != null)
        {
            filter.OnFilterChanged += HandleOnFilterChanged;

            //  Bind filters to objects

            _contentSearchRequest = new ContentSearchRequest(filterInput);
            filter.ConnectRequest(_contentSearchRequest);
            filter.ConnectRequest(oldSheetFilters);
        }

        LoadedProject.OnProjectPropertiesWereChanged += LoadedProject_OnProjectPropertiesWereChanged;
        // On quit nothing is cleared. On a normal unload the cached dates, the tree and both
        // filters are reset.
        LoadedProject.OnProjectWillUnloaded += (prj, isquit) =>
        {
            if (isquit) return;
            aux.LSingleton<SheetCDEDate.Loader>.Instance.ClearOnProjectClose_Silent();
            Clear();
            ClearFilter();
        };
        aux.LSingleton<SheetCDEDate.Loader>.Instance.OnChanged += SheetDatesLoader_OnChanged;

        importSheetFilesBtn.onClick.AddListener(ImportSheetsFromFileSystem);
        importSheetDocsBtn.onClick.AddListener(ImportSheetsFromCDE);

        createNewFolderBtn.onClick.AddListener(CreateNewFolder);
        renameBtn.onClick.AddListener(RenameSelected);

        reorderBtn.clickCallback += ReorderBtn_clickCallback;

        // Each mode button passes the rights action that RefreshRights checks per file, so only
        // files that allow that action can be selected.
        deleteBtn.clickCallback += () => OpenSelectMode(eMode.DELETE, SheetsHelper.eSheetActions.DELETE);
        exportBtn.clickCallback += () => OpenSelectMode(eMode.EXPORT, SheetsHelper.eSheetActions.EXPORT);
        moveToBtn.clickCallback += () => OpenSelectMode(eMode.SELECT_MOVE_ELEMENTS, SheetsHelper.eSheetActions.MOVE);
        multitagBtn.clickCallback += () => OpenSelectMode(eMode.SELECT_MULTITAG, SheetsHelper.eSheetActions.TAG);
        detachBtn.clickCallback += () => OpenSelectMode(eMode.DETACH_FROM_CDE, SheetsHelper.eSheetActions.DETACH_FROM_CDE);
        // Redraws the current views first, then asks the date loader to reload every sheet; its
        // OnChanged event redraws again when new dates arrive.
        refreshCdeDatesBtn.onClick.AddListener(() =>
        {
            tree?.RunAction(t => t.RefreshViews());
            aux.LSingleton<SheetCDEDate.Loader>.Instance.RefreshAll();
        });

        project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;

        applyModeBtn.onClick.AddListener(ApplyMode);
        cancelModeBtn.onClick.AddListener(CancelMode);

        moveToCancelBtn.onClick.AddListener(CancelMode_SelectMoveToFolder);
        moveToApplyBtn.onClick.AddListener(ApplyMoveTo);

        toggleFiltersBtn.clickCallback += ToggleFiltersButtonClick;
        togglePreviewBtn.clickCallback += TogglePreview;

        rightPanel.OnPreviewDoubleClick += RightPanel_OnPreviewDoubleClick;
        rightPanel.OnBlockerDialogToggled += (block) =>
        {
            topAreaBlocker.SetActive(block);
            filtersAreaBlocker.SetActive(block);
            treeAreaBlocker.SetActive(block);
        };
        rightPanel.OnMultiTagsChanged += RightPanel_OnMultiTagsChanged;

        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += OnLanguageWasChanged;
        // Initial filter panel visibility comes from settings, and save is false so start-up does
        // not write the setting back.
        ToggleFilters(this.settings.ShowFiltersPanelIn2D_OnStartUp.Value, false);
        TogglePreview(true);

        aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += HandleAddedDocuments;
        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedDocuments;
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
        aux.Singleton<ProjectManager>.Instance.Prj4_ClosedDocuments += HandleClosedDocuments;

        GlobalObservers.isEdit2dEnabled.OnChanged += IsEdit2dEnabled_OnChanged;

        aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshAccess;
        // A different loaded project can bring different permissions, tags, CDE sheets and sort
        // rules, so each of them is refreshed.
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += (p) =>
        {
            RefreshAccess();
            rightPanel.ResetMultitagPanel();
            RefreshCdeRefreshButtonVisibility();

            ResortDocuments();
        };
        aux.Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;

        Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);

        GlobalObservers.IsPC_Standalone.OnChanged += (isPC) => RefreshExportPDFButtonVisible();
        RefreshExportPDFButtonVisible();
        // The export button is interactable only while all three flags are true; the OnChanged
        // handler keeps it in step afterwards.
        var partialFlags = new List<IGetEventedProperty<bool>> { isNormalMode, GlobalObservers.IsPC_Standalone,
            Markers2.exportToPdfIneractable };
        exportPDFButtonInteractableFlags = new AllTrueProps(partialFlags);
        exportBtn.SetInteractable(exportPDFButtonInteractableFlags.Value);
        exportPDFButtonInteractableFlags.OnChanged += (state) => exportBtn.SetInteractable(state);

        aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);

        // Binds the warning's value to the active state of the warning content.
        aux.TypeHelper.SetHandlerAndRefresh(showNoFtsSheetsWarning, (value) => noFtsSheetsWarningContent.SetActive(value));
        noFtsSheetsWarningButton.onClick.AddListener(NoFtsSheetsButtonClickedHandler);
    }

    private void VisualTabModel_OnChanged()
    {
        ResortDocuments();
    }

    /// <summary>
    /// Rebuilds the comparer from the stored rules; with no rules, files sort by name only.
    /// </summary>
    private void ResortDocuments()
    {
        var conditions = GetSortingConditionsFromVim();

        ResortTheTree(new CustomSorting(conditions));
    }

    /// <summary>
    /// Stores the comparer so later folders use it, resorts the children of every node, and marks
    /// the list for rebuild.
    /// </summary>
    private void ResortTheTree(IComparer<DocumentNode> comparer)
    {
        currentSortingComparer = comparer;

        tree.RunAction(ch => ch.ResortChildren(comparer));
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Converts the stored rules into conditions in the same order. It returns null when the rules
    /// are missing or empty, which makes CustomSorting fall back to names.
    /// </summary>
    private List<SortingCondition> GetSortingConditionsFromVim()
    {
        var vimRules = project.settings.VisualTabModelImpl.Instance.Sorting2dRules;
        if(vimRules.rules?.Count > 0)
        {
            List<SortingCondition> sortingConditions = new List<SortingCondition>();
            foreach(var rule in vimRules.rules)
            {
                sortingConditions.Add(new SortingCondition(rule.parameterName, rule.ascending));
            }

            return sortingConditions;
        }

        return null;
    }

    /// <summary>
    /// Mirrors GetSortingConditionsFromVim: a null or empty list is saved as rules left unset, and
    /// ApplyChanges is called after the assignment.
    /// </summary>
    private void SaveSortingConditionsToVim(List<SortingCondition> conditions)
    {
        var sortingRules = new vim.SSorting2dRules();
        if (conditions?.Count > 0)
        {
            var vimRules = new List<vim.SSorting2dRule>();
            foreach(var condition in conditions)
            {
                vimRules.Add(new vim.SSorting2dRule() { parameterName = condition.parameter, ascending = condition.accending });
            }
            sortingRules.rules = vimRules;
        }

        project.settings.VisualTabModelImpl.Instance.Sorting2dRules = sortingRules;
        project.settings.VisualTabModelImpl.Instance.ApplyChanges();
    }

    /// <summary>
    /// Offers every sheet group key except null and "name" as a sort parameter; the HashSet drops
    /// duplicates. Without a loaded project nothing opens.
    /// </summary>
    private void ReorderBtn_clickCallback()
    {
        var prj = LoadedProject.Instance;
        if (prj == null) return;

        var parameterSet = new HashSet<string>();
        var groups = prj.GetSheetGroups();
        if (groups != null)
        {
            foreach (var key in groups.Keys)
            {
                if (key == null || key == "name") continue;

                parameterSet.Add(key);
            }
        }

        var sortingConditions = GetSortingConditionsFromVim();

        SheetSortingPopup.Instance.Open(parameterSet.ToList(), sortingConditions, UserSortingExitHandler);
    }

    /// <summary>
    /// A cancelled popup leaves both the stored rules and the current order unchanged.
    /// </summary>
    private void UserSortingExitHandler(SheetSortingPopup.SortingResult result)
    {
        if(!result.isCancel)
        {
            SaveSortingConditionsToVim(result.conditions);
            ResortDocuments();
        }
    }

    /// <summary>
    /// Clicks anywhere in the toggle's area switch content search on or off.
    /// </summary>
    protected override void Start()
    {
        searchContentToggle.Area.onPointerClickWasOccurred += data =>
        {
            SearchFilterModeToggled();
        };
    }

    /// <summary>
    /// The refresh-dates button is shown only when at least one sheet is connected to a CDE.
    /// </summary>
    private void RefreshCdeRefreshButtonVisibility()
    {
        var hasAtLeastOneCdeSheet = SheetsHelper.GetSheets().Exists(sheet => SheetsHelper.IsConnectedToCDE(sheet));
        refreshCdeDatesBtn.gameObject.SetActive(hasAtLeastOneCdeSheet);
    }

    private void SheetDatesLoader_OnChanged()
    {
        tree.RunAction(t => t.RefreshViews());
    }

    /// <summary>
    /// Redraws the nodes now but leaves the panel to Update through the dirty flag.
    /// </summary>
    private void LoadedProject_OnProjectPropertiesWereChanged(Project obj)
    {
        tree.RunAction(t => t.RefreshViews());
        rightPanelIsDirty = true;
    }

    private void RefreshExportPDFButtonVisible()
    {
        exportBtnLayoutContainer.SetActive(GlobalObservers.IsPC_Standalone.Value);
    }

    /// <summary>
    /// In multitag mode, tag edits in the panel can enable or disable the Done button.
    /// </summary>
    private void RightPanel_OnMultiTagsChanged()
    {
        if(IsVisible && currentMode == eMode.SELECT_MULTITAG)
        {
            RefreshApplyModeBtn();
        }
    }

    /// <summary>
    /// Returns null when no tree exists; otherwise the tree resolves the neighbouring file.
    /// </summary>
    public DocumentFile FindNextFile(Project.Document doc)
    {
        if (tree != null)
        {
            return tree.FindNextFile(doc);
        }

        return null;
    }

    public DocumentFile FindPreviousFile(Project.Document doc)
    {
        if (tree != null)
        {
            return tree.FindPreviousFile(doc);
        }

        return null;
    }

    /// <summary>
    /// Moves the selection to the previous or next node in the visible list, as chosen by
    /// FindConsecutiveElem; if it finds nothing, the selection stays where it is.
    /// </summary>
    private void HandleVerticalArrow(bool down, input2.IReusableData inputData)
    {
        if (listBuilder == null || tree == null)
        {
            return;
        }

        var nxDoc = FindConsecutiveElem(selectedElement, down);

        if (nxDoc != null)
        {
            SelectElementAndScrollTo(nxDoc);
        }
    }

    /// <summary>
    /// Searches the fully visible list, in display order, for the nearest neighbour that IsSuitable
    /// accepts.
    /// </summary>
    public DocumentNode FindConsecutiveElem(DocumentNode doc, bool next)
    {
        return aux.ListUtil.FindConsecutiveElem(listBuilder.GetFullVisibleList(), doc, next, node => node.IsSuitable(false, true));
    }

    void OnDestroy()
    {
        destroyed = true;
    }

    private void HandleClosedDocuments(List<Project.IDocument> docs)
    {
        if (destroyed) return;

        Clear();
        showNoFtsSheetsWarning.RefreshCountSheetsWithoutFts();
    }

    /// <summary>
    /// Deselects before clearing so that selectedElement never refers to a removed node, then
    /// refreshes the panel immediately instead of waiting for Update.
    /// </summary>
    private void Clear()
    {
        Select(null);
        tree.Clear();
        RefreshRightPanelAndClearDirtyFlag();
    }

    private void UpdateMarkersNotifications(int cnt)
    {
        if (IsVisible)
        {
            UpdateNotifications();
        }
    }

    private void UpdateNotifications()
    {
        updateNotifications = true;
        updateNotifTimeLeft = updateNotifTime;
    }


    /// <summary>
    /// Operations are enabled only when change operations are allowed, a project is loaded and 2D
    /// editing is not disabled for it; the setter refreshes every button.
    /// </summary>
    private void RefreshAccess()
    {
        operationsEnabled = !LoadedProject.AllChangeOperationsDisabled() &&
                            LoadedProject.Instance != null &&
                            !LoadedProject.Instance.isDisableEdit2d();
    }

    private bool operationsEnabled
    {
        get
        {
            return _operationsEnabled;
        }

        set
        {
            _operationsEnabled = value;
            RefreshButtons();
        }
    }

    private void IsEdit2dEnabled_OnChanged(bool obj)
    {
        RefreshButtons();
    }

    //  Hotkeys

    bool input2.IToggleConsumer.IsActive => IsVisible && listBuilder != null && tree != null && !tree.isMultiSelectMode;

    private List<input2.TriggerData> triggers;


    /// <summary>
    /// Arrow keys go to the up/down consumer first, then the remaining hotkeys are matched against
    /// the trigger list.
    /// </summary>
    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        arrowsHotkeys2.Consume(inputData);

        input2.Strategy.Consume(inputData, triggers);
    }

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        log.Add("Sheets Gallery");
        arrowsHotkeys2.Fill(log);
        input2.TriggerData.Fill(log, triggers);
    }

    /// <summary>
    /// Up and down arrows move the selection, left and right close or open folders, Tab toggles the
    /// filter panel, Return opens a file, and Page Up, Page Down, Home and End scroll the list.
    /// </summary>
    private void InitHotkeys()
    {
        arrowsHotkeys2 = new UpDownArrowsConsumer();
        arrowsHotkeys2.HandleArrow += HandleVerticalArrow;

        triggers = new List<input2.TriggerData>();
        triggers.Add(new input2.TriggerData("Open Folder", HandlerRightArrow, new input2.HotKeyConfig(KeyCode.RightArrow, input2.HotkeyOptions.ArrowLike)));
        triggers.Add(new input2.TriggerData("Close Folder", HandlerLeftArrow, new input2.HotKeyConfig(KeyCode.LeftArrow, input2.HotkeyOptions.ArrowLike)));
        triggers.Add(input2.TriggerData.Generate(toggleFiltersBtn, new input2.HotKeyConfig(KeyCode.Tab, input2.HotkeyOptions.ArrowLike)));
        triggers.Add(new input2.TriggerData("Open File", OpenFile, KeyCode.Return));
        //  Generate navigation
        triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(KeysPageUpDownHandler));

        triggers.Add(new input2.TriggerData("Key Home", KeyHomeHandler, KeyCode.Home));
        triggers.Add(new input2.TriggerData("Key End", KeyEndHandler, KeyCode.End));
    }

    /// <summary>
    /// Scrolls by one page from the current offset, using the viewport height as the page size.
    /// </summary>
    private void KeysPageUpDownHandler(bool down)
    {
        listBuilder.SetTopOffsetNow(PageUpPageDownHelper.GetNextPagePos(down, listBuilder.GetTopOffset(), listBuilder.GetViewportHeight()));
    }

    private void KeyHomeHandler()
    {
        listBuilder.SetTopOffsetNow(0);
    }

    private void KeyEndHandler()
    {
        // Scrolling to the full content height takes the list to its end.
        listBuilder.SetTopOffsetNow(listBuilder.GetContentHeight());
    }

    private void HandlerRightArrow()
    {
        HandleHorisontalArrow(rightArrow: true);
    }

    private void HandlerLeftArrow()
    {
        HandleHorisontalArrow(rightArrow: false);
    }

    /// <summary>
    /// The right arrow only opens a closed folder and the left arrow only closes an open one. Files
    /// and filtered-out nodes are ignored, and OnOpenCloseFolderClick refuses to close the root.
    /// </summary>
    private void HandleHorisontalArrow(bool rightArrow)
    {
        if (selectedElement != null)
        {
            if (!selectedElement.isFiltered && selectedElement.isFolder)
            {
                if (rightArrow && !selectedElement.isOpen)
                {
                    OnOpenCloseFolderClick(selectedElement as DocumentFolder);
                }
                else if (!rightArrow && selectedElement.isOpen)
                {
                    OnOpenCloseFolderClick(selectedElement as DocumentFolder);
                }
            }
        }
    }


    /// <summary>
    /// Return opens the selected file only when the current filter does not hide it.
    /// </summary>
    private void OpenFile()
    {
        if (selectedElement != null)
        {
            if (!selectedElement.isFiltered && selectedElement.isFile)
            {
                OnOpenClick(selectedElement as DocumentFile);
            }
        }
    }

    /// <summary>
    /// currentMode is set before RefreshButtons because the button states read it. NONE selects
    /// toolbar 0, SELECT_MOVE_FOLDER selects toolbar 2, and every other mode selects toolbar 1 with
    /// a label for the apply button.
    /// </summary>
    private void SetCurrentViewMode(eMode mode)
    {
        currentMode = mode;

        RefreshButtons();

        isNormalMode.Value = mode == eMode.NONE;

        selectFolderToolbar.SetActive(mode == eMode.SELECT_MOVE_FOLDER);

        int tbIndex = DEFAULT_TOOLBAR;

        if (mode != eMode.NONE)
        {
            if (mode == eMode.SELECT_MOVE_FOLDER) tbIndex = SELECT_MOVE_TO_FOLDER_TOOLBAR;
            else
            {
                tbIndex = SELECT_ELEMENTS_TOOLBAR;

                switch (currentMode)
                {
                    case eMode.DELETE: applyModeText.text = "Delete"; break;
                    case eMode.EXPORT: applyModeText.text = "Export"; break;
                    case eMode.SELECT_MOVE_ELEMENTS: applyModeText.text = "Move To"; break;
                    case eMode.SELECT_MULTITAG: applyModeText.text = "Done"; break;
                    case eMode.DETACH_FROM_CDE: applyModeText.text = "Detach from docs"; break;
                }
            }
        }

        toolbarsGroup.Select(tbIndex);
    }

    /// <summary>
    /// Recomputes every button's interactable state from operationsEnabled, the current mode, the
    /// project's create permission and the selection.
    /// </summary>
    private void RefreshButtons()
    {
        var prj = LoadedProject.Instance;

        var disabledFolder = false;
       
        disabledFolder = true;

        importSheetFilesBtn.interactable = disabledFolder && operationsEnabled && currentMode == eMode.NONE

            && prj != null && prj.IsEnableCreate2d();
        importSheetDocsBtn.interactable = operationsEnabled && currentMode == eMode.NONE && prj != null && prj.IsEnableCreate2d();

        // The import dropdown stays usable as long as at least one of its two import buttons is.
        if (!importSheetFilesBtn.interactable && !importSheetDocsBtn.interactable)
        {
            importDropdown.Interactable = false;
        } 
        else
        {
            importDropdown.Interactable = true;
        }

        reorderBtn.SetInteractable(operationsEnabled && GlobalObservers.isEdit2dEnabled.Value);

        // Creating folders is also allowed while choosing a move destination, so a new destination
        // can be made.
        createNewFolderBtn.interactable = operationsEnabled && (currentMode == eMode.NONE || currentMode == eMode.SELECT_MOVE_FOLDER) ;

        RefreshModeButtons(currentMode);

        RefreshApplyMoveBtnInteractable();
        RefreshRenameButtonAccessablility();

        rightPanel.ToggleEditable(operationsEnabled);
    }

    private void RefreshRenameButtonAccessablility()
    {
        renameBtn.interactable = operationsEnabled && CanRename(selectedElement);
    }

    private void RefreshApplyMoveBtnInteractable()
    {
        // A destination can be applied only when a node is selected and it is not marked as
        // disabled for moving.
        moveToApplyBtn.interactable = operationsEnabled && selectedElement != null && !selectedElement.isDisabledAsMoveToDestinaton;
    }


    private void RightPanel_OnPreviewDoubleClick(Project.Document doc)
    {
        if (doc == null) return;

        var data = new SheetOpenData(doc.UUID, SheetFullscreenLogic.lastModeType);
        aux.LSingleton<SheetFullscreenLogic>.Instance.Open(data);
    }

    /// <summary>
    /// Imports into the selected folder, into the selected file's folder, or into the root when
    /// nothing is selected.
    /// </summary>
    private void ImportSheetsFromFileSystem()
    {
        var pathToImport = GetCurrentPath();

        aux.Singleton<SheetsImport>.Instance.SelectFilesFromFileSystemAndImport(pathToImport);
    }

    private void ImportSheetsFromCDE()
    {
        var pathToImport = GetCurrentPath();
        var gallery = aux.LSingleton<cde.Gallery>.Instance;
        gallery.ShowHistoryOrDefault();
        gallery.StartToSheet2DOperation(vim.StatActionType._2D_IMPORT_BROWSE, null, pathToImport);
    }

    private List<string> GetCurrentPath()
    {
        DocumentFolder selectedFolder = SelectedElementFolder();
        return selectedFolder?.GetPath();
    }

    /// <summary>
    /// Only the root has a localized name, so it is renamed and refiltered, because the filter may
    /// match on the new name.
    /// </summary>
    private void OnLanguageWasChanged()
    {
        tree.SetName(aux.UserText.All);
        
        DoFilter(tree);
        tree.RefreshViews();
    }

    /// <summary>
    /// The notification countdown and the panel refresh run only while the screen is visible; a
    /// hidden gallery keeps both pending until it is shown.
    /// </summary>
    void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        if (updateNotifications)
        {
            updateNotifTimeLeft -= Time.deltaTime;

            if (updateNotifTimeLeft < 0)
            {
                updateNotifTimeLeft = updateNotifTime;
                updateNotifications = false;

                tree.UpdateNotifications();
                tree.RunAction(t => t.RefreshViews());
            }
        }

        if (rightPanelIsDirty)
        {
            RefreshRightPanelAndClearDirtyFlag();
        }
    }

    /// <summary>
    /// The flag is cleared before the refresh so that a refresh which marks the panel dirty again
    /// is not lost.
    /// </summary>
    private void RefreshRightPanelAndClearDirtyFlag()
    {
        rightPanelIsDirty = false;

        RefreshRightPanel();
    }

    private void ToggleFiltersButtonClick()
    {
        ToggleFilters(!oldSheetFilters.Visible, true);
    }

    private void TogglePreview()
    {
        TogglePreview(!rightPanel.Visible);
    }

    /// <summary>
    /// save is true only when the user clicks the button, so temporary hides during rename or
    /// selection modes keep the start-up setting.
    /// </summary>
    private void ToggleFilters(bool visible, bool save)
    {
        if (save)
        {
            this.settings.ShowFiltersPanelIn2D_OnStartUp.Value = visible;
        }

        oldSheetFilters.Visible = visible;
        toggleFiltersBtn.SetState(oldSheetFilters.Visible);

        RefreshListWidth();
    }

    /// <summary>
    /// Showing or hiding the preview changes the list width and the panel content.
    /// </summary>
    private void TogglePreview(bool visible)
    {
        rightPanel.Visible = visible;
        togglePreviewBtn.SetState(rightPanel.Visible);

        RefreshListWidth();
        rightPanelIsDirty = true;
    }

    private void HandlerResolutionWasChanged(ResolutionChange e)
    {
        RefreshListWidth();
    }

    private void RefreshListWidth()
    {
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Transitions to message or modal boxes are ignored, so popups never minimize the gallery or
    /// cancel its mode. Any other screen minimizes it.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

        var previousState = IsMinimized;
        IsMinimized = to != ScreensEnum.SHEETS_GALLERY_SCREEN;

        if (previousState != IsMinimized)
        {
            if (IsMinimized)
            {
                // Order matters here: leaving move-folder mode returns to SELECT_MOVE_ELEMENTS,
                // and CancelMode then takes that mode back to NONE.
                CancelMode_SelectMoveToFolder();
                CancelMode();
            }
            else
            {
                SheetFullscreenLogic.lastSheetUUID = string.Empty;
                Refresh();
                tree?.RunAction(t => t.RefreshViews());

                // CDE dates are reloaded on show only if at least an hour has passed since the
                // last full reload.
                if (aux.LSingleton<SheetCDEDate.Loader>.Instance.GetTimeSinceLastRefreshedAll().TotalHours >= 1)
                {
                    aux.LSingleton<SheetCDEDate.Loader>.Instance.RefreshAll();
                }

                if (operationsEnabled)
                {
                    reorderNotification.ShowIfNotRemembered();
                }
            }
        }

        listBuilder.IsActive = IsVisible;

        if (!IsVisible)
        {
            importDropdown.Expanded = false;
        }
    }

    //  Force open ALL deep path for each sheet
    public void OpenPathsAndSelect(List<Project.Sheet> changedSheets, List<string> fallbackPath)
    {
        // Opens the folder path of every changed sheet, or the fallback path when there are none,
        // and then selects the last changed sheet.
        if (changedSheets != null && changedSheets.Count > 0)
        {
            foreach (var sheet in changedSheets)
            {
                OpenPath(sheet.path);
            }
        }
        else
        {
            OpenPath(fallbackPath);
        }

        if (changedSheets != null && changedSheets.Count > 0)
        {
            SelectElementAndScrollTo(changedSheets.Last());
        }
    }

    /// <summary>
    /// Walks the path from the root by folder name, opening each folder found. It stops at the
    /// first segment with no matching folder, so a sheet path that ends in its file name opens only
    /// the folders above it.
    /// </summary>
    public void OpenPath(List<string> path)
    {
        if (path == null) return;

        DocumentFolder current = tree;
        tree.isOpen = true;

        for (int i = 0; i < path.Count && current != null; ++i)
        {
            current = current.children.Find(c => c.isFolder && c.name == path[i]) as DocumentFolder;
            if (current != null) current.isOpen = true;
        }
    }

    private void DoFilter(DocumentNode node)
    {
        node.isFiltered = !filter.PassFilter(node);
    }

    private void SetNotFiltered(DocumentNode node)
    {
        node.isFiltered = false;
    }

    /// <summary>
    /// Rebuilds the tree, then reloads CDE dates only for changes that touched the document body.
    /// </summary>
    private void HandleChangedDocuments(List<Project.DocumentChange> docChanges)
    {
        if (docChanges == null) return;

        Refresh();
        RefreshCdeRefreshButtonVisibility();
        ReloadhDocsDate(docChanges.Where(docChange => ((docChange.fields & Project.DocumentChange.Field.Body) != 0)).Select(docChange2 => docChange2.doc));
    }

    /// <summary>
    /// New sheets need their CDE dates loaded and may change the count of sheets without a
    /// full-text index.
    /// </summary>
    private void HandleAddedDocuments(List<Project.IDocument> obj)
    {
        if (obj == null) return;

        Refresh();
        RefreshCdeRefreshButtonVisibility();
        ReloadhDocsDate(obj);
        showNoFtsSheetsWarning.RefreshCountSheetsWithoutFts();
    }

    private void HandleRemovedDocuments(List<Project.IDocument> obj)
    {
        if (obj == null) return;

        Refresh();
        RefreshCdeRefreshButtonVisibility();
        showNoFtsSheetsWarning.RefreshCountSheetsWithoutFts();
    }

    /// <summary>
    /// Documents that are not sheets are dropped before the date reload.
    /// </summary>
    private void ReloadhDocsDate(IEnumerable<Project.IDocument> docs)
    {
        var sheets = docs.Select(d => d as Project.Sheet).Where(s => s != null);
        aux.LSingleton<SheetCDEDate.Loader>.Instance.RefreshSome(sheets);
    }

    /// <summary>
    /// Mark and sweep: every folder is marked kept and every file unmarked. Each sheet whose node
    /// is found marks its whole ancestor chain; sheets with no node are queued and added after the
    /// sweep deletes every unmarked file. Folders stay marked, so folders left empty are not
    /// deleted here. Example: a sheet with path A, B, s1 finds child A and child B by name, then
    /// the file by UUID.
    /// </summary>
    private void Refresh()
    {
        rightPanelIsDirty = true;

        var docs = SheetsHelper.GetSheets();
        List<Project.Sheet> newDocs = new List<Project.Sheet>();
        tree.RunAction(t => t.inPlace = t.isFolder);
        tree.inPlace = true;

        foreach (var doc in docs)
        {
            var docUuid = doc.UUID;
            var path = doc.path;
            DocumentNode current = tree;
            bool mustFixTheName = false;
            for (int i = 0; i < path.Count; ++i)
            {
                // The last segment is matched by document UUID, not by name, so a renamed sheet is
                // found and updated instead of being deleted and added again.
                if (i == path.Count - 1 /*название страницы*/)
                {
                    current = current.children.Find(n =>
                    {
                        return n.nodeDocument != null && n.nodeDocument.UUID == docUuid;
                    });
                    if (current != null && current.name != path.Last()) mustFixTheName = true;
                }
                else
                {
                    // Intermediate segments are matched by name; a missing folder stops the walk,
                    // and the sheet becomes new.
                    current = current.children.Find(n => n.name == path[i]);
                    if (current == null) break;
                }
            }

            var file = current != null && current.isFile ? current as DocumentFile : null;
            // A node whose document is flagged removed is not marked, so the sweep drops it and
            // the sheet is queued to be added again.
            if (file != null && !file.document.removed)
            {
                // The view is rebuilt only when the stored name or description differs from the
                // project's sheet.
                if (mustFixTheName || (aux.DocumentHelper.GetDescription(file.document) != aux.DocumentHelper.GetDescription(doc)))
                {
                    file.UpdateOnFileChanged();
                    file.RefreshViews();
                }

                while (current != null)
                {
                    current.inPlace = true;
                    current = current.parent;
                }

            }
            else newDocs.Add(doc);
        }

        tree.DeleteBy(n => !n.inPlace);

        foreach (var doc in newDocs)
        {
            AddDocument(doc);
        }

        // Resets the marks so that every node starts as kept before the next Refresh.
        tree.RunAction(t => t.inPlace = true);

        // The sweep may have deleted the selected node, so the selection is checked before
        // anything reads it.
        CheckIfSelectedElementRemoved();

        if (tree.isMultiSelectMode)
        {
            tree.UpdateSelectedInChildren();
        }

        // New and surviving nodes are refiltered against the current filter.
        tree.RunAction(DoFilter);
        UpdateNotifications();

        listBuilder.SetDirty();

        aux.LSingleton<SheetFullscreenLogic>.Instance.RefreshNextPrevState();
    }

    /// <summary>
    /// Walks up to the top ancestor. A deleted node ends at some detached node rather than at the
    /// root, so the selection is cleared; reference equality is used for the check.
    /// </summary>
    private void CheckIfSelectedElementRemoved()
    {
        if(selectedElement != null)
        {
            var maybeTree = selectedElement;
            while (maybeTree.parent != null) maybeTree = maybeTree.parent;

            if ((object)maybeTree != (object)tree)
            {
                Select(null);
            }
        }
    }

    /// <summary>
    /// Does nothing if the sheet already has a node. Otherwise it creates each missing folder along
    /// every path segment except the last, which is the file name. Example: path A, B, s1 creates A
    /// and A/B as needed, then adds the file under B.
    /// </summary>
    private void AddDocument(Project.Sheet doc)
    {
        if (tree.Find(doc) != null) return;

        DocumentFolder current = tree;

        for (int i = 0; i < doc.path.Count - 1 /*file name*/ ; ++i)
        {
            string folderName = doc.path[i];
            DocumentFolder folder = current.children.Find(ch => ch.isFolder && ch.name == folderName) as DocumentFolder;

            if (folder == null)
            {
                folder = CreateFolder(folderName, current);
            }

            current = folder;
        }

        var file = CreateFile(doc, current);
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Wires the folder's events. In multi-select mode the folder joins unselected and with rights.
    /// The move-destination flag is computed only after the folder has been attached, because that
    /// check looks at its parents.
    /// </summary>
    private DocumentFolder CreateFolder(string name, DocumentFolder parent)
    {
        var folder = new DocumentFolder(name, currentSortingComparer);

        SubscribeFor(folder);

        folder.OnOpenClick += () => OnOpenClick(folder);
        // In folders-only mode a double-click applies the move when a valid folder is selected;
        // otherwise it opens or closes the folder.
        folder.OnDoubleClick += () =>
        {
            if (listBuilder.isFoldersOnlyMode)
            {
                if (moveToApplyBtn.interactable && selectedElement != null && selectedElement.isFolder)
                {
                    ApplyMoveTo();
                }
            }
            else
            {
                OnOpenCloseFolderClick(folder);
            }
        };
        folder.OnOpenCloseFolder += () => OnOpenCloseFolderClick(folder);
        folder.OnRenameFinished += (s) => OnRenameFinished(folder, s);

        if (tree != null && tree.isMultiSelectMode)
        {
            folder.isMultiSelectMode = true;
            folder.isSelectedInMultiSelectMode = false;
            folder.hasRightsForCurrentAction = true;
        }

        if (parent != null)
        {
            parent.AddChild(folder);
        }

        folder.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(folder);

        folder.notifications = 0;

        return folder;
    }

    /// <summary>
    /// Single and double clicks both open the sheet. parent must not be null, since the file is
    /// added to it directly.
    /// </summary>
    private DocumentFile CreateFile(Project.Sheet doc, DocumentFolder parent)
    {
        var file = new DocumentFile(doc);
        SubscribeFor(file);

        file.OnOpenClick += () => OnOpenClick(file);
        file.OnDoubleClick += () => OnOpenClick(file);
        file.OnRenameFinished += (nm, desc) => OnRenameFinished(file, nm, desc);

        if (tree.isMultiSelectMode)
        {
            file.isMultiSelectMode = true;
            file.isSelectedInMultiSelectMode = false;
            file.hasRightsForCurrentAction = true;
        }

        parent.AddChild(file);

        file.notifications = 0;

        return file;
    }

    private void SubscribeFor(DocumentNode node)
    {
        node.OnClick += () => OnSelectClick(node);
    }

    /// <summary>
    /// When the panel is hidden nothing is shown, and TogglePreview marks the panel dirty again
    /// when it is reopened. Multi-select shows the selected file count. While filtering, the
    /// selection wins; otherwise the nodes left visible are counted, and the root counts as a
    /// folder when it passes. Without a filter, the selection or an empty panel is shown.
    /// </summary>
    private void RefreshRightPanel()
    {
        if (!rightPanel.Visible) return;

        if (tree.isMultiSelectMode)
        {
            var selectedCount = tree.GetSelectedFilesCount();
            if(currentMode == eMode.SELECT_MULTITAG)
            {
                rightPanel.ShowSelectedForMultitag(selectedCount);
            }
            else
            {
                rightPanel.ShowSelected(selectedCount);
            }
            

            return;
        }

        if (listBuilder.isFiltering)
        {
            if (!RefreshInfoBySelected())
            {
                int filesFound = 0;
                int foldersFound = 0;

                tree.RunAction(node =>
                {
                    if (!node.isFiltered)
                    {
                        if (node.isFile) ++filesFound;
                        else ++foldersFound;
                    }
                });

                rightPanel.ShowFound(filesFound, foldersFound);
            }
        }
        else
        {
            if (!RefreshInfoBySelected())
            {
                rightPanel.ShowEmpty();
            }
        }

    }

    /// <summary>
    /// Returns true whenever something is selected, even if the file's document could not be
    /// wrapped and an empty panel was shown.
    /// </summary>
    private bool RefreshInfoBySelected()
    {
        if (selectedElement != null)
        {
            if (selectedElement.isFile)
            {
                var doc = GeneralHelper.CreateNN((selectedElement as DocumentFile).document);
                if (doc.HasValue)
                {
                    rightPanel.ShowDocument(doc.Value);
                }
                else
                {
                    rightPanel.ShowEmpty();
                }
            }
            else
            {
                rightPanel.ShowFolder(selectedElement as DocumentFolder);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Files never open while multi-select mode is active, so clicks there only toggle selection.
    /// </summary>
    private void OnOpenClick(DocumentFile doc)
    {
        if (tree.isMultiSelectMode) return;

        if (doc.document != null)
        {
            var data = new SheetOpenData(doc.document.UUID, SheetFullscreenLogic.lastModeType);
            aux.LSingleton<SheetFullscreenLogic>.Instance.Open(data);
        }
    }

    /// <summary>
    /// Acts only while filtering: it opens and selects the folder, leaves filtered mode and clears
    /// the filter, so the user jumps from a search result to the folder in the full tree.
    /// </summary>
    private void OnOpenClick(DocumentFolder doc)
    {
        if (listBuilder.isFiltering)
        {
            doc.isOpen = true;
            SelectElementAndScrollTo(doc);
            ToggleFilteredMode(false);
            ClearFilter();
        }
    }

    private void ToggleFilteredMode(bool filtered)
    {
        listBuilder.ToggleFilteredMode(filtered);
        rightPanelIsDirty = true;
    }


    /// <param name="doc">Можно быть только в мультирежиме!!!</param>
    private void OnSelectToggleClick(DocumentNode doc)
    {
        // Nodes without rights for the current action cannot be toggled. A folder pushes its new
        // state to every descendant. Deselecting a node clears every ancestor, because those
        // folders are no longer fully selected.
        if (!doc.hasRightsForCurrentAction) return;

        doc.isSelectedInMultiSelectMode = !doc.isSelectedInMultiSelectMode;
        if (doc.isFolder) doc.RunAction(t => t.isSelectedInMultiSelectMode = doc.isSelectedInMultiSelectMode);

        if (!doc.isSelectedInMultiSelectMode)
        {
            var upfolder = doc.parent;
            while (upfolder != null)
            {
                upfolder.isSelectedInMultiSelectMode = false;
                upfolder = upfolder.parent;
            }
        }

        tree.UpdateSelectedInChildren();
        tree.RunAction(t => t.RefreshViews());
        RefreshApplyModeBtn();
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Apply needs at least one selected element; in multitag mode it also needs at least one tag
    /// added or removed in the panel.
    /// </summary>
    private void RefreshApplyModeBtn()
    {
        var activated = tree.HasSelectedElements();

        if (currentMode == eMode.SELECT_MULTITAG)
        {
            rightPanel.GetMultiTags(out var addedTags, out var removedTags, false);
            activated &= (addedTags.Count > 0 || removedTags.Count > 0);
        }

        applyModeBtn.interactable = activated;
    }

    /// <summary>
    /// The open root cannot be closed. Closing a folder also closes all of its descendants, so
    /// reopening it shows only its first level, and a selection that is now hidden is cleared.
    /// </summary>
    private void OnOpenCloseFolderClick(DocumentFolder doc)
    {
        if (doc == tree && tree.isOpen)
        {
            Debug.Log("no closing main node");
            return;
        }

        doc.isOpen = !doc.isOpen;

        if (!doc.isOpen)
        {
            doc.RunAction(t => t.isOpen = false);

            CheckIfSelectedElementIsVisibleInHierarchy();
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// In multi-select the toggle runs before Select, so a shift range is anchored on the
    /// previously selected node rather than on the clicked one.
    /// </summary>
    private void OnSelectClick(DocumentNode doc)
    {
        if (doc.isMultiSelectMode)
        {
            if (InputHelper.IsAnyShiftPressed)
            {
                OnSelectShiftToggleClick(doc);
            }
            else
            {
                OnSelectToggleClick(doc);
            }
        }

        Select(doc);
        listBuilder.SetDirty();
    }

    /// <summary>
    /// The range runs from the previous selection, or the root, to the clicked node in the visible
    /// list. The target state is the anchor's state, but if every node in the range already has it
    /// the state is flipped. So shift-clicking the same fully selected range again deselects it.
    /// Nodes without rights are skipped, and folders pass the state to their descendants.
    /// </summary>
    private void OnSelectShiftToggleClick(DocumentNode toDoc)
    {
        var fromDoc = selectedElement == null ? (DocumentNode)tree : selectedElement;

        bool selectPath = fromDoc.isSelectedInMultiSelectMode;

        if (fromDoc == null || toDoc == null) return;

        if (fromDoc == toDoc)
        {
            OnSelectToggleClick(fromDoc);
            return;
        }

        var visibleList = listBuilder.GetFullVisibleList();
        var idxFrom = visibleList.IndexOf(fromDoc);
        var idxTo = visibleList.IndexOf(toDoc);
        if (idxFrom < 0 || idxTo < 0) return;

        var rangeStart = Mathf.Min(idxFrom, idxTo);
        var rangeEnd = Mathf.Max(idxFrom, idxTo);

        var changeOrderForSecondTime = true;

        for (int i = rangeStart; i <= rangeEnd; ++i) if (visibleList[i].isSelectedInMultiSelectMode != selectPath)
        {
            changeOrderForSecondTime = false;
            break;
        }

        if (changeOrderForSecondTime) selectPath = !selectPath;

        for (int i = rangeStart; i <= rangeEnd; ++i)
        {
            var node = visibleList[i];

            if (node.hasRightsForCurrentAction)
            {
                node.isSelectedInMultiSelectMode = selectPath;
                if (node.isFolder) node.RunAction(e => e.isSelectedInMultiSelectMode = selectPath);
            }
        }

        // A folder touched by the range stays selected only when all of its children ended up
        // selected.
        tree.UnselectFoldersIfNotAllChildrenSelected();
        tree.UpdateSelectedInChildren();
        RefreshApplyModeBtn();
        tree.RunAction(t => t.RefreshViews());
        rightPanelIsDirty = true;
    }

    private List<DocumentNode> FoundPathInOrder(DocumentNode fromDoc, DocumentNode toDoc, bool next)
    {
        if (fromDoc == null || toDoc == null) return null;

        if (fromDoc == toDoc) return null;

        var ret = new List<DocumentNode>();

        var idx = fromDoc;

        var pathFinded = false;
        while (idx != null)
        {
            idx = tree.FindNextInOrder(idx, next, false, true);
            if (idx != null) ret.Add(idx);
            if (idx == toDoc)
            {
                pathFinded = true;
                break;
            }
        }

        if (pathFinded) return ret;

        return null;
    }

    /// <summary>
    /// The root cannot be renamed. An empty name keeps the old one, and a new name is made unique
    /// among sibling folders, excluding the folder itself.
    /// </summary>
    private void OnRenameFinished(DocumentFolder doc, string sname)
    {
        if(doc.parent == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(sname))
        {
            doc.SetName(GetUniqueNameBetweenChildFolders(sname, doc.parent, doc));
        }

        doc.IsRenameView = false;
        DoFilter(doc);
        doc.RefreshViews();
        listBuilder.SetDirty();
    }

    /// <summary>
    /// A non-empty name is made unique across all other sheets in the project. The description is
    /// written even when the name is empty.
    /// </summary>
    private void OnRenameFinished(DocumentFile doc, string sname, string desc)
    {
        if (!string.IsNullOrEmpty(sname)) doc.SetName(GetUniqueNameBetweenOtherDocs(sname, doc.document));
        aux.DocumentHelper.SetDescription(doc.document, desc);

        doc.UpdateOnFileChanged();

        doc.IsRenameView = false;
        DoFilter(doc);
        doc.RefreshViews();
        listBuilder.SetDirty();
    }

    private string GetUniqueNameBetweenOtherDocs(string name, Project.Document doc /*exclude*/)
    {
        var sheets = SheetsHelper.GetSheets().FindAll(s => s.UUID != doc.UUID).ConvertAll(s => aux.ProjectHelper.Name(s));
        return aux.DocumentHelper.GenerateNewName(name, sheets);
    }

    private string GetUniqueNameBetweenChildFolders(string name, DocumentFolder doc /*all chidren group*/, DocumentFolder exclude)
    {
        var sheets = (doc.children.FindAll(c => c.isFolder && c != exclude).ConvertAll(f => f.name));
        return aux.DocumentHelper.GenerateNewName(name, sheets);
    }

    /// <summary>
    /// Reference equality short-circuits a re-select, so the side effects in
    /// OnSelectedElementChanged run only on a real change.
    /// </summary>
    private void Select(DocumentNode elem)
    {
        if ((object)selectedElement == (object)elem) return;

        if (selectedElement != null)
        {
            selectedElement.isSelected = false;
        }

        selectedElement = elem;

        if (selectedElement != null)
        {
            selectedElement.isSelected = true;
        }

        OnSelectedElementChanged();
    }

    private void OnSelectedElementChanged()
    {
        RefreshRenameButtonAccessablility();
        RefreshApplyMoveBtnInteractable();
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// A node that is not in the visible hierarchy, for example inside a closed folder, cannot stay
    /// selected.
    /// </summary>
    private void CheckIfSelectedElementIsVisibleInHierarchy()
    {
        if (selectedElement != null && listBuilder.GetElementIndexInHierarchy(selectedElement) == -1)
        {
            Select(null);
        }
    }

    /// <summary>
    /// The filter icon reflects only the sheet filter panel. With no text and no filters, every
    /// node is shown again and the list scrolls back to the selection; otherwise every node is
    /// refiltered.
    /// </summary>
    protected virtual void HandleOnFilterChanged()
    {
        filterIconToggle.SetState( oldSheetFilters.AnyFilterSelected() );

        if (!HasFilters())
        {
            tree.RunAction(SetNotFiltered);
            if (selectedElement != null)
            {
                SelectElementAndScrollTo(selectedElement);
            }

            ToggleFilteredMode(false);
        }
        else
        {
            tree.RunAction(DoFilter);
            ToggleFilteredMode(true);
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Returns the selected folder, the selected file's parent, or the root, so callers always get
    /// a folder while the tree exists.
    /// </summary>
    private DocumentFolder SelectedElementFolder()
    {
        DocumentFolder sel = null;
        if (selectedElement != null)
        {
            if (selectedElement.isFolder)
            {
                sel = selectedElement as DocumentFolder;
            }
            else
            {
                sel = selectedElement.parent;
            }
        }

        if (sel == null) sel = tree;

        return sel;
    }

    /// <summary>
    /// The new folder gets a default name that is unique among its siblings and opens straight into
    /// rename view.
    /// </summary>
    private void CreateNewFolder()
    {
        Statistics.AddStat(StatActionType.CREATE_NEW_FOLDER_2D);

        DocumentFolder sel = SelectedElementFolder();

        string baseName = GetUniqueNameBetweenChildFolders(aux.UserText.DocumentsGalleryNewFolder, sel, null);

        var folder = CreateFolder(baseName, sel);
        folder.inputNameString = baseName;
        folder.IsRenameView = true;

        SelectElementAndScrollTo(folder);
    }

    public void SelectElementAndScrollTo(Project.Document doc)
    {
        var file = tree.Find(doc);
        if (file != null) SelectElementAndScrollTo(file);
    }

    /// <summary>
    /// Opens the ancestors first; otherwise the node has no index in the hierarchy and cannot be
    /// scrolled to.
    /// </summary>
    private void SelectElementAndScrollTo(DocumentNode elem)
    {
        DocumentNode.OpenHierarchyToElement(elem);
        Select(elem);

        var index = listBuilder.GetElementIndexInHierarchy(elem);

        if (index >= 0)
        {
            listBuilder.ShowElement(index);
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Either search text or any sheet filter counts as filtering.
    /// </summary>
    private bool HasFilters()
    {
        return !filterInput.IsNullOrEmpty || oldSheetFilters.AnyFilterSelected();
    }

    private void ClearFilter()
    {
        filterInput.Clear();
        oldSheetFilters.Reset();
    }



    /// <summary>
    /// Requires a selection. Nodes leave the multi-select view but keep
    /// isSelectedInMultiSelectMode, which MoveSelectedTo later uses to decide what to move. Files,
    /// and folders for which HasSelectedParent is true, are disabled as destinations.
    /// </summary>
    private void OpenMode_SelectMoveToFolder()
    {
        if (!tree.HasSelectedElements()) return;

        ClearFilter();

        listBuilder.ToggleFoldersMode(true);

        SetCurrentViewMode(eMode.SELECT_MOVE_FOLDER);

        tree.RunAction(t =>
        {
            t.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(t);

            t.isMultiSelectMode = false;
            t.RefreshViews();
        });

        selectFolderToolbar.SetActive(true);

        Select(null);

        RefreshApplyMoveBtnInteractable();
    }

    private bool CanBeUsedAsMoveDestination(DocumentNode destinaton)
    {
        return destinaton.isFolder && (!destinaton.HasSelectedParent());
    }

    /// <summary>
    /// The root is never renameable, and a folder needs rename rights on everything below it.
    /// </summary>
    private bool CanRename(DocumentNode node)
    {
        return node != null && node != tree && HasRenameRights(node);
    }

    /// <summary>
    /// Fills the edit fields with the current name, and the description for files, then hides the
    /// filter panel without saving that setting.
    /// </summary>
    private void RenameSelected()
    {
        if (CanRename(selectedElement))
        {
            if (selectedElement.isFile)
            {
                var file = selectedElement as DocumentFile;
                file.inputNameString = selectedElement.name;
                file.inputDescString = aux.DocumentHelper.GetDescription(file.document);
            }
            else
            {
                var folder = selectedElement as DocumentFolder;
                folder.inputNameString = selectedElement.name;
            }

            selectedElement.IsRenameView = true;
            selectedElement.RefreshViews();

            ToggleFilters(false, false);
        }
    }

    /// <summary>
    /// Asks for confirmation only when files are selected; a selection of folders alone is deleted
    /// at once. The mode is cancelled whatever the answer.
    /// </summary>
    private void DeleteSelected()
    {
        if (!tree.HasSelectedElements()) return;

        Action<bool> deleteReaction = (doDelete) =>
        {
            if (doDelete)
            {
                tree.DeleteBy(n => { return n.isSelectedInMultiSelectMode; }, false);

                CheckIfSelectedElementRemoved();
                UpdateNotifications();
            }

            CancelMode();

            listBuilder.SetDirty();
        };

        var count = tree.GetSelectedFilesCount();

        if (count > 0)
        {
            var title = string.Format( aux.UserText.DeleteDocuments, count );
            MessageBoxPopup.Instance.ShowConfirmation( title, aux.UserText.Yes, aux.UserText.No, deleteReaction );
        }
        else
        {
            deleteReaction(true);
        }
    }

    /// <summary>
    /// Tags are removed before they are added, so a tag both removed and added ends up present. A
    /// tag list is created only when there is something to add, only changed documents are saved,
    /// and the tags-changed event fires once.
    /// </summary>
    private void MultitagSelected()
    {
        if (!tree.HasSelectedElements()) return;

        rightPanel.GetMultiTags(out var addedTags, out var tagsToRemove, true);

        var selectedDocuments = new List<DocumentFile>();
        tree.RunAction(
            n =>
            {
                if (n.isSelectedInMultiSelectMode && n.isFile)
                {
                    var file = n as DocumentFile;
                    if (file != null)
                        selectedDocuments.Add(file);
                }

            });

        foreach (var file in selectedDocuments)
        {
            var doc = file.document;

            doc.tags?.RemoveAll(s => tagsToRemove.Contains(s));

            if(addedTags.Any() && doc.tags == null)
            {
                doc.tags = new List<string>();
            }

            foreach (var tag in addedTags)
            {
                if (!doc.tags.Contains(tag))
                {
                    doc.tags.Add(tag);
                }
            }
        }

        var haveAnyChanges = false;

        foreach (var file in selectedDocuments)
        {
            var doc = file.document;

            var isChanged = doc.IsChanged();

            haveAnyChanges |= isChanged;

            if (isChanged)
            {
                doc.SaveChanges();
            }
        }

        if (haveAnyChanges)
        {
            Statistics.AddStat(StatActionType.SHEET_2D_MULTITAGS_SET);
            aux.LSingleton<SheetsTagsCollector>.Instance.FIRE_tagsChanged();
        }

        CancelMode();
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Refuses a missing or invalid destination. It moves the selected nodes, opens the destination
    /// and clears every selection and destination flag to return to normal mode.
    /// </summary>
    private void ApplyMoveTo()
    {
        if (selectedElement == null || !CanBeUsedAsMoveDestination(selectedElement))
        {
            Debug.LogError("selected parent folder");
            return;
        }

        Statistics.AddStat(StatActionType.MOVE_TO_2D_PERFORMED);
        tree.MoveSelectedTo(selectedElement as DocumentFolder);
        selectedElement.isOpen = true;

        ClearFilter();

        SetCurrentViewMode(eMode.NONE);

        listBuilder.ToggleFoldersMode(false);

        tree.RunAction(t =>
        {
            t.isDisabledAsMoveToDestinaton = false;

            t.isMultiSelectMode = false;
            t.isSelectedInMultiSelectMode = false;

            t.RefreshViews();
        });

        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Returns to choosing elements and keeps the earlier selections, so the user can adjust them
    /// and pick a destination again.
    /// </summary>
    private void CancelMode_SelectMoveToFolder()
    {
        if (currentMode != eMode.SELECT_MOVE_FOLDER) return;

        ClearFilter();

        Select(null);

        SetCurrentViewMode(eMode.SELECT_MOVE_ELEMENTS);
        listBuilder.ToggleFoldersMode(false);

        tree.RunAction(t =>
        {
            t.isDisabledAsMoveToDestinaton = false;

            t.isMultiSelectMode = true;

            t.RefreshViews();
        });

        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Mode first, so buttons and toolbar update, then the filter panel is hidden and the selection
    /// cleared. Rights are computed before every node enters multi-select unselected.
    /// </summary>
    private void OpenSelectMode(eMode mode, SheetsHelper.eSheetActions rightsToCheck)
    {
        SetCurrentViewMode(mode);

        if (oldSheetFilters.Visible)
        {
            ToggleFilters(false, false);
        }

        Select(null);

        RefreshRights(rightsToCheck);

        tree.RunAction(t =>
        {
            t.isMultiSelectMode = true;
            t.isSelectedInMultiSelectMode = false;
            t.isDeleteMode = (mode == eMode.DELETE);

            t.RefreshViews();
        });

        tree.UpdateSelectedInChildren();

        RefreshApplyModeBtn();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Children are visited first, so a folder's flag is the AND of its children's flags. An empty
    /// folder gets true, and a file without a document gets false.
    /// </summary>
    private void RefreshRights(SheetsHelper.eSheetActions rightsToCheck)
    {
        tree.RunActionChildrenFirst(t =>
        {
            if (t.isFile)
            {
                t.hasRightsForCurrentAction = false;
                if (t.nodeDocument != null) t.hasRightsForCurrentAction = SheetsHelper.HasActionRights(t.nodeDocument, rightsToCheck);
            }
            else
            {
                t.hasRightsForCurrentAction = true;
                for (int i = 0; i < t.children.Count; ++i) t.hasRightsForCurrentAction &= t.children[i].hasRightsForCurrentAction;
            }
        });
    }

    /// <summary>
    /// A file needs rename rights on its document; a folder needs them on every descendant, and an
    /// empty folder passes.
    /// </summary>
    private bool HasRenameRights(DocumentNode node)
    {
        if (node.isFile)
        {
            return node.nodeDocument != null && SheetsHelper.HasActionRights(node.nodeDocument, SheetsHelper.eSheetActions.RENAME);
        }

        for (int i = 0; i < node.children.Count; ++i) if (!HasRenameRights(node.children[i])) return false;

        return true;
    }

    /// <summary>
    /// Delete, move and multitag can only be started from normal mode. Export's interactable state
    /// comes from the combined flags, and detach's is not set here.
    /// </summary>
    private void RefreshModeButtons(eMode mode)
    {
        deleteBtn.SetInteractable(operationsEnabled && (mode == eMode.NONE));
        moveToBtn.SetInteractable(operationsEnabled && (mode == eMode.NONE));
        multitagBtn.SetInteractable(operationsEnabled && (mode == eMode.NONE));

        deleteBtn.SetState(mode == eMode.DELETE);
        moveToBtn.SetState(mode == eMode.SELECT_MOVE_ELEMENTS);
        exportBtn.SetState(mode == eMode.EXPORT);
        multitagBtn.SetState(mode == eMode.SELECT_MULTITAG);
        detachBtn.SetState(mode == eMode.DETACH_FROM_CDE);
    }

    private void ApplyMode()
    {
        switch (currentMode)
        {
            case eMode.DELETE: DeleteSelected(); break;
            case eMode.EXPORT: ExportGroup(); break;
            case eMode.SELECT_MOVE_ELEMENTS: OpenMode_SelectMoveToFolder(); break;
            case eMode.SELECT_MULTITAG: MultitagSelected(); break;
            case eMode.DETACH_FROM_CDE: DetachSelected(); break;
        }
    }

    /// <summary>
    /// The selected sheets are collected before CancelMode clears the selection flags. Detaching
    /// runs only after the popup confirms.
    /// </summary>
    private void DetachSelected()
    {
        List<Project.Sheet> selectedFiles = new List<Project.Sheet>();
        tree.RunAction(node =>
        {
            if (node.isSelectedInMultiSelectMode && node.isFile && node.nodeDocument != null)
            {
                selectedFiles.Add(node.nodeDocument);
            }
        });

        CancelMode();

        if (selectedFiles.Count > 0)
        {
            Statistics.AddStat(StatActionType.DETACH_SHEETS_FROM_CDE);

            DetachingSheetsPopup.Instance.Show(DetachingSheetsPopup.DetachedSheetContentEnum.Cached, () =>
            {
                HandleDetach(selectedFiles);
            });
        }
    }

    /// <summary>
    /// Reads the popup's content choice at confirm time, so the user's last choice decides between
    /// cached and latest content.
    /// </summary>
    private void HandleDetach(List<Project.Sheet> selectedFiles)
    {
        var loadLatest = DetachingSheetsPopup.Instance.DetachedSheetContent == DetachingSheetsPopup.DetachedSheetContentEnum.Latest;
        aux.Singleton<ui.screens.ProgressScreenController>.Instance.QueueProcess(new DetachSheetsProcess(selectedFiles, loadLatest));
    }

    /// <summary>
    /// Only the element-selection modes are undone here; NONE and SELECT_MOVE_FOLDER are left as
    /// they are. Leaving multitag mode also resets the tag panel.
    /// </summary>
    private void CancelMode()
    {
        bool isCurrentModeOfManipulateSelectedFilesMode = currentMode == eMode.DELETE || currentMode == eMode.EXPORT || currentMode == eMode.SELECT_MOVE_ELEMENTS || currentMode == eMode.SELECT_MULTITAG || currentMode == eMode.DETACH_FROM_CDE;

        if (!isCurrentModeOfManipulateSelectedFilesMode)
        {
            return;
        }

        if(currentMode == eMode.SELECT_MULTITAG)
        {
            rightPanel.ResetMultitagPanel();
        }

        SetCurrentViewMode(eMode.NONE);

        tree.RunAction(t =>
        {
            t.isMultiSelectMode = false;
            t.isSelectedInMultiSelectMode = false;
            t.RefreshViews();
        });

        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Collects the selected files before CancelMode clears the flags, then opens the export dialog
    /// with a copy of the current issue filter presets.
    /// </summary>
    private void ExportGroup()
    {
        List<DocumentFile> selectedFiles = new List<DocumentFile>();
        tree.RunAction(node =>
        {
            if (node.isSelectedInMultiSelectMode && node.isFile)
            {
                selectedFiles.Add(node as DocumentFile);
            }
        });

        CancelMode();
        if (selectedFiles.Count <= 0) return;

        int overrideIndex;
        var overrides = aux.Singleton<IssueFiltersPanel>.Instance.GetCopyOfCurrentPresets(out overrideIndex);

        aux.Singleton<ExportToPdfMessage>.Instance.Open(overrides, overrideIndex, selectedFiles.Count > 1, (options) =>
        {
           HandleExport(selectedFiles, options);
        }, null);
    }

    /// <summary>
    /// Экспорт документов документов.
    /// </summary>
    /// <param name="selectedFiles">Список документов для экспорта</param>
    private void HandleExport(List<DocumentFile> selectedFiles, ExportToPdfOptions options)
    {
        // Skips the export if the gallery was hidden while the dialog was open. A single file uses
        // the single-document export; more files go to the pack export.
        if (!IsVisible) return;

        var docs = selectedFiles.ConvertAll(file => file.document);
        var handler = new SheetExportToPDFHandler();
        if (docs.Count == 1)
        {
            handler.Export(docs[0], options);
        }
        else
        {
            handler.Export(docs, options);  //  this one is for pack
        }
    }

    /// <summary>
    /// Toggles content search, which reruns the current request, then syncs the toggle indicator
    /// and the missing-index warning.
    /// </summary>
    private void SearchFilterModeToggled()
    {
        _contentSearchRequest.ToggleFilterByContent();

        // Обно9ление индиратора состояния кнопки

        searchContentToggle.State = _contentSearchRequest.FilterByContentEnabled ? 1 : 0;

        // Update info about sheets without computed index status

        showNoFtsSheetsWarning.SetSearchSearchToggleState(searchContentToggle.State == 1);
    }

    /// <summary>
    /// True only while content search is on and at least one sheet in the loaded project has no
    /// full-text index. The count is recomputed on project change and when the gallery asks for it.
    /// </summary>
    private class ShowSheetsWithoutIndexWarning : EventedPropertyGet<bool>
    {
        public int SheetsWithoutFts { get; private set; }
        private bool searchConetentToggleState = false;

        public ShowSheetsWithoutIndexWarning() : base(false, null)
        {
            LoadedProject.OnProjectWasChanged += LoadedProjectChangedHandler;
        }

        public void SetSearchSearchToggleState(bool value)
        {
            searchConetentToggleState = value;
            RefreshValue();
        }

        private void LoadedProjectChangedHandler(Project from, Project to)
        {
            if (to != null)
            {
                RefreshCountSheetsWithoutFts();
            }
        }

        public void RefreshCountSheetsWithoutFts()
        {
            SheetsWithoutFts = fts.FtsManager.GetCountOfSheetsWithoutFts(LoadedProject.Instance);
            RefreshValue();
        }

        private void RefreshValue()
        {
            Value = searchConetentToggleState && SheetsWithoutFts > 0;
        }
    }

    /// <summary>
    /// Users with the Append2d permission are offered to build the missing indexes, and the count
    /// is refreshed when indexing finishes; everyone else gets a warning only.
    /// </summary>
    private void NoFtsSheetsButtonClickedHandler()
    {
        var canBuildIndexes = LoadedProject.Instance.IsEnable(vim.Marker.OP.Append2d);

        var title = string.Format(aux.UserText.NoFtsSheetsCaption, showNoFtsSheetsWarning.SheetsWithoutFts);

        if (canBuildIndexes)
        {
            var infoParams = new @async.InterruptionViewParams
            {
                iconType = @async.IconTypeEnum.Warning,

                DecisionTitle1 = string.Format(aux.UserText.IndexSheetsButtonCaption, showNoFtsSheetsWarning.SheetsWithoutFts),
                DecisionReaction1 = () =>
                {
                    fts.FtsManager.Instance.GenerateFtsDataForAllEvvirelSheets(LoadedProject.Instance, showNoFtsSheetsWarning.SheetsWithoutFts, () =>
                    {
                        showNoFtsSheetsWarning.RefreshCountSheetsWithoutFts();
                    });
                },

                DecisionTitle2 = aux.UserText.Cancel,
                DecisionReaction2 = () => { },
            };

            MessageBoxPopup.Instance.ShowMessage(title, infoParams);
        }
        else
        {
            MessageBoxPopup.Instance.ShowWarning(title);
        }
    }

    /// <summary>
    /// NONE is normal browsing. SELECT_MOVE_FOLDER is the destination step that follows
    /// SELECT_MOVE_ELEMENTS, and the other values are element-selection modes applied through
    /// ApplyMode.
    /// </summary>
    private enum eMode
    {
        NONE,
        SELECT_MOVE_ELEMENTS,
        SELECT_MOVE_FOLDER,
        SELECT_MULTITAG,
        EXPORT,
        DELETE,
        DETACH_FROM_CDE
    }
}

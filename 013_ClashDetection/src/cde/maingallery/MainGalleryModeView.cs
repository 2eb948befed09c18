/*
 * Unity view for the main gallery screen. Each Show* method clears the previous state, attaches
 * the given header and table presenters, and then turns on one section: loading, empty, error or
 * the item table. Button clicks, hotkeys, info-panel actions and presenter events are not acted on
 * here; they are re-raised as C# events for an outside controller. Evented properties, combined
 * with All/Any/Predicate props, decide multi-operation toggle availability, search labels and the
 * status loading animation. Input reaches the table presenter, the browser-key consumer and a
 * hotkey trigger list through IConsumer.
 */
#nullable enable
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using aux;
using cde.messageBox;
using cde.multioperations;
using cde.treetrace;
using input2;
using input2.tools;
using JetBrains.Annotations;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace cde.maingallery {
    using SearchResultsV1 = List<IMainGalleryItemModel>;

    /// <summary>
    /// Implements IToggleConsumer so the input system sees this view as active only while its
    /// canvas is enabled, and IConsumer so it receives input.
    /// </summary>
    public class MainGalleryModeView : MonoBehaviour, IToggleConsumer, IConsumer {
        [SerializeField] private Canvas? canvas = default;

        [Header("Nav History"), SerializeField] private Button? refreshBtn = default;
        [SerializeField] private Button? backNavButton = default;
        [SerializeField] private Button? forwardNavButton = default;

        [Header("Multi Op"), SerializeField] private ButtonToggle5? exportTglBtn = default;
        [SerializeField] private ButtonToggle5? maoTglBtn = default;
        [SerializeField] private ButtonToggle5? toSheetTglBtn = default;
        [SerializeField] private Button? cancelMultiOpBtn = default;
        [SerializeField] private Button? applyMultiOpBtn = default;
        [SerializeField] private ZText? applyMultiOpBtnLabel = default;

        [Header("Status bar"), SerializeField] private GameObject? statusLoadingAnimHolder = default;
        [SerializeField] private RawImageAnimation? statusLoadingAnim = default;
        [SerializeField] private ZText? statusLabel = default;

        [Header("TreeTrace"), SerializeField] private TreeTrace? treeTrace = default;

        [Header("Info / Revisions"), SerializeField] private MainGalleryInfoRevisionsPanel? infoRevisionsPanel = default;

        [Header("Search"), SerializeField] private SimpleFilterViewImpl6? searchView = default;
        [SerializeField] private ZText? searchingInsideLabel = default;
        [SerializeField] private ZText? searchWarningLabel = default;
        [SerializeField] private ToggleButton6? searchInSubfoldersTglBtn = default;
        [SerializeField] private Button? commitSearchButton = default;

        [Header("Table"), SerializeField] private MainGalleryTableHeader? headerView = default;
        [SerializeField] private MainGalleryTableView? tableView = default;
        [SerializeField] private GameObject? noItemsHolder = default;
        [SerializeField] private ZText? noItemsLabel = default;

        [Header("Loading"), SerializeField] private GameObject? loadingHolder = default;
        [SerializeField] private ZText? loadingLabel = default;
        [SerializeField] private RawImageAnimation? loadingAnim = default;

        [Header("Error"), SerializeField] private MessageComponent? errorMessageComponent = default;
        /// <summary>
        /// Width and maximum height are read only on the first ShowError call, when the message
        /// component is still uninitialized.
        /// </summary>
        [SerializeField] private float errorMessageWidth = default;
        [SerializeField] private float errorMessageMaxHeight = default;
        
        [Header("Offline"), SerializeField] private GameObject? offlineElement = default;
        [SerializeField] private GameObject? offlineBg = default;

        public event Action<SearchParams>? OnBeginSearchRequested;
        public event Action? OnClearSearchResultsRequested;

        public event Action<IMainGalleryItemModel, bool>? OnChangeSingleItemAvailableOfflineRequested;

        public event Action? OnApplyCurrentMultiOpRequested;
        public event Action? OnCancelCurrentMultiOpRequested;
        public event Action? OnExportMultiOpRequested;
        public event Action? OnMAOMultiOpRequested;
        public event Action? OnToSheetMultiOpRequested;

        public event Action<List<IMainGalleryItemModel>, bool>? OnMultiSelectItemsRequested;

        public event Action? OnErrorActionRequested;
        public event Action? OnRefreshRequested;
        public event Action? OnHistoryGoBackRequested;
        public event Action? OnHistoryGoForwardRequested;

        public event Action<NN<IMainGalleryItemModel>>? OnOpenItemRequested;
        public event Action<NN<IMainGalleryItemModel>>? OnOpenAsDoc;
        public event Action<NN<IMainGalleryItemModel>>? OnOpenFileFolder;
        public event Action<NN<IMainGalleryItemModel>, NN<IRevisionItem>>? OnOpenItemWithSpecificRevisionRequested;

        public event Action<ITreeTraceElement?>? OnOpenTreeTraceItemRequested;

        /// <summary>
        /// Exposes the serialized table view through its prefab interface; the ! only silences the
        /// nullable warning and performs no check.
        /// </summary>
        public IMainGalleryTablePrefabs TablePrefabSource => tableView!;
        /// <summary>
        /// Null whenever no table presenter is attached, which holds after Clear and in the
        /// loading, empty and error states.
        /// </summary>
        public IMainGalleryItemModel? SelectedItem => tablePresenter?.SelectedItem;

        private TableHeaderPresenter? headerPresenter = null;
        private IMainGalleryTablePresenter? tablePresenter = null;

        /// <summary>
        /// Holds the active multi-operation type; RefreshMultiOperations writes it, and the toggle
        /// observers built in Start read it.
        /// </summary>
        private EventedProperty<MultiOperationType> currentMultiopProp = new EventedProperty<MultiOperationType>();
        /// <summary>
        /// Created in InitMultiOperationConnections, so it stays null until Start runs; the
        /// to-sheet and export availability props depend on it.
        /// </summary>
        private EventedPropObserver<MultiOperationType> hasNoneMultiopProp = null!;

        private IconToggleButtonConnection? exportMultiopBtnConnection;
        private IconToggleButtonConnection? toSheet2DMultiopBtnConnection;

        /// <summary>
        /// Set by SetSecondaryContextData. It drives the status loading animation and, together
        /// with a subfolder search, the slow-search warning.
        /// </summary>
        private EventedProperty<bool> isWaitingForAdditionalDataProp = new EventedProperty<bool>();
        private EventedProperty<string> currentFolderNameProp = new EventedProperty<string>();
        /// <summary>
        /// Set by SetSearchData; a null value means no search is active.
        /// </summary>
        private EventedProperty<SearchParams> currentSearchDataProp = new EventedProperty<SearchParams>();

        /// <summary>
        /// These three are assigned in InitSearchConnection during Start, so they are null until
        /// then.
        /// </summary>
        private IGetEventedProperty<bool> hasSubfoldersSearchProp = null!;
        private AllTrueProps shouldShowSearchResultLabelProp = null!;
        private AllTrueProps shouldShowSearchSubfoldersLabelProp = null!;

        private IPathSourceProvider? pathSourceProvider;
        /// <summary>
        /// Created at field initialization, but its view is attached only in Start through
        /// InitView.
        /// </summary>
        private ITreeTraceController treeTraceController = new TreeTraceController(new TreeTraceItemConverter());

        /// <summary>
        /// Wires every UI callback once. Public methods that need the props, hotkeys or tree trace
        /// view expect Start to have run first.
        /// </summary>
        private void Start() {
            // Creates the browser-key consumer and trigger list that Consume and Fill dereference
            // with !, so input must not arrive before this call.
            InitHotkeys();
            searchInSubfoldersTglBtn!.OnClick.AddListener(HandleSearchInSubfoldersToggle);
            refreshBtn!.onClick.AddListener(HandleRefreshBtnClick);
            backNavButton!.onClick.AddListener(HandleBackBtnClick);
            forwardNavButton!.onClick.AddListener(HandleForwardBtnClick);
            InitMultiOperationConnections();
            InitSearchConnection();

            maoTglBtn!.clickCallback += MaoTglBtn_clickCallback;
            cancelMultiOpBtn!.onClick.AddListener(CancelMultiOpBtn_OnClick);
            applyMultiOpBtn!.onClick.AddListener(ApplyMultiOpBtn_OnClick);

            // The view is attached before the click handler is subscribed, so element clicks come
            // from an initialized tree trace.
            treeTraceController.InitView(treeTrace!);
            treeTraceController.OnElementClick += TreeTraceController_OnElementClick;

            // The panel is initialized before its events are subscribed.
            infoRevisionsPanel!.Init();
            infoRevisionsPanel!.OnChangeSelectedItemAvailableOfflineRequested += InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested;
            infoRevisionsPanel!.OnOpenAsDoc += InfoRevisionsPanel_OnOpenAsDoc;
            infoRevisionsPanel!.OnOpenFileFolder += InfoRevisionsPanel_OnOpenFileFolder;
            infoRevisionsPanel!.OnOpenSelectedItemWithSpecificRevisionRequested += InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested;
        }

        private void InitMultiOperationConnections() {
            // Must exist before the two init calls below, because both combine it with their own
            // observer.
            hasNoneMultiopProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.None, currentMultiopProp, null);
            InitToSheet2DMultioperationConnection();
            InitExportMultioperationConnection();
        }

        private void InitToSheet2DMultioperationConnection() {
            // True only while To2D is the current multi-operation.
            var hasToSheetOpProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.To2D, currentMultiopProp, null);
            // True when no operation or To2D is active and the global 2D-creation flag holds. For
            // example, with Export active both observers are false, so the result is false.
            var toSheetMultiopAvailableProp = new AllTrueProps(new AnyTrueProps(hasNoneMultiopProp, hasToSheetOpProp), GlobalObservers.isCreate2dEnabled);
            // Receives a constant true prop, the availability prop, the To2D-active observer and
            // the click callback.
            toSheet2DMultiopBtnConnection = new IconToggleButtonConnection(TypeHelper.CreateTrueProp(), toSheetMultiopAvailableProp, hasToSheetOpProp, ToSheetTglBtn_clickCallback);
            var toggleBinder = new UIConnection.IconTogglePresenter(toSheetTglBtn!);
            toggleBinder.Connect(toSheet2DMultiopBtnConnection);
        }

        private void InitExportMultioperationConnection() {
            var hasExportOpProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.Export, currentMultiopProp, null);
            // True when no operation or Export is active. With MAO active, both are false.
            var exportMultiopAvailableProp = new AnyTrueProps(hasNoneMultiopProp, hasExportOpProp);
            // The first prop is true only in a PC or Mac standalone build.
            exportMultiopBtnConnection = new IconToggleButtonConnection(new AnyTrueProps(GlobalObservers.IsPC_Standalone, GlobalObservers.IsMac_Standalone), exportMultiopAvailableProp, hasExportOpProp, ExportTglBtn_clickCallback);
            var toggleBinder = new UIConnection.IconTogglePresenter(exportTglBtn!);
            toggleBinder.Connect(exportMultiopBtnConnection);
        }

        private void InitSearchConnection() {
            // A folder name counts as active only when it is neither null nor empty.
            var isCurrentFolderNameActiveProp = new PredicateProp<string?>(x => string.IsNullOrEmpty(x) == false, currentFolderNameProp);
            var isSearchRequestedProp = new PredicateProp<SearchParams?>(x => x != null, currentSearchDataProp);
            // True only for a non-null search with includeSubfolders set. A null search therefore
            // leaves the subfolder toggle off.
            hasSubfoldersSearchProp = new PredicateProp<SearchParams?>(x => x != null && x.includeSubfolders == true, currentSearchDataProp);

            // The "search results in" label needs both a folder name and an active search.
            shouldShowSearchResultLabelProp = new AllTrueProps(isCurrentFolderNameActiveProp, isSearchRequestedProp);
            // The warning shows only while a subfolder search is active and more data is still
            // expected. Example: search with includeSubfolders true and waiting true shows it, and
            // setting waiting to false hides it.
            shouldShowSearchSubfoldersLabelProp = new AllTrueProps(hasSubfoldersSearchProp, isWaitingForAdditionalDataProp);

            isWaitingForAdditionalDataProp.SetHandlerAndRefresh(SetStatusLoadingAnimActive);
            // Writes the search text into the field, but TrySetSearchTextFieldValue skips this
            // while the user has the field focused.
            currentSearchDataProp.SetHandlerAndRefresh(x => TrySetSearchTextFieldValue(x?.ValueStr));
            hasSubfoldersSearchProp.SetHandlerAndRefresh(SetSearchSubfoldersTglState);
            shouldShowSearchResultLabelProp.SetHandlerAndRefresh(SetSearchResultsLabelEnabled);
            shouldShowSearchSubfoldersLabelProp.SetHandlerAndRefresh(SetSearchSubfoldersWarningEnabled);
            
            // Typing only updates the commit button; clearing the field raises
            // OnClearSearchResultsRequested at once.
            searchView!.OnFilterValueChanged += HandleSearchViewValueChanged;
            searchView!.OnFilterValueCleared += HandleSearchViewCleared;
            commitSearchButton!.onClick.AddListener(HandleCommitSearchBtnClick);
        }

        #region Public API

        /// <summary>
        /// Detaches presenters and resets every section before hiding, so a hidden view keeps no
        /// presenter subscriptions.
        /// </summary>
        public void Hide() {
            Clear();
            SetVisible(false);
        }

        /// <summary>
        /// Each Show* method begins with Clear, so only the section it enables is left active.
        /// </summary>
        public void ShowLoading(TableHeaderPresenter headerPresenter) {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetLoadingView(true);
            SetVisible(true);
        }

        public void ShowEmpty(TableHeaderPresenter headerPresenter, string? overrideMessage = null) {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetNoItemsView(true, overrideMessage);
            SetVisible(true);
        }

        public void ShowError(TableHeaderPresenter headerPresenter, string errorText, string? errorActionText = null) {
            Clear();
            SetHeaderPresenter(headerPresenter);
            // Initialization happens lazily, once. Later calls reuse the component and only
            // refresh its message.
            errorMessageComponent!.gameObject.SetActive(true);
            if (errorMessageComponent!.IsInitialized == false) {
                // Embedded mode sized by the serialized width and max height, with a (0.5, 0.5)
                // vector.
                errorMessageComponent!.Init(MessageComponent.DisplayMode.Embedded, errorMessageWidth,
                    errorMessageMaxHeight, new Vector2(0.5f, 0.5f));
            }

            // An action button is added only for non-empty action text. Its click raises
            // OnErrorActionRequested.
            if (string.IsNullOrEmpty(errorActionText) == false) {
                errorMessageComponent.Refresh(MessageComponent.MessageType.Error, errorText,
                    new MessageComponent.ButtonConfig(errorActionText!, HandleErrorActionBtnClick));
            }
            else {
                errorMessageComponent.Refresh(MessageComponent.MessageType.Error, errorText);
            }

            SetVisible(true);
        }

        /// <summary>
        /// The table presenter is attached before the status text is set, so the count comes from
        /// the new presenter rather than the 0 written by Clear.
        /// </summary>
        public void ShowItems(TableHeaderPresenter headerPresenter, IMainGalleryTablePresenter tablePresenter) {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetTablePresenter(tablePresenter);
            SetDefaultStatusText();
            SetVisible(true);
        }

        /// <summary>
        /// Asks the table to refresh the row for this model. The info panel is refreshed only when
        /// this same model instance is the selected item, since == on interface types compares
        /// references.
        /// </summary>
        public void RefreshSingleItemByData(IMainGalleryItemModel model) {
            tablePresenter?.TryRefreshSingleItemByData(model);
            if (tablePresenter?.SelectedItem == model) {
                infoRevisionsPanel!.RefreshInfoIfVisible();
            }
        }

        /// <summary>
        /// The current type is written first so toggle availability updates. The status label shows
        /// selectionText, or the item count when that is null or empty. Apply stays passive while
        /// the selection is empty.
        /// </summary>
        public void RefreshMultiOperations(MultiOperationType opType, bool isSelectionEmpty = true, string? selectionText = null, IMultiOperationSelectionChecker? dataProvider = null) {
            currentMultiopProp.Value = opType;
            RefreshMultiOpViewsByType(opType);
            if (string.IsNullOrEmpty(selectionText)) {
                SetDefaultStatusText();
            }
            else {
                statusLabel!.text = selectionText;
            }

            applyMultiOpBtn!.SetPassive(isSelectionEmpty);

            // Null when no table presenter is attached; the header then receives the default value
            // of the selection data type.
            var selectionData = tablePresenter?.RefreshMultiOperations(opType, dataProvider);
            headerPresenter?.SetMultiOperationData(opType, selectionData ?? default);
        }

        public void SetNavHistoryAvailability(bool canGoBack, bool canGoForward) {
            backNavButton!.interactable = canGoBack;
            forwardNavButton!.interactable = canGoForward;
        }

        /// <summary>
        /// Stores the provider and immediately redraws the path for the current selection.
        /// </summary>
        public void SetTreeTraceDataProvider(IPathSourceProvider provider) {
            pathSourceProvider = provider;
            TryRefreshTreeTraceData();
        }

        /// <summary>
        /// Picks the path to show. With no provider the trace is cleared. With no selected item the
        /// provider's own path is used. Otherwise the selected item builds its path from the
        /// provider. The controller is told the selection in every case, including null.
        /// </summary>
        private void TryRefreshTreeTraceData() {
            var item = tablePresenter?.SelectedItem;
            if (pathSourceProvider == null) {
                SetPathSource(null);
            }
            else if (item == null) {
                SetPathSource(pathSourceProvider.GetOwnPathSource());
            }
            else {
                SetPathSource(item.GetPathSource(pathSourceProvider));
            }

            treeTraceController.ShowSelectedItem(item);
        }

        /// <summary>
        /// Feeds the evented props. For example, folder "Docs" with an active search shows the
        /// results label; a null or empty name hides it.
        /// </summary>
        public void SetSecondaryContextData(string? currentFolderName, bool isWaitingForAdditionalData) {
            currentFolderNameProp.Value = currentFolderName;
            isWaitingForAdditionalDataProp.Value = isWaitingForAdditionalData;
        }

        /// <summary>
        /// When the search is cleared and the field still holds text, the field is emptied as well,
        /// unless it is focused.
        /// </summary>
        public void SetSearchData(SearchParams? searchData) {
            currentSearchDataProp.Value = searchData;
            if (searchData == null && searchView!.Value != null) {
                TrySetSearchTextFieldValue(null);
            }
        }

        /// <summary>
        /// Both offline elements follow the flag. The tree trace is then told its available width
        /// has changed.
        /// </summary>
        public void SetOffline(bool isOffline) {
            offlineElement!.SetActive(isOffline);
            offlineBg!.SetActive(isOffline);
            treeTraceController.HandleAvailableWidthChanged();
        }

        /// <summary>
        /// Does nothing when no table presenter is attached.
        /// </summary>
        public void TrySelectItemById(NN<IMainGalleryItemId> id) {
            tablePresenter?.TrySelectItemById(id);
        }

        #endregion

        #region Sections

        private void SetNoItemsView(bool active, string? overrideText = null) {
            noItemsHolder!.SetActive(active);
            // A null or empty override falls back to the standard no-items text.
            noItemsLabel!.text = string.IsNullOrEmpty(overrideText) ? UserText.NoItems : overrideText!;
        }

        /// <summary>
        /// The animation is started or stopped together with its holder. The label text is reset on
        /// every call.
        /// </summary>
        private void SetLoadingView(bool active) {
            if (active) loadingAnim!.Play();
            else loadingAnim!.Stop();

            loadingHolder!.SetActive(active);
            loadingLabel!.text = UserText.LoadingFilesList;
        }

        #endregion

        #region Presenters routing

        /// <summary>
        /// Header events are forwarded to the current table presenter and ignored when none is
        /// attached.
        /// </summary>
        private void HeaderPresenter_OnSortingToggled() {
            tablePresenter?.ReSortPresenters();
        }

        private void HeaderPresenter_OnMultiOpSelectionStateClick() {
            tablePresenter?.ToggleCommonMultiSelectionState();
        }

        /// <summary>
        /// A selection change redraws the tree trace path and shows the new item, or null, in the
        /// info panel.
        /// </summary>
        private void TablePresenter_OnSelectedItemChanged() {
            TryRefreshTreeTraceData();
            infoRevisionsPanel!.RefreshSelectedItem(tablePresenter?.SelectedItem);
        }

        private void TablePresenter_OnOpenSelectedItemRequested() {
            var presenter = tablePresenter;
            // The event is raised only when a presenter exists and CreateNN yields a value for its
            // selected item.
            NN<IMainGalleryItemModel>? optionalItem = presenter == null ? null : GeneralHelper.CreateNN<IMainGalleryItemModel>(presenter.SelectedItem);
            if (optionalItem != null) {
                OnOpenItemRequested?.Invoke(optionalItem.Value);
            }
        }

        private void TablePresenter_OnMultiSelectItemsRequested(SearchResultsV1 items, bool state) {
            OnMultiSelectItemsRequested?.Invoke(items, state);
        }

        private void TablePresenter_OnItemsCountChanged() {
            SetDefaultStatusText();
        }

        /// <summary>
        /// Unbinds the old presenter from the shared header view and removes its handlers before
        /// binding the new one. Repeated calls therefore never double-subscribe, and passing null
        /// only detaches.
        /// </summary>
        private void SetHeaderPresenter(TableHeaderPresenter? headerPresenter) {
            if (this.headerPresenter != null) {
                this.headerPresenter.SetView(null);
                this.headerPresenter.OnMultiOpSelectionStateClick -= HeaderPresenter_OnMultiOpSelectionStateClick;
                this.headerPresenter.OnSortingToggled -= HeaderPresenter_OnSortingToggled;
            }

            this.headerPresenter = headerPresenter;
            if (headerPresenter != null) {
                headerPresenter.SetView(headerView!);
                headerPresenter.OnMultiOpSelectionStateClick += HeaderPresenter_OnMultiOpSelectionStateClick;
                headerPresenter.OnSortingToggled += HeaderPresenter_OnSortingToggled;
            }
        }

        /// <summary>
        /// Same detach-then-attach pattern as the header, for the table view and its four events.
        /// </summary>
        private void SetTablePresenter(IMainGalleryTablePresenter? tablePresenter) {
            if (this.tablePresenter != null) {
                this.tablePresenter.SetView(null);
                this.tablePresenter.OnMultiSelectItemsRequested -= TablePresenter_OnMultiSelectItemsRequested;
                this.tablePresenter.OnOpenSelectedItemRequested -= TablePresenter_OnOpenSelectedItemRequested;
                this.tablePresenter.OnSelectedItemChanged -= TablePresenter_OnSelectedItemChanged;
                this.tablePresenter.OnItemsCountChanged -= TablePresenter_OnItemsCountChanged;
            }

            this.tablePresenter = tablePresenter;
            if (tablePresenter != null) {
                tablePresenter.SetView(tableView!);
                tablePresenter.OnMultiSelectItemsRequested += TablePresenter_OnMultiSelectItemsRequested;
                tablePresenter.OnOpenSelectedItemRequested += TablePresenter_OnOpenSelectedItemRequested;
                tablePresenter.OnSelectedItemChanged += TablePresenter_OnSelectedItemChanged;
                tablePresenter.OnItemsCountChanged += TablePresenter_OnItemsCountChanged;
            }
        }

        #endregion

        #region TreeTrace

        /// <summary>
        /// Null clears the tree trace directly. Otherwise the path source draws itself through the
        /// controller.
        /// </summary>
        private void SetPathSource(PathSource? pathSource) {
            if (pathSource == null) {
                treeTrace!.Clear();
                return;
            }

            pathSource.ShowIn(treeTraceController);
        }

        #endregion

        #region Search

        private void SetSearchResultsLabelEnabled(bool enabled) {
            searchingInsideLabel!.gameObject.SetActive(enabled);
            if (enabled) {
                // Formats the label with the current folder name each time it is enabled.
                searchingInsideLabel.text = string.Format(UserText.SearchResultsInFormat, currentFolderNameProp.Value);
            }
        }

        private void SetSearchSubfoldersTglState(bool enabled) {
            searchInSubfoldersTglBtn!.SetState(enabled);
        }
        
        private void SetSearchSubfoldersWarningEnabled(bool enabled) {
            searchWarningLabel!.gameObject.SetActive(enabled);
            if (enabled) {
                searchWarningLabel.text = UserText.SearchInSubfoldersMayTakeAWhile;
            }
        }
        
        /// <summary>
        /// Skipped while the field is focused, so text the user is typing is not overwritten by a
        /// programmatic update.
        /// </summary>
        private void TrySetSearchTextFieldValue(string? value) {
            if (searchView!.IsFocused == false) {
                searchView!.Value = value;
            }
        }

        private void SetStatusLoadingAnimActive(bool active) {
            if (active) statusLoadingAnim!.Play();
            else statusLoadingAnim!.Stop();
            statusLoadingAnimHolder!.SetActive(active);
        }

        #endregion

        #region UI Events routing

        private void RefreshMultiOpViewsByType(MultiOperationType type) {
            var project = LoadedProject.Instance;
            // MAO can be toggled only when no operation is active. Apply and cancel appear only
            // while one is active. The apply label reads Attach for Attach and Done for every
            // other type.
            maoTglBtn!.SetInteractable(type == MultiOperationType.None);
            applyMultiOpBtn!.gameObject.SetActive(type != MultiOperationType.None);
            cancelMultiOpBtn!.gameObject.SetActive(type != MultiOperationType.None);
            applyMultiOpBtnLabel!.text = type == MultiOperationType.Attach ? UserText.Attach : UserText.Done;
            maoTglBtn!.SetState(type == MultiOperationType.MAO);
        }

        private void ApplyMultiOpBtn_OnClick() {
            OnApplyCurrentMultiOpRequested?.Invoke();
        }

        private void CancelMultiOpBtn_OnClick() {
            OnCancelCurrentMultiOpRequested?.Invoke();
        }

        private void ToSheetTglBtn_clickCallback() {
            OnToSheetMultiOpRequested?.Invoke();
        }

        private void MaoTglBtn_clickCallback() {
            OnMAOMultiOpRequested?.Invoke();
        }

        private void ExportTglBtn_clickCallback() {
            OnExportMultiOpRequested?.Invoke();
        }

        private void TreeTraceController_OnElementClick(ITreeTraceElement? element) {
            OnOpenTreeTraceItemRequested?.Invoke(element);
        }

        /// <summary>
        /// Opens the selected item at the chosen revision. It logs an error instead when no
        /// presenter or selected item exists.
        /// </summary>
        private void InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested(NN<IRevisionItem> revision) {
            var presenter = tablePresenter;
            NN<IMainGalleryItemModel>? optionalItem = presenter == null ? null : GeneralHelper.CreateNN<IMainGalleryItemModel>(presenter.SelectedItem);
            if (optionalItem != null) {
                OnOpenItemWithSpecificRevisionRequested?.Invoke(optionalItem.Value, revision);
            }
            else {
                Debug.LogError($"Exception {nameof(InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested)} selected item null");
            }
        }

        /// <summary>
        /// No event is raised when nothing is selected.
        /// </summary>
        private void InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested(bool shouldBeAvailableOffline) {
            var item = tablePresenter?.SelectedItem;
            if (item != null) {
                OnChangeSingleItemAvailableOfflineRequested?.Invoke(item, shouldBeAvailableOffline);
            }
        }

        private void InfoRevisionsPanel_OnOpenAsDoc() {
            var presenter = tablePresenter;
            NN<IMainGalleryItemModel>? optionalItem = presenter == null ? null : GeneralHelper.CreateNN<IMainGalleryItemModel>(presenter.SelectedItem);
            if (optionalItem != null) {
                OnOpenAsDoc?.Invoke(optionalItem.Value);
            }
        }

        private void InfoRevisionsPanel_OnOpenFileFolder() {
            var presenter = tablePresenter;
            NN<IMainGalleryItemModel>? optionalItem = presenter == null ? null : GeneralHelper.CreateNN<IMainGalleryItemModel>(presenter.SelectedItem);
            if (optionalItem != null) {
                OnOpenFileFolder?.Invoke(optionalItem.Value);
            }
        }

        private void HandleErrorActionBtnClick() {
            OnErrorActionRequested?.Invoke();
        }

        private void HandleBackBtnClick() {
            OnHistoryGoBackRequested?.Invoke();
        }

        private void HandleForwardBtnClick() {
            OnHistoryGoForwardRequested?.Invoke();
        }

        private void HandleRefreshBtnClick() {
            OnRefreshRequested?.Invoke();
        }
        
        /// <summary>
        /// Only flips the toggle's own state. The value is read when a search is dispatched.
        /// </summary>
        private void HandleSearchInSubfoldersToggle() {
            searchInSubfoldersTglBtn!.SetState(!searchInSubfoldersTglBtn.IsOn.Value);
        }
        
        private void HandleSearchViewValueChanged() {
            var value = searchView!.Value;
            // The commit button is enabled only for non-empty text.
            commitSearchButton!.interactable = string.IsNullOrEmpty(value) == false;
        }
        
        private void HandleSearchViewCleared() {
            OnClearSearchResultsRequested?.Invoke();
        }
        
        private void HandleCommitSearchBtnClick() {
            DispatchBeginSearchWithCurrentParams();
        }
        
        private void HandleEnterHotkeyOnSearchField() {
            DispatchBeginSearchWithCurrentParams();
        }
        
        /// <summary>
        /// Builds the search from the field text and the subfolder toggle. It is shared by the
        /// commit button and the Enter hotkey.
        /// </summary>
        private void DispatchBeginSearchWithCurrentParams() {
            var searchData = new SearchParams {ValueStr = searchView!.Value, includeSubfolders = searchInSubfoldersTglBtn!.IsOn.Value};
            OnBeginSearchRequested?.Invoke(searchData);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Canvas and table visibility change together. IsActive reads canvas.enabled, so a hidden
        /// view stops counting as an active input consumer.
        /// </summary>
        private void SetVisible(bool value) {
            canvas!.enabled = value;
            tableView!.SetVisible(value);
        }

        private void SetDefaultStatusText() {
            // Shows 0 when no table presenter is attached.
            var itemsCount = tablePresenter?.ItemsCount ?? 0;
            statusLabel!.text = string.Format(UserText.XItemsFormat, itemsCount);
        }

        /// <summary>
        /// Presenters are detached first, so the later status text falls back to 0 items. Then
        /// every section is switched off.
        /// </summary>
        private void Clear() {
            SetHeaderPresenter(null);
            SetTablePresenter(null);
            infoRevisionsPanel!.RefreshSelectedItem(null);
            SetDefaultStatusText();
            SetLoadingView(false);
            SetNoItemsView(false);
            errorMessageComponent!.gameObject.SetActive(false);
        }

        #endregion

        #region Input
        bool IToggleConsumer.IsActive => canvas!.enabled;

        private List<TriggerData>? triggers;
        private BrowserKeysConsumer? browserConsumer;

        private void InitHotkeys() {
            browserConsumer = new BrowserKeysConsumer();
            browserConsumer.HandleBack += HandleBackBtnClick;
            browserConsumer.HandleForward += HandleForwardBtnClick;
            // The Enter trigger fires only if some input field was focused within the last two
            // frames, and then starts a search with the current field values.
            triggers = new List<TriggerData> {
                new TriggerData("Enter - On Gallery Search Field",
                    HandleEnterHotkeyOnSearchField,
                    () => UIHelper.IsSomeInputFieldFocusedLastTwoFrames,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        /// <summary>
        /// Input is offered in a fixed order: table presenter first, then browser back/forward
        /// keys, then hotkey triggers. The table step is skipped when no presenter is attached.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData) {
            tablePresenter?.Consume(inputData);
            browserConsumer!.Consume(inputData);
            Strategy.Consume(inputData, triggers!);
        }

        /// <summary>
        /// Writes a header line, then each consumer's entries in the same order that Consume uses.
        /// </summary>
        void IConsumer.Fill(Input2Log log) {
            log.Add("Main Gallery Mode View");
            tablePresenter?.Fill(log);
            browserConsumer!.Fill(log);
            TriggerData.Fill(log, triggers!, true);
        }
        #endregion
    }
}

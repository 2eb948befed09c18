/*
 * Shows file attachments (images and PDFs) and files from a document store inside an embedded
 * viewer screen, with a toolbar and a revision-history panel. Controller takes an item container,
 * activates it, and shows its current item in a Viewer. It moves between items and follows
 * screen-state changes so the viewer can be restored after leaving it. Each viewer mode derives
 * from BaseViewer, which ties an IViewerItem to the toolbar and the revision table. Image modes
 * load in two stages through BaseImagePresenter. First a file loader resolves a local path, then
 * ImageLoader downloads a texture. Only the result of the most recent loader is shown.
 */
using System;
using UnityEngine;
using aux;
using loader;
using ui5;
using static embedded_viewer.SheetViewer;
using application.logic;
using UnityEngine.UI;
using vim;
using static vim.Marker;
using RevisionStory;
using static embedded_viewer.ImageViewer;
using UnityEngine.Video;

namespace embedded_viewer {
    using Marker = vim.Marker;
    /// <summary>
    /// Turns a path into a Texture2D for the presenter's loader chain. An empty or null path does
    /// no download and reports null straight away.
    /// </summary>
    internal class ImageLoader: ILoader<Texture2D> {
        string path;
        public ImageLoader(string path) {
            this.path = path;
        }
        void ILoader<Texture2D>.Load(Action<Texture2D> loadHandler) {
            if (!string.IsNullOrEmpty(path)) ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Bilinear, (t) => {
                CallCallback(loadHandler, t);
            });
            else CallCallback(loadHandler, null);
        }

        /// <summary>
        /// Whoever receives the texture becomes responsible for it. A texture that is not a
        /// Texture2D, or that has no handler to go to, is released through
        /// TextureCacheExtension.UnUse so it is not left counted as in use. The handler may receive
        /// null, both for an empty path and for a wrong texture type.
        /// </summary>
        void CallCallback(Action<Texture2D> loadHandler, Texture texture) {
            var tex2d = texture as Texture2D;
            if (tex2d == null && texture != null) {
                Debug.LogWarning("Exception: texture is not Texture2D");
                if (texture != null) {
                    TextureCacheExtension.UnUse(texture);
                }
                texture = null;
            }
            if (loadHandler != null) {
                loadHandler(tex2d);
            } else {
                if (texture != null) {
                    TextureCacheExtension.UnUse(texture);
                }
            }
        }
    }

    /// <summary>
    /// Loads one image into a subclass's view and drives a shared loading/error UI through the
    /// ILoadingUI callbacks. lastLoader marks the only loader whose result may reach the view.
    /// Starting a new load replaces it, and AbortLoadingAndClear sets it to null, so results that
    /// arrive late are released instead of shown.
    /// </summary>
    abstract public class BaseImagePresenter: ILoadingUI
    {
        /// <summary>
        /// Set in SetView after LoadedPath, so listeners reading LoadedPath on change see the
        /// matching value.
        /// </summary>
        public IEventedProperty<bool> HasContent = new EventedProperty<bool>();
        BaseImagePresenterUI ui;
        GameObject imageContainer => ui.imageContainer;
        GameObject loadingContainer => ui.loadingContainer;
        LoadingAndErrorsUI loadingHandler => ui.loadingHandler;

        public string LoadedPath { get; private set; }

        /// <summary>
        /// The view starts with the loading container visible and in its loading state, until the
        /// first SetView.
        /// </summary>
        public BaseImagePresenter(BaseImagePresenterUI ui) {
            this.ui = ui;
            ToggleContainers(false);
            loadingHandler.ShowLoadingState();
        }
        /// <summary>
        /// First stage: AttachmentFileLoader resolves the attachment to a FileLoadResult. setImg
        /// then runs the second stage, LoadImgByPath, which downloads the texture.
        /// </summary>
        public void Load(MarkerAttach attach, IImageSuccessHandler successHandler) {
            var dataLoadable = new AttachmentFileLoader(attach);
            Action<FileLoadResult> setImg = (FileLoadResult path) => LoadImgByPath(path, successHandler);
            ILoaderProcess loader = GetImgLoader(setImg, dataLoadable);
            StartLoadingProcessOrShowError(loader);
        }

        /// <summary>
        /// Same two-stage flow for a versioned store file. LoaderAdapter2Simple narrows the
        /// versioned loader to the plain ICdeFileResult form and is also given successHandler.
        /// </summary>
        public void LoadCde(ILoader<ICdeFileWithVersionResult> loadable, IVersionImgHandler successHandler, NN<ICde> cdeType) {
            ILoader<ICdeFileResult> loadable2 = new LoaderAdapter2Simple(loadable, successHandler);
            Action<FileLoadResult> setImg = (FileLoadResult path) => LoadImgByPath(path, successHandler);
            ILoaderProcess loader = GetImgLoader(setImg, loadable2, cdeType.nn);
            StartLoadingProcessOrShowError(loader);
        }

        ILoaderProcess lastLoader = null;
        /// <summary>
        /// Setting lastLoader to null makes every loader still running non-current. Their image
        /// results then go to the release branch of ExecuteIfCurrentLoader.
        /// </summary>
        public void AbortLoadingAndClear() {
            SetView(null, null);
            this.lastLoader = null;
        }

        void Load(ILoader<ICdeFileResult> loadable, IImageSuccessHandler successHandler) {
            Action<FileLoadResult> setImg = (FileLoadResult path) => LoadImgByPath(path, successHandler);
            ILoaderProcess loader = GetImgLoader(setImg, loadable);
            StartLoadingProcessOrShowError(loader);
        }

        /// <summary>
        /// The texture loader started here becomes lastLoader in place of the file loader that
        /// called this method. Its result is shown only while it is still current. Otherwise the
        /// texture is released. Example: load A reaches this stage, then load B starts. When A's
        /// texture arrives, lastLoader is B's loader, so A's texture is released through UnUse.
        /// </summary>
        void LoadImgByPath(FileLoadResult fileres, IImageSuccessHandler successHandler) {
            ILoader<Texture2D> imageLoader = new ImageLoader(fileres.path.nn);
            var la = new LoaderAdaper<Texture2D>(imageLoader);
            la.OnResult += (res) => {
                ExecuteIfCurrentLoader(la, () => {
                    HandleLoadedImageFromPath(fileres, res, successHandler);
                }, () => {
                    TextureCacheExtension.UnUse(res);
                });
            };
            StartLoadingProcessOrShowError(la);
        }

        /// <summary>
        /// CdeHelper receives this presenter as the ILoadingUI for error and offline states, and a
        /// delegate that reads lastLoader at call time rather than its current value.
        /// </summary>
        ILoaderProcess GetImgLoader(Action<FileLoadResult> setImg, ILoader<ICdeFileResult> loadable, ICde cdeType = null)
        {
            return CdeHelper.GetFileLoader(setImg, loadable, cdeType, this, () => lastLoader);
        }

        /// <summary>
        /// A null loader leaves the view cleared, with no current loader and an "Invalid loader"
        /// error shown.
        /// </summary>
        void StartLoadingProcessOrShowError(ILoaderProcess loader) {
            if (loader != null) ClearViewAndStartLoader(loader);
            else {
                Debug.LogWarning("Exception: could not start img loading");
                AbortLoadingAndClear();
                loadingHandler.ShowUnexpectedError("Invalid loader");
            }
        }
        /// <summary>
        /// The order matters. The view is cleared, which makes the loading container visible,
        /// before the loading state is shown in it.
        /// </summary>
        void ClearViewAndStartLoader(ILoaderProcess loader) {
            SetView(null, null);
            loadingHandler.ShowLoadingState();
            StartLoader(loader);
        }
        /// <summary>
        /// lastLoader is assigned before Load. A loader that reports its result synchronously
        /// inside Load therefore still passes the current-loader check.
        /// </summary>
        void StartLoader(ILoaderProcess loader) {
            lastLoader = loader;
            if (lastLoader != null) {
                lastLoader.Load();
            }
        }
        /// <summary>
        /// With an earlier result available (loadResP has a value), the image is shown from it at
        /// once and no offline UI appears. Only without one is the offline state shown with a
        /// retry.
        /// </summary>
        void ILoadingUI.HandleOffline(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler) {
            var cacheLoadAction = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
            if (cacheLoadAction != null) {
                cacheLoadAction();
                return;
            }
            loadingHandler.ShowOffline(retry, null);
        }

        /// <summary>
        /// Returns null when there is no result to fall back on. Callers use null to mean no cache
        /// option.
        /// </summary>
        static Action LoadFromCacheAction(FileLoadResult? loadRes, Action<FileLoadResult> setImg) {
            if (loadRes.HasValue) return () => setImg?.Invoke(loadRes.Value);
            return null;
        }

        void ILoadingUI.ShowLoadingState() {
            loadingHandler.ShowLoadingState();
        }
        /// <summary>
        /// For login, access and server errors the cache fallback does not run by itself. It is
        /// handed to loadingHandler as an extra option, and it is null when loadResP is empty.
        /// </summary>
        void ILoadingUI.HandleNoLogin(NN<ICde> cde, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler) {
            loadingHandler.ShowLogin(cde, login, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }
        void ILoadingUI.HandleNoAccess(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler) {
            loadingHandler.ShowNoAccess(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }
        void ILoadingUI.HandleServerError(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler) {
            loadingHandler.ShowServerError(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }

        void ILoadingUI.HandleBodyNull() {
            loadingHandler.ShowBodyNull();
        }

        void ILoadingUI.HandleUnexpectedError(string extraReason) {
            loadingHandler.ShowUnexpectedError(extraReason);
        }

        /// <summary>
        /// A null texture still goes through SetView, so the previous image is cleared and
        /// LoadedPath becomes null. The success handler fires only for a non-null texture.
        /// </summary>
        protected void HandleLoadedImageFromPath(FileLoadResult fileres, Texture2D res, IImageSuccessHandler successHandler) {
            if (res == null) {
                Debug.LogWarning("Exception: [HandleLoadedImageFromPath] loaded null image");
                loadingHandler.ShowUnexpectedError("Could not load image");
            }
            SetView(res, fileres.path.nn);

            if (res != null && successHandler != null) {
                successHandler.FireReady(fileres);
            }
        }

        /// <summary>
        /// Compares by reference, so only the exact loader object stored in lastLoader counts as
        /// current.
        /// </summary>
        void ExecuteIfCurrentLoader(ILoaderProcess loader, Action act, Action actIfNotCurrent = null) {
            if (lastLoader == loader) {
                if (act != null) act();
            } else {
                if (actIfNotCurrent != null) actIfNotCurrent();
            }
        }

        /// <summary>
        /// The subclass's SetCurrentTexture decides whether an image is now shown. LoadedPath, the
        /// visible container and HasContent all follow that answer, not whether img is null.
        /// </summary>
        void SetView(Texture2D img, string path)
        {
            var hasImage = SetCurrentTexture(img);
            LoadedPath = hasImage ? path : null;
            ToggleContainers(hasImage);
            HasContent.Value = hasImage;
        }

        /// <summary>
        /// Exactly one of the two containers is active at a time.
        /// </summary>
        void ToggleContainers(bool hasImage) {
            this.imageContainer.SetActive(hasImage);
            this.loadingContainer.SetActive(!hasImage);
        }

        protected abstract bool SetCurrentTexture(Texture2D img);
    }

    /// <summary>
    /// Scene references a presenter reads through its ui field. All three must be assigned before a
    /// presenter is built, because the constructor already uses the containers and loadingHandler.
    /// </summary>
    public class BaseImagePresenterUI: MonoBehaviour
    {
        [SerializeField] public GameObject imageContainer;
        [SerializeField] public GameObject loadingContainer;
        [SerializeField] public LoadingAndErrorsUI loadingHandler;
    }
    /// <summary>
    /// Adds a refresh button and revision double-click handling to BaseViewer, for image items.
    /// </summary>
    abstract public class BaseImageViewer: BaseViewer<IImageViewerItem>
    {
        protected BaseImageViewer(IImageViewerItem item, IRevisionStoryTable revisions, bool tryOpenRevisionsPanel = false) : base(item, revisions, tryOpenRevisionsPanel)
        {
            // The refresh button is wired only when the item can select its last version.
            // Otherwise toolbarConnection.refresh is left as BaseViewer set it.
            var toLastVersion = GeneralHelper.CreateNN<ICanSelectMyLastVersion>(item.CanSelectLastVersion());
            if (toLastVersion != null) {
                toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(toLastVersion.Value));
            }
        }
        /// <summary>
        /// When the item is known to be on its latest version (true, not false or null), the last
        /// version is selected again before reloading, so a newer version replaces it. When an
        /// older revision is shown, or the answer is still unknown, the same revision is reloaded
        /// and the revision table refreshed.
        /// </summary>
        protected void HandleRefresh(NN<ICanSelectMyLastVersion> toLastVersion) {
            var m = item.IsLatestVersionProp().Value;
            if (m != null && m.Value) toLastVersion.nn.SelectLastVersion();
            OpenItem(refreshRevisionsTable: true, Operation.Refresh);
        }
        /// <summary>
        /// The table is not refreshed here, because only the selection changes.
        /// </summary>
        protected override void Revisions_OnRevisionDoubleClicked(NN<IRevision> clickedRevision)
        {
            NN<IRevisionItem> revisionItem = clickedRevision.nn.GetRevisionItem();
            item.SelectRevision(revisionItem);
            OpenItem(refreshRevisionsTable: false, Operation.RevisionDoubleClick);
        }

    }

    /// <summary>
    /// Holds the item and the revision table for one viewer mode and feeds the toolbar connection.
    /// Revision data is fetched lazily. revisionsHasActualInfo records whether the table already
    /// holds data for the current item, and refreshing is deferred while the panel is hidden.
    /// </summary>
    abstract public class BaseViewer<T>: IMode
        where T : IViewerItem
    {
        protected DependentUI.Connection toolbarConnection;
        protected readonly T item;
        protected readonly RevisionStory.IRevisionStoryTable revisions;
        EventedProperty<bool> IsRevisionsPanelVisible;
        EventedProperty<bool> refreshVisible;
        bool revisionsHasActualInfo;

        bool IMode.IsVisible => true;

        DependentUI.Connection IMode.ToolbarConnection => toolbarConnection;
        bool IMode.IsRevisionPanelOpened => IsRevisionsPanelVisible.Value;

        protected BaseViewer(T item, IRevisionStoryTable revisions, bool tryOpenRevisionsPanel = false)
        {
            this.item = item;
            this.revisions = revisions;
            // The panel starts open only when requested and when the item supports revisions.
            IsRevisionsPanelVisible = new EventedProperty<bool>(tryOpenRevisionsPanel && item.SupportsRevisions);
            toolbarConnection = new DependentUI.Connection();
            toolbarConnection.text = item.GetNameProp();
            toolbarConnection.revisionsPanelVisible = IsRevisionsPanelVisible;
            toolbarConnection.revisions = new IconToggleButtonConnection(new EventedProperty<bool>(item.SupportsRevisions), IsRevisionsPanelVisible, HandleRevisionsClick);
            toolbarConnection.makeAvaliableOffline = this.item.makeAvaliableOfflineConnection();
            toolbarConnection.isLatestRevision = item.IsLatestVersionProp();
            toolbarConnection.isOffline = item.IsOfflineProp();
            toolbarConnection.offlineSyncDate = item.OfflineSyncDateProp();
            toolbarConnection.showInCdeGallery = item.GetShowInCdeGalleryConnection();
            toolbarConnection.export = item.GetExportConnection();
        }
        /// <summary>
        /// OpenItem runs before the panel-visibility handler is attached, so its own refresh
        /// decision is not repeated by that handler.
        /// </summary>
        void IMode.Activate()
        {
            OpenItem(refreshRevisionsTable: true, Operation.Activate);
            IsRevisionsPanelVisible.OnChanged += IsRevisionsPanelVisible_OnChanged;
        }
        /// <summary>
        /// Clears the revision table and its selection so the next mode starts from an empty table.
        /// </summary>
        public virtual void Close()
        {
            Unsubscribe();
            item.Close();
            revisions.Refresh(null);
            revisions.SelectRevision(null);
        }
        /// <summary>
        /// Requesting a table refresh always marks the data stale. It is reloaded now only if the
        /// panel is visible. Otherwise IsRevisionsPanelVisible_OnChanged loads it when the panel is
        /// next opened. The table selection follows the item's HistoryID before the subclass loads
        /// content.
        /// </summary>
        protected void OpenItem(bool refreshRevisionsTable, Operation op)
        {
            if (refreshRevisionsTable)
            {
                revisionsHasActualInfo = false;
                if (IsRevisionsPanelVisible.Value)
                    RefreshRevisions(item);
            }
            revisions.SelectRevision(item.HistoryID.Value);
            Load(op);
        }

        /// <summary>
        /// Loads revisions only on opening, and only once per stale period, because
        /// RefreshRevisions sets revisionsHasActualInfo.
        /// </summary>
        void IsRevisionsPanelVisible_OnChanged(bool visible)
        {
            if (visible && !revisionsHasActualInfo)
                RefreshRevisions(item);
        }
        /// <summary>
        /// Calls Unsubscribe first so repeated calls never attach the handlers twice.
        /// </summary>
        protected virtual void Subscribe()
        {
            Unsubscribe();
            item.HistoryID.SetHandlerAndRefresh(HandleIdChanged);
            item.HistoryIDAux.SetHandlerAndRefresh (HandleAuxIdChanged);
            revisions.OnRevisionDoubleClicked += Revisions_OnRevisionDoubleClicked;
        }
        /// <summary>
        /// Also clears the toggled main and aux revisions in the table, not just the handlers.
        /// </summary>
        protected virtual void Unsubscribe()
        {
            item.HistoryID.OnChanged -= HandleIdChanged;
            revisions.ToggleRevision(null);
            item.HistoryIDAux.OnChanged -= HandleAuxIdChanged;
            revisions.ToggleAuxRevision(null);
            revisions.OnRevisionDoubleClicked -= Revisions_OnRevisionDoubleClicked;
        }
        void HandleAuxIdChanged(string id) {
            revisions.ToggleAuxRevision(id);
        }
        void HandleIdChanged(string id)
        {
            revisions.ToggleRevision(id);
        }
        /// <summary>
        /// The toggle exists only for items that support revisions. A click otherwise is logged as
        /// an error and ignored.
        /// </summary>
        void HandleRevisionsClick()
        {
            if (item.SupportsRevisions)
            {
                IsRevisionsPanelVisible.Value = !IsRevisionsPanelVisible.Value;
            }
            else Debug.LogError("Exception: HandleRevisionsClick");
        }

        protected abstract void Load(Operation op);
        /// <summary>
        /// Each refresh asks the item for a new revisions holder instead of reusing an earlier one.
        /// </summary>
        void RefreshRevisions(T item)
        {
            revisionsHasActualInfo = true;
            revisions.Refresh(item.CreateNewRevisionsHolder());
        }

        protected abstract void Revisions_OnRevisionDoubleClicked(NN<IRevision> revision);
    }


    public class EmbeddedVectorSheetViewerMode
    {
    }
    /// <summary>
    /// Adapts an ICdeFile to the viewer-item interfaces. Name, export, gallery and offline toggle
    /// come from the file, and the "is latest version" flag is rechecked each time the selected
    /// version changes.
    /// </summary>
    public class CdeViewerItemBase: IViewerItem, ICanSelectMyLastVersion, ICanSelectMyLastVersionSheet {
        readonly EventedProperty<string> nameProp;
        /// <summary>
        /// Private and readonly, and this class never assigns it a value, so the aux history id
        /// stays null for these items.
        /// </summary>
        readonly EventedProperty<string> auxId = new EventedProperty<string>(null);
        readonly EventedProperty<bool?> IsLatestRevisionProp;
        readonly IconButtonConnection exportConnection;
        readonly IconButtonConnection showInGalleryConnection;
        readonly IconToggleButtonConnection makeAvaliableOfflineConnection;

        ICdeFile cdeFile;

        public CdeViewerItemBase(ICdeFile cdeFile) {
            this.cdeFile = cdeFile;
            this.nameProp = new EventedProperty<string>();
            this.IsLatestRevisionProp = new EventedProperty<bool?>(null);
            {
                // The export module is built once and only its connection is kept. It reads the
                // file path and the name property, so the name set later by RefreshRevisionValues
                // reaches it.
                IExportModule export = new ExportIsCopyModule(TypeHelper.TRUE_PROP, cdeFile.FilePath, nameProp);
                export.SetStat(StatActionType.Go);
                this.exportConnection = export.conection;
            }
            this.showInGalleryConnection = new IconButtonConnection(ShowInCdeGallery);
            // Fills the name and starts the latest-version check for the version the file has when
            // the item is built.
            this.makeAvaliableOfflineConnection = new IconToggleButtonConnection(TypeHelper.CreateTrueProp(), TypeHelper.CreateTrueProp(), cdeFile.isMAO, HandleMaoToggle);
            RefreshRevisionValues();
        }

        protected CdeFileLink GetCdeLink() {
            return cdeFile.GetCdeLink();
        }

        /// <summary>
        /// Name and latest flag are recomputed only when the file accepts the revision.
        /// </summary>
        protected bool SelectRevisionInternal(IRevisionItem revisionItem) {
            bool done = cdeFile.SelectVersion(revisionItem);
            if (done) RefreshRevisionValues();
            return done;
        }
        void ICanSelectMyLastVersion.SelectLastVersion() {
            SelectLastVersion();
        }
        /// <summary>
        /// Sheet variant: the page count is reset to null and resultPageIndex is left unchanged.
        /// </summary>
        void ICanSelectMyLastVersionSheet.SelectLastVersion(ref int? resultPagesCount, ref int resultPageIndex) {
            resultPagesCount = null;
            SelectLastVersion();
        }
        void SelectLastVersion() {
            cdeFile.SelectLastVersion();
            RefreshRevisionValues();
        }

        protected IGetEventedProperty<string> FilePath => cdeFile.FilePath;
        protected void LoadVectorSheetIn(SheetLoadInPresenterData2 data) {
            cdeFile.LoadVectorSheetIn(data);
        }

        protected void LoadImageIn(BaseImagePresenter presenter) {
            cdeFile.LoadImageIn(presenter);
        }

        IGetEventedProperty<string> IViewerItem.HistoryIDAux => auxId;
        bool IViewerItem.SupportsRevisions => true;
        IGetEventedProperty<string> IViewerItem.HistoryID => cdeFile.HistoryID;

        /// <summary>
        /// Dropping the token makes any latest-version check still pending be ignored when it
        /// answers.
        /// </summary>
        void IViewerItem.Close() {
            requestIsLatest_Token = null;
        }
        IGetEventedProperty<string> IViewerItem.GetNameProp() {
            return nameProp;
        }

        IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp() {
            return IsLatestRevisionProp;
        }
        IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection() {
            return showInGalleryConnection;
        }
        void ShowInCdeGallery() {
            cdeFile.ShowInCdeGallery();
        }
        IGetEventedProperty<bool> IViewerItem.IsOfflineProp() {
            return cdeFile.IsOfflineProp();
        }
        IGetEventedProperty<System.DateTime?> IViewerItem.OfflineSyncDateProp() {
            return cdeFile.OfflineSyncDateProp();
        }

        IRevisionsHolder IViewerItem.CreateNewRevisionsHolder() {
            return cdeFile.CreateNewRevisionsHolder();
        }

        void RefreshRevisionValues() {
            this.nameProp.Value = cdeFile.Name;
            ICheckerIsVersionLast isLast = cdeFile.CreateVersionIsLastChecker();
            CheckIsVersionLast(isLast);
        }

        /// <summary>
        /// The flag is null (unknown) while a check runs. Each check gets its own token, and an
        /// answer counts only if its token is still the latest. Example: version A starts check t1,
        /// then version B starts t2. If t1 answers after t2 started, requestIsLatest_Token is t2,
        /// so A's answer is dropped.
        /// </summary>
        void CheckIsVersionLast(ICheckerIsVersionLast checker) {
            this.IsLatestRevisionProp.Value = null;
            var token = new object();
            this.requestIsLatest_Token = token;
            checker.Check((bool? val) => HandleIsLatestDetermined(token, val));
        }
        object requestIsLatest_Token;
        void HandleIsLatestDetermined(object token, bool? isLatest) {
            if (token == requestIsLatest_Token) IsLatestRevisionProp.Value = isLatest;
        }
        void HandleMaoToggle() {
            cdeFile.HandleMaoToggle();
        }

        IIconButtonConnection IViewerItem.GetExportConnection() {
            return exportConnection;
        }

        IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection() {
            return makeAvaliableOfflineConnection;
        }
    }

    /// <summary>
    /// Mode with nothing to show: not visible, no toolbar and no revision panel. Activate and Close
    /// do nothing.
    /// </summary>
    class MinimizedMode : IMode
    {
        void IMode.Activate() {
        }
        void IMode.Close() {
        }

        bool IMode.IsVisible => false;
        DependentUI.Connection IMode.ToolbarConnection => null;
        bool IMode.IsRevisionPanelOpened => false;
    }

    /// <summary>
    /// Runs the embedded viewer screen. It owns the current item container and keeps the previous
    /// one in lastItems. The viewer can therefore be shown again with the same items when the app
    /// returns to its screen state.
    /// </summary>
    public class Controller
    {
        public static Controller Instance => LSingleton<Controller>.Instance;
        public IEventedProperty<bool> IsViewingDocsProp => IsViewingDocs;
        public IEventedProperty<bool> IsViewingIssueAttachesProp => IsViewingIssueAttaches;
        ScreensEnum thisState = ScreensEnum.EMBEDDED_VIEWER;

        EventedProperty<bool> IsViewingDocs = new EventedProperty<bool>();
        EventedProperty<bool> IsViewingIssueAttaches = new EventedProperty<bool>();

        Viewer viewer;
        IItemsContainer currentItems;
        IItemsContainer lastItems;
        IState exitToState;

        /// <summary>
        /// The viewer is built from the EmbeddedViewerUI singleton. Next, Previous and Exit come
        /// from viewer events, and screen changes arrive through ProcessStateChanging.
        /// </summary>
        public Controller() {
            viewer = new Viewer(Singleton<EmbeddedViewerUI>.Instance);
            viewer.OnNext += Next;
            viewer.OnPrevious += Previous;
            viewer.OnExit += Exit;

            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        /// <summary>
        /// The screen state is switched before the items are shown. If no item can be shown the
        /// viewer exits at once.
        /// </summary>
        public void Show(IItemsContainer items, IState exitToState) {
            this.exitToState = exitToState;
            SetThisState();
            if (!SetCurrentItemsAndShow(items)) {
                Debug.LogError("Exception: ViewerController could not show item");
                Exit();
            }
        }

        /// <summary>
        /// The old container is detached and deactivated before the new one is activated, so at
        /// most one container is subscribed at a time. Both viewing flags are false when nothing
        /// was shown. Otherwise exactly one of them is true, depending on IsIssueItems.
        /// </summary>
        bool SetCurrentItemsAndShow(IItemsContainer items) {
            if (currentItems != null) {
                currentItems.OnContextChanged -= HandleChanged;
                currentItems.Deactivate();
            }
            lastItems = currentItems;
            currentItems = items;
            if (currentItems != null) {
                currentItems.Activate();
                currentItems.OnContextChanged += HandleChanged;
            }

            var showed = ShowItems(currentItems);
            IsViewingIssueAttaches.Value = showed && currentItems?.IsIssueItems() == true;
            IsViewingDocs.Value = showed && currentItems?.IsIssueItems() == false;
            return showed;
        }

        /// <summary>
        /// An explicit exit state wins. Without one, for example after a return through
        /// ProcessStateChanging, the previous feature state is restored.
        /// </summary>
        void Exit() {
            if (exitToState != null) {
                exitToState.Go();
                return;
            }
            Singleton<FeaturesController>.Instance.RevertState();
        }

        void HandleChanged() {
            RefreshCurrentTextAndArrows();
        }

        void RefreshCurrentTextAndArrows() {
            if (currentItems != null) {
                currentItems.GetCurrentIndex(out var data);
                viewer.RefreshNumbers(data);
                currentItems.GetNextPreviousState(out var nextPrevData);
                viewer.RefreshNextPrevious(nextPrevData);
            }
        }

        /// <summary>
        /// Returns true only when the container has a current item. Counter and arrows are
        /// refreshed before ShowIn, and the viewer is closed when there is nothing to show.
        /// </summary>
        bool ShowItems(IItemsContainer items) {
            bool abortedOrEmpty = false;

            if (items != null) {
                var item = items.GetCurrent();
                if (item != null) {
                    RefreshCurrentTextAndArrows();
                    item.ShowIn(viewer);
                    abortedOrEmpty = true;
                }
            }

            if (!abortedOrEmpty) viewer.Close();
            return abortedOrEmpty;
        }

        /// <summary>
        /// Moves the container's position and shows its new current item. The return value of
        /// ShowItems is not checked here, so an empty position closes the viewer without calling
        /// Exit.
        /// </summary>
        void Next() {
            if (currentItems != null) {
                currentItems.GoNext();
                ShowItems(currentItems);
            }
        }

        void Previous() {
            if (currentItems != null) {
                currentItems.GoPrevious();
                ShowItems(currentItems);
            }
        }
        /// <summary>
        /// The handler is detached around the assignment. If setting CurrentState raises
        /// CurrentStateChanged, ProcessStateChanging is not entered for it. With currentItems not
        /// yet set, it would otherwise call Show with lastItems.
        /// </summary>
        void SetThisState() {
            var f = Singleton<FeaturesController>.Instance;
            f.CurrentStateChanged -= ProcessStateChanging;
            f.CurrentState = thisState;
            f.CurrentStateChanged += ProcessStateChanging;
        }

        /// <summary>
        /// Message and modal boxes sit over the viewer and leave its items untouched. Items are
        /// switched only when "has items" and "target is the viewer" disagree. Example: leaving
        /// with container X makes lastItems X and currentItems null. Returning calls Show(X), which
        /// makes currentItems X again and lastItems null.
        /// </summary>
        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            var toViewer = to == thisState;
            if ((currentItems != null) != toViewer)
            {
                if (toViewer)
                {
                    this.Show(lastItems, exitToState: null);
                }
                else
                {
                    this.SetCurrentItemsAndShow(null);
                }
            }
        }

    }

    static public class EmbeddedAttachmentsFactory {

        /// <summary>
        /// The image check comes first, so an attachment passing both checks opens as an image.
        /// Null means no embedded viewer exists for this attachment.
        /// </summary>
        static public IAttachmentViewerCaller TryGetAttachment(MarkerAttach nAttachment) {
            if (CheckIsImage(nAttachment.comment)) return new ImageAttachmentViewerItem(ImageAttachConfig.CreateSimple(nAttachment));
            if (CheckIsPdf(nAttachment.comment)) return new PdfAttachmentViewerItem(nAttachment);
            return null;
        }

        /// <summary>
        /// True when the MIME type matches any supported image type through MarkersHelper.IsTypeOf.
        /// A null comment gives false.
        /// </summary>
        public static bool CheckIsImage(Marker.AttachmentComment attach){
            return attach != null && SerializedDataHolder.SupportedImageFiles.Exists(sp => MarkersHelper.IsTypeOf(attach, sp.mimeType));
        }
        /// <summary>
        /// Unlike CheckIsImage, this is an exact, case-sensitive string comparison with the Mime
        /// entry the code takes as the PDF type.
        /// </summary>
        public static bool CheckIsPdf(Marker.AttachmentComment attach) {
            if (attach != null) {
                string pdfMime = Marker.BaseAttachmentComment.Mime[3];
                return attach.MimeType == pdfMime;
            }
            return false;
        }
    }

    /// <summary>
    /// Scene references for the embedded viewer screen, grouped by mode: general toolbars and
    /// revision table, sheet, flat image and 360 image. Each image mode has its own
    /// BaseImagePresenterUI.
    /// </summary>
    public class EmbeddedViewerUI : Screen5
    {
        [Header("general")]
        [SerializeField] public GestureSystem gestureSystem;
        [SerializeField] public IndependentUI independent;
        [SerializeField] public DependentUI modeDependentToolbars;
        [SerializeField] public GameObject revisionHistoryContent;
        [SerializeField] public RevisionsStoryTable revisionStoryTablePrefab;

        [Header("sheet")]
        [SerializeField] public Transform sheetPresenterParent;
        [SerializeField] public AnySheetPresenterUI sheetPresenterPrefab;
        [SerializeField] public SheetViewer.ModeData sheetModeData;

        [Header("img")]
        [SerializeField] public BaseImagePresenterUI imageBaseUI;
        [SerializeField] public Image img;
        [SerializeField] public ImageGestureHandler5 imgGestureHandler;
        [SerializeField] public ImageViewer.ModeData imgModeData;

        [Header("img 360")]
        [SerializeField] public BaseImagePresenterUI image360BaseUI;
        [SerializeField] public RectTransform rawImage360Container;
        [SerializeField] public UnityEngine.UI.RawImage img360;
        [SerializeField] public view360.View360GestureHandler img360GestureHandler;
        [SerializeField] public Image360Viewer.ModeData img360ModeData;

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            // НЕ СОЗДАВАТЬ РОДИТЕЛЬСКИЙ ВЫЗОВ
        }
        /// <summary>
        /// Only the mode-dependent toolbars need explicit initialisation here.
        /// </summary>
        public void Init() {
            this.modeDependentToolbars.Init();
        }
    }
}

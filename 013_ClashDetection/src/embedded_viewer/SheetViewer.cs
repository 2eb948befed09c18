/*
 * Shows sheet documents inside the embedded viewer, with page navigation, zoom, revisions and
 * toolbar actions. The document can come from one of three item kinds: a marker attachment, a CDE
 * file, or a 2D sheet revision. Each kind implements ISheetViewerItem, and the viewer asks it to
 * load the current page into a shared presenter. The viewer keeps the current page index and page
 * count in evented properties that feed a pages module and the sheet toolbar. Revision changes
 * pass the count and index by ref so the item can reset them, and the viewer then reopens the
 * item. Presenter content and position events keep the gesture system and the page index in step,
 * and Close undoes these.
 */
namespace embedded_viewer
{
    using aux;
    using loader;
    using RTLTMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class SheetViewer : BaseViewer<ISheetViewerItem>, ISheetPositionReciever
    {
        /// <summary>
        /// Item for a sheet attached to a marker. After the first successful load it remembers the
        /// loaded file path, which later loads and the export module reuse.
        /// </summary>
        public class AttachmentSheetViewerItem : AttachmentViewerItemBase, ISheetViewerItem, IViewerItem
        {
            private readonly SheetModeInput<MarkerAttach> input;
            private readonly IconButtonConnection exportConnection;
            private readonly EventedProperty<string> loadedFilePathProp = new EventedProperty<string>();


            public AttachmentSheetViewerItem(SheetModeInput<MarkerAttach> input) : base(input.data)
            {
                this.input = input;
                // Export is built on the cached loaded path and the name property, so it only has
                // a file to work with once a load has stored that path.
                IExportModule export = new ExportIsCopyModule(TypeHelper.TRUE_PROP, loadedFilePathProp, nameProp);
                exportConnection = export.conection;
            }


            int ISheetViewerItem.GetInitPageIndex()
            {
                return input.page.index;
            }


            void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 data)
            {
                // The page index comes from the request, while the rotation is always the one
                // stored with the attachment's page.
                Page page = new Page(data.pageIndex, input.page.rotation);

                string loadedPath = loadedFilePathProp.Value;

                var canUsePath = GeneralHelper.CreateNN(loadedPath);

                // The cached file is used only when one exists and the caller allows it, as page
                // navigation does. Otherwise the attachment is loaded again, and RefreshFilePath
                // is registered so the cache gets filled on success.
                if (canUsePath.HasValue && data.tryUseLoadedFilePath)
                {
                    var input = new SheetLoadInputG<NN<string>>(canUsePath.Value, data.useMulipagedViewer, page, data.tryLoadFirstPage, data.handler);
                    data.presenter.LoadVector(input);
                }
                else
                {
                    data.handler.AddSuccessHandler(RefreshFilePath);

                    var input = new SheetLoadInputG<MarkerAttach>(attach, data.useMulipagedViewer, page, data.tryLoadFirstPage, data.handler);
                    data.presenter.LoadVector(input);
                }
            }


            private void RefreshFilePath(SheetFileLoadResult obj)
            {
                loadedFilePathProp.Value = obj.file.path.nn;
            }


            IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
            {
                return TypeHelper.TRUE_PROP;
            }


            /// <summary>
            /// Attachments have no revisions, so the page count and index passed in are left as
            /// they are.
            /// </summary>
            void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? currentPagesCount, ref int currentPageIndex)
            {
                //won't affect
            }


            /// <summary>
            /// An attachment is never offered the turn-into-2D action.
            /// </summary>
            bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
            {
                cdeLink = null;
                loadedPathProp = null;
                return false;
            }


            public override IIconButtonConnection GetExportConnection()
            {
                return exportConnection;
            }


            void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
            {
                //non
            }


            ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
            {
                return null;
            }


            IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
            {
                return null;
            }
        }


        /// <summary>
        /// Item for a CDE file opened at a given page. Loading and revision switching are delegated
        /// to the CDE base class.
        /// </summary>
        public class CdeSheetViewerItem : CdeViewerItemBase, ISheetViewerItem, IViewerItem
        {
            private readonly Page initPage;


            public CdeSheetViewerItem(ICdeFile cdeFile, Page initPage) : base(cdeFile)
            {
                this.initPage = initPage;
            }


            void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 data)
            {
                // The initial page's rotation is applied whatever page index is requested.
                var data2 = data.Convert(initPage.rotation);
                LoadVectorSheetIn(data2);
            }


            IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
            {
                return TypeHelper.TRUE_PROP;
            }


            void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? pagesCount, ref int pageIndex)
            {
                bool result = SelectRevisionInternal(revisionItem.nn);

                if (result)
                {
                    // After a successful revision switch the page count is cleared, and the next
                    // successful load sets it again through HandleSheetLoaded.
                    pagesCount = null; //will do by load vector
                }
            }


            int ISheetViewerItem.GetInitPageIndex()
            {
                return initPage.index;
            }


            bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
            {
                var link = GetCdeLink();
                cdeLink = link;
                loadedPathProp = FilePath;
                // Returns true when the CDE link is not tied to a sheet. The viewer then offers
                // the turn-into-2D button, with FilePath telling it what was loaded.
                return !SheetsHelper.IsConnectedToSheet(link);
            }


            void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
            {
                //non
            }


            ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
            {
                // Returning itself makes the viewer create a refresh button that selects the
                // newest version.
                return this; //ask to select head
            }


            IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
            {
                return null;
            }
        }

        /// <summary>
        /// Item for one revision of a 2D sheet in the project. Name, history ID and the
        /// latest-version flag are recomputed whenever the selected revision changes.
        /// </summary>
        public class Sheet2dViewerItem : ISheetViewerItem, IViewerItem, ICanSelectMyLastVersionSheet
        {
            private readonly SheetRevision data;
            private readonly EventedProperty<string> historyAuxId;
            private readonly EventedProperty<string> historyId;
            private readonly EventedProperty<bool?> IsLatestRevisionProp;
            private readonly EventedProperty<string> nameProp;
            private readonly IIconButtonConnection exportConnection;
            private readonly IconButtonConnection showAs2DConnection;

            /// <summary>
            /// Marks the newest pending is-latest query. Replies carrying an older token are
            /// dropped, and Close clears it so no reply is applied afterwards.
            /// </summary>
            private object requestIsLatest_Token;

            /// <summary>
            /// sheetDoc is the sheet document itself; evvirelRevSheet is the sheet body of the
            /// revision being shown, and it changes when data is updated.
            /// </summary>
            private ralveto.Project.Sheet sheetDoc => data.sheetDoc.nn;
            private ralveto.Project.Sheet evvirelRevSheet => data.evvirelRevSheet.nn;


            public Sheet2dViewerItem(NN<SheetRevision> revision)
            {
                this.data = revision.nn;
                nameProp = new EventedProperty<string>("");
                IsLatestRevisionProp = new EventedProperty<bool?>();
                historyId = new EventedProperty<string>(null);
                historyAuxId = data.cdeIdProp;
                exportConnection = new IconButtonConnectionWrapper(data.exportConnectionProp);
                showAs2DConnection = new IconButtonConnection(HandleShowAs2d);

                // Fills the name, history ID and latest flag from the starting revision.
                RefreshRevisionDependentValues();
            }


            private void HandleShowAs2d()
            {
                var openData = new SheetOpenData(sheetDoc.UUID, SheetOpenData.Mode.NORMAL);
                SheetFullscreenLogic.Instance.Open(openData);
            }


            private void RefreshCurrentRevision(NN<ralveto.db.ProjectRev> rev, ISheetCdeRevision cdeRev)
            {
                data.Update(rev, cdeRev);
                RefreshRevisionDependentValues();
            }


            private void RefreshRevisionDependentValues()
            {
                historyId.Value = CdeHelper.GetRevisionID(data.dbRevision.nn);
                // The CDE name is used when a CDE file is present; otherwise the document's full
                // name is used.
                nameProp.Value = data.cde?.GetName() ?? aux.DocumentHelper.GetFullName(sheetDoc);

                var sheetLastVisionRevision = sheetDoc.Revision();

                // The latest flag is false when the shown revision differs from the sheet's own
                // revision. When they match and a CDE file exists, the flag is null while the CDE
                // query is pending. With no CDE file it is true.
                if (data.dbRevision.nn.uuid != sheetLastVisionRevision.uuid)
                {
                    IsLatestRevisionProp.Value = false;
                }
                else if (data.cde != null)
                {
                    IsLatestRevisionProp.Value = null;

                    // A fresh token for each query, so only the reply to the last query can set
                    // the flag.
                    var token = new object();
                    requestIsLatest_Token = token;

                    data.cde.DetermineIfLastRevision(val => HandleIsLatestDetermined(token, val));
                }
                else
                {
                    IsLatestRevisionProp.Value = true;
                }
            }


            private void HandleIsLatestDetermined(object token, bool? isLatest)
            {
                if (token == requestIsLatest_Token)
                {
                    IsLatestRevisionProp.Value = isLatest;
                }
            }


            private int GetPageRotation(int pageIndex)
            {
                // Only the page stored with the revision's sheet has a known rotation. With the
                // stored page at index 2 and rotation 90, a request for page 2 gets 90 and a
                // request for page 3 gets 0.
                var page = SheetsHelper.GetPage(evvirelRevSheet);

                if (pageIndex == page.index)
                {
                    return page.rotation;
                }

                return 0;
            }

            #region ViewerItem

            bool IViewerItem.SupportsRevisions => true;
            IGetEventedProperty<string> IViewerItem.HistoryID => historyId;
            IGetEventedProperty<string> IViewerItem.HistoryIDAux => historyAuxId;


            void IViewerItem.Close()
            {
                // Dropping the token makes HandleIsLatestDetermined ignore any reply that arrives
                // after closing.
                requestIsLatest_Token = null;
            }


            RevisionStory.IRevisionsHolder IViewerItem.CreateNewRevisionsHolder()
            {
                return new RevisionStory.SheetRevisionsHolder(sheetDoc);
            }


            IGetEventedProperty<string> IViewerItem.GetNameProp()
            {
                return nameProp;
            }


            IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp()
            {
                return IsLatestRevisionProp;
            }


            IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection()
            {
                return data.openInCdeConnection;
            }


            IIconButtonConnection IViewerItem.GetExportConnection()
            {
                return exportConnection;
            }


            IGetEventedProperty<bool> IViewerItem.IsOfflineProp()
            {
                return data.IsOfflineProp;
            }

            IGetEventedProperty<System.DateTime?> IViewerItem.OfflineSyncDateProp()
            {
                return data.OfflineSyncDateProp;
            }


            IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection()
            {
                //in viewItem.containerConnection
                return null;
            }
            #endregion

            #region SheetViewerItem
            IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
            {
                return showAs2DConnection;
            }


            int ISheetViewerItem.GetInitPageIndex()
            {
                return SheetsHelper.GetPage(evvirelRevSheet).index;
            }


            IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
            {
                return data.IsRevisionWithCdeLinkProp;
            }


            void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 ldata)
            {
                var data2 = ldata.Convert(GetPageRotation(ldata.pageIndex));

                if (data.cde != null)
                {
                    // CDE-backed revisions load through their CDE file. Other revisions load the
                    // revision's sheet body straight into the presenter.
                    data.cde.Load(data2);
                }
                else
                {
                    var input = new SheetLoadInputG<ralveto.Project.Sheet> (evvirelRevSheet, data2.useMulipagedViewer, data2.page, data2.tryLoadFirstPage, data2.handler);

                    data2.presenter.Load(input);
                }
            }


            void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
            {
                NN<ralveto.db.ProjectRev> rev = evvirelRevision.nn.GetProjectRev();
                // The chosen revision is made current on the document first, because
                // SelectLastVersion then looks up the sheet document's revision again.
                SheetsHelper.MakeCurrent(sheetDoc, rev.nn);

                SelectLastVersion(ref pagesCount, ref pageIndex);
            }


            void ICanSelectMyLastVersionSheet.SelectLastVersion(ref int? pagesCount, ref int pageIndex)
            {
                SelectLastVersion(ref pagesCount, ref pageIndex);
            }


            void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? pagesCount, ref int pageIndex)
            {
                IRevisionItem item = revisionItem.nn;
                // Revision items with no matching project revision leave the item and the ref
                // values untouched.
                var rev = GeneralHelper.CreateNN(item.TryGetCorrespondingEvvirelRevision());
                if (rev.HasValue)
                {
                    var cdeRev = CdeHelper.TryCreateSheetCdeRevision(item.TryCreateCdeFile());
                    SelectRevision(rev.Value, cdeRev, ref pagesCount, ref pageIndex);
                }
            }


            private void SelectLastVersion(ref int? pagesCount, ref int pageIndex)
            {
                var projectRev = SheetsHelper.GetRevisionNN(data.sheetDoc);
                SelectRevision(projectRev, null, ref pagesCount, ref pageIndex);
            }


            private void SelectRevision(NN<ralveto.db.ProjectRev> nnDbRevision, ISheetCdeRevision cdeRev, ref int? pagesCount, ref int pageIndex)
            {
                // The earlier link and body are kept so they can be compared with the newly
                // selected revision below.
                pagesCount = null; //may change, but load table will do thatv itself
                // Takes the link and body before the update, because evvirelRevSheet points at
                // the new revision afterwards.
                var prevLoadMystSheet = evvirelRevSheet;
                var prevLink = SheetsHelper.GetCdeLink(prevLoadMystSheet);

                RefreshCurrentRevision(nnDbRevision, cdeRev);

                var newLink = SheetsHelper.GetCdeLink(evvirelRevSheet);
                // A missing earlier link never counts as equal.
                bool linkIsEqual = (prevLink != null && ralveto.Project.CDELink.IsEquals(prevLink, newLink));
                bool bodyIsEqual = SheetsHelper.IsSameBody(prevLoadMystSheet, evvirelRevSheet);

                // The page index is kept when the link or the body is unchanged. Otherwise it
                // jumps to the page stored with the new revision.
                if (!(linkIsEqual || bodyIsEqual))
                {
                    pageIndex = SheetsHelper.GetPage(evvirelRevSheet).index;
                }
            }


            bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
            {
                cdeLink = null;
                loadedPathProp = null;
                return false;
            }


            ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
            {
                return this; //ask to select head
            }
            #endregion
        }


        /// <summary>
        /// Scene references for the sheet mode, set in the Unity inspector: the container being
        /// toggled, the gesture target and the scrollbar.
        /// </summary>
        [System.Serializable]
        public struct ModeData
        {
            [SerializeField]
            public ui5.ToggleActive5 container;
            [SerializeField]
            public GestureTargetHandler5 gestureTarget;
            [SerializeField]
            public Scrollbar scrollbar;
        }


        /// <summary>
        /// Shared collaborators handed to each SheetViewer; the presenter, mode data and gesture
        /// system are read through it for the viewer's whole life.
        /// </summary>
        public struct InitData
        {
            public AnySheetPresenter presenter;
            public bool useMulipagedViewer;
            public RevisionStory.IRevisionStoryTable revisions;
            public ModeData modeData;
            public GestureSystem gestureSystem;
            public Scrollbar scrollbar;
        
        
            public InitData(AnySheetPresenter presenter, bool useMulipagedViewer, RevisionStory.IRevisionStoryTable revisions, ModeData modeData, GestureSystem gestureSystem, Scrollbar scrollbar)
            {
                this.presenter = presenter;
                this.useMulipagedViewer = useMulipagedViewer;
                this.revisions = revisions;
                this.modeData = modeData;
                this.gestureSystem = gestureSystem;
                this.scrollbar = scrollbar;
            }
        }


        private readonly InitData initData;

        private readonly System.Func<RectOffset> marginsGetter;
        /// <summary>
        /// Starts at the item's initial page and is updated by loads, presenter scrolling, page
        /// navigation and revision selection.
        /// </summary>
        private readonly EventedProperty<int> currentPageIndexProp; //current visible page index
        /// <summary>
        /// Null until a load reports a page count, and cleared again whenever a revision switch may
        /// change it.
        /// </summary>
        private readonly EventedProperty<int?> currentPagesCountProp;
        private readonly IPagesModule pagesModule;
        private readonly EventedProperty<bool> IsOnePagedDocumentProp;
        private readonly bool useMulipagedViewer;


        private AnySheetPresenter presenter => initData.presenter;
        private ModeData modeData => initData.modeData;
        private GestureSystem gestureSystem => initData.gestureSystem;

        private ISheetView currentSheetView => presenter.sheetView;


        public SheetViewer(InitData initData, ISheetViewerItem item, System.Func<RectOffset> marginsGetter, bool tryOpenRevisionsPanel = false) : base(item, initData.revisions, tryOpenRevisionsPanel)
        {
            this.initData = initData;
            useMulipagedViewer = initData.useMulipagedViewer;
            this.marginsGetter = marginsGetter;

            currentPageIndexProp = new EventedProperty<int>(item.GetInitPageIndex());
            currentPagesCountProp = new EventedProperty<int?>(null);
            IsOnePagedDocumentProp = new EventedProperty<bool> ();


            pagesModule = new PagesModule(item.GetIsPagesEnabledProp(), currentPageIndexProp, currentPagesCountProp, initData.scrollbar);
            // True only for a count of exactly 1: null gives false, 3 gives false.
            currentPagesCountProp.SetHandlerAndRefresh(count => IsOnePagedDocumentProp.Value = (count.HasValue && count.Value == 1));

            pagesModule.OnUserWantsToOpenPageIndex += PagesModule_OnUserWantsToOpenPageIndex;

            // The turn-into-2D button is created only for items that report a CDE link not
            // connected to a sheet and that supply a loaded-path property.
            if (item.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out var loadedPathProp) && cdeLink.HasValue && loadedPathProp != null)
            {
                var notConnectedPathProp = new PropertyNot(new EventedPropObserver<string>(null, loadedPathProp)); //simplification -  file link not calculated all links will be redirectged
                var isTurnIntoAvaliable = new AllTrueProps(notConnectedPathProp, IsOnePagedDocumentProp);
                // The lambda reads loadedPathProp.Value when the button is clicked, so it uses the
                // path loaded at that moment and not the one present at construction.
                toolbarConnection.turnInto2d = new IconButtonConnection (TypeHelper.TRUE_PROP, isTurnIntoAvaliable, () => HandleTurnTo2D(cdeLink.Value, loadedPathProp.Value));
            }

            toolbarConnection.showAs2d = item.ShowAs2DConnection();

            var toLastVersion = GeneralHelper.CreateNN(item.CanSelectLastVersion());

            // Only items that return a last-version selector (CDE and 2D revision items) get a
            // refresh button.
            if (toLastVersion.HasValue)
            {
                toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(toLastVersion.Value));
            }


            var sheetToolbarProps = new SheetToolbar.Connection();
            sheetToolbarProps.prevPage = pagesModule.prevPage;
            sheetToolbarProps.nextPage = pagesModule.nextPage;
            sheetToolbarProps.totalPages = pagesModule.totalPages;
            sheetToolbarProps.currentPage = pagesModule.currentPage;
            sheetToolbarProps.UserEnteredPageHandler = pagesModule.UserEnteredPageNumberHandler;

            sheetToolbarProps.zoomIn = new IconButtonConnection(HandleZoomIn);
            sheetToolbarProps.zoomOut = new IconButtonConnection(HandleZoomOut);
            sheetToolbarProps.fitToScreen = new IconButtonConnection(HandleFit);

            toolbarConnection.sheetToolbarConnection = sheetToolbarProps;

            Toggle(true);

            Subscribe();
        }


        private void HandleRefresh(NN<ICanSelectMyLastVersionSheet> toLastVersion)
        {
            // Only when the item is known to be latest (true, not false or null) does it move to
            // the newest version and write back the count and index. The item is reopened for
            // Refresh in every case.
            var isLatest = item.IsLatestVersionProp().Value;

            if (isLatest == true)
            {
                int? count = currentPagesCountProp.Value;
                // Properties cannot be passed by ref, so their values are copied into locals and
                // written back after the call.
                int index = currentPageIndexProp.Value;
                toLastVersion.nn.SelectLastVersion(ref count, ref index);
                currentPagesCountProp.Value = count;
                currentPageIndexProp.Value = index;
            }
            OpenItem(true, Operation.Refresh);
        }


        protected override void Subscribe()
        {
            base.Subscribe();
            presenter.HasContent.SetHandlerAndRefresh(HandleLoadedChanged);

            // Registers this viewer for presenter scroll updates, which arrive in
            // OnSheetPositionUpdated.
            presenter.AddPositionReciever(this);

            revisions.OnRevisionMakeCurrent += Revisions_OnRevisionMakeCurrent;
        }


        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // Unsubscribe removes each handler that Subscribe added.
            presenter.HasContent.OnChanged -= HandleLoadedChanged;

            presenter.PopPositionReciever(this);
            revisions.OnRevisionMakeCurrent -= Revisions_OnRevisionMakeCurrent;
        }


        private void PagesModule_OnUserWantsToOpenPageIndex(int pageIndex)
        {
            // Page navigation reloads the chosen page and allows attachment items to reuse their
            // cached file, avoiding a fresh fetch.
            currentPageIndexProp.Value = pageIndex;
            Load(pageIndex, false, true);
        }


        protected override void Load(Operation op)
        {
            // Activate keeps the current page. Revision double-click, revision make-current and
            // refresh set tryLoadFirstPage; any other operation leaves it unset. These loads never
            // reuse a cached file path.
            bool haveToLoadFirstPage = false;

            switch (op)
            {
                case Operation.Activate:
                    haveToLoadFirstPage = false;
                    break;
                case Operation.RevisionDoubleClick:
                case Operation.RevisionMakeCurrent:
                case Operation.Refresh:
                    haveToLoadFirstPage = true;
                    break;

                default:
                    break;
            }

            Load(currentPageIndexProp.Value, haveToLoadFirstPage, false);
        }


        private void Load(int index, bool tryLoadFirstPage, bool tryUseLoadedFilePath)
        {
            currentPageIndexProp.Value = index;

            // A new success handler is created for each load, and HandleSheetLoaded copies the
            // resulting page and count back into the viewer's properties.
            ISheetSuccessHandler handler = new SheetSuccessHandler(null, marginsGetter);

            handler.AddSuccessHandler(HandleSheetLoaded);

            var input = new SheetLoadInPresenterData1(presenter, useMulipagedViewer, currentPageIndexProp.Value, tryLoadFirstPage, tryUseLoadedFilePath, false, handler);

            item.LoadIn(input);
        }



        private void HandleSheetLoaded(SheetFileLoadResult data)
        {
            var data2 = presenter.GetCurrentVectorData();

            currentPageIndexProp.Value = data.page;
            // The count becomes null when the presenter holds no vector data.
            currentPagesCountProp.Value = data2?.pagesCount;
        }


        void ISheetPositionReciever.OnSheetPositionUpdated()
        {
            var page = presenter.GetCurrentVectorPage();
            // Scroll updates that give no current page leave the index as it is.
            if (page != null)
            {
                currentPageIndexProp.Value = page.Value;
            }
        }


        protected override void Revisions_OnRevisionDoubleClicked(NN<RevisionStory.IRevision> clickedRevision)
        {
            var revision = clickedRevision.nn.GetRevisionItem();
            int? count = currentPagesCountProp.Value;
            int page = currentPageIndexProp.Value;
            item.SelectRevision(revision, ref count, ref page);
            currentPagesCountProp.Value = count;
            currentPageIndexProp.Value = page;
            OpenItem(false, Operation.RevisionDoubleClick);
        }


        private void Revisions_OnRevisionMakeCurrent(NN<RevisionStory.IEvvirelSheetRevizion> revision)
        {
            int? pageCount = currentPagesCountProp.Value;
            int pageIndex = currentPageIndexProp.Value;
            item.ResetToAndSelect(revision, ref pageCount, ref pageIndex);
            currentPagesCountProp.Value = pageCount;
            currentPageIndexProp.Value = pageIndex;
            OpenItem(true, Operation.RevisionMakeCurrent);
        }


        /// <summary>
        /// Does nothing unless both the loaded file path and the item name are non-empty. Otherwise
        /// it records a statistic and imports or links that single file as a project sheet.
        /// </summary>
        private void HandleTurnTo2D(CdeFileLink cdeLink, string filePath)
        {
            string name = item.GetNameProp()?.Value;

            if (!string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(name))
            {
                Statistics.AddStat(vim.StatActionType.SHEET_WENT_TO_2D, null);
                var fileData = new SheetsImport.FileData(filePath, cdeLink, name);
                SheetsImport.Instance.ImportOrLinkCdeSheets(new System.Collections.Generic.List<SheetsImport.FileData>() { fileData }, null);
            }
        }


        private void HandleZoomIn()
        {
            // Zoom and fit do nothing while there is no sheet view.
            currentSheetView?.ZoomIn();
        }


        private void HandleZoomOut()
        {
            currentSheetView?.ZoomOut();
        }


        private void HandleFit()
        {
            currentSheetView?.Fit();
        }


        private void Toggle(bool modeActive)
        {
            modeData.container.SetState(modeActive);
        }


        public override void Close()
        {
            // Teardown order: base close, pages module, hide the mode container, abort and clear
            // the presenter, then switch gestures off directly instead of waiting for a
            // content-change event.
            base.Close();
            pagesModule.Close();
            Toggle(false);
            presenter.AbortLoadingAndClear();
            HandleLoadedChanged(false);
        }


        private void HandleLoadedChanged(bool loaded)
        {
            // Gestures stay active only while the presenter has content and a sheet view. The
            // handler list puts the sheet view first, then the mode's gesture target.
            if (loaded && presenter.sheetView != null)
            {
                gestureSystem.Refresh(new System.Collections.Generic.List<IGestureHandler>() { presenter.sheetView, modeData.gestureTarget });
                gestureSystem.SetActive(true, true);
            }
            else
            {
                gestureSystem.SetActive(false, true);
            }
        }
    }
}

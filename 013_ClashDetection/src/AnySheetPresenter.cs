/*
 * Shows one sheet at a time, either in a tile-based view (legacyView) or in a vector page view
 * (pdvfView), and swaps in a loading/error panel while loading. Each Load entry point builds a
 * loader process. Its success callback ends in SetView, which gets the chosen view and a refresh
 * step that applies margins and focus. lastLoader records the newest process:
 * ExecuteIfCurrentLoader drops results from older ones, and AbortLoadingAndClear nulls it so that
 * every pending result is dropped. Failures reach the explicit ILoadingUI methods, which forward
 * them to LoadingAndErrorsUI and sometimes offer a cached copy instead.
 */
using SheetCompare;
using System;
using UnityEngine;

public class AnySheetPresenter : ILoadingUI
{
    /// <summary>
    /// Holds the scene references for both views and both containers; the properties below read
    /// through it on every access.
    /// </summary>
    private AnySheetPresenterUI ui;
    private GameObject sheetContainer { get { return ui.sheetContainer; } }
    private LegacySheetView5 legacyView { get { return ui.legacyView; } }
    private PDVFSheetView5 pdvfView { get { return ui.pdvfView; } }
    private GameObject loadingContainer { get { return ui.loadingContainer; } }
    private LoadingAndErrorsUI loadingHandler { get { return ui.LoadingHandler; } }

    /// <summary>
    /// Holds legacyView, pdvfView or null, and only SetView changes it. Several queries compare
    /// against it by reference to know which kind of sheet is shown.
    /// </summary>
    private ISheetView currentSheetView;
    public ISheetView sheetView { get { return currentSheetView; } }
    public event Action OnDoubleClick;
    public event Action<Vector2> OnDragDuringCompareAlign;
    /// <summary>
    /// True exactly while a view is set; SetView updates it after every switch.
    /// </summary>
    public IEventedProperty<bool> HasContent = new EventedProperty<bool>();
    /// <summary>
    /// Kept here so that a view installed later by SetView receives the same wheel mode.
    /// </summary>
    private bool wheelIsZoom = true;
    
    /// <summary>
    /// Both views are initialised up front because either one may be chosen later for a given
    /// sheet. The presenter starts in the loading state with the sheet container hidden.
    /// </summary>
    public AnySheetPresenter(AnySheetPresenterUI ui, VectorDocumentProcessor.DocumentTextureType textureType, bool canUseCompare, bool canUseHalftone)
    {
        this.ui = ui;
        legacyView.Init(canUseHalftone);
        pdvfView.Init(textureType, canUseCompare, canUseHalftone);
        // Re-raised so that callers subscribe once to the presenter rather than to the vector
        // view.
        pdvfView.OnDragDuringCompareAlignPoints += (v) => {
            OnDragDuringCompareAlign?.Invoke(v);
        };
        ToggleContainers(false);
        loadingHandler.ShowLoadingState();
    }
    
    /// <summary>
    /// Applies the mode to the current view now; SetView re-applies the stored value whenever
    /// another view becomes current.
    /// </summary>
    public void SetWheelIsZoom(bool wheelIsZoom)
    {
        this.wheelIsZoom = wheelIsZoom;
        RefreshWheelIsZoom(currentSheetView);
    }
    
    /// <summary>
    /// Sent to both views so the setting holds for whichever one is shown next.
    /// </summary>
    public void SetMargins(RectOffset margins)
    {
        legacyView.SetMargins(margins);
        pdvfView.SetMargins(margins);
    }
    
    public void AddPositionReciever(ISheetPositionReciever control)
    {
        pdvfView.AddPositionReciever(control);
        legacyView.AddPositionReciever(control);
    }
    
    /// <summary>
    /// Always goes to pdvfView, even while the tile view is the one shown.
    /// </summary>
    public void AlignArrow(Vector2 dir)
    {
        pdvfView.AlignArrow(dir);
    }
    
    public void PopPositionReciever(ISheetPositionReciever control)
    {
        pdvfView.PopPositionReciever(control);
        legacyView.PopPositionReciever(control);
    }

    #region Load File---------------------------------------

    /// <summary>
    /// Loads the attachment file first, then passes the file result through LoadVectorPage as a
    /// second loading step. No cde type is given to the loader.
    /// </summary>
    public void LoadVector(loader.SheetLoadInputG<MarkerAttach> input)//marker sheet view
    {
        var fileLoader = new loader.AttachmentFileLoader(input.data);
        Action<loader.FileLoadResult> setSheet = (filRes) => {
            LoadVectorPage(new loader.SheetLoadInputG<loader.FileLoadResult>(filRes, input.useMulipagedViewer, input.page, input.tryLoadFirstPage, input.successHandler));
        };
        var loader = GetSheetLoader(setSheet, fileLoader, null);
        StartLoadingProcessOrShowError(loader);
    }

    /// <summary>
    /// There is no file download step here. The given path is wrapped as the latest version and
    /// opened directly, and tryLoadFirstPage is forced off whatever the input says.
    /// </summary>
    public void LoadVector(loader.SheetLoadInputG<NN<string>> input)//comment sheet view
    {
        var fileRes = loader.FileLoadResult.CreateLastVersion(input.data);
        LoadVectorPage(new loader.SheetLoadInputG<loader.FileLoadResult>(fileRes, input.useMulipagedViewer, input.page, tryLoadFirstPage: false, input.successHandler));
    }
    
    /// <summary>
    /// Resolves the uuid against the loaded project. A missing project or sheet only logs a
    /// warning; the null sheet is passed on and ends in the unexpected-error state of
    /// StartLoadingProcessOrShowError.
    /// </summary>
    public void Load(loader.SheetUUID input, bool useMulipagedViewer, bool tryLoadFirstPage, loader.SheetSuccessHandler successHandler)
    {
        ralveto.Project.Sheet docInCache = null;
        var proj = LoadedProject.Instance;
        if(proj != null)
        {
            docInCache = proj.GetSheet(input.uuid);
            if(docInCache == null)
                Debug.LogWarning("Exception: sheet not found by uuid: "+ (input.uuid?? "null"));
        }
        else
            Debug.LogWarning("Exception: project is not loaded");

        Load(new loader.SheetLoadInputG<ralveto.Project.Sheet>(docInCache, useMulipagedViewer, SheetsHelper.GetPage(docInCache), tryLoadFirstPage, successHandler));
    }

    public void Load(loader.SheetLoadInputG<ralveto.Project.Sheet> input)
    {
        loader.ILoaderProcess loader = null;
        var sheetDesc = input.data;
        if (sheetDesc != null)
        {
            var processCouldBeCached = new loader.SheetDocFileLoader(sheetDesc);
            var cdeType = SheetsHelper.GetCdeType(sheetDesc);

            // IsVector picks the display path: vector files go on to a page load in pdvfView, and
            // all others are shown as tiles in legacyView.
            var isLastVersion = sheetDesc.IsVector();

            Action<loader.FileLoadResult> setSheet;
            if (isLastVersion)
            {
                setSheet = (fileRes) => HandleSuccessVectorFile(fileRes, input);
            }
            else
            {
                setSheet = (fileRes) => HandleSuccessTiles(fileRes, input);
            }

            loader = GetSheetLoader(setSheet, processCouldBeCached, cdeType);
        }
        StartLoadingProcessOrShowError(loader);
    }

    /// <summary>
    /// The versioned loadable is adapted to the plain loader interface and is then handled like the
    /// other vector loads.
    /// </summary>
    public void LoadCdeVector(loader.ILoader<loader.ICdeFileWithVersionResult> loadable, bool useMulipagedViewer, Page page, bool tryLoadFirstPage, ISheetVersionSuccessHandler successHandler, NN<ICde> cdeType)
    {
        Action<loader.FileLoadResult> setSheet = (fileRes) => 
            LoadVectorPage(new loader.SheetLoadInputG<loader.FileLoadResult>(fileRes, useMulipagedViewer, page, tryLoadFirstPage, successHandler));

        var filLoader = new loader.LoaderAdapter2Simple(loadable, successHandler);
        var loader = GetSheetLoader(setSheet, filLoader, cdeType.nn);
        StartLoadingProcessOrShowError(loader);
    }

    /// <summary>
    /// Nulling lastLoader makes ExecuteIfCurrentLoader ignore every result still in flight, so a
    /// late result cannot bring a view back.
    /// </summary>
    public void AbortLoadingAndClear()
    {
        lastLoader = null;
        SetView<ISheetView>(null, null);
        loadingHandler.ShowLoadingState();
    }
    
    private void StartLoadingProcessOrShowError(loader.ILoaderProcess loader)
    {
        if (loader != null)
        {
            loadingHandler.ShowLoadingState();
            ClearViewAndStartLoader(loader);
        }
        else
        {
            Debug.LogWarning("Exception: could not start sheet loading");
            // Abort runs first, so its cleared view and loading state are then replaced by the
            // error message.
            AbortLoadingAndClear();
            loadingHandler.ShowUnexpectedError(null);
        }
    }
    
    public void SetExtraAction(cde.messageBox.MessageComponent.ButtonConfig extraAction)
    {
        loadingHandler.SetExtraAction(extraAction);
    }
    #endregion--------------------------------
    
    #region Compare--------------------------
    /// <summary>
    /// Linking needs both presenters to be showing their vector view right now. The checks
    /// short-circuit, so pdvfView.TryLinkCompareSheets is called only when all of them hold.
    /// </summary>
    public bool TryLinkCompareSheets(AnySheetPresenter otherPresenter, ModeSettings settings)
    {
        return
            currentSheetView != null &&
            currentSheetView == pdvfView &&
            otherPresenter.currentSheetView != null &&
            otherPresenter.currentSheetView == otherPresenter.pdvfView &&
            pdvfView.TryLinkCompareSheets(otherPresenter.pdvfView, settings)
        ;
    }
    
    public void UnlinkCompareSheet()
    {
        pdvfView.UnlinkCompareSheet();
    }
    
    public void SetCompareSettings(ModeSettings settings)
    {
        pdvfView.SetCompareSettings(settings);
    }
    
    public void SetCompareOffsetPoints(Vector2 compareOffsetPoints)
    {
        pdvfView.SetCompareOffsetPoints(compareOffsetPoints);
    }
    
    public void ToggleAlignModeForLinkedDocumment(bool alignMode)
    {
        pdvfView.ToggleAlignModeForLinkedDocumment(alignMode);
    }
    #endregion------------------------

    public void ToggleHalftone(bool active)
    {
        pdvfView.ToggleHalftone(active);
        legacyView.ToggleHalftone(active);
    }
    
    /// <summary>
    /// This presenter is passed in as the ILoadingUI that receives failures. lastLoader is passed
    /// as a getter, so its value is read when needed rather than captured now.
    /// </summary>
    private loader.ILoaderProcess GetSheetLoader(Action<loader.FileLoadResult> setSheet, loader.ILoader<loader.ICdeFileResult> loadable, ICde cdeType)
    {
        return CdeHelper.GetFileLoader(setSheet, loadable, cdeType, this, () => lastLoader);
    }
    
    private loader.ILoaderProcess lastLoader = null;

    /// <summary>
    /// The view is cleared before Load because a loader may finish synchronously inside Load;
    /// clearing afterwards would wipe the sheet that had just been shown.
    /// </summary>
    private void ClearViewAndStartLoader(loader.ILoaderProcess loader)
    {
        SetView<ISheetView>(null, null);
        StartLoader(loader);
    }
    
    private void StartLoader(loader.ILoaderProcess loader)
    {
        // Set before Load so that a synchronous result already passes the ExecuteIfCurrentLoader
        // check.
        lastLoader = loader;

        if (lastLoader != null)
            lastLoader.Load();
    }
    
    /// <summary>
    /// Runs act only if loader is still the newest one started; otherwise runs the optional
    /// disposeAct. A null act on the current loader only logs a warning.
    /// </summary>
    private void ExecuteIfCurrentLoader(loader.ILoaderProcess loader, Action act, Action disposeAct = null)
    {
        if (lastLoader == loader)
        {
            if (act != null)
                act();
            else
                Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
        }
        else
        {
            if(disposeAct != null)
                disposeAct();
        }
    }

    #region Job with Containers--------------------------------------     

    private void ToggleContainers(bool sheetView)
    {
        sheetContainer.SetActive(sheetView);
        loadingContainer.SetActive(!sheetView);
    }
    
    public string GetCurrentTilesData()
    {
        string path = null;
        if (legacyView == currentSheetView)
            path = legacyView.SheetPath;

        return path;
    }
    
    public int? GetCurrentVectorPage()
    {
        int? page = (int?)null;
        if (pdvfView == currentSheetView)
            page = pdvfView.GetPage();

        return page;
    }

    public VectorSheetData? GetCurrentVectorData()
    {
        VectorSheetData? data = null;
        if (pdvfView == currentSheetView)
            data = pdvfView.GetData();

        return data;
    }
    #endregion------------------------------

    #region Sheet View for succeed request-------------------------------------------
    
    #region Vector Pdf
    private void HandleSuccessVectorFile(loader.FileLoadResult fileRes, loader.SheetLoadInputG<ralveto.Project.Sheet> input)
    {
        var inputNext = new loader.SheetLoadInputG<loader.FileLoadResult>(fileRes, input.useMulipagedViewer, input.page, input.tryLoadFirstPage, input.successHandler);
        LoadVectorPage(inputNext);
    }
    
    /// <summary>
    /// Starting the page loader replaces lastLoader. The file loader that led here is then no
    /// longer current, and only this page result can update the view.
    /// </summary>
    private void LoadVectorPage(loader.SheetLoadInputG<loader.FileLoadResult> input)
    {
        var sheetLoader = new loader.PdfPageLoader(pdvfView, input.data.path.nn, input.useMulipagedViewer, input.page, input.tryLoadFirstPage);
        var loader = new loader.LoaderAdaper<loader.PageResult>(sheetLoader);

        loader.OnResult += (pageSuccess) => ExecuteIfCurrentLoader(loader, 
            () => HandleLoadPdfPage(pageSuccess, input.data, input.successHandler));
        loadingHandler.ShowLoadingState();
        
        ClearViewAndStartLoader(loader);
    }
    
    /// <summary>
    /// A page value means the page opened: the view switches to pdvfView, gets focused, and the
    /// handler is told which page. Without a handler there is no rect, so the view fits the whole
    /// page with zero margins.
    /// </summary>
    private void HandleLoadPdfPage(loader.PageResult pageResult, loader.FileLoadResult fileRes, loader.ISheetSuccessHandler successHandler)
    {
        if (pageResult.page.HasValue)
        {

            Rect? rect = null;
            RectOffset margins = new RectOffset();
            if (successHandler != null)
            {
                rect = successHandler.rect;
                margins = successHandler.GetMargins();
            }
            SetVectorView(rect, margins);
            if (successHandler != null)
                successHandler.FireReady(new loader.SheetFileLoadResult(fileRes, pageResult.page.Value));
        }
        else
        {
            // The Unexpected code is shown as a fixed reference string; any other code shows its
            // enum name.
            var extraReason = pageResult.res == VectorDocumentProcessor.OpenResultCode.Unexpected ? "x50982" : pageResult.res.ToString();
            loadingHandler.ShowUnexpectedError(extraReason);
        }
    }

    /// <summary>
    /// The refresh runs after SetView has made the view visible and applied the wheel mode.
    /// </summary>
    private void SetVectorView(Rect? rect, RectOffset margins)
    {
        Action<PDVFSheetView5> refresh = (view) =>
        {
            FocusOnRectWithMarginsOrFit(view, margins, rect);
        };
        SetView(pdvfView, refresh);
    }
    #endregion----------------------------------------

    #region Tiles
    /// <summary>
    /// Tile sheets have a single page, so ready is fired with page 0.
    /// </summary>
    private void HandleSuccessTiles(loader.FileLoadResult res, loader.SheetLoadInputG<ralveto.Project.Sheet> input)
    {
        loader.ISheetSuccessHandler successHandler = input.successHandler;
        SetLegacyView(res.path.nn, new MySheetTiles(input.data), successHandler.rect, successHandler.GetMargins());
        successHandler.FireReady(new loader.SheetFileLoadResult(res, 0));
    }

    private void SetLegacyView(string sheetName, MySheetTiles sheetDoc, Rect? rect, RectOffset margins)
    {
        Action<LegacySheetView5> refresh = (view) =>
        {
            view.Refresh(sheetName, sheetDoc);
            FocusOnRectWithMarginsOrFit(view, margins, rect);
        };
        SetView(legacyView, refresh);
    }
    #endregion------------------------

    /// <summary>
    /// Switching to a different view detaches, clears and hides the old one. Setting the same view
    /// again keeps it as is, and its double-click handler is removed before being added so it is
    /// never subscribed twice. Passing null leaves no view and shows the loading container.
    /// </summary>
    private void SetView<T>(T view, Action<T> refresh) where T : class, ISheetView
    {
        if (currentSheetView != null && currentSheetView != view)
        {
            currentSheetView.OnDoubleClick -= HandleDoubleClick;
            currentSheetView.Clear();
            currentSheetView.Visible = false;
            currentSheetView = null;
        }

        currentSheetView = view;

        if(currentSheetView != null)
        {
            RefreshWheelIsZoom(currentSheetView);

            currentSheetView.OnDoubleClick -= HandleDoubleClick;
            currentSheetView.OnDoubleClick += HandleDoubleClick;
            currentSheetView.Visible = true;
            refresh?.Invoke(view);
        }

        ToggleContainers(currentSheetView != null);
        HasContent.Value = (currentSheetView != null);
    }

    private void RefreshWheelIsZoom(ISheetView sheetView)
    {
        if(sheetView != null)
        {
            sheetView.SetWheelIsZoom(wheelIsZoom);
        }
    }

    private void HandleDoubleClick()
    {
        OnDoubleClick?.Invoke();
    }

    #endregion-----------------------------

    #region Statics
    public static void FocusOnRectWithMargins(ISheetView sheetView, RectOffset margins, Rect rect)
    {
        if (sheetView != null)
            sheetView.SetMargins(margins);

        FocusOnRect(sheetView, rect);
    }

    public static void FocusOnRectWithMarginsOrFit(ISheetView sheetView, RectOffset margins, Rect? rect)
    {
        if (sheetView != null)
            sheetView.SetMargins(margins);

        FocusOnRectOrFit(sheetView, rect);
    }

    /// <summary>
    /// A rect with any positive width or height is framed, with 0.9 passed to FocusOnRect. A
    /// zero-size rect is treated as a point: Rect(10, 20, 0, 0) focuses on position (10, 20) with
    /// 600. A null view does nothing.
    /// </summary>
    public static void FocusOnRect(ISheetView sheetView, Rect rect)
    {
        var rectSize = rect.size;
        if (rectSize.x > 0 || rectSize.y > 0)
        {
            if (sheetView != null)
                sheetView.FocusOnRect(rect, 0.9f);
        }
        else
        {
            if (sheetView != null)
                sheetView.FocusOnPosition(rect.position, 600);
        }
    }

    /// <summary>
    /// With no rect, the whole sheet is fitted into view.
    /// </summary>
    public static void FocusOnRectOrFit(ISheetView sheetView, Rect? rect)
    {
        if (sheetView != null)
        {
            if (rect.HasValue)
                FocusOnRect(sheetView, rect.Value);
            else
                sheetView.Fit();
        }
    }
    #endregion

    #region loading error etc
    /// <summary>
    /// When a cached result can be loaded, it is used at once and the offline message is not shown.
    /// </summary>
    void ILoadingUI.HandleOffline(Action retry, loader.FileLoadResult? loadResP, Action<loader.FileLoadResult> successHandler)
    {
        var act = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
        if (act != null)
            act();
        else
            loadingHandler.ShowOffline(retry);
    }

    void ILoadingUI.ShowLoadingState()
    {
        loadingHandler.ShowLoadingState();
    }

    /// <summary>
    /// These cases show their message and also offer the cache action, which may be null, as an
    /// alternative to retry or login.
    /// </summary>
    void ILoadingUI.HandleNoLogin(NN<ICde> value, Action login, loader.FileLoadResult? loadResP, Action<loader.FileLoadResult> successHandler) =>
        loadingHandler.ShowLogin(value, login, CdeHelper.LoadFromCacheAction(loadResP, successHandler));

    void ILoadingUI.HandleNoAccess(Action retry, loader.FileLoadResult? loadResP, Action<loader.FileLoadResult> successHandler) =>
        loadingHandler.ShowNoAccess(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));

    void ILoadingUI.HandleServerError(Action retry, loader.FileLoadResult? loadResP, Action<loader.FileLoadResult> successHandler)
    {
        loadingHandler.ShowServerError(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
    }

    void ILoadingUI.HandleBodyNull()
    {
        loadingHandler.ShowBodyNull();
    }

    void ILoadingUI.HandleUnexpectedError(string extraReason)
    {
        loadingHandler.ShowUnexpectedError(extraReason);
    }
    #endregion
}

/*
 * Unity component that shows a single sheet preview with zoom in, zoom out, fit and close buttons.
 * Awake builds an AnySheetPresenter on an instantiated UI prefab and ties the gesture system to
 * the presenter's HasContent flag, so gestures target the sheet view only while content is loaded.
 * SetSheet loads either by file path, page and rotation or by UUID, and Clear aborts any load and
 * empties the presenter.
 */
using aux;
using loader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ImportSheetPreview5 : MonoBehaviour
{

    [SerializeField]
    private Button zoomIn;
    [SerializeField]
    private Button fitToScreen;
    [SerializeField]
    private Button zoomOut;
    [SerializeField]
    private Button close;

    [SerializeField]
    private GameObject container;

    [SerializeField]
    private Transform sheetPresenterParent;
    [SerializeField]
    private AnySheetPresenterUI sheetPresenterPrefab;

    private AnySheetPresenter presenter;

    private ISheetView currentSheetView { get { return presenter.sheetView; } }

    /// <summary>
    /// Starts with an empty handler, so the close button can invoke it without a null check.
    /// </summary>
    public event Action OnClose = () => { };
    [SerializeField]
    private GestureTargetHandler5 guiTarget;
    [SerializeField]
    private GestureSystem gestureSystem;

    const bool useMulipagedViewer = false;

    /// <summary>
    /// Showing the preview also activates the gesture system, whether or not a sheet is loaded.
    /// </summary>
    public bool Visible { get { return container.activeSelf; } set { container.SetActive(value); gestureSystem.SetActive(value); } }

    void Awake() {
        var presenterUi = Instantiate(sheetPresenterPrefab, sheetPresenterParent);
        presenter = new AnySheetPresenter(presenterUi, VectorDocumentProcessor.DocumentTextureType.Default, false, false);

        // The handler is registered through SetHandlerAndRefresh, so the gesture system follows
        // later HasContent changes.
        presenter.HasContent.SetHandlerAndRefresh(HandleLoadedChanged);

        zoomIn.onClick.AddListener(OnZoomIn);
        fitToScreen.onClick.AddListener(FitToScreenHandler);
        zoomOut.onClick.AddListener(OnZoomOut);
        close.onClick.AddListener(() => { OnClose(); } );
    }

    public void SetSheet (NN<string> path, int pageIndex, int rotation)
    {
        var input = new SheetLoadInputG<NN<string>>(path, false, new Page(pageIndex, rotation), false, new SheetSuccessHandler(null, GetMargins));
        presenter.LoadVector(input);
    }

    public void SetSheet(string uuid)
    {
        var success = new SheetSuccessHandler(null, GetMargins);
        presenter.Load(new loader.SheetUUID(uuid), false, false, success);
    }

    void HandleLoadedChanged(bool loaded)
    {
        RefreshGestureSystem();      
    }

    void RefreshGestureSystem() {
        if (presenter.HasContent.Value)
        {
            // The handler list is rebuilt on each change because currentSheetView is read from the
            // presenter at that moment. The sheet view is listed before guiTarget.
            gestureSystem.Refresh(new List<IGestureHandler>() { currentSheetView, guiTarget });
            gestureSystem.SetActive(true);
        }
        else
        {
            gestureSystem.SetActive(false);
        }
    }

    public RectOffset GetMargins()
    {
        // Reserves 357 units at the bottom edge and none elsewhere. Both SetSheet overloads pass
        // this method to SheetSuccessHandler.
        return new RectOffset(0, 0, 0, 357);
    }

    public void Clear()
    {
        ClearCurrentSheetView();
    }

    void ClearCurrentSheetView()
    {
        presenter.AbortLoadingAndClear();
    }


    void OnZoomIn()
    {
        if (currentSheetView != null)
            currentSheetView.ZoomIn();
    }

    void OnZoomOut()
    {
        if (currentSheetView != null)
            currentSheetView.ZoomOut();
    }

    void FitToScreenHandler()
    {
        if (currentSheetView != null)
            currentSheetView.Fit();
    }

}

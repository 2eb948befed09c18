/*
 * Sheet interaction mode for placing a stamp. The constructor clears and shows the stamp markup
 * layer, shows the creation UI, and subscribes to the cancel and zoom buttons and the UI's update
 * event. It then draws the stamp markups already on the current sheet. Sheet clicks are raised as
 * OnClick with the position, and hovering shows a circle cursor. The cancel button, or releasing
 * Ctrl when finishWhenCtrlUp is set, raises OnCancel with selectOnCancel. Close removes those
 * subscriptions and hides the layer and the UI.
 */
using System;
using UnityEngine;
using vim;
using input2;
using Vector2 = UnityEngine.Vector2;

public class CreatingStampMode : EmptyGestureHandler, IStampMode2D
{
    public IStampDataForCreation stamp { get; set; }
    public StampType addToRecent = null;
    private markup.StampsMarkupShapeDrawer5 markupsManager;
    private ISheetStampCreateUI ui;
    
    SheetFullscreenLogic.SharedData shared;
    ISheetView sheetView;

    private ralveto.Project.Sheet sheetDocument => shared.sheetDoc;
    private SheetFullViewScreen view => shared.view;

    public CreatingStampMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetview, ISheetStampCreateUI ui, IStampDataForCreation stamp, StampType addToRecent, bool finishWhenCtrlUp, MarkerComponent selectOnCancel)
    {
        this.shared = shared;
        this.ui = ui;
        this.sheetView = sheetview;
        this.markupsManager = ui.markupsManager;
        this.stamp = stamp;
        this.addToRecent = addToRecent;
        this.finishWhenCtrlUp = finishWhenCtrlUp;
        this.selectOnCancel = selectOnCancel;
        this.markupsManager.Clear();
        this.markupsManager.Visible = true;
        this.ui.ToggleVisible(true);
        
        SubscribeOnEnter();
        RefreshMarkups();
    }

    public void Close()
    {
        this.markupsManager.Clear();
        this.markupsManager.Visible = false;
        Unsubscribe();
        this.ui.ToggleVisible(false);
    }

    public bool IsListVisible => true;
    
    public bool IsFiltersVisible => false;
    
    public bool IsHalftoneAllowed => true;
    
    public bool IsOfflineCanBeVisible => false;

    /// <summary>
    /// Both events start with empty handlers, so they can be raised without a null check.
    /// </summary>
    public event Action<MarkerComponent> OnCancel = (a) => { };
    public event Action<Vector2> OnClick = (a) => { };

    void SubscribeOnEnter()
    {
        this.ui.cancel.onClick.AddListener(CloseClick);
        this.ui.zoomIn.onClick.AddListener(ZoomInClick);
        this.ui.zoomOut.onClick.AddListener(ZoomOutClick);
        this.ui.zoomFit.onClick.AddListener(ZoomFitClick);
        this.ui.Update += Ui_Update;
    }

    void Unsubscribe()
    {
        this.ui.cancel.onClick.RemoveListener(CloseClick);
        this.ui.zoomIn.onClick.RemoveListener(ZoomInClick);
        this.ui.zoomOut.onClick.RemoveListener(ZoomOutClick);
        this.ui.zoomFit.onClick.RemoveListener(ZoomFitClick);
        this.ui.Update -= Ui_Update;
    }

    private bool finishWhenCtrlUp;
    private MarkerComponent selectOnCancel;
    /// <summary>
    /// Runs on every UI update. While Ctrl stays released, OnCancel is raised again on each update
    /// until Close unsubscribes.
    /// </summary>
    private void Ui_Update()
    {
        if (finishWhenCtrlUp)
        {
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!ctrl)
                OnCancel(selectOnCancel);
        }
    }
    
    void CloseClick()
    {
        OnCancel(selectOnCancel);
    }

    void ZoomInClick()
    {
        this.view.ZoomIn();
    }

    void ZoomOutClick()
    {
        this.view.ZoomOut();
    }

    void ZoomFitClick()
    {
        this.view.Fit();
    }

    public void SetImageRect(Rect rect)
    {
        this.markupsManager.SetImageRect(rect);
    }

    /// <summary>
    /// Needs both the sheet document and the view; if either is missing, the layer is cleared.
    /// Markups are filtered by the stamp predicate, unpacked with the sheet extents, and shown
    /// using extents.x.
    /// </summary>
    void RefreshMarkups()
    {
        if (this.sheetDocument != null && this.sheetView != null)
        {
            var rect = this.sheetView.GetDocumentRect();
            var issueAndMarkups = SheetsHelper.GetMarkupsOnCurrentSheet(this.sheetDocument, null, StampsHelper.GetIsStampPredicate());
            var extents = this.sheetView.SheetExtents;
            var list = issueAndMarkups.ConvertAll<IssueAndMarkups>((pack) => pack.Unpack(extents));

            this.markupsManager.Show(list, this.sheetView.GetVectorTexureView(), rect, extents.x);
        }
        else
        {
            this.markupsManager.Clear();
        }
    }

    /// <summary>
    /// Returning true marks the click as handled.
    /// </summary>
    public override bool Click(Vector2 mouse)
    {
        this.OnClick(mouse);
        return true;
    }

    public override bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eCIRCLE);
        return true;
    }

    /// <summary>
    /// Every piece of input is consumed, so none passes through this mode.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
    }
}

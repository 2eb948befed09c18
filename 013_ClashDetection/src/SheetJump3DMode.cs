/*
 * Runs the sheet mode in which the user picks a sheet location to jump into the 3D scene. The
 * constructor collects each viewport's UV rectangle and hands it, with the current view's
 * geometry, to the jump-to-3D manager, then hides the super top toolbar. The manager's click and
 * cancel callbacks are re-raised as OnClick and OnCancel. Exit clears the toolbar flag and closes
 * the manager. Gestures and image-rect updates are delegated to the manager.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

/// <summary>mode "jump 3d"</summary>
public class SheetJump3DMode : SheetModeBase
{
    public Action OnCancel;
    public Action<SheetsHelper.Transfrom2SceneData> OnClick;
    
    public override List<IGestureHandler> GetGestureHandlers()
    {
        return view.jumpTo3dManager.GetGestureHandlers();
    }

    public override bool CanCreateIssueFromThisMode { get { return false; } }

    public override bool CloseIssueTrackerWhenEnteringThisMode { get { return true; } }

    public SheetJump3DMode(SheetFullscreenLogic.SharedData shared, ISheetView currentSheetView)
        : base(shared)
    {
        if (currentSheetView == null)
        {
            Debug.LogError("unsupported currentSheetView == null");
            // Returning here skips showing the manager and Subscribe, though Exit would still
            // unsubscribe and close it.
            return;
        }

        _IsGesturesActive.Value = true;

        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;
        
        Vector2 sheetSize = currentSheetView.SheetExtents;

        //rects
        List<Rect> viewsOnSheets = new List<Rect>();
        // A sheet without viewports passes an empty list to the manager.
        if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
        {
            var viewports = sheetDocument.sheet.viewPorts;
            for (int i = 0; i < viewports.Count; i++)
                viewsOnSheets.Add(SheetsHelper.GetPortRectUV(sheetDocument.sheet, viewports[i]));
        }

        view.jumpTo3dManager.Show(JumpTo3D_Handler, JumpTo3D_OnCancel, sheetDocument, viewsOnSheets, sheetSize, currentSheetView.GetVectorTexureView(), currentSheetView.GetDocumentRect(), currentSheetView.WidthInPoints);
        
        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.jumpTo3dManager.Close();
    }

    private void JumpTo3D_OnCancel()
    {
        OnCancel?.Invoke();
    }

    private void JumpTo3D_Handler(SheetsHelper.Transfrom2SceneData data)
    {
        OnClick?.Invoke(data);
    }

    public override void SetImageRect(Rect rect)
    {
        view.jumpTo3dManager.SetImageRect(rect);
    }
}

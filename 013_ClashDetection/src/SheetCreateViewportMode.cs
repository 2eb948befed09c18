/*
 * Runs the sheet sub-mode for drawing viewport rectangles that tie a sheet into 3D. It turns on
 * gestures and hides the top toolbar. It then hands the sheet view, document and three outcome
 * callbacks to the view's create-viewport mode, and delegates gesture handlers and the image rect
 * to createSheetPortManager. Each outcome first raises OnCancel to end the mode. Done then loads
 * the 3D scene and places the sheet with the chosen port rect and size. Removing all ports clears
 * the sheet's 3D viewport data and refreshes the viewport shields.
 */
using System;
using System.Collections.Generic;
using aux;
using section;
using UnityEngine;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;

public class SheetCreateViewportMode : SheetModeBase
{
    public Action OnCancel;
    public override bool CanCreateIssueFromThisMode => true;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    private ISheetView sheetView;

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return view.createSheetPortManager.GetGestureHandlers();
    }

    public SheetCreateViewportMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView)
       : base(shared)
    {
        // With a null view, none of the setup happens and the mode stays inactive.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        this.sheetView = sheetView;
        _IsGesturesActive.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        view.EnterCreateViewPortMode(sheetView, sheetDocument, CreateSheetPortManager_OnDone, CreateSheetPortManager_OnCancel, CreateSheetPortManager_OnRemoveAllPorts);
        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.CloseCreateViewPortMode();
    }

    private void CreateSheetPortManager_OnDone(Rect portsUV, Vector2 sheetSize)
    {
        OnCancel?.Invoke();

        // The placement runs only once the scene reports Loaded. Other load states do nothing.
        Scene3DHelper.LoadTheSceneIfNotLoaded(state => {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                LSingleton<Manager>.Instance.PlaceThisSheetIn3D(new SheetEditInput(sheetDocument, sheetSize, portsUV));
            }
        });
    }

    private void CreateSheetPortManager_OnCancel()
    {
        OnCancel?.Invoke();
    }

    private void CreateSheetPortManager_OnRemoveAllPorts()
    {
        OnCancel?.Invoke();
        // If the document, its sheet or the viewports list is null, nothing is cleared or
        // refreshed.
        if (sheetDocument?.sheet?.viewPorts != null)
        {
            DropSheetMetaData(sheetDocument);
            view.RefreshViewportShields(sheetDocument, sheetView);
        }
    }

    /// <summary>
    /// The viewports are nulled on the sheet object, and the changed sheet is then written back
    /// through UpdateSSheet.
    /// </summary>
    private static void DropSheetMetaData(Project.Sheet sheetDocument)
    {
        SheetsHelper.Nullify3dViewports(sheetDocument.sheet);
        sheetDocument.UpdateSSheet(sheetDocument.sheet);
    }

    public override void SetImageRect(Rect rect)
    {
        view.createSheetPortManager.SetImageRect(rect);
    }
}

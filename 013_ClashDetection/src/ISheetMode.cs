/*
 * Declares the contracts of the sheet viewer. ISheetMode is an input consumer that also reports
 * margins, and it exposes what the surrounding UI should show as IGetEventedProperty values plus
 * two change events. ISheetView combines the basic view, zoom buttons and gesture handling, and
 * keeps position receivers that are added and popped through its methods. The stamp and
 * manage-stamp interfaces only hand out the buttons, panels and texts of their screens.
 * ISheetViewTest exposes visibility flags and markup counts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using markup;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Both base contracts come with every mode: input arrives through input2.IConsumer, and the space
/// a mode reserves comes from GetMargins.
/// </summary>
public interface ISheetMode : input2.IConsumer, ISheetViewMargins
{
    bool IsVisible { get; }
    bool Persistent { get; }

    void Exit();
    bool CanCreateIssueFromThisMode { get; } 

    /// <summary>
    /// The caller supplies the interactable state of the next/prev and back/forward buttons, along
    /// with titles and tooltips for the history buttons.
    /// </summary>
    void RefreshNextPrevState(bool nextInteractable, bool prevInteractable);
    void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip);

    /// <summary>
    /// These flags are get-only IGetEventedProperty values, so callers can read them but cannot set
    /// them through this interface.
    /// </summary>
    IGetEventedProperty<bool> IsTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsSecondTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsGesturesActive { get; }
    IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get; }
    IGetEventedProperty<bool> IsViewportsVisible { get; }
    IGetEventedProperty<bool> IsLinksVisible { get; }
    IGetEventedProperty<bool> IsIssuesVisible { get; }
    IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get; }
    IGetEventedProperty<bool> Is3wayToggleVisible { get; }
    IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get; }
    IGetEventedProperty<bool> IsHalftoneAllowed { get; }
    IGetEventedProperty<bool> IsShowIssuesIdAllowed { get; }

    /// <summary>
    /// The bottom toolbar and the markups have separate events, so a listener can subscribe only to
    /// the change it needs.
    /// </summary>
    event System.Action OnBottomToolbarChanged;
    event System.Action OnMarkupsChanged;

    SheetModeBase.MarkupsData markupsData { get; }
    List<IGestureHandler> GetGestureHandlers();
    void RefreshMarkupsOnVisibleMarkersChanged();

    void ZoomInHandler();
    void ZoomOutHandler();
    void FitHandler();

    bool IsOverridingChangeBehaviour();
    void SetImageRect(Rect rect);
    void Activate();

    /// <summary>
    /// Returns a bool so the mode can take over or decline the switch. issueMode is nullable, so
    /// callers may pass no specific mode.
    /// </summary>
    bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode);


    /// <summary>
    /// Follows the Try pattern: the result says whether mode was set, so read mode only when it
    /// returns true.
    /// </summary>
    bool HasModeType(out SheetOpenData.Mode mode);

    void HandlePermissionsChanged();
    void HandleSheetReload();
}

public interface ISheetViewMargins
{
    RectOffset GetMargins();
}
public interface IZoomButtonsHandler
{
    void ZoomIn();
    void ZoomOut();
    void Fit();
}
public interface IVectorTexureView
{
    void OnViewportChanged(Texture2D newTexture);
    Vector2 GetUiViewportSize();
}
/// <summary>
/// Inherits IZoomButtonsHandler and IGestureHandler, so one view object can serve the zoom buttons
/// and gestures directly.
/// </summary>
public interface ISheetView : IBasicSheetView, IZoomButtonsHandler, IGestureHandler
{
    event System.Action OnDoubleClick;
    Rect GetDocumentRect();
    float WidthInPoints { get; }
    /// <summary>
    /// Receivers added here are removed with PopPositionReciever, passing the same instance.
    /// </summary>
    void AddPositionReciever(ISheetPositionReciever mup);
    void PopPositionReciever(ISheetPositionReciever mup);

    string SheetPath { get; }

    void AnimateToPosition(Vector2 pos);
    bool IsMoving { get; }
    bool HasExtents { get; }
    Vector2 SheetExtents { get; }
    Rect GetCurrentViewUV();

    IVectorTexureView GetVectorTexureView();
    void RefreshRender();

    IEnumerable<Edge> GetPageSegments();
    string GetPageTexts();

    /// <summary>
    /// Takes an array of text selections and returns a read-only list of boxes that callers cannot
    /// change through this type.
    /// </summary>
    IReadOnlyList<VectorDocumentProcessor.BBox> GetBboxesForSelections(VectorDocumentProcessor.TextSelection[] selections);

}
/// <summary>
/// Groups the controls of the stamp selection screen; only ToggleVisible acts, and the rest are
/// getters.
/// </summary>
public interface ISheetStampSelectUI
{
    void ToggleVisible(bool visible);
    StampModeRightPanel rightPanel { get; }
    markup.StampsMarkupShapeDrawer5 markupsManager { get; }
    UnityEngine.UI.Button gallery { get; }
    UnityEngine.UI.Button manageStamps { get; }
    UnityEngine.UI.Button createStamp { get; }
    UnityEngine.UI.Button close { get; }
    UnityEngine.UI.Button next { get; }
    UnityEngine.UI.Button prev { get; }
    UnityEngine.UI.Button back { get; }
    UnityEngine.UI.Button forward { get; }
    UnityEngine.UI.Button zoomIn { get; }
    UnityEngine.UI.Button zoomOut { get; }
    UnityEngine.UI.Button zoomFit { get; }

    ZText documentName { get; }
}
public interface ISheetStampCreateUI
{
    void ToggleVisible(bool visible);

    markup.StampsMarkupShapeDrawer5 markupsManager { get; }

    UnityEngine.UI.Button cancel { get; }
    UnityEngine.UI.Button zoomIn { get; }
    UnityEngine.UI.Button zoomOut { get; }
    UnityEngine.UI.Button zoomFit { get; }
    /// <summary>
    /// Update is an event here, not a Unity message method, so handlers attach with +=.
    /// </summary>
    event System.Action Update;
}

/// <summary>
/// Exposes visibility flags and markup counts, with transparent and opaque markups reported
/// separately.
/// </summary>
public interface ISheetViewTest
{
    bool IsMarkupsVisible { get; }
    bool IsPinsVisible { get; }
    bool IsLinksVisible { get; }
    bool IsViewportsVisible { get; }

    int GetVisibleMarkupsCount { get; }
    int GetVisibleTransparentMarkupsCount { get; }
    int GetVisibleOpaqueMarkupsCount { get; }
}

public interface IManageStampRegularUI
{
    void ToggleCommonToolbarVisible(bool visible);
    ManageStampsInfoPanel infoPanel { get; }
}
public interface IManageStampAddDefaultUI
{
    AddDefaultStampPanels noStampsPanel { get; }
    void ToggleCommonToolbarVisible(bool visible);
}
public interface IManageStampSelectUI
{
    GameObject toolbarApplyMode { get;}
    Button applyMode { get; }
    Button cancelMode { get; }
    GameObject selectPanel { get;}
    Text selectedText1 { get; }
    Text selectedText2 { get; }
}

/*
 * Gesture handler that, while IsActive is true, finds issue markers under the pointer in two
 * markup views, raising OnMarkerMarkupClicked on click and setting the selectable cursor on hover.
 * The opaque view is checked before the transparent one.
 */
using System;
using markup;
using UnityEngine;

public class MarkupsSheetClickHandler : EmptyGestureHandler
{
    public bool IsActive = false;
    
    public event Action<MarkerComponent> OnMarkerMarkupClicked;
    
    private HoverBuffer hoverBuffer;
    private IHasClickableIssueMarkups markupsOpaqueView;
    private IHasClickableIssueMarkups markupsTransparentView;

    public MarkupsSheetClickHandler(
        IHasClickableIssueMarkups markupsOpaqueView,
        IHasClickableIssueMarkups markupsTransparentView)
    {
        this.markupsOpaqueView = markupsOpaqueView;
        this.markupsTransparentView = markupsTransparentView;
        // The buffer is handed UpdateHoveringCursor as its callback for hover and press handling.
        hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
    }

    /// <summary>
    /// Returns true whenever a marker is hit, even with no subscribers, so the gesture counts as
    /// handled. It returns false when inactive or when nothing is hit.
    /// </summary>
    public override bool Click(Vector2 mouse)
    {
        if (IsActive)
        {
            MarkerComponent markerComponent = IsMouseOverIssueMarkup(mouse);
            if (markerComponent != null)
            {
                if (OnMarkerMarkupClicked != null)
                {
                    OnMarkerMarkupClicked(markerComponent);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When both views report a marker at the point, the opaque view's marker wins.
    /// </summary>
    MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
    {
        MarkerComponent markupOpaque = markupsOpaqueView.IsMouseOverIssueMarkup(mouse);
        if (markupOpaque != null)
        {
            return markupOpaque;
        }
        
        MarkerComponent markupTransparent = markupsTransparentView.IsMouseOverIssueMarkup(mouse);
        if (markupTransparent != null)
        {
            return markupTransparent;
        }
        
        return null;
    }

    /// <summary>
    /// A double click is handled exactly like a single click.
    /// </summary>
    public override bool DoubleClick(Vector2 mouse)
    {
        return Click(mouse);
    }

    public override bool Hover(Vector2 mouse)
    {
        return IsActive && hoverBuffer.Hover(mouse);
    }

    public override bool Press(Vector2 mouse)
    {
        return IsActive && hoverBuffer.Press(mouse);
    }

    /// <summary>
    /// Leaves the cursor unchanged and returns false when no marker is under the pointer.
    /// </summary>
    protected bool UpdateHoveringCursor(Vector2 mouse)
    {
        if (IsMouseOverIssueMarkup(mouse) != null)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCAN_SELECT);
            return true;
        }
        return false;
    }
}

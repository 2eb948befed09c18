/*
 * Handles the idle state of the measurement sheet. It selects measurements by click and drags a
 * selected one's handles or body through the context's drag component. Holding a control key
 * during a click or drag start switches to the last creation mode instead. Selection is mirrored
 * in the inspector, whose close button deselects and whose delete button removes the selected
 * measurement; Escape deselects while the inspector is showing. The constructor subscribes to the
 * inspector and selects the given measurement (which may be null), and Close undoes both.
 */
using aux;
using input2;
using markup;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
  public class DefaultMode : IMode, IAdvancedGestureHandler, IGestureHandler
  {
    private HoverBuffer hoverBuffer;

    private SheetMeasurement.Context context;

    private List<TriggerData> triggers;

    public DefaultMode(SheetMeasurement.Context context, MPMeasurement selectedMP)
    {
      this.context = context;

      hoverBuffer = new HoverBuffer(HoverBuffer_HoverHandler);

      SubscrubeToInspector();

      SelectMarkup(selectedMP);

      InitHotkeys();
    }

    private void SubscrubeToInspector()
    {
      context.Inspector.OnCloseClicked += Inspector_CloseButtonClickHandler;
      context.Inspector.OnDeleteClicked += Inspector_DeleteButtonClickHandler;
    }

    private void UnsubscribeFromInspector()
    {
      context.Inspector.OnCloseClicked -= Inspector_CloseButtonClickHandler;
      context.Inspector.OnDeleteClicked -= Inspector_DeleteButtonClickHandler;
      context.Inspector.SetIsVisible(false);
    }

    private void Inspector_CloseButtonClickHandler()
    {
      SelectMarkup(null);
    }

    private void Inspector_DeleteButtonClickHandler()
    {
      if (context.SelectedMarkup != null)
      {
        // Ends any drag in progress and clears the selection before the markup itself is removed.
        context.DragComponent.FinishDrag();
        MPMeasurement deletedMarkup = context.SelectedMarkup;
        SelectMarkup(null);
        context.RemoveMarkup(deletedMarkup);
      }
    }

    private void InitHotkeys()
    {
      triggers = new List<TriggerData>()
      {
        new TriggerData
        (
          "Escape",

          EscapeButtonHandler,

          new[]
          {
            new HotKeyConfig
            (
              KeyCode.Escape,

              HotkeyOptions.FullMatch_Blocker_NotLetter
            )
          }
        )
      };
    }

    private void EscapeButtonHandler()
    {
      // Escape only deselects; with the inspector hidden it does nothing.
      if (context.Inspector.IsActive)
      {
        SelectMarkup(null);
      }
    }

    public void Consume(IReusableData inputData)
    {
      Strategy.Consume(inputData, triggers);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
      return false;
    }

    public bool Click(Vector2 mouse)
    {
      // With a control key held, the click starts a new measurement in the last creation mode at
      // the line-snapped local point instead of selecting.
      if (InputHelper.IsAnyControlPressed)
      {
        mouse = context.SnapToLines(context.UIMousePosToLocal(mouse), Vector2.zero);
        context.EnterToLastCreatingModeByClick(mouse);
      }
      else
      {
        context.HideSnap();

        MPMeasurement mp;
        // Clicking a non-measurement markup or empty space deselects.
        if ((mp = context.ShapeDrawer.IsMouseOverMarkup(mouse) as MPMeasurement) != null)
        {
          SelectMarkup(mp);
        }
        else
        {
          SelectMarkup(null);
        }
      }

      // Returns false in every branch.
      return false;
    }

    public bool DoubleClick(Vector2 mouse)
    {
      return false;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
      context.HideSnap();

      if (context.SelectedMarkup != null)
      {
        // Border scrolling happens only while a measurement is selected.
        Vector2 scrollDelta = context.TryScrollOnBorder(mouseFrom);
        if (context.IsFingerTouch())
        {
          mouseFrom.y += 40f;
        }

        // When the view scrolled, its offset is added to the drag delta, so the drag also covers
        // the scrolled distance; x is negated before the screen-to-UI conversion, e.g. a scroll of
        // (5, 3) becomes (-5, 3) first.
        if (scrollDelta != Vector2.zero)
        {
          scrollDelta.x *= -1;
          scrollDelta = UnityHelpers.AdoptScreenToUI(scrollDelta);
          delta += scrollDelta;
        }


        context.DragComponent.Drag(context.SelectedMarkup, mouseFrom, delta);

        // After the drag component moves the shape, a dragged vertex handle is snapped relative to
        // its neighbour.
        HandleIndex? draggingHandler = context.DragComponent.DraggingHandleIndex();
        TrySnapDraggedHandler(draggingHandler);
      }
    }

    /// <summary>
    /// Runs only for vertex handles (index above -1). The reference is the previous vertex, or
    /// vertex 1 when handle 0 is dragged: handle 2 snaps against handle 1, and handle 0 against
    /// handle 1. On tablets snapping is off unless the shape allows angle snapping there. The
    /// snapped point is written into the vertex array and applied with SetPosition.
    /// </summary>
    private void TrySnapDraggedHandler(HandleIndex? draggingHandler)
    {
      if (draggingHandler.HasValue && draggingHandler.Value.val > -1)
      {
        int index = draggingHandler.Value.val;
        Vector2 sourseHandler = context.SelectedMarkup.GetHandlePosition(new HandleIndex(index));
        Vector2 otherHandler;

        if (index > 0)
        {
          otherHandler = context.SelectedMarkup.GetHandlePosition(new HandleIndex(index - 1));
        }
        else
        {
          otherHandler = context.SelectedMarkup.GetHandlePosition(new HandleIndex(index + 1));
        }

        bool canSnap = context.SelectedMarkup.CanShiftSnapOnEdit;
        if (GlobalObservers.Is_Tablet.Value && !context.SelectedMarkup.CanAngleSnappingOnTablet)
        {
          canSnap = false;
        }

        sourseHandler = context.GetSnappedPoint(sourseHandler, otherHandler, context.IsShiftSnapping, canSnap);

        Vector2[] vertices = context.SelectedMarkup.vertices;
        vertices[index] = sourseHandler;
        context.SelectedMarkup.SetPosition(vertices);
      }
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
      bool dragStartAccepted = false;

      // A control-key drag starts a new shape. Otherwise the drag is accepted only if the drag
      // component takes the selected markup, and the inspector is hidden while it lasts.
      if (InputHelper.IsAnyControlPressed)
      {
        Vector2 pos = context.UIMousePosToLocal(mouseFrom);
        pos = context.SnapToLines(pos, Vector2.zero);
        context.EnterToLastCreatingModeByDrag(pos, delta);
        dragStartAccepted = true;
      }
      else if (context.SelectedMarkup != null)
      {
        dragStartAccepted = context.DragComponent.DragStart(context.SelectedMarkup, mouseFrom, delta);

        if (dragStartAccepted)
        {
          context.HideInspector();
        }
      }

      return dragStartAccepted;
    }

    public void FinishDrag()
    {
      // Restores the inspector hidden in DragStart and forces the selected shape and the document
      // to redraw.
      context.DragComponent.FinishDrag();

      if (context.SelectedMarkup != null)
      {
        context.SelectedMarkup.ForceSetUpdateRenderShape(true);
        context.ShowInspector();
      }

      context.HideSnap();

      context.ForceRefreshDocRender();
    }

    public bool Hover(Vector2 mouse)
    {
      CursorManager.CURSOR cur = CursorManager.CURSOR.eNONE;

      if (InputHelper.IsAnyControlPressed)
      {
        cur = CursorManager.CURSOR.eCREATING;
        // The snap result is dropped here; only the call's effect on the context is wanted while
        // hovering with a control key.
        context.SnapToLines(context.UIMousePosToLocal(mouse), Vector2.zero);
      }
      else
      {
        cur = context.HoverComponent.GetCursor(context.SelectedMarkup, mouse);
        context.HideSnap();
      }

      if (cur != CursorManager.CURSOR.eNONE)
      {
        CursorManager.SetCursor(cur);
      }

      // True only when some cursor applies: always with a control key held, otherwise when the
      // hover component finds one for the selected markup.
      return cur != CursorManager.CURSOR.eNONE;
    }

    public bool Press(Vector2 mouse)
    {
      CursorManager.CURSOR cur = CursorManager.CURSOR.eNONE;

      if (InputHelper.IsAnyControlPressed)
      {
        cur = CursorManager.CURSOR.eCREATING;
      }
      else
      {
        cur = context.HoverComponent.GetCursor(context.SelectedMarkup, mouse);
      }

      // Same cursor decision as Hover, without changing the cursor.
      return cur != CursorManager.CURSOR.eNONE;
    }

    public void PressUp()
    {
    }

    public bool RightClick(Vector2 mouse)
    {
      return false;
    }

    public bool Wheel(Vector2 center, float value)
    {
      return false;
    }
    public bool ZoomGesture(Vector2 center, float value)
    {
      return false;
    }

    void IMode.Activate()
    {
      context.ModesToolbar.SetCurrentMode(ModesToolbar.eModeType.DEFAULT);
    }

    /// <summary>
    /// Null deselects and hides the inspector; otherwise the shape is selected and shown in it.
    /// </summary>
    private void SelectMarkup(MPMeasurement shape)
    {
      context.SelectMP(shape);
      if (shape != null)
      {
        context.Inspector.OpenWithShape(shape, true);
      }
      else
      {
        context.Inspector.SetIsVisible(false);
      }
    }

    private bool HoverBuffer_HoverHandler(Vector2 mouse)
    {
      return false;
    }

    public void Close()
    {
      UnsubscribeFromInspector();
      context.SelectMP(null);
    }
  }
}

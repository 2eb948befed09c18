/*
 * Idle submode of a creation mode. It holds the dummy shape shown in the inspector and selects an
 * existing measurement when one is clicked. A click or drag start on empty space is reported
 * through its two events as a line-snapped local point. Closing the inspector returns to default
 * mode, and Close removes the dummy markup.
 */
using System;

namespace Measurements2D
{
  public class RegularSubmode : ICreationSubmode, IAdvancedGestureHandler, IGestureHandler
  {
    private MPMeasurement creatingMP;

    private SheetMeasurement.Context context;

    public event Action<UnityEngine.Vector2> OnClickUnderEmptySpace;
    public event Action<UnityEngine.Vector2, UnityEngine.Vector2> OnDragStartUnderEmptySpace;

    public RegularSubmode(MPMeasurement dummyMP, SheetMeasurement.Context context)
    {
      creatingMP = dummyMP;
      this.context = context;
      // Subscribed at construction rather than in Activate; Close is the matching unsubscribe.
      context.Inspector.OnCloseClicked += OnInspector_CloseClickHandler;
    }

    public void Activate()
    {
      context.Inspector.OpenWithShape(creatingMP, false);
    }

    public void Close()
    {
      context.Inspector.OnCloseClicked -= OnInspector_CloseClickHandler;
      context.RemoveMarkup(creatingMP);
    }

    private void OnInspector_CloseClickHandler()
    {
      context.EnterToDefaultMode();
    }

    public void Consume(input2.IReusableData inputData)
    {
    }

    public bool BlockMouseDown(UnityEngine.Vector2 mouse)
    {
      return false;
    }

    public bool Click(UnityEngine.Vector2 mouse)
    {
      markup.IEditableMarkup pair = context.ShapeDrawer.IsMouseOverMarkup(mouse);
      MPMeasurement mp;
      if ((mp = pair as MPMeasurement) != null)
      {
        context.SelectMPAndEnterToDefaultMode(mp);
      }

      // A click on markup that is not a measurement does nothing but still returns true.
      if (pair == null)
      {
        mouse = context.SnapToLines(context.UIMousePosToLocal(mouse), UnityEngine.Vector2.zero);
        OnClickUnderEmptySpace?.Invoke(mouse);
      }


      return pair != null;
    }

    public bool DoubleClick(UnityEngine.Vector2 mouse)
    {
      return true;
    }

    public bool Press(UnityEngine.Vector2 mouse)
    {
      return true;
    }

    public void PressUp()
    {
    }

    public bool RightClick(UnityEngine.Vector2 mouse)
    {
      return false;
    }

    public bool Hover(UnityEngine.Vector2 mouse)
    {
      markup.IEditableMarkup mp = null;

      // No markup is passed, so only the hover component's general cursor logic applies.
      CursorManager.CURSOR cur = context.HoverComponent.GetCursor(mp, mouse);

      // Where no cursor applies, the snap is shown and the creating cursor used, so Hover always
      // ends with a cursor set and returns true.
      if (cur == CursorManager.CURSOR.eNONE)
      {
        context.SnapToLines(context.UIMousePosToLocal(mouse), UnityEngine.Vector2.zero);
        cur = CursorManager.CURSOR.eCREATING;
      }
      else
      {
        context.HideSnap();
      }

      CursorManager.SetCursor(cur);

      return cur != CursorManager.CURSOR.eNONE;
    }

    public bool DragStart(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
    {
      // Every drag start counts as empty space, whatever lies under the pointer.
      mouseFrom = context.SnapToLines(context.UIMousePosToLocal(mouseFrom), UnityEngine.Vector2.zero);
      OnDragStartUnderEmptySpace?.Invoke(mouseFrom, delta);
      return true;
    }

    public void Drag(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
    {
    }

    public void FinishDrag()
    {
      context.DragComponent.FinishDrag();
    }

    public bool Wheel(UnityEngine.Vector2 center, float value)
    {
      return false;
    }
    public bool ZoomGesture(UnityEngine.Vector2 center, float value)
    {
      return false;
    }
  }
}

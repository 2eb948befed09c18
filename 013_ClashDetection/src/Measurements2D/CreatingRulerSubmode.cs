/*
 * Builds a two-point ruler interactively. The constructor spawns a line at the creation point and
 * opens it in the inspector. Hover and drag then keep moving the second vertex to the snapped
 * mouse position, and a click or the end of a drag tries to finish the shape.
 */
using UnityEngine;

namespace Measurements2D
{
  public class CreatingRulerSubmode : CreationSubmode
  {
    public CreatingRulerSubmode(SheetMeasurement.Context context, Vector2 creationPoint) :
      base(context)
    {
      creatingMP = context.SpawnLineMPAtLocalPoint(creationPoint);
      creatingMP.StartCreating();

      SubscribeToInspector();
    }

    protected override bool InternalClick(Vector2 mouse)
    {
      MoveLastPointToMouse(mouse);

      // Finishes only if the end point differs from the start; otherwise the submode keeps
      // tracking the mouse for another click.
      TryEndCreating();

      return true;
    }
    protected override void InternalDrag(Vector2 mouse, Vector2 delta)
    {
      CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

      MoveLastPointToMouse(mouse);
    }
    protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
    {
      return true;
    }
    protected override void InternalFinishDrag(Vector2 mouse)
    {
      TryEndCreating();
    }
    protected override bool InternalHover(Vector2 mouse)
    {
      CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

      MoveLastPointToMouse(mouse);

      return true;
    }

    private void MoveLastPointToMouse(Vector2 mouse)
    {
      Vector2[] vertices = creatingMP.vertices;

      vertices[1] = UIMousePosToLocal(mouse);
      // Snapping is relative to the fixed first vertex, with the Shift behaviour taken from the
      // context.
      vertices[1] = GetSnappedPoint(vertices[1], vertices[0], context.IsShiftSnapping);

      creatingMP.SetPosition(vertices);
    }
  }
}

/*
 * Draws a rectangular area by dragging. The measurement starts as four copies of the press point.
 * Each drag step rewrites corners 1 to 3 from the fixed corner 0 and the pointer. Releasing the
 * drag ends creation, clears creatingMP, and hands the measurement to the context, which selects
 * it and returns to the default mode. Plain clicks are declined by returning false.
 */
using UnityEngine;

using markup;
using input2;

namespace Measurements2D 
{
    public class CreatingRectangleSubmode : CreationSubmode
    {
        public CreatingRectangleSubmode (SheetMeasurement.Context context, Vector2 creatingPoint) : base (context) 
        {
            this.creatingMP = context.SpawnAreaMPAtLocalPoint(creatingPoint);
            // Four vertices are needed from the start because InternalDrag writes indexes 1, 2 and
            // 3 in place.
            this.creatingMP.SetPosition(new Vector2[]{creatingPoint, creatingPoint, creatingPoint, creatingPoint});
            creatingMP.StartCreating();

            SubscribeToInspector();
        }

        protected override bool InternalClick(Vector2 mouse)
        {
            return false;
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            // Corners are written in this order: the press point, (press.x, pointer.y), the
            // pointer, and (pointer.x, press.y). For example, a press at (0,0) with the pointer at
            // (3,2) gives (0,0), (0,2), (3,2), (3,0).
            var points = creatingMP.vertices;
            var firstPoint = points[0];

            var lastPoint = UIMousePosToLocal(mouse);
            // The opposite corner is snapped relative to the fixed corner before the other two
            // corners are derived from it.
            lastPoint = context.SnapToLines(lastPoint, firstPoint, false);
            points[1] = new Vector2(firstPoint.x, lastPoint.y);
            points[2] = lastPoint;
            points[3] = new Vector2(lastPoint.x, firstPoint.y);

            creatingMP.SetPosition(points);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            return false;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            creatingMP.EndCreating();
            var mp = creatingMP;
            // creatingMP is cleared before the handoff, so this submode no longer holds the
            // finished measurement.
            creatingMP = null;
            context.SelectMPAndEnterToDefaultMode(mp);
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

            return true;
        }
    }
}

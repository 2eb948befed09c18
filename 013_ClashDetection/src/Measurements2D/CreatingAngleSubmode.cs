/*
 * Builds an angle measurement one point at a time, with a trailing vertex that follows the
 * pointer. The first vertex is the press point. Each click or finished drag fixes the trailing
 * vertex, then either appends a new one or, once three vertices exist, ends creation. Hovering and
 * dragging only move the trailing vertex. Snapping is computed relative to the vertex just before
 * the trailing one.
 */
using System;
using UnityEngine;

namespace Measurements2D 
{
    public class CreatingAngleSubmode : CreationSubmode
    {
        public CreatingAngleSubmode(SheetMeasurement.Context context, Vector2 creationPoint) : base(context)
        {
            creatingMP = context.SpawnAngleMPAtLocalPoint(creationPoint);
            creatingMP.StartCreating();
            
            SubscribeToInspector();
        }

        protected override bool InternalClick(Vector2 mouse)
        {
            AddNewPointAndTryEndCreating(mouse);
            return true;
        }

        private void AddNewPointAndTryEndCreating (Vector2 mouse)
        {
            SetPositionOfLastPoint(mouse);

            // Three vertices make a complete angle, so the click that fixes the third one ends
            // creation. With fewer, a new trailing vertex is appended.
            if (creatingMP.vertices.Length >= 3)
            {
                TryEndCreating();
                return;
            }

            AddNewPoint(mouse);
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            SetPositionOfLastPoint(mouse);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            return true;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            AddNewPointAndTryEndCreating(mouse);
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

            SetPositionOfLastPoint (mouse);

            return true;
        }

        private void SetPositionOfLastPoint(Vector2 mouse)
        {
            mouse = UIMousePosToLocal(mouse);
            // Reading vertices[Length - 2] requires at least two vertices to exist. The snap
            // reference is the previous fixed vertex. The fourth argument is false only on a
            // tablet.
            var newPoint = context.GetSnappedPoint(mouse, creatingMP.vertices[creatingMP.vertices.Length - 2], context.IsShiftSnapping, !GlobalObservers.Is_Tablet.Value);

            var points = creatingMP.vertices;

            // SetPosition is called only when the snapped point has actually moved, so repeated
            // hover events at the same spot do nothing.
            if (points[points.Length -1] != newPoint)
            {
                points[points.Length -1] = newPoint;

                creatingMP.SetPosition(points);
            }
        }

        private void AddNewPoint(Vector2 mouse)
        {            
            var newPoint = UIMousePosToLocal(mouse);
            newPoint = context.GetSnappedPoint(newPoint, creatingMP.vertices[creatingMP.vertices.Length-2], context.IsShiftSnapping, !GlobalObservers.Is_Tablet.Value);
            // The vertices are copied into an array one element longer. The new trailing vertex is
            // snapped from the same pointer position and reference vertex, so it starts where the
            // pointer is.
            var points = new Vector2[creatingMP.vertices.Length + 1];
            Array.Copy(creatingMP.vertices, points, creatingMP.vertices.Length);
            points[points.Length -1] = newPoint;

            creatingMP.SetPosition(points);
        }
    }
}

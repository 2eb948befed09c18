/*
 * Draws an area polygon vertex by vertex, with a trailing vertex that follows the pointer. Clicks
 * and finished drags fix the trailing vertex and append another one. There are four ways to close
 * the polygon: clicking within a few screen pixels of the first vertex, pressing Enter,
 * right-clicking, or double-clicking. The first three drop the trailing vertex before ending. A
 * double-click keeps the trailing vertex as the final corner. Enter reaches this submode through
 * the trigger list passed to Strategy.Consume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using markup;
using input2;

namespace Measurements2D 
{
    public class CreatingPolygonSubmode : CreationSubmode
    {
        /// <summary>
        /// Hotkey bindings passed to Strategy.Consume. The list is built once in InitHotkeys.
        /// </summary>
        private List<TriggerData> triggers;

        public CreatingPolygonSubmode(SheetMeasurement.Context context, Vector2 creationPoint) : base(context)
        {
            creatingMP = context.SpawnAreaMPAtLocalPoint(creationPoint);
            creatingMP.StartCreating();
            
            SubscribeToInspector();
            InitHotkeys();
        }

        void InitHotkeys()
        {
            triggers = new List<TriggerData>();
            triggers.Add(new TriggerData("End creating with Enter", TryEndWithEnterOrRightClick, KeyCode.Return));
        }

        void TryEndWithEnterOrRightClick ()
        {
            // More than three vertices means at least three fixed corners plus the trailing one,
            // so a triangle is left after the trailing vertex is removed. For example, 4 vertices
            // become 3. With fewer vertices the request is ignored.
            if (creatingMP.vertices.Length > 3) 
            {
                RemoveLastPoint();
                TryEndCreating();
            }
        }

        protected override void InnerConsume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public override bool RightClick(Vector2 mouse)
        {
            TryEndWithEnterOrRightClick();
            return true;
        }

        protected override bool InternalDoubleClick(Vector2 mouse)
        {            
            // The trailing vertex is moved to the double-click position first. Creation ends only
            // when at least three vertices exist and the last two vertices differ.
            SetPositionOfLastPoint(mouse);
            
            if (CanEndByDoubleClick())
            {            
                if (!creatingMP.IsLastTwoVerticesEquals())
                {
                    TryEndCreating();
                }
            }

            return true;
        }

        protected override bool InternalClick(Vector2 mouse)
        {            
            TryEndCreatingOrAddNewPoint(mouse);

            return true;            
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
            TryEndCreatingOrAddNewPoint(mouse);
        }
        
        private void TryEndCreatingOrAddNewPoint (Vector2 mousePos)
        {
            // A click on the first vertex closes the shape. The trailing vertex is dropped so that
            // the start point is not stored twice.
            if (IsNearFirstPointAndCanCreate(mousePos))
            {
                RemoveLastPoint();
                TryEndCreating();
                return;
            }

            SetPositionOfLastPoint(mousePos);

            // Equal last two vertices mean the click landed on the point that was just fixed.
            // Appending another vertex would create a zero-length edge, so nothing is added.
            if (!creatingMP.IsLastTwoVerticesEquals())
            {
                AddNewPoint(mousePos);
            }
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

            SetPositionOfLastPoint(mouse);

            return true;
        }

        private bool IsNearFirstPointAndCanCreate(Vector2 mouse)
        {
            var point = UIMousePosToLocal(mouse);
            return CanEndByClick() && IsTransformedPointsCloseSqr(point, creatingMP.vertices[0]);
        }

        private bool IsTransformedPointsCloseSqr(Vector2 p1, Vector2 p2)
        {
            // This tests whether the distance is under 12 / PixelWidth, comparing squares to avoid
            // a square root. For example, PixelWidth 4 gives a limit of 144 / 16 = 9, so points
            // less than 3 units apart count as close.
            return (p1 - p2).sqrMagnitude < 144f / (context.PixelWidth * context.PixelWidth);
        }

        private bool CanEndByClick()
        {
            // Four vertices means three fixed corners plus the trailing one. Closing by clicking
            // the first vertex is only allowed from this count upward.
            return creatingMP.vertices.Length >= 4;
        }

        private bool CanEndByDoubleClick()
        {
            // A double-click fixes the trailing vertex as a corner, so three vertices are enough
            // for a triangle.
            return creatingMP.vertices.Length >= 3;
        }

        private void SetPositionOfLastPoint(Vector2 mouse) 
        {             
            var newPoint = TrySnapPoint(mouse);
            creatingMP.TrySetPositionOfLastPoint(newPoint);
        }

        Vector2 TrySnapPoint(Vector2 mouse)
        {
            var points = creatingMP.vertices;
            var point = UIMousePosToLocal(mouse);

            // Near the first vertex, the pointer locks exactly onto it so the closing edge meets
            // the start, and the regular snap indicator is hidden.
            if (IsTransformedPointsCloseSqr(point, points[0]))
            {
                point =  points[0];
                context.HideSnap();
            }
            else
            {
                // The snap reference is the last fixed vertex. Unlike in the angle submode, the
                // fourth argument is always true here.
                point = context.GetSnappedPoint(point, creatingMP.vertices[creatingMP.vertices.Length-2], context.IsShiftSnapping, true);
            }

            return point;
        }

        private void AddNewPoint(Vector2 mouse)
        {            
            var newPoint = UIMousePosToLocal(mouse);
            newPoint = context.GetSnappedPoint(newPoint, creatingMP.vertices[creatingMP.vertices.Length-2], context.IsShiftSnapping, true);
            var points = new Vector2[creatingMP.vertices.Length + 1];
            Array.Copy(creatingMP.vertices, points, creatingMP.vertices.Length);
            points[points.Length -1] = newPoint;

            creatingMP.SetPosition(points);

            // Snap drawing is switched on once closing by click becomes possible, which starts at
            // four vertices.
            if (CanEndByClick())
            {
                creatingMP.SetIsDrawSnap(true);
            }
        }
    }
}

/*
 * Draws an open polyline with a trailing vertex that follows the pointer, and may swap it for a
 * different measurement kind when it finishes. A result with only two points is replaced by a line
 * measurement. Clicking back on the first vertex replaces the polyline with a closed shape.
 * Clicking the last fixed vertex again, double-clicking, Enter, or right-click end it as a
 * polyline. A replacement removes the open measurement from the context and spawns a new one with
 * the same vertices and colors before ending creation, so creatingMP points at a different object
 * afterwards.
 */
using System;

using UnityEngine;
using markup;
using input2;

namespace Measurements2D 
{
    public class CreatingPolylineSubmode : CreationSubmode
    {
        /// <summary>
        /// Hotkey bindings passed to Strategy.Consume, built once in InitHotkeys.
        /// </summary>
        private System.Collections.Generic.List<TriggerData> triggers;

        public CreatingPolylineSubmode(SheetMeasurement.Context context, Vector2 creationPoint) : base(context)
        {
            creatingMP = context.SpawnOpenedMPAtLocalPoint(creationPoint);
            creatingMP.StartCreating();

            SubscribeToInspector();
            InitHotkeys();
        }

        protected override bool InternalDoubleClick(Vector2 mouse)
        {
            // At least two vertices are needed: one fixed vertex plus the trailing one. Creation
            // ends only if the trailing vertex, after moving to the pointer, differs from the
            // previous vertex. With exactly two vertices the result is a single segment, so it
            // becomes a line measurement.
            if (CanEndByDoubleClick())
            {
                SetPositionOfLastPoint(mouse);

                if (!creatingMP.IsLastTwoVerticesEquals())
                {
                    if (creatingMP.vertices.Length == 2)
                    {
                        EndWithLine();
                    }
                    else
                    {
                        TryEndCreating();
                    }
                }
            }

            return true;
        }

        void InitHotkeys()
        {
            triggers = new System.Collections.Generic.List<TriggerData>();
            triggers.Add(new TriggerData("End creating with Enter", TryEndWithEnterOrRightClick, KeyCode.Return));
        }

        void TryEndWithEnterOrRightClick ()
        {
            // More than two vertices are needed so that at least two fixed vertices remain after
            // the trailing one is dropped. For example, 3 vertices become 2 and end as a line,
            // while 5 become 4 and end as a polyline.
            if (creatingMP.vertices.Length > 2)
            {
                RemoveLastPoint();

                if (creatingMP.vertices.Length == 2)
                {
                    EndWithLine();
                }
                else
                {
                    TryEndCreating();
                }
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

        protected override bool InternalClick(Vector2 mouse)
        {            
            TryCreateOrAddNewPoint(mouse);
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
            TryCreateOrAddNewPoint(mouse);
        }
        
        private void TryCreateOrAddNewPoint (Vector2 mousePos)
        {
            bool added = false;

            // The close-by-click checks need four vertices, meaning three fixed ones plus the
            // trailing one. They test the raw local point, not the snapped point.
            if (CanEndByClick())
            {
                var point = UIMousePosToLocal(mousePos);

                // A click on the first vertex closes the shape. A click on the last fixed vertex,
                // vertices[Length - 2], discards the trailing vertex and finishes the open
                // polyline.
                if (IsPointNearFirstHandle(point))
                {
                    EndWithPolygon();
                    added = true;
                }
                else if (IsPointNearLastHandle(point))
                {
                    RemoveLastPoint();
                    TryEndCreating();
                    added = true;
                }
            }

            // Otherwise this is an ordinary click: the trailing vertex is fixed, and a new one is
            // appended unless it coincides with the previous vertex.
            if (!added)
            {
                SetPositionOfLastPoint(mousePos);

                if (!creatingMP.IsLastTwoVerticesEquals())
                {
                    AddNewPoint();
                }
            }
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            SetPositionOfLastPoint(mouse);

            return true;
        }

        private bool IsTransformedPointsCloseSqr(Vector2 p1, Vector2 p2)
        {
            // Same 12-pixel rule as the polygon submode: the squared local distance must be below
            // 144 / PixelWidth².
            return (p1 - p2).sqrMagnitude < 144f / (context.PixelWidth * context.PixelWidth);
        }

        private void EndWithLine()
        {
            // The colors are read before RemoveMarkup so they can be copied onto the replacement
            // line measurement.
            var strokeColor = creatingMP.eStrokeColor;
            var textColor = creatingMP.eTextColor;
            
            Vector2[] vertices = creatingMP.vertices;

            creatingMP.SetIsDrawSnap(false);

            context.RemoveMarkup(creatingMP);  

            // creatingMP is reassigned so that TryEndCreating finishes the new line rather than
            // the polyline that was just removed.
            creatingMP = context.SpawnLineMPAtLocalPoint(vertices[0]);      
            creatingMP.SetPosition(vertices);

            creatingMP.eStrokeColor = strokeColor;
            creatingMP.eTextColor = textColor;      

            TryEndCreating();
        }

        private void EndWithPolygon()
        {
            var strokeColor = creatingMP.eStrokeColor;
            var textColor = creatingMP.eTextColor;
            // The fill color is carried over as well, since the closed shape can have a fill and
            // the line cannot.
            var fillColor = creatingMP.eFillColor;
            
            // The trailing vertex is normally sitting on the first vertex, because hover snapping
            // put it there. Dropping it keeps the closed shape from repeating its start point.
            RemoveLastPoint();
            Vector2[] vertices = creatingMP.vertices;

            creatingMP.SetIsDrawSnap(false);

            context.RemoveMarkup(creatingMP);    
                    
            // As with the line, reassigning creatingMP makes the following TryEndCreating act on
            // the new closed measurement.
            creatingMP = context.SpawnClosedMPAtLocalPoint(vertices[0]);
            creatingMP.SetPosition(vertices);
            creatingMP.eStrokeColor = strokeColor;
            creatingMP.eTextColor = textColor;
            creatingMP.eFillColor = fillColor;
            
            TryEndCreating();
        }

        private bool CanEndByClick()
        {
            return creatingMP.vertices.Length >= 4;
        }

        private bool CanEndByDoubleClick()
        {
            // Two vertices (one fixed plus the trailing one) are enough to end with a
            // double-click, which produces a line measurement.
            return creatingMP.vertices.Length >= 2;
        }

        private void SetPositionOfLastPoint(Vector2 mouse)
        {             
            var newPoint = TrySnapPoint(mouse);
            creatingMP.TrySetPositionOfLastPoint(newPoint);
        }

        private void AddNewPoint()
        {            
            var points = new Vector2[creatingMP.vertices.Length + 1];
            Array.Copy(creatingMP.vertices, points, creatingMP.vertices.Length);
            // The new trailing vertex is an unsnapped copy of the one just fixed. The last two
            // vertices stay equal until the next hover or drag moves it, which is why the click
            // and double-click paths check IsLastTwoVerticesEquals.
            points[points.Length -1] = points[points.Length -2];

            creatingMP.SetPosition(points);

            if (CanEndByClick())
            {
                creatingMP.SetIsDrawSnap(true);
            }
        }

        private Vector2 TrySnapPoint(Vector2 mouse)
        {
            Vector2 newPoint = UIMousePosToLocal(mouse);

            // Snapping is tried in order: the first vertex, then the last fixed vertex, then the
            // context's general snapping. Both vertex cases hide the snap indicator. Snapping onto
            // the last fixed vertex makes the last two vertices equal, which blocks adding a
            // point.
            if (IsPointNearFirstHandle(newPoint))
            {
                newPoint = creatingMP.vertices[0];
                context.HideSnap();
            }
            else if (IsPointNearLastHandle(newPoint))
            {
                newPoint =  creatingMP.vertices[creatingMP.vertices.Length - 2];
                context.HideSnap();
            }
            else
            {
                newPoint = context.GetSnappedPoint(newPoint, creatingMP.vertices[creatingMP.vertices.Length-2], context.IsShiftSnapping, true);
            }

            return newPoint;
        }

        private bool IsPointNearFirstHandle(Vector2 point)
        {
            return IsTransformedPointsCloseSqr(point, creatingMP.vertices[0]);
        }

        private bool IsPointNearLastHandle(Vector2 point)
        {
            return IsTransformedPointsCloseSqr(point, creatingMP.vertices[creatingMP.vertices.Length - 2]);
        }
    }
}

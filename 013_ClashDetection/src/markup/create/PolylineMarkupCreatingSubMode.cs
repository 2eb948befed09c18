/*
 * Drives polyline drawing, with points holding the fixed vertices plus a trailing preview vertex
 * that Hover and Drag move. Unlike polygon drawing, each incoming point is transformed to local
 * space once and, with Shift held, snapped relative to the last fixed vertex before it is stored.
 * Clicking again near the last fixed vertex, or double-clicking once two vertices are fixed,
 * finishes the line by dropping the preview. A drag only fixes its end vertex and never finishes
 * the line. Complete saves history and hands the shape to OnCreated, so Close no longer removes
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class PolylineMarkupCreatingSubMode : ICreatingSubMode<MPPolyline>
    {
        private const int minJointLinePoints = 2;

        /// <summary>
        /// Two fixed vertices plus the preview. This count is needed both to finish and to show the
        /// end-point snap.
        /// </summary>
        private const int ShowSnapWhenPointsCount = 3;
        /// <summary>
        /// Scaled by IsTransformedPointsCloseSqr: joining needs the distance times pixelWidth under
        /// 10, and finishing needs it under 12.
        /// </summary>
        private const float joinNextPointThresholdSqr = 100;
        private const float completeNearFirstPointThresholdSqr = 144;

        private IContext context;
        private MPPolyline shape;

        List<UnityEngine.Vector2> points;
        /// <summary>
        /// Stored already transformed and Shift-snapped, so FinishDrag fixes it without
        /// transforming again.
        /// </summary>
        private Vector2 lastMouseTransformed;
        /// <summary>
        /// Set by the first finger drag and never cleared here, so from then on Hover stops moving
        /// the preview.
        /// </summary>
        private bool touchDetected;

        public event Action OnInspectorClose;
        public event Action OnInspectorDelete;
        public event Action<MPPolyline> OnCreated;


        public PolylineMarkupCreatingSubMode(IContext context, Func<MPPolyline> constuctor, Vector2 mouseDragFrom, Vector2 dragDelta) : this(context, constuctor, mouseDragFrom)
        {

        }

        public PolylineMarkupCreatingSubMode(IContext context, Func<MPPolyline> constuctor, Vector2 mouseClick)
        {
            this.context = context;

            points = new List<UnityEngine.Vector2>();
            var localClickPoint = context.TransformPointToLocal(mouseClick);
            points.Add(localClickPoint);
            // The start vertex plus the preview that follows the pointer.
            points.Add(localClickPoint);
            this.shape = constuctor();

            this.shape.SetPosition(points.ToArray());
            this.shape.ToggleDrawSnapAroundEndPoint(false);
            this.shape.UpdateRenderShape = false;
            shape.ShowSelection = true;
            context.AddMarkup(shape);
            shape.CallInspector(context, false, new InspectorOpenData() 
                    {
                        HandleCloseClick = HandeInspectorCloseClick,
                        HandleDeleteClick = HandleInspectorDeleteClick
                    });
            lastMouseTransformed = localClickPoint;
        }

        private void Complete(bool removeLastPoint)
        {
            // Drops only the preview. When finishing by a click near the last vertex, that click
            // was never fixed, so nothing else needs removing.
            if (removeLastPoint)
                points.RemoveAt(points.Count - 1);

            shape.SetPosition(points.ToArray());

            shape.ToggleDrawSnapAroundEndPoint(false);
            shape.ShowSelection = false;

            this.shape.UpdateRenderShape = true;

            aux.MarkupHelper.SaveCreatedMarkupHistory(context, this.shape);
            var closedShape = this.shape;
            // Released before OnCreated so that Close leaves the finished polyline in place.
            this.shape = null;
            if (closedShape.StatisticsEvent != null) { Statistics.AddStat(closedShape.StatisticsEvent.Value); }
            if (OnCreated != null) OnCreated(closedShape);

        }

        public void Close()
        {
            this.OnInspectorClose = null;
            this.OnInspectorDelete = null;
            this.OnCreated = null;
            this.context.CloseInspector();
            if (shape != null) { this.context.RemoveMarkup(shape); shape = null; }
        }


        public bool Click(Vector2 mouse)
        {
            Vector2 transformedMouse = TransformMouseAndApplyShift(mouse);
            // Clicking back on the last fixed vertex finishes the line: [A,B,P] clicked within
            // range of B gives [A,B]. A click anywhere else fixes a new vertex.
            if (IsPointCloseToLastAndCanComplete(transformedMouse))
            {
                Complete(true);
            }
            else
            {
                SetLastPointToThisAndCreateAnother(transformedMouse);
            }

            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            Vector2 transformedMouse = TransformMouseAndApplyShift(mouse);
            // Away from the last vertex, the click is fixed first and the line then finishes if at
            // least three points exist. For example, [A,P] double-clicked at B becomes [A,B,B']
            // and then [A,B].
            if (IsPointCloseToLastAndCanComplete(transformedMouse))
            {
                Complete(true);
            }
            else
            {
                SetLastPointToThisAndCreateAnother(transformedMouse);
                if (CanComplete())
                {
                    Complete(true);
                }
            }
            return true;
        }

        public bool Press(Vector2 mouse)
        {
            return true;
        }

        public bool Hover(Vector2 mouse)
        {
            // After a finger drag, hovering no longer moves the preview.
            if (!touchDetected)
            {
                Vector2 transformedMouse = TransformMouseAndApplyShift(mouse);
                SetLastPoint(transformedMouse);
            }
            return true;
        }

        private bool IsTransformedPointsCloseSqr(Vector2 p1, Vector2 p2, float thresholdSqr)
        {
            // Example: with pixelWidth 2, the threshold 100 becomes 25 squared local units, so the
            // points must be less than 5 local units apart.
            return (p1-p2).sqrMagnitude < thresholdSqr / (this.context.pixelWidth * this.context.pixelWidth);
        }


        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // The join test and the new vertex use the plain transform without Shift snapping;
            // only the Drag that follows applies it.
            var transformedMouse = context.TransformPointToLocal(mouseFrom);
            if (!CloseToLastPointForJoin(transformedMouse))
            {
                SetLastPointToThisAndCreateAnother(transformedMouse);
            }

            Drag(mouseFrom, delta);
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (InputHelper.IsCurrentFingerTouch)
            {
                mouseFrom += InputHelper.fingerOffsetV2;
                touchDetected = true;
            }

            // end is in screen space, with any finger offset already added to mouseFrom.
            var end = mouseFrom + delta;
            var endTransformed = TransformMouseAndApplyShift(end);
            SetLastPoint(endTransformed);

            lastMouseTransformed = endTransformed;
        }

        public void FinishDrag()
        {
            // A drag only fixes the vertex where it ended; finishing still needs a click or a
            // double click.
            var current = lastMouseTransformed;
            SetLastPointToThisAndCreateAnother(current);
        }


        private bool CanComplete()
        {
            return points.Count >= ShowSnapWhenPointsCount;
        }

        private bool IsPointCloseToLastAndCanComplete(Vector2 mouseTransformed)
        {
            var i = points.Count - 2;
            // Index Count-2 is the last fixed vertex. The test also needs at least three points,
            // so the start vertex alone cannot be finished on.
            return CanComplete() && points.Count > i && i >= 0 && IsTransformedPointsCloseSqr(mouseTransformed, points[i], completeNearFirstPointThresholdSqr);
        }

        private bool CloseToLastPointForJoin(Vector2 mouseTransformed)
        {
            var i = points.Count - 2;
            return 0 <= i && i < points.Count && IsTransformedPointsCloseSqr(points[i], mouseTransformed, joinNextPointThresholdSqr);
        }

        private void SetLastPointToThisAndCreateAnother(Vector2 mouseTransformed)
        {
            var countBefore = points.Count;
            // concretize the last point and add another one
            points[points.Count - 1] = mouseTransformed;
            points.Add(mouseTransformed);
            // Snap drawing turns on when the count crosses into three, for example 2 → 3 after the
            // second vertex is fixed.
            if (countBefore < ShowSnapWhenPointsCount && points.Count >= ShowSnapWhenPointsCount)
            {
                this.shape.ToggleDrawSnapAroundEndPoint(true);
            }
            this.shape.SetPosition(points.ToArray());
        }

        private void SetLastPoint(Vector2 mouseTransformed)
        {
            points[points.Count - 1] = mouseTransformed;
            this.shape.SetPosition(points.ToArray()); ;
        }

        Vector2 TransformMouseAndApplyShift(Vector2 mouse)
        {
            Vector2 transformedMouse = context.TransformPointToLocal(mouse);
            
            // Shift snapping needs an anchor, and points[Count-2] provides one once there are two
            // entries.
            if (points.Count >= 2)
            {
                transformedMouse = TryApplyShift(points[points.Count - 2], transformedMouse);
            }
            return transformedMouse;
        }

        Vector2 TryApplyShift(Vector2 v1, Vector2 v2)
        {
            Vector2 result = v2;
            if (InputHelper.IsAnyShiftPressed)
            {
                const int step = 15;
                Vector2 vector = v2 - v1; 
                // The offset from the anchor goes through Math2d.GetSnap with 15 and 16 and is
                // then added back to the anchor, so the snapped point stays tied to the last fixed
                // vertex.
                var point = aux.MarkupHelper.Math2d.GetSnap(vector, step, step + 1); 
                result = v1 + point;
            }
            return result;
        }

        private void HandeInspectorCloseClick()
        {
            if (OnInspectorClose != null) OnInspectorClose();
        }

        private void HandleInspectorDeleteClick()
        {
            if (OnInspectorDelete != null) OnInspectorDelete();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Deleting the polyline in progress through history is only logged.
            if (shape == this.shape)
            {
                Debug.LogError("not supported");

            }
        }

        public void Tick()
        {
        }

        public bool BlockMouseDown(Vector2 mouse)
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

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            return null;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return null;
        }
    }
}

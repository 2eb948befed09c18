/*
 * Drives polygon drawing from clicks and drags. points holds the fixed vertices plus one trailing
 * preview vertex that Hover and Drag move; Click, DoubleClick and FinishDrag fix that preview and
 * append a fresh one. Once three vertices are fixed, snapping to the first vertex is shown, and a
 * point close enough to the first vertex completes the polygon. Complete strips the preview and
 * the duplicate closing vertex, draws the closing edge, saves history and hands the shape to
 * OnCreated, after which Close no longer removes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class PolygonMarkupCreatingSubMode : ICreatingSubMode<MPPolygon>
    {
        /// <summary>
        /// Complete never removes points once only two entries remain.
        /// </summary>
        private const int minPolylinePoints = 2;
        /// <summary>
        /// Three fixed vertices plus the preview. Both CanComplete and the start-point snap depend
        /// on reaching this count.
        /// </summary>
        private const int ShowSnapWhenPointsCount = 4;
        /// <summary>
        /// Both thresholds are squared and scaled by IsTransformedPointsCloseSqr. Joining needs the
        /// distance times pixelWidth to be under 10, and completing needs it to be under 12.
        /// </summary>
        private const float joinNextPointThresholdSqr = 100;
        private const float completeNearFirstPointThresholdSqr = 144;
        private IContext context;
        private MPPolygon shape;

        private List<UnityEngine.Vector2> points; //last element is aways preview position
        private Vector2 lastMouse;
        /// <summary>
        /// Set by the first finger drag and never cleared here, so from then on Hover no longer
        /// moves the preview.
        /// </summary>
        private bool touchDetected;

        public event Action OnInspectorClose;
        public event Action OnInspectorDelete;
        public event Action<MPPolygon> OnCreated;


        /// <summary>
        /// The drag delta is ignored; a drag start begins the polygon just as a click at
        /// mouseDragFrom would.
        /// </summary>
        public PolygonMarkupCreatingSubMode(IContext context, Func<MPPolygon> constuctor, Vector2 mouseDragFrom, Vector2 dragDelta) : this(context, constuctor, mouseDragFrom)
        {

        }
        public PolygonMarkupCreatingSubMode(IContext context, Func<MPPolygon> constuctor, Vector2 mouseClick)
        {
            this.context = context;

            points = new List<UnityEngine.Vector2>();
            var localClickPoint = context.TransformPointToLocal(mouseClick);
            // The click is added twice: the first entry is the fixed start vertex, and the second
            // is the preview that follows the pointer.
            points.Add(localClickPoint);
            points.Add(localClickPoint);

            this.shape = constuctor();

            this.shape.SetPosition(points.ToArray());
            this.shape.ToggleDrawLastEdge(false);
            this.shape.ToggleDrawSnapAroundStartPoint(false);
            // The render shape stays off while drawing; Complete turns it on.
            this.shape.UpdateRenderShape = false;
            shape.ShowSelection = true;
            context.AddMarkup(shape);

            shape.CallInspector(context, false, new InspectorOpenData() 
                    {
                        HandleCloseClick = HandeInspectorCloseClick,
                        HandleDeleteClick = HandleInspectorDeleteClick
                    });
            // Kept in screen coordinates, because FinishDrag passes it back through the helpers,
            // which apply the local transform themselves.
            lastMouse = mouseClick;
        }
        
        private bool CanComplete()
        {
            return points.Count >= ShowSnapWhenPointsCount;
        }

        private bool IsPointCloseToFirstAndCanComplete(Vector2 mouse)
        {
            Vector2 current = context.TransformPointToLocal(mouse);

            return CanComplete() && IsTransformedPointsCloseSqr(current, this.points[0], completeNearFirstPointThresholdSqr);
        }

        private bool CloseToLastPointForJoin(Vector2 mouse)
        {
            // Index Count-2 is the last fixed vertex, the one just before the preview.
            var i = points.Count - 2;
            if (0 <= i && i < points.Count)
            {
                Vector2 current = context.TransformPointToLocal(mouse);

                return IsTransformedPointsCloseSqr(points[i], current, joinNextPointThresholdSqr);
            }
            
            return false;
        }

        private void SetLastPointToThisAndCreateAnother(Vector2 mouse)
        {
            Vector2 position = context.TransformPointToLocal(mouse);
            var countBefore = points.Count;
            // concretize the last point and add another one
            points[points.Count - 1] = position;
            points.Add(position);
            // Snap drawing turns on exactly when this call crosses from below four points to four
            // or more, for example 3 → 4 after the third vertex is fixed.
            if (countBefore < ShowSnapWhenPointsCount && points.Count >= ShowSnapWhenPointsCount)
            {
                this.shape.ToggleDrawSnapAroundStartPoint(true);
            }
            this.shape.SetPosition(points.ToArray());
        }

        private void SetLastPointWithSnapping(Vector2 mouse)
        {
            if (IsPointCloseToFirstAndCanComplete(mouse))
            {
                // Snapping copies the first vertex exactly, so the preview closes the ring.
                points[points.Count - 1] = points[0];
            }
            else
            {
                Vector2 mPos = context.TransformPointToLocal(mouse);
                points[points.Count - 1] = mPos;
            }
            this.shape.SetPosition(points.ToArray()); ;
        }

        private void Complete(bool lastPointIsCloseToFirst)
        {
            // Trace for [A,B,C,P] clicked near A: Click fixes X and appends X', giving
            // [A,B,C,X,X']. This line drops X' and the next drops X, leaving [A,B,C]. The > 2
            // checks keep at least two points.
            if (points.Count > minPolylinePoints)
                points.RemoveAt(points.Count - 1); // the remaining last point is for preview

            if (lastPointIsCloseToFirst && points.Count > minPolylinePoints) points.RemoveAt(points.Count - 1);
            shape.SetPosition(points.ToArray());
            // The closing edge from the last vertex back to the first is drawn only from now on.
            shape.ToggleDrawLastEdge(true);
            shape.ToggleDrawSnapAroundStartPoint(false);
            shape.ShowSelection = false;

            this.shape.UpdateRenderShape = true;

            aux.MarkupHelper.SaveCreatedMarkupHistory(context, this.shape);
            var closedShape = this.shape;
            // Released before OnCreated so that Close leaves the finished polygon in place.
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
            // The start check uses the count before this click fixes its vertex.
            var closeToFirst = IsPointCloseToFirstAndCanComplete(mouse);
            SetLastPointToThisAndCreateAnother(mouse);
            if (closeToFirst)
            {
                Complete(true);
            }
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            // The vertex is fixed first, so both checks see a count that includes it. For example,
            // [A,B,P] double-clicked at C gives [A,B,C,C'], which has four points and completes as
            // [A,B,C]. With fewer points the double click only adds a vertex.
            SetLastPointToThisAndCreateAnother(mouse);
            if (CanComplete())
            {
                Complete(IsPointCloseToFirstAndCanComplete(mouse));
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
                SetLastPointWithSnapping(mouse);
            }
            return true;
        }

        private bool IsTransformedPointsCloseSqr(Vector2 p1, Vector2 p2, float thresholdSqr)
        {
            // Example: with pixelWidth 2, the threshold 144 becomes 36 squared local units, so the
            // points must be less than 6 local units apart.
            return (p1 - p2).sqrMagnitude < thresholdSqr / (this.context.pixelWidth * this.context.pixelWidth);
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // A drag that starts near the last fixed vertex continues from it instead of fixing a
            // new vertex at the drag origin.
            if (!CloseToLastPointForJoin(mouseFrom))
            {
                SetLastPointToThisAndCreateAnother(mouseFrom);
            }

            Drag(mouseFrom, delta);
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (InputHelper.IsCurrentFingerTouch)
            {
                // For a finger, the placed point is moved by fingerOffsetV2 before it is used.
                mouseFrom += InputHelper.fingerOffsetV2;
                touchDetected = true;
            }
            SetLastPointWithSnapping(mouseFrom + delta);
            lastMouse = mouseFrom + delta;
        }

        public void FinishDrag()
        {
            var mp = lastMouse;
            // As in Click, closeness is checked before the vertex is fixed, so the count used is
            // the one before this release.
            var closeToFirst = IsPointCloseToFirstAndCanComplete(mp);
            SetLastPointToThisAndCreateAnother(mp);
            if (closeToFirst)
            {
                Complete(true);
            }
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
            // Deleting the polygon in progress through history is only logged.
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

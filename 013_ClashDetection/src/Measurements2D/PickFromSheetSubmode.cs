/*
 * Lets the user measure a known length on a sheet. A line is drawn by two clicks or by a drag with
 * both ends snapped. Done turns the line's length into feet for the callback, while Cancel reports
 * -1. Activate switches the toolbar mode, subscribes the buttons, hides the other markups and adds
 * the arrow that shows the line; Close undoes each of these, so the two calls pair up. The mouse
 * methods set the start and end points, and Done becomes available only once a line is finished.
 */
using System;
using aux;
using markup.create;
using UnityEngine;
using input2;
using markup;
using ralveto;

namespace Measurements2D {
    /// <summary> Selecting segment for setting scale on sheet </summary>
    public class PickFromSheetSubmode : CalibrationMode.ICalibrationSubmode {
        private Action<float> callback;

        /// <summary> creation markup for a new line </summary>
        private IEditableMarkup creatingMP;

        /// <summary> First point that created line </summary>
        private Vector2 firstPoint;

        /// <summary> Second point that created line </summary>
        private Vector2 secondPoint;

        private ToolbarCreateViewportMode toolbar;

        private SheetMeasurement.Context context;

        private const double PointsToFeet = 1/864d; // ~ 0.0011574074
        /// <summary>
        /// Sheet size used to scale local coordinates. Done multiplies the x and y differences by
        /// its components before converting to feet.
        /// </summary>
        private Vector2 sheetSize;

        public PickFromSheetSubmode(Action<float> callback, Vector2 sheetSize, SheetMeasurement.Context context, ToolbarCreateViewportMode toolbar) {
            this.context = context;
            this.toolbar = toolbar;
            this.callback = callback;
            this.sheetSize = sheetSize;

            // Done stays off until a line is finished by a second click or by the end of a drag.
            toolbar.SetCanBeDone(false);
        }

        public void Activate() {
            context.EnterToToolbarCreateViewportMode(false);

            toolbar.OnButtonCancelClick += OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick += OnButtonDoneClickHandler;

            context.HideAllMarkups();
            CreateLineMarkup();
        }

        public void Close() {
            //don't check creatingMP points, because user maybe only clicked on the path
            //And this check was used for the possibility of selecting line by clicking a few times in the same place
            if (creatingMP != null) {
                context.ShapeDrawer.RemoveMarkup(creatingMP);
            }
            toolbar.OnButtonCancelClick -= OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick -= OnButtonDoneClickHandler;

            context.EnterToToolbarDefaultMode();
            context.ShowAllHiddenMarkups();

            context.HideSnap();
        }

        private void CreateLineMarkup() {
            creatingMP = new MPArrow(new ArrowMarkupData(Vector2.zero, Vector2.zero), context.ShapeDrawer.GetAuxData(), true);
            creatingMP.eArrowStart = ArrowheadTypeEnum.Type4;
            creatingMP.eArrowEnd = ArrowheadTypeEnum.Type4;
            context.ShapeDrawer.AddMarkup(creatingMP, -1);
        }

        /// <summary>
        /// Snaps the start to nearby lines and draws a zero-length arrow there. A new start
        /// disables Done until the line is finished again.
        /// </summary>
        private void SetStartPoint(Vector2 point) {
            point = context.SnapToLines(point);
            toolbar.SetCanBeDone(false);
            firstPoint = point;
            creatingMP.SetPositionFromData(GetPosDataFromStartToPoint(firstPoint));
        }

        private void EndCreating() {
            toolbar.SetCanBeDone(true);
            context.HideSnap();
        }

        /// <summary>
        /// Snaps the end using the start as reference and stretches the arrow to it, so firstPoint
        /// must already be set.
        /// </summary>
        private void SetEndPoint(Vector2 point) {
            point = context.GetSnappedPoint(point, firstPoint);
            secondPoint = point;
            var data = GetPosDataFromStartToPoint(point);
            creatingMP.SetPositionFromData(data);
        }

        private void OnButtonCancelClickHandler() {
            callback?.Invoke(-1);
        }

        /// <summary>
        /// Example: an image rect of 1000 by 500 doubles the y values. With a sheet size of 1728 by
        /// 1296 and points (0.1, 0.2) and (0.5, 0.2), the difference is (0.4, 0), which gives 0.4 *
        /// 1728 / 864 = 0.8 feet.
        /// </summary>
        private void OnButtonDoneClickHandler() {
            var size = context.ShapeDrawer.currentImageRect.size;
            //сoordinates are converted to standard ones in order to get it easier
            var first = firstPoint;
            var second = secondPoint;
            first.y *= size.x / size.y;
            // These writes change local copies, so the stored fields keep their original
            // values.
            second.y *= size.x / size.y;

            var vec = second - first; //convert points to feet (1 point = 1/72 inch = 1/864 foot)
            vec.x = vec.x * sheetSize.x * (float) PointsToFeet;
            vec.y = vec.y * sheetSize.y * (float) PointsToFeet;

            var distance = vec.magnitude;
            callback?.Invoke(distance);
        }

        #region ModeImplementation

        /// <summary>
        /// True between the first and second click of click-to-draw. While it is true, Hover moves
        /// the end point and DragStart keeps the existing start.
        /// </summary>
        bool creatingByClickEnabled;

        public bool BlockMouseDown(Vector2 mouse) {
            return false;
        }

        /// <summary>
        /// The first click sets the start. The second click enables Done and fixes the end at the
        /// clicked point.
        /// </summary>
        public bool Click(Vector2 mouse) {
            var point = context.UIMousePosToLocal(mouse);
            if (creatingByClickEnabled == false) {
                creatingByClickEnabled = true;
                SetStartPoint(point);
            }
            else {
                EndCreating();
                creatingByClickEnabled = false;
                SetEndPoint(point);
            }
            return true;
        }

        public bool DoubleClick(Vector2 mouse) {
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta) {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);


            // TryScrollOnBorder is called on each drag step, so the view can move while the line
            // is drawn.
            if (creatingMP != null) {
                var point = context.UIMousePosToLocal(mouseFrom);
                SetEndPoint(point);

                context.TryScrollOnBorder(mouseFrom);
            }
        }

        MPArrow.PositionData GetPosDataFromStartToPoint(Vector2 point) {
            return new MPArrow.PositionData(new Edge(firstPoint, point));
        }

        /// <summary>
        /// Outside click-to-draw, a drag sets a new start at its origin, and Drag then moves the
        /// end.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
            if (creatingByClickEnabled == false) {
                var point = context.UIMousePosToLocal(mouseFrom);
                SetStartPoint(point);
            }
            return true;
        }

        /// <summary>
        /// Ending a drag finishes the line and enables Done.
        /// </summary>
        public void FinishDrag() {
            EndCreating();
        }

        public bool Hover(Vector2 mouse) {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            var point = context.UIMousePosToLocal(mouse);
            if (creatingByClickEnabled) {
                SetEndPoint(point);
                context.TryScrollOnBorder(mouse);
            }
            else {
                // Called only for its other effects; the snapped point it returns is not used.
                context.SnapToLines(point);
            }
            return true;
        }

        public bool Press(Vector2 mouse) {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            return true;
        }

        public void PressUp() {
        }

        public bool RightClick(Vector2 mouse) {
            return false;
        }

        public bool Wheel(Vector2 center, float value) {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value) {
            return false;
        }
        #endregion ModeImplementation

        #region Input2 consumer
        
        public void Consume(IReusableData inputData) {
        }
        #endregion
    }
}

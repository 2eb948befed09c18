/*
 * Lets the user draw a rectangular region on the sheet, by dragging or by two clicks, and reports
 * it as a normalized rectangle with a name. Activate switches the toolbar to its create-viewport
 * state, hooks its Done and Cancel buttons and adds a translucent green polygon markup; pointer
 * input then moves the rectangle's corners while GetPosDataFromStartToPoint keeps the uv field in
 * step. Done, Cancel and Escape all raise OnDone, carrying the rectangle and entered name only for
 * Done, and Close removes the markup and restores the toolbar.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using markup;
using markup.create;
using UnityEngine;

namespace Measurements2D
{
    public class CreateViewportMode : CalibrationMode.ICalibrationSubmode
    {
        private SheetMeasurement.Context context;
        private ToolbarCreateViewportMode toolbar;

        private Vector2 sheetSize;
        private Rect sheetRect;

        private Rect uv;
        private string viewportName;

        private IEditableMarkup creatingMP;

        private Vector2 startCreatingPoint;
        private bool creatingByClickEnabled;

        private List<TriggerData> triggers;

        public event Action<CreatingViewportRectResult> OnDone;

        public CreateViewportMode(Vector2 sheetSize, SheetMeasurement.Context ctx, ToolbarCreateViewportMode toolbar)
        {
            this.toolbar = toolbar;

            this.sheetSize = sheetSize;
            // Sheet rectangle scaled so its width is 1 and its height is height over width; for an
            // 800 by 600 sheet that is 1 by 0.75.
            this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);

            context = ctx;

            // Done stays disabled until a rectangle has been started and finished.
            toolbar.SetCanBeDone(false);

            InitHotkeys();
        }

        public void Activate()
        {
            // Activate hooks the toolbar buttons and Close unhooks them, so each Activate needs a
            // matching Close.
            context.EnterToToolbarCreateViewportMode(true);

            toolbar.SetIsInputFieldVisible(true);
            toolbar.OnButtonCancelClick += this.OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick += this.OnButtonDoneClickHandler;

            // The markup starts with four corners at the origin; the next line keeps Done disabled
            // even though CreateMP enables it.
            this.CreateMP();
            toolbar.SetCanBeDone(false);
        }

        public void Close()
        {
            if (creatingMP != null)
            {
                context.ShapeDrawer.RemoveMarkup(creatingMP);
            }
            toolbar.SetIsInputFieldVisible(false);
            toolbar.OnButtonCancelClick -= OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick -= OnButtonDoneClickHandler;
            context.EnterToToolbarDefaultMode();
        }

        private void CreateMP()
        {
            creatingMP = new MPPolygon(
                new PolygonMarkupData(
                    new[]
                    {
                        Vector2.zero,
                        Vector2.zero,
                        Vector2.zero,
                        Vector2.zero
                    }, null),
                context.ShapeDrawer.GetAuxData());
            creatingMP.eStrokeColor = ColorTypeEnum.Green;
            creatingMP.eFillColor = ColorTypeEnum.Green;
            creatingMP.eOpacity = OpacityTypeEnum.Opacity20;
            context.ShapeDrawer.AddMarkup(creatingMP, -1);
            toolbar.SetCanBeDone(true);
        }

        private void OnButtonCancelClickHandler()
        {
            ExitFromThisMode();
        }

        private void OnButtonDoneClickHandler()
        {
            CreatingViewportRectResult result = new CreatingViewportRectResult()
            {
                Done = true,
                Name = toolbar.EnteredName,
                UV = uv
            };
            OnDone?.Invoke(result);
        }

        /// <summary>
        /// Shared by the Cancel button and the Escape key.
        /// </summary>
        private void ExitFromThisMode()
        {
            CreatingViewportRectResult result = new CreatingViewportRectResult()
            {
                Done = false,
            };
            OnDone?.Invoke(result);
        }

        /// <summary>
        /// Collapses the rectangle to the point and disables Done until an end point is set.
        /// </summary>
        private void SetStartPoint(Vector2 point)
        {
            startCreatingPoint = point;
            creatingMP.SetPositionFromData(GetPosDataFromStartToPoint(point));
            toolbar.SetCanBeDone(false);
        }

        private void SetEndPoint(Vector2 point)
        {
            MPPolygon.PositionData data = GetPosDataFromStartToPoint(point);
            creatingMP.SetPositionFromData(data);
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Click mode: the first click sets the start corner and lets Hover stretch the rectangle;
        /// the second sets the opposite corner and enables Done.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            Vector2 point = context.UIMousePosToLocal(mouse);
            if (!creatingByClickEnabled)
            {
                creatingByClickEnabled = true;
                SetStartPoint(point);
            }
            else
            {
                creatingByClickEnabled = false;
                SetEndPoint(point);
                toolbar.SetCanBeDone(true);
            }
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// A drag cancels a pending click-started rectangle, so the release ends it through
        /// FinishDrag instead of a second click; the end corner follows the pointer and the view
        /// may scroll near the border.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (creatingByClickEnabled)
            {
                creatingByClickEnabled = false;
            }
            if (creatingMP != null)
            {
                Vector2 point = context.UIMousePosToLocal(mouseFrom);
                SetEndPoint(point);
                context.TryScrollOnBorder(mouseFrom);
            }
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
        }

        /// <summary>
        /// Builds the corners in order start, (end x, start y), end, (start x, end y), and stores
        /// uv with x and width as they are and y and height divided by sheetRect.height. For
        /// example, with height 0.75, start (0.1, 0.15) and end (0.5, 0.6) give uv x 0.1, y 0.2,
        /// width 0.4, height 0.6; Min and Abs give the same uv whichever way the rectangle is
        /// drawn.
        /// </summary>
        private MPPolygon.PositionData GetPosDataFromStartToPoint(Vector2 point)
        {
            Vector2[] arr = new Vector2[4];
            arr[0] = startCreatingPoint;
            arr[1] = new Vector2(point.x, arr[0].y);
            arr[2] = point;
            arr[3] = new Vector2(arr[0].x, point.y);

            this.uv.x = Mathf.Min(arr[0].x, arr[2].x);
            this.uv.y = Mathf.Min(arr[0].y, arr[2].y) / this.sheetRect.height;
            this.uv.width = Mathf.Abs(arr[2].x - arr[0].x);
            this.uv.height = Mathf.Abs(arr[2].y - arr[0].y) / this.sheetRect.height;
            return new MPPolygon.PositionData(arr);
        }

        /// <summary>
        /// After a first click, the existing start point is kept and the drag only moves the end
        /// corner.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!creatingByClickEnabled)
            {
                Vector2 point = context.UIMousePosToLocal(mouseFrom);
                SetStartPoint(point);
            }
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            return true;
        }

        public void FinishDrag()
        {
            toolbar.SetCanBeDone(true);
        }

        /// <summary>
        /// In click mode the rectangle follows the pointer between the two clicks.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            if (creatingByClickEnabled)
            {
                Vector2 point = context.UIMousePosToLocal(mouse);
                context.TryScrollOnBorder(mouse);
                SetEndPoint(point);
            }
            return true;
        }

        /// <summary>
        /// Reports every press as handled but does nothing with it.
        /// </summary>
        public bool Press(Vector2 mouse)
        {
            return true;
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

        private void InitHotkeys()
        {
            this.triggers = new List<TriggerData>
            {
                new TriggerData("Escape", EscapeKeyHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        private void EscapeKeyHandler()
        {
            ExitFromThisMode();
        }

        /// <summary>
        /// Only the Escape trigger is checked; it cancels just like the Cancel button.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, this.triggers);
        }

        /// <summary>
        /// Done false means cancelled, and Name and UV are then left at their defaults.
        /// </summary>
        public struct CreatingViewportRectResult
        {
            public bool Done;
            public string Name;
            public Rect UV;
        }
    }
}

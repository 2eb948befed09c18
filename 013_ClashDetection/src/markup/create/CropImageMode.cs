/*
 * Lets the user draw or reshape a single crop rectangle over the current markup image. The
 * constructor switches the context to the markups layer and fetches any existing crop area from
 * that layer's MarkupManager. It then selects the crop toolbar button and shows the area's
 * selection, handles and outer panels. DragStart either creates a new area at the pressed point or
 * hands the existing one to the drag component; Drag continues the gesture, and FinishDrag clamps
 * the result to the image. Hover and press go through a HoverBuffer that calls
 * UpdateHoveringCursor, and Close finishes any drag and hides the area again.
 */
using aux;
using issue;
using UnityEngine;
using UnityEngine.UI;


namespace markup.create
{
    public class CropImageMode : IGestureHandler, IMarkupMode
    {
        private IContext context;
        /// <summary>
        /// Null until an existing crop area is found or the first drag creates one; DragStart,
        /// FinishDrag and the cursor logic each branch on that.
        /// </summary>
        private MPCropArea cropArea = null;
        private HoverBuffer hoverBuffer;
        private HoverCursorComponent<IContext, IEditableMarkup> hoverCursorComponent;
        private MarkupDragComponent<IContext, IEditableMarkup> dragComponent;
        private MarkupManager markups;

        /// <summary>
        /// Undo and redo stay unavailable while cropping, and the drag component below is the plain
        /// MarkupDragComponent rather than the history-saving one.
        /// </summary>
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.FALSE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => false;

        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;

        public bool IsAllowsPinChange => true;

        public bool IsAllowsHalftone => true;

        /// <summary>
        /// Never reassigned, so every Override...Clicked method of this mode returns false.
        /// </summary>
        private bool overrideModesClick = false;

        public CropImageMode(IContext context)
        {
            this.context = context;
            // The layer is refreshed before context.currentLayer is read on the next line, so the
            // manager and crop area are taken after the switch.
            this.context.RefreshCurrentLayer(context.markupsLayer);
            this.markups = context.currentLayer.markups;
            // If this gives null, nothing is shown yet and the first DragStart creates the area.
            this.cropArea = markups.GetCropArea();
            context.toolbar.SelectToggleBtn(context.toolbar.crop);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
            dragComponent = new MarkupDragComponent<IContext, IEditableMarkup>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IContext, IEditableMarkup>(context, context.clickStrategy, true);
            // ToggleCropAreaState ignores a null area, so with no crop yet nothing is made visible
            // here.
            ToggleCropAreaState(cropArea, true);
        }

        public void Activate()
        {
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // Only the creation branch uses this local point; the other branch passes the raw
            // mouse position to the drag component.
            Vector2 fromPoint = context.TransformPointToLocal(mouseFrom);
            if (cropArea == null)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
                // The new area starts at the pressed point with zero size, and the drag that
                // follows grows it from there.
                cropArea = new MPCropArea(new CropMarkupData(null), context.GetAuxData(), markups.cropPanelPrefab, markups.cropOuterAreaContainer, fromPoint, Vector2.zero);
                cropArea.drawOuterArea = true;
                ToggleCropAreaState(cropArea, true);
                // The drag is started on the new area's creation handle by injection with the
                // gesture's delta, so later Drag calls reshape it through the same drag component
                // used for an existing area.
                var h_data = cropArea.GetCreationHandleData();
                dragComponent.InjectDragStarted(cropArea, h_data, delta);
                markups.AddCropArea(cropArea);
                return true;
            }
            else
            {
                // The drag component's result decides whether this mode takes the gesture on an
                // existing area.
                return dragComponent.DragStart(cropArea, mouseFrom, delta);
            }
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            dragComponent.Drag(cropArea, mouseFrom, delta);
        }

        public void FinishDrag()
        {
            // Nothing to clamp when no area exists; Close also calls this, so the check covers
            // closing before any drag.
            if (cropArea == null)
            {
                return;
            }
            dragComponent.FinishDrag();
            // The image plane has width 1 and a height equal to the image's height-to-width ratio,
            // so a 1600 by 900 image gives the plane (0, 0, 1, 0.5625), and the crop is compared
            // in those units.
            var plane = new Rect(0, 0, 1, markups.currentImageRect.height / markups.currentImageRect.width);
            // Rebuilds the area's rectangle from its center and size: center (0.5, 0.3) and size
            // (0.4, 0.2) give x 0.3, y 0.2, width 0.4 and height 0.2.
            var rc = new Rect(cropArea.center - cropArea.size * 0.5f, cropArea.size);
            Rect resulted;
            var code = CreateSheetPortManager.ClampRect_A_by_B(rc, plane, out resulted);
            switch (code)
            {
                // On INSIDE the area is reset to the whole image plane rather than kept as drawn.
                case CreateSheetPortManager.eRectIntersection.INSIDE:
                    cropArea.SetPosition(plane.center, plane.size);
                    break;
                // On PARTIAL the area takes the clamped rectangle returned through resulted; any
                // other result leaves it as dragged.
                case CreateSheetPortManager.eRectIntersection.PARTIAL:
                    cropArea.SetPosition(resulted.center, resulted.size);
                    break;
                default:
                    break;
            }
            // Close relies on ToggleCropAreaState running after this, or the handles shown here
            // would stay visible.
            cropArea.ToggleHandlesVisible(true);
        }

        public void Close()
        {
            // FinishDrag runs first, so a drag in progress is completed and clamped before the
            // area is hidden.
            FinishDrag();
            hoverCursorComponent.Close();
            ToggleCropAreaState(cropArea, false);
        }

        /// <summary>
        /// Shows or hides the area's selection, handles and outer panels together; a null area is
        /// ignored.
        /// </summary>
        private static void ToggleCropAreaState(MPCropArea carea, bool visible)
        {
            if (carea != null)
            {
                carea.ShowSelection = visible;
                carea.ToggleHandlesVisible(visible);
                carea.SetOuterPanelsAlpha(visible);
            }
        }

        public bool Click(Vector2 mouse)
        {
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return true;
        }

        /// <summary>
        /// Called through the HoverBuffer. With no crop area, a position that gives no cursor shows
        /// the creating cursor instead; the result tells whether any cursor other than eNONE was
        /// set.
        /// </summary>
        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            var cursorType = hoverCursorComponent.GetCursor(cropArea, mouse);
            if (cropArea == null && cursorType == CursorManager.CURSOR.eNONE)
            {
                cursorType = CursorManager.CURSOR.eCREATING;
            }
            CursorManager.SetCursor(cursorType);
            return cursorType != CursorManager.CURSOR.eNONE;
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            // Zoom falls through to Wheel, which returns false, so neither gesture is taken here.
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        public bool OverrideDeafultModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideArrowModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCancelAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePinModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info)
        {
            return overrideModesClick;
        }

        public bool OverrideTakeSceneScreenshotClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideTextModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideLineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCalloutModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideRectModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePenModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolygonModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolylineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCropModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideEllipseModeClicked()
        {
            return overrideModesClick;
        }

        public void Tick()
        {
        }

        public void HandlePhotoMode(bool v) { }

        /// <summary>
        /// While cropping, no markup is reported as selected and pasting is refused with null.
        /// </summary>
        public IEditableMarkup GetSelectedMarkup() => null;

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            return null;
        }

        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }

}

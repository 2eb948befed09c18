/*
 * Keeps one selected markup and shows its inspector, or a dummy inspector built by the constructor
 * delegate when nothing is selected. Drags on the selected markup go to a history-aware drag
 * component, and hover and press pass through a hover buffer that sets the cursor. Clicks on
 * another markup, double clicks, drags over empty space and inspector closing are only reported
 * through events, so listeners decide what follows. Close clears those events, ends any drag,
 * drops the selection and closes the inspector.
 */
using System;
using aux;

namespace markup.create
{
    /// <summary>
    /// Represents mode in which has selected markup of regular nature. Show inspector and handles sub regular events.
    /// </summary>
    public class RegularMarkupCreationSubMode : IMarkupCreationSubMode
    {
        //Events
        public event Action<UnityEngine.Vector2, IEditableMarkup> OnClickedOn;
        public event Action<IEditableMarkup> OnDoubleClicked;
        public event Action<UnityEngine.Vector2, UnityEngine.Vector2> OnDragStartOverEmptySpace;
        public event Action OnInspectorClose;

        //Variables
        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;
        private HoverBuffer hoverBuffer;
        private IContext context;
        private IEditableMarkup selectedMarkup;
        /// <summary>
        /// Builds the shape shown in the dummy inspector whenever nothing is selected.
        /// </summary>
        private Func<IEditableMarkup> ConstuctorDummy;

        public RegularMarkupCreationSubMode(IContext context, IEditableMarkup toSelect, Func<IEditableMarkup> ConstuctorDummy)
        {
            this.context = context;
            this.ConstuctorDummy = ConstuctorDummy;
            // The hover buffer calls UpdateHoveringCursor for both Press and Hover.
            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>(context, context.clickStrategy, changeOnlyOverSelected: false);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
            // forceRefreshInspector true is needed here: selectedMarkup starts null, so passing
            // null would change nothing and no inspector, not even the dummy, would open.
            ChangeSelectedMarkup(toSelect, true);
        }

        public void Close()
        {
            // Events are cleared first, then the drag is ended and the selection dropped. Dropping
            // the selection reopens the dummy inspector, so CloseInspector must stay last.
            OnClickedOn = null;
            OnInspectorClose = null;
            OnDoubleClicked = null;
            OnDragStartOverEmptySpace = null;
            dragComponent.FinishDrag();
            hoverCursorComponent.Close();
            ChangeSelectedMarkup(null, false);
            context.CloseInspector();
        }

        //Gestures
        public bool BlockMouseDown(UnityEngine.Vector2 mouse)
        {
            return false;
        }

        public bool Click(UnityEngine.Vector2 mouse)
        {
            var newSelectedMarkup = MarkupHelper.GetMarkupUnderMouse(context, mouse);

            // Raised when nothing is selected or the markup under the mouse differs, so clicking
            // the already selected markup raises nothing. Selection is not changed here, and the
            // click is always reported handled.
            bool clickedOnAnotherMarkup = selectedMarkup == null || selectedMarkup != newSelectedMarkup;
            if (clickedOnAnotherMarkup && OnClickedOn != null)
                OnClickedOn(mouse, newSelectedMarkup);
            return true;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return selectedMarkup;
        }

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            // The pasted markup becomes the selection, which opens its inspector.
            var newSelectedMarkup = context.currentLayer.markups.PasteMarkup(clipboardMarkup);
            ChangeSelectedMarkup(newSelectedMarkup, false);
            return newSelectedMarkup;
        }

        public void UnselectMarkup()
        {
            ChangeSelectedMarkup(null, false);
        }

        /// <summary>
        /// Changes selected markup and refreshes inspector if needed
        /// </summary>
        protected void ChangeSelectedMarkup(IEditableMarkup markup, bool forceRefreshInspector)
        {
            // Any drag is finished first so it cannot continue on the old markup, which then loses
            // its handles and selection before the new one gains them. forceRefreshInspector only
            // acts when the markup is unchanged, so the inspector is never refreshed twice in one
            // call.
            bool refreshInspector = false;
            if (selectedMarkup != markup)
            {
                bool selectMarkup = true;
                dragComponent.FinishDrag();
                if (selectedMarkup != null)
                {
                    selectedMarkup.ToggleHandlesVisible(false);
                    selectedMarkup.ShowSelection = false;
                }
                selectedMarkup = markup;
                if (selectedMarkup != null)
                {
                    selectedMarkup.ShowSelection = selectMarkup;
                    selectedMarkup.ToggleHandlesVisible(selectMarkup);
                }
                RefreshInspector();
                refreshInspector = true;
            }

            if (!refreshInspector && forceRefreshInspector)
                RefreshInspector();
        }

        private void RefreshInspector()
        {
            // Always closes the current inspector before opening the selected markup's inspector,
            // or the dummy one.
            context.CloseInspector();
            if (selectedMarkup != null)
            {
                var data = new InspectorOpenData()
                {
                    HandleCloseClick = HandeInspectorCloseClick,
                    HandleDeleteClick = HandleInspectorDeleteClick,
                };
                selectedMarkup.CallInspector(context, dummyInspector: false, openData: data);
            }
            else
            {
                ShowDummyInspector();
            }
        }

        private void ShowDummyInspector()
        {
            IEditableMarkup shapeDummy = this.ConstuctorDummy();
            var data = new InspectorOpenData()
            {
                HandleCloseClick = HandeDummyIspectorCloseClick,
                HandleDeleteClick = null,
            };
            // The dummy inspector gets no delete handler.
            shapeDummy.CallInspector(context, dummyInspector: true, openData: data);
        }

        private void HandeDummyIspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        private void HandleInspectorDeleteClick()
        {
            // The drag ends and the selection is cleared before the history entry is saved and the
            // markup removed, so no handles or inspector stay bound to the removed shape.
            FinishDrag();
            var shape = selectedMarkup;
            if (shape != null)
            {
                ChangeSelectedMarkup(null, false);
                MarkupHelper.SaveDeletingMarkupHistory(context, shape);
                context.RemoveMarkup(shape);
            }
        }

        public bool DoubleClick(UnityEngine.Vector2 mouse)
        {
            var text = MarkupHelper.GetTextMarkupUnderMouseFirstSelected(context, selectedMarkup, mouse);
            OnDoubleClicked?.Invoke(text);
            return true;
        }

        public bool DragStart(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            // The selected markup gets the drag only if the drag component accepts it; otherwise
            // listeners get OnDragStartOverEmptySpace. Returns true in both cases.
            bool dragForSelected = selectedMarkup != null && dragComponent.DragStart(selectedMarkup, mouseFrom, delta);
            if (!dragForSelected)
            {
                OnDragStartOverEmptySpace?.Invoke(mouseFrom, delta);
            }
            return true;
        }

        public void Drag(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            if (selectedMarkup != null)
                dragComponent.Drag(selectedMarkup, mouseFrom, delta);
        }

        public void FinishDrag()
        {
            dragComponent.FinishDrag();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Drops the selection only when history deleted the markup that is selected.
            if (selectedMarkup == shape)
                ChangeSelectedMarkup(null, false);
        }

        public bool Press(UnityEngine.Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(UnityEngine.Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        protected bool UpdateHoveringCursor(UnityEngine.Vector2 mouse)
        {
            var cursor = hoverCursorComponent.GetCursor(selectedMarkup, mouse);
            // An eNONE result from the hover component becomes the creating cursor.
            if (cursor == CursorManager.CURSOR.eNONE)
                CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
            else
                CursorManager.SetCursor(cursor);
            return true;
        }

        public void Tick()
        {
        }

        //Gestures
        public bool ZoomGesture(UnityEngine.Vector2 center, float value)
        {
            return false;
        }

        public bool Wheel(UnityEngine.Vector2 center, float value)
        {
            return false;
        }
    }
}

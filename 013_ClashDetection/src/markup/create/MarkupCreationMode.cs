/*
 * Runs a markup creation tool as a state machine of sub-modes, delegating every gesture and markup
 * query to whichever sub-mode is current. It starts in a regular sub-mode that handles selection.
 * A click that the subclass maps to a creation sub-mode, or a drag that starts over empty space,
 * switches to a creating sub-mode built by the subclass. When that sub-mode reports a created
 * markup or an inspector delete, control returns to a fresh regular sub-mode. Subclasses supply
 * the markup constructor and both creation-mode factories, and route their creating sub-modes
 * through SubscribeCreatingMode so these transitions happen.
 */
using System;
using UnityEngine;
using static markup.create.MarkupsHistory;

namespace markup.create
{

    public abstract class MarkupCreationMode<MP> : IMarkupMode where MP:class,IEditableMarkup
    {
        protected IContext context;
        /// <summary>
        /// Set in the constructor and replaced only through ChangeCurrentMode, so it is non-null
        /// for every delegated call after construction.
        /// </summary>
        private IMarkupCreationSubMode currentMode;
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => aux.TypeHelper.TRUE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => true;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsHalftone => true;
        public event Action<MP> OnCreated;
        public event Action OnInspectorClose;
        public event Action<IEditableMarkup> OnClickedOn;
        public event Action<IEditableMarkup> OnDoubleClicked;
        private bool selectShapeAfterCreation;
        private bool overrideModesClick;

        /// <summary>
        /// Returning null means the click does not start creation; Mode_OnClickedOn then falls back
        /// to unselecting or to reporting the click.
        /// </summary>
        protected abstract Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse,IEditableMarkup mp);

        protected abstract IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta);

        protected abstract MP Constuctor();

        public MarkupCreationMode(IContext context, ui.common.ToggleButton2 toolbarButton, bool selectShapeAfterCreation)
        {
            this.context = context;
            this.selectShapeAfterCreation = selectShapeAfterCreation;
            // The markups layer becomes current and this tool's toolbar button is selected before
            // the first sub-mode is built.
            context.RefreshCurrentLayer(context.markupsLayer);
            context.toolbar.SelectToggleBtn(toolbarButton);

            ChangeCurrentMode(RegularModeGetter);
        }

        private RegularMarkupCreationSubMode RegularModeGetter() 
        {
            return RegularModeGetter(null);
        }

        private RegularMarkupCreationSubMode RegularModeGetter(IEditableMarkup shape)
        {
            RegularMarkupCreationSubMode mode = new RegularMarkupCreationSubMode(context, shape, ConstuctorWithProps);
            // The lambda captures this particular mode, so the click handler queries and unselects
            // on the same instance that raised the event.
            mode.OnClickedOn += (mouse, mp) => Mode_OnClickedOn(mode, mouse, mp);
            mode.OnDoubleClicked += Mode_OnDoubleClicked;
            mode.OnDragStartOverEmptySpace += Mode_OnDragStartOverEmptySpace;
            mode.OnInspectorClose += Mode_OnInspectorClose;
            return mode;
        }

        private void Mode_OnInspectorClose()
        {
            if (OnInspectorClose != null)
            OnInspectorClose();
        }

        private void Mode_OnDragStartOverEmptySpace(Vector2 arg1, Vector2 arg2)
        {
            ChangeCurrentMode(() => CreatingModeGetterByDragStart(arg1, arg2));
        }

        private void Mode_OnDoubleClicked(IEditableMarkup mp)
        {
            if (OnDoubleClicked!= null)
                OnDoubleClicked(mp);
        }

        private void Mode_OnClickedOn(RegularMarkupCreationSubMode regularMode, Vector2 mouse, IEditableMarkup mp)
        {
            // Decision order: a creation getter from the subclass wins; otherwise a click on empty
            // space while a markup is selected clears the selection; otherwise the click is
            // reported to listeners, with mp possibly null.
            var shapeGetter = GetCreationModeGetterByClick(mouse, mp);
            if (shapeGetter != null)
            {
                ChangeCurrentMode(shapeGetter);
            }
            else if (regularMode.GetSelectedMarkup() != null && mp == null)
            {
                regularMode.UnselectMarkup();
            }
            else
            if (OnClickedOn != null)
                OnClickedOn(mp);
        }

        /// <summary>
        /// Without this call, a creating sub-mode's creation and delete events would not switch
        /// control back to the regular sub-mode.
        /// </summary>
        protected void SubscribeCreatingMode(ICreatingSubMode<MP> creatingMode)
        {
            creatingMode.OnCreated += CreatingMode_OnCreated;
            creatingMode.OnInspectorClose += Mode_OnInspectorClose;
            creatingMode.OnInspectorDelete += CreatingMode_OnInspectorDelete;
        }
        private void CreatingMode_OnInspectorDelete()
        {
            ChangeCurrentMode(RegularModeGetter);
        }

        private void CreatingMode_OnCreated(MP mp)
        {
            // The new markup is preselected in the next regular sub-mode only when the constructor
            // flag asks for it; otherwise null is passed and nothing is selected.
            var toSelect = selectShapeAfterCreation ? mp : default(MP);
            ChangeCurrentMode(()=> RegularModeGetter(toSelect));
            // Listeners are notified after the switch, so they already see the regular sub-mode as
            // current.
            OnCreated?.Invoke(mp);
        }
        /// <summary>
        /// Taking a factory rather than a built mode means the old sub-mode is closed before the
        /// new one is constructed.
        /// </summary>
        private void ChangeCurrentMode(Func<IMarkupCreationSubMode> modeGetter)
        {
            if (currentMode != null)
            {
                currentMode.Close();
            }
            currentMode = modeGetter();
        }

        protected virtual void LoadShapeProps(MP pshape) => pshape.LoadProps();

        /// <summary>
        /// Factory handed to each regular sub-mode: it builds a markup through the subclass
        /// constructor, then loads its properties through the overridable hook.
        /// </summary>
        public MP ConstuctorWithProps()
        {
            var shape = Constuctor();
            LoadShapeProps(shape);
            return shape;
        }



        #region IMarkupMode

        public IEditableMarkup GetSelectedMarkup() => currentMode.GetSelectedMarkup();

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup) => currentMode.PasteMarkup(clipboardMarkup);

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) => currentMode.HandleDeletingMarkupViaHistory(shape);

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos) { }

        public void Tick() => currentMode.Tick();

        public void HandlePhotoMode(bool v) { }


        #region Open-Close
        public void Activate() { }

        /// <summary>
        /// Subscribers are dropped before the sub-mode closes, so events raised while it closes
        /// reach no outside listener.
        /// </summary>
        public void Close()
        {
            OnCreated = null;
            OnInspectorClose = null;
            OnDoubleClicked = null;
            OnClickedOn = null;
            currentMode.Close();
        }

        #endregion





        #region IGestureHandler
        public virtual bool Click(Vector2 mouse) => currentMode.Click(mouse);

        public virtual bool DoubleClick(Vector2 mouse) => currentMode.DoubleClick(mouse);

        public bool DragStart(Vector2 mouseFrom, Vector2 delta) => currentMode.DragStart(mouseFrom, delta);

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // When the pointer is at a screen border the context scrolls the view; that scroll,
            // converted to UI units, is added to delta so the drag accounts for the view moving
            // under the pointer.
            Vector2 moveOnScreenBorder = context.TryScrollOnScreenBorder(mouseFrom);
            if (moveOnScreenBorder != Vector2.zero)
            {
                moveOnScreenBorder = aux.UnityHelpers.AdoptScreenToUI(moveOnScreenBorder);
                delta = delta + moveOnScreenBorder;
            }
            currentMode.Drag(mouseFrom, delta);
        }

        public void FinishDrag() => currentMode.FinishDrag();

        /// <summary>
        /// Each Override query returns overrideModesClick, which is not assigned in this class and
        /// so stays false unless a subclass overrides the virtual ones.
        /// </summary>
        public virtual bool OverrideDeafultModeClicked() => overrideModesClick;
        public virtual bool OverrideFinishAllClicked() => overrideModesClick;
        public virtual bool OverrideCancelAllClicked() => overrideModesClick;
        public virtual bool OverridePinModeClicked() => overrideModesClick;
        public virtual bool OverrideTextModeClicked() => overrideModesClick;
        public virtual bool OverrideArrowModeClicked() => overrideModesClick;
        public virtual bool OverrideLineModeClicked() => overrideModesClick;
        public virtual bool OverrideCalloutModeClicked() => overrideModesClick;
        public virtual bool OverrideRectModeClicked() => overrideModesClick;
        public virtual bool OverrideEllipseModeClicked() => overrideModesClick;
        public virtual bool OverridePenModeClicked() => overrideModesClick;
        public virtual bool OverridePolylineModeClicked() => overrideModesClick;
        public virtual bool OverridePolygonModeClicked() => overrideModesClick;
        public bool OverrideCropModeClicked() => overrideModesClick;

        public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info) => false;

        public bool OverrideTakeSceneScreenshotClicked() => false;

        public bool BlockMouseDown(Vector2 mouse) => currentMode.BlockMouseDown(mouse);
        public bool Hover(Vector2 mouse) => currentMode.Hover(mouse);
        public bool Press(Vector2 mouse) => currentMode.Press(mouse);
        public bool Wheel(Vector2 center, float value) => currentMode.Wheel(center, value);
        public bool ZoomGesture(Vector2 center, float value) => currentMode.ZoomGesture(center, value);


        public bool IgnoresProgressScreenStateChange() => false;
        #endregion
        #endregion

    }

}

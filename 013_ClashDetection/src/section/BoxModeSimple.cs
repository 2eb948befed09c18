/*
 * Shared base for the section-box modes. Construction makes the box interactable, puts it in
 * MOVE_ONE_FACE mode and subscribes the view's clear, new, plane/cube toggle and mode controls.
 * Close removes those subscriptions and turns interactivity off. Subclasses add their own buttons
 * by overriding Subscribe and Unsubscribe and calling the base versions.
 */
namespace section
{
    public abstract class BoxModeSimple<T> : IMode where T : IBoxUISimple
    {
        /// <summary>
        /// Events start with empty handlers, so they can be raised without a null check.
        /// </summary>
        public event System.Action OnTogglePlaneCube = () => { };
        public event System.Action OnSomeoneSwitchedToPlaneCut = () => { };

        public abstract void Activate();

        protected Context context { get; private set; }
        protected SectionBoxModel box { get; private set; }
        protected T view { get; private set; }

        public bool IsVisible => true;
        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => true;


        public BoxModeSimple(Context context, T view)
        {
            this.context = context;
            this.box = context.box;
            this.view = view;

            box.ToggleInteractable(true);
            SetMode(SectionBoxModel.Mode.MOVE_ONE_FACE);
            // Subscribe is virtual and called here, so a subclass override runs before the
            // subclass constructor body. The override may only rely on members set above.
            Subscribe();
        }

        public void Close()
        {
            Unsubscribe();
            box.ToggleInteractable(false);
        }

        public void HandleClippingModeChanged()
        {
            // Raised only when a plane cut is present after the clipping change.
            if (SceneBuilder.IsPlaneCutPresentProp.Value)
                OnSomeoneSwitchedToPlaneCut();
        }

        protected virtual void Subscribe()
        {
            // Clearing first keeps repeated calls from adding the same listeners twice.
            Unsubscribe();
            view.clearButton.onClick.AddListener(HandleClear);
            view.newButton.onClick.AddListener(HandleNew);
            view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;
            view.OnModeClicked += SetMode;
        }

        protected virtual void Unsubscribe()
        {
            view.clearButton.onClick.RemoveListener(HandleClear);
            view.newButton.onClick.RemoveListener(HandleNew);
            view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
            view.OnModeClicked -= SetMode;
        }

        public void ClearCut()
        {
            box.Clear();
        }

        private void HandleTogglePlaneCube()
        {
            OnTogglePlaneCube();
        }

        private void HandleNew()
        {
            box.CreateNewBoxAtScreenCenter(true);
        }

        private void HandleClear()
        {
            box.Clear();
        }

        private void SetMode(SectionBoxModel.Mode mode)
        {
            box.SetMode(mode);
            // The view shows the mode the box ends up in, not the requested one.
            view.SetMode(box.currentMode);
        }
    }
}

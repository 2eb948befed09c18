/*
 * Default interaction mode for the search-set window. Constructing it switches the window to the
 * Default state, subscribes to the controller's row click, double-click, right-click and activate
 * events, and allows selection. Close undoes these subscriptions and disables selection, so each
 * instance must be closed once before another mode takes over the same context. Clicks select
 * rows, activation and double-click activate a set, and right-click opens the context menu.
 */
namespace SSet
{
    internal class DefaultMode : ISetMode
    {
        private SearchSetController.Context context;

        public StateEnum currentState => StateEnum.Default;
        public bool IsDragAndDropEnabled => true;

        public DefaultMode(SearchSetController.Context context)
        {
            this.context = context;
            context.controller.SetWindowState(StateEnum.Default);
            context.controller.Presenter_OnClick += OnClick;
            context.controller.Presenter_OnDoubleClick += OnDoubleClick;
            context.controller.Presenter_OnRightClick += OnRightClick;
            context.controller.Presenter_OnActivateClicked += Presenter_OnActivateClicked;
            context.selectionData.CanSelect = true;
        }

        public void Activate()
        {
        }

        public void Close()
        {
            context.controller.Presenter_OnClick -= OnClick;
            context.controller.Presenter_OnDoubleClick -= OnDoubleClick;
            context.controller.Presenter_OnRightClick -= OnRightClick;
            context.controller.Presenter_OnActivateClicked -= Presenter_OnActivateClicked;
            context.selectionData.CanSelect = false;
        }

        /// <summary>
        /// A broken set shows a warning with its status text instead of being activated.
        /// IsBrokenReasons is checked for null before IsBroken is read.
        /// </summary>
        private void Presenter_OnActivateClicked(SearchSetRowPresenter presenter)
        {
            if (presenter.IsBrokenReasons != null && presenter.IsBroken)
            {
                MessageBoxPopup.Instance.ShowWarning(presenter.BrokenStatusString, aux.UserText.OK, () => { });
                return;
            }

            context.controller.ActivateSet(presenter);
        }

        private void OnClick(SearchSetRowPresenter presenter)
        {
            context.selectionData.Select(presenter, SelectionData.ChangesSource.User);
            // While the controller is in finding mode, the user's click also records the expand
            // path for the clicked row.
            if(context.controller.IsFinding)
                context.SetExpandPathByUser(presenter);
        }

        private void OnDoubleClick(SearchSetRowPresenter presenter)
        {
            // Double-clicking a broken set adds it to the find items and opens them instead of
            // activating it.
            if (presenter.IsBroken)
            {
                context.controller.AddSetToFindItemsAndOpen(presenter);
                return;
            }
            context.controller.ActivateSet(presenter);
        }

        private void OnRightClick(SearchSetRowPresenter presenter)
        {
            context.controller.OpenContextMenuOnCurrentPresenter(presenter);
        }
    }
}

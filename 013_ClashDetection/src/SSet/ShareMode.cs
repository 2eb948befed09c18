/*
 * Sharing mode for the search-set window. It switches the window to the Share state and disables
 * drag and drop. A plain click or an activate click toggles the row's shared flag and tells the
 * context that there are changes. Close removes both handlers.
 */
namespace SSet
{
    internal class ShareMode : ISetMode
    {
        private SearchSetController.Context context;

        public StateEnum currentState => StateEnum.Share;
        public bool IsDragAndDropEnabled => false;

        public ShareMode(SearchSetController.Context context)
        {
            this.context = context;
            context.controller.SetWindowState(StateEnum.Share);
            context.controller.Presenter_OnClick += OnClick;
            context.controller.Presenter_OnActivateClicked += OnClick;
        }

        public void Activate()
        {
        }

        public void Close()
        {
            context.controller.Presenter_OnClick -= OnClick;
            context.controller.Presenter_OnActivateClicked -= OnClick;
        }

        public void OnClick(SearchSetRowPresenter presenter)
        {
            presenter.SetIsShared(!presenter.isShared);
            context.ShareMode_ChangeHasChangesState();
        }
    }
}

/*
 * Presents one home folder row: the model paints itself into the prefab view, and the presenter
 * keeps its own selection flag and group fields. The view's double-click and detach events are
 * re-raised as the presenter's own events. Only Select changes the flag, and it repaints before
 * notifying.
 */
using System;
using ui.groups_list;
using ui6;

namespace cde.homefolder
{
    /// <summary>
    /// Presenter of one home folder row (after ConnectBoxFolderItemPresenter): the model shows
    /// itself in the view; clicks, double clicks and the detach button are passed on.
    /// </summary>
    public class HomeFolderItemPresenter : ToggleablePresenter<HomeFolderItem, IHomeFolderItemModel>, IToggleablePresenterInGroup
    {
        public event Action OnDoubleClick;
        public event Action OnDetachClick;
        public event Action OnIsSelectedChanged;

        public string groupId { get; set; }
        public bool IsSelected { get; private set; }
        public string orderInGroup { get; set; }

        public HomeFolderItemPresenter(IHomeFolderItemModel model, HomeFolderItem prefab) : base(model, prefab, prefab.height)
        {
            // Group id and order start as empty strings, so readers never get null before a group
            // assigns them.
            groupId = string.Empty;
            orderInGroup = string.Empty;
        }

        protected override void RefreshView()
        {
            // With no view bound there is nothing to paint, and the stored selection is applied
            // when RefreshView runs again with a view.
            if (View != null)
            {
                data.ShowIn(View);
                View.SetSelected(IsSelected);
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            // These handlers are removed in UnsubscribeFromView, so each subscribe must be paired
            // with that unsubscribe on the same View.
            View.OnDoubleClick += View_OnDoubleClick;
            View.OnDetachClick += View_OnDetachClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnDoubleClick -= View_OnDoubleClick;
            View.OnDetachClick -= View_OnDetachClick;
        }

        void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        void View_OnDetachClick()
        {
            OnDetachClick?.Invoke();
        }

        public void Select(bool state)
        {
            // Selecting the state already held does nothing: no repaint and no
            // OnIsSelectedChanged, so repeated calls are cheap and do not spam listeners.
            if (IsSelected != state)
            {
                IsSelected = state;

                RefreshView();

                // Raised after RefreshView, so listeners see IsSelected and the view already
                // holding the new state.
                OnIsSelectedChanged?.Invoke();
            }
        }
    }
}

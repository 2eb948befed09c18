/*
 * Presenter for one folder row that keeps the row's selection state, redraws its view when that
 * state changes, and relays the view's double click. It takes part in a group of toggleable
 * presenters, ordered by folder title.
 */
using amazon.lib;
using aux;
using System;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;

namespace integration.box
{
    public class ConnectBoxFolderItemPresenter : ToggleablePresenter<ConnectBoxFolderItem, ConnectBoxFolderItemModel>, IToggleablePresenterInGroup
    {
        // MARK: - IToggleablePresenterInGroup

        public event Action OnDoubleClick;
        public event Action OnIsSelectedChanged;

        public string groupId { get; set; }
        public bool IsSelected { get; private set; }
        public string orderInGroup => data.Title;

        public ConnectBoxFolderItemPresenter(ConnectBoxFolderItemModel model, ConnectBoxFolderItem prefab) : base(model, prefab, prefab.height)
        {
            // Starts in no named group.
            groupId = string.Empty;
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(data.Title, IsSelected);
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            View.OnDoubleClick += View_OnDoubleClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnDoubleClick -= View_OnDoubleClick;
        }

        void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        public void Select(bool state)
        {
            // Acting only on a real change keeps OnIsSelectedChanged from firing when the same
            // state is selected again; the view is redrawn before listeners hear of it.
            if (IsSelected != state)
            {
                IsSelected = state;

                RefreshView();

                OnIsSelectedChanged?.Invoke();
            }
        }
    }
}

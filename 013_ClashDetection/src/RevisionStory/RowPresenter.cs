/*
 * Binds one revision to a RowView. The row data is read once from the revision at construction,
 * and the selection and toggle flags are kept here and pushed to the view on every change. The
 * view's click events are relayed through the presenter's own OnClick and OnDoubleClick.
 */
using System;
using ui6;
using UnityEngine;

namespace RevisionStory
{
    public class RowPresenter : Presenter<RowView>, IDrawableCustomHeight, IFilterable, IHasHeight
    {
        public IRevision Revision { get; private set; }

        private bool selected;
        private bool toggled;
        private RowView.RowData data;

        public float height { get; private set; }
        public string Guid { get { return data.guid; } }

        public event Action OnClick;
        public event Action OnDoubleClick;

        public RowPresenter(RowView prefab, IRevision rev, bool selected, bool toggled)
            : base(prefab)
        {
            // Row height comes from the prefab's RectTransform, so all rows built from one prefab
            // share it.
            this.height= prefab.GAME_OBJ.GetComponent<RectTransform>().rect.height;
            this.selected = selected;
            this.toggled = toggled;
            Revision = rev;
            // This is a snapshot; later changes to the revision do not show until a new presenter
            // is built.
            this.data = rev.GetData();

            RefreshView();
        }

        public void Toggle(bool on)
        {
            this.toggled = on;
            RefreshView();
        }

        public void Select(bool on)
        {
            this.selected = on;
            RefreshView();
        }

        protected override void RefreshView()
        {
            // Without a bound view the flags are only stored; they are passed to the view whenever
            // RefreshView runs with one.
            if (this.IsViewExist)
            {
                View.Refresh(data, selected, toggled);
            }
        }

        /// <summary>
        /// Mirrors UnsubscribeFromView; the handlers added here and those removed there must stay
        /// in step.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnClick += View_OnClick;
            View.OnDoubleClick += View_OnDoubleClick;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClick -= View_OnClick;
            View.OnDoubleClick -= View_OnDoubleClick;
        }

        private void View_OnClick()
        {
            if (this.OnClick != null)
                this.OnClick();
        }

        private void View_OnDoubleClick()
        {
            if (this.OnDoubleClick != null)
                this.OnDoubleClick();
        }
    }
}

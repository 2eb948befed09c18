/*
 * Presents one sheet of a project as a selectable, toggleable row in a grouped list. InitData
 * derives the caption and the in-group ordering key from the sheet's full name and takes the row
 * height from the prefab. The constructor also fixes the filter string from that name and applies
 * the initial toggle state. RefreshView pushes toggle, selection and caption to the view whenever
 * one exists, and double clicks on the view are raised again as OnDoubleClick.
 */
using aux;
using System;
using ui.groups_list;
using ui6;
using ralveto;
using vim;

namespace info
{
    public class SheetSelectableToggleablePresenter
    :
       SelectableToggleablePresenter<ToggleDocumentElementView5, Project.Sheet>,
       IToggleablePresenterInGroup,
       IFilterableByString
    {
        public struct InitData
        {
            public Project.Sheet data;
            public string caption;
            public string groupId;
            public string orderInGroup;
            public ToggleDocumentElementView5 prefab;
            public float height;
            public bool toggled;

            public InitData(Project.Sheet data, string groupId, ToggleDocumentElementView5 prefab)
            {
                this.groupId = groupId;
                this.data = data;
                // Rows within a group are ordered by full name, the same text used as the caption.
                orderInGroup = DocumentHelper.GetFullName(data);
                caption = DocumentHelper.GetFullName(data);
                toggled = false;
                this.prefab = prefab;
                height = prefab.height;
            }
        }

        public event Action OnDoubleClick;

        public string caption { get; private set; }

        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public string filterString { get; private set; }

        public SheetSelectableToggleablePresenter(InitData initdata)
            :base(initdata.data, initdata.prefab, initdata.height)
        {
            caption = initdata.caption;

            groupId = initdata.groupId;

            orderInGroup = initdata.orderInGroup;

            // Computed only once here; RefreshDataAndCaption changes the caption but not the
            // filter string or the ordering key.
            filterString = DocumentHelper.GetFullName(initdata.data);

            Toggle(initdata.toggled);
        }

        public void RefreshDataAndCaption(Project.Sheet data, string caption)
        {
            this.data = data;
            this.caption = caption;
            RefreshView();
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.Toggle(IsToggled);
                View.Select(IsSelected);
                View.SetText(caption);
            }
        }

        protected override void SubscribeForView()
        {
            // Paired with UnsubscribeFromView, which removes the same handler, so rebinding a view
            // does not stack double-click handlers.
            base.SubscribeForView();
            View.OnDoubleClick += View_OnDoubleClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnDoubleClick -= View_OnDoubleClick;
        }

        private void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }
    }
}

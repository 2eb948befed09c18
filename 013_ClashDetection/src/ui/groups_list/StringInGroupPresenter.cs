/*
 * Shows one string as a selectable, toggleable row in the grouped list. When the list sorts,
 * groupId picks the row's group and orderInGroup places it inside that group. InitData gathers the
 * constructor arguments, and its short form reuses the string as both caption and sort key.
 */
using ui6;
using UnityEngine;

namespace ui.groups_list
{
    class StringInGroupPresenter : SelectableToggleablePresenter<ToggleStrokeButtonSelectable, string>, IToggleablePresenterInGroup
    {
        public string caption { get; private set; }

        /// <summary>
        /// A new value takes effect in the list only after it is reordered, because groups are
        /// looked up again then.
        /// </summary>
        public string groupId { get; set; }


        /// <summary>
        /// Within a group, a null value sorts before any non-null one.
        /// </summary>
        public string orderInGroup { get; set; }


        public struct InitData
        {
            public string data;
            public string caption;
            public string groupId;
            public string orderInGroup;
            public ToggleStrokeButtonSelectable prefab;
            public float height;
            public bool toggled;

            /// <summary>
            /// The row starts untoggled, and its height is read from the prefab.
            /// </summary>
            public InitData(string data, string groupId, ToggleStrokeButtonSelectable prefab)
            {
                this.groupId = groupId;
                this.data = data;
                this.orderInGroup = data;
                this.caption = data;
                this.toggled = false;
                this.prefab = prefab;
                this.height = prefab.height;
            }

            public InitData( string data, string caption, string groupId, string orderInGroup, ToggleStrokeButtonSelectable prefab, bool toggled )
            {
                this.data = data;
                this.caption = caption;
                this.groupId = groupId;
                this.orderInGroup = orderInGroup;
                this.prefab = prefab;
                this.height = prefab.height;
                this.toggled = toggled;
            }
        }

        public StringInGroupPresenter(InitData initdata)
            : base(initdata.data, initdata.prefab, initdata.height)
        {
            this.caption = initdata.caption;
            this.groupId = initdata.groupId;
            this.orderInGroup = initdata.orderInGroup;

            this.Toggle(initdata.toggled);
        }

        public void RefreshDataAndCaption(string data, string caption)
        {
            this.data = data;
            this.caption = caption;
            this.RefreshView();
        }

        /// <summary>
        /// Does nothing while no view exists. Otherwise it draws the caption with both flags, so
        /// Select and RefreshDataAndCaption both end here.
        /// </summary>
        protected override void RefreshView()
        {
            if (this.IsViewExist)
            {
                this.View.Refresh(caption, this.IsSelected, this.IsToggled );
            }
        }
    }
}

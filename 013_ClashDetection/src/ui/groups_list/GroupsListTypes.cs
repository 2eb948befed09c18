/*
 * Value types for the grouped list: a group's sort key with an optional caption, and the pairing
 * of an item with the toggle state requested for it.
 */
using ui6;
using UnityEngine;

namespace ui.groups_list
{
    public struct Group
    {
        public string order;
        public string visibleCaption;
        public Group(string order, string visibleCaption = null)
        {
            this.order = order;
            this.visibleCaption = visibleCaption;

            // A null order is only logged, not rejected, so the struct is still built with it.
            if (order == null)
            {
                Debug.LogError("null group order not supported");
            }

        }
    }

    public struct ToggleDataStruct<DATA> : ITogglable
    {
        public DATA data { get; private set; }

        public bool IsToggled { get; private set; }

        public ToggleDataStruct(DATA data, bool isToggled)
        {
            this.data = data;
            this.IsToggled = isToggled;
        }

        public void Toggle(bool state)
        {
            this.IsToggled = state;
        }
    }
}

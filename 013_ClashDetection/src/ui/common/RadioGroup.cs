// New in the build: written from its callers (ComboBox, CompactComboBox, ElementComboBox, ColorComboBox and the
// settings, markup and navigation screens that hold a radio group).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// An iGUI radio group: the RadioGroupItem areas under Holder, each with its id. A click on an
    /// item selects it (unless told not to) and is then reported; the item of the selected id is
    /// shown on, the others off, at the next refresh.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public class RadioGroup : MonoBehaviour
    {
        [SerializeField]
        private bool doesSelectItemOnClick = true;

        private readonly List<RadioGroupItem> items = new List<RadioGroupItem>();
        private long _selectedItem = -1;
        private bool doesNeedRefresh;

        public Area Holder { get; private set; }

        public event Action<long> OnSelectedItemWasChanged;
        public event Action<long> OnItemWasClicked;

        public long SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem == value)
                    return;

                _selectedItem = value;
                FireRefreshRequest();
                if (OnSelectedItemWasChanged != null)
                    OnSelectedItemWasChanged(_selectedItem);
            }
        }

        /// <summary>
        /// The item of the selected id, or null.
        /// </summary>
        public RadioGroupItem SelectedItemView
        {
            get { return GetView(_selectedItem); }
        }

        /// <summary>
        /// The first item of that id, or null.
        /// </summary>
        public RadioGroupItem GetView(long id)
        {
            return items.Find(i => i != null && i.Id == id);
        }

        public bool Passive
        {
            set { Holder.Passive = value; }
        }

        public void FireRefreshRequest()
        {
            doesNeedRefresh = true;
        }

        protected virtual void Awake()
        {
            Holder = GetComponent<Area>();
            foreach (var item in Holder.GetComponentsInChildren<RadioGroupItem>(true))
            {
                items.Add(item);
                // The id is captured per item, so each click reports its own.
                var id = item.Id;
                item.Area.clickCallback += () => HandleItemClick(id);
            }
        }

        protected virtual void Start()
        {
            FireRefreshRequest();
        }

        /// <summary>
        /// The selection changes before the click is reported, so listeners see the new SelectedItem.
        /// </summary>
        private void HandleItemClick(long id)
        {
            if (doesSelectItemOnClick)
                SelectedItem = id;
            if (OnItemWasClicked != null)
                OnItemWasClicked(id);
        }

        private void LateUpdate()
        {
            if (!doesNeedRefresh || !UIHelper.IsVisible(transform))
                return;

            doesNeedRefresh = false;
            foreach (var item in items)
                if (item != null)
                    item.IsSelected = item.Id == _selectedItem;
        }
    }
}

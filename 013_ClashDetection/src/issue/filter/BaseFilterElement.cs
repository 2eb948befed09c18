/*
 * Holds one selectable entry of a list filter: its data, toggle state, filtered and existence
 * flags, and a view that is spawned from a prefab only in Create and recycled in Release.
 * Subclasses supply the prefab and the text-matching rule. The element forwards view clicks and
 * shift-clicks through its own events, so listeners stay attached across view respawns. Init must
 * run before Create or height, since both read the prefab through the prefabs field.
 * RefreshFromData must run before Create, because Create reads Data.
 */
using System;
using UnityEngine;

namespace issue.filter
{
    public abstract class BaseFilterElement<SPECIFIC_DATA, VIEW> : IFilterElement, ui6.IHasToggleState, UIHelper.IExist where VIEW : BaseElementView<SPECIFIC_DATA>
    {
        public event Action Clicked;
        public event Action ShiftClicked;
        
        public ListFilterData<SPECIFIC_DATA> Data { get; private set; }
        
        public bool IsToggled { get; private set; }
        public bool isFiltered { get; set; }
        public bool isExist { get; set; }
        
        public VIEW View { get; private set; }

        /// <summary>
        /// Reads the prefab's height rather than the view's, so layout can be computed before any
        /// view is spawned.
        /// </summary>
        public float height => GetPrefab().height;
        public bool IsViewExist => View != null;
        
        protected FilterElementPrefabs prefabs;

        public void Init(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }
        /// <summary>
        /// Stores the data, syncs the toggle to data.isSelected, and pushes the specific data into
        /// the view only when one is spawned; otherwise Create applies it later.
        /// </summary>
        public void RefreshFromData(ListFilterData<SPECIFIC_DATA> data)
        {
            Data = data;
            Toggle(data.isSelected);
            if (IsViewExist)
            {
                View.RefreshFromData(Data.specificData);
            }
        }
        public abstract bool PassFilter(System.Text.RegularExpressions.Regex wildcardRegex);
        protected abstract VIEW GetPrefab();
        
        private void HandleViewClick()
        {
            if (Clicked != null)
                Clicked.Invoke();
        }
        private void HandleViewShiftClick()
        {
            if (ShiftClicked != null)
                ShiftClicked.Invoke();
        }
        /// <summary>
        /// Does nothing when the state is unchanged; with no view the state is only stored, and
        /// Create applies it on spawn.
        /// </summary>
        public void Toggle(bool on)
        {
            if (on != IsToggled)
            {
                IsToggled = on;
                if (IsViewExist)
                {
                    View.SetToggled(IsToggled);
                }
            }
        }
        /// <summary>
        /// Does nothing when a view already exists, so repeated calls never spawn a second view or
        /// double-subscribe its events.
        /// </summary>
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                View = GetPrefab().GAME_OBJ.Spawn(parent).GetComponent<VIEW>();
                View.Clicked += HandleViewClick;
                View.ShiftClicked += HandleViewShiftClick;
                View.RefreshFromData(Data.specificData);
                View.SetToggled(IsToggled);
            }
        }
        /// <summary>
        /// Handlers are removed before the view is recycled, so a reused view cannot fire into this
        /// element; View is cleared so IsViewExist becomes false.
        /// </summary>
        public void Release()
        {
            if (IsViewExist)
            {
                View.Clicked -= HandleViewClick;
                View.ShiftClicked -= HandleViewShiftClick;
                View.BeforeRelease();
                View.CallRecycle();
                View = null;
            }
        }
        /// <summary>
        /// Needs a spawned view; View is null before Create and after Release.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            View.SetPosition(x, y);
        }
    }
}

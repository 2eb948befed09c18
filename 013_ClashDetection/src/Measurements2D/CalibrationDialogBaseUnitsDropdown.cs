/*
 * Builds a dropdown of unit items, with one presenter per model, and mirrors the chosen item's
 * caption into a label. Refresh turns models into presenters through the subclass factory and
 * hands them to a groups list, which lays them out with the list builder. Awake creates that list,
 * so items passed in earlier are shown once Awake runs. A click or Enter picks an item: selection
 * goes through the toggle holder, then the dropdown collapses and OnUserSelectedItem fires.
 * TrySetSelection changes the selection without firing that event. Hover only marks items
 * passively, and the popup height follows the count of unfiltered items, capped at maxHeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using input2;
using aux;
using ui.groups_list;
using ui6;

namespace Measurements2D
{
    /// <summary>
    /// Represents base class for dropdown with content items on canvas that are based on presenters.
    /// </summary>
    /// <typeparam name="T">Item presenter model data type.</typeparam>
    public abstract class CalibrationDialogBaseUnitsDropdown<T> : DropdownWithCanvas, IToggleConsumer
    {
        /// <summary>Represents presenter for dropdown item.</summary>
        protected interface IItemPresenter : IClickable, IToggleablePresenterInGroup, ICommonPresenterInGroup, IDrawableCustomHeight
        {
            /// <summary>Dispatched when item has been hovered.</summary>
            event Action OnBeginHover;

            /// <summary>Dispatched when item has been unhovered.</summary>
            event Action OnEndHover;

            /// <summary>Text displayed in item view in open/closed state.</summary>
            string Caption { get; }

            /// <summary>Item presenter model data.</summary>
            T data { get; }
        }

        #region Items prefab related
        [Header("Units Picker")]
        [SerializeField] DropdownItemSimple itemPrefab = null;
        [SerializeField] CustomHeightListBuilder5 listBuilder = null;
        #endregion

        [SerializeField] ZText valueLabel = null;

        [SerializeField] VerticalLayoutGroup dropdownContentLayout = null;
        [SerializeField] RectTransform dropdownRT = null;
        /// <summary>
        /// Upper bound for the popup height, applied in RefreshHeight after padding is added.
        /// </summary>
        [SerializeField] float maxHeight;

        /// <summary>
        /// Presenters in model order. Refresh rebuilds them and TrySetSelection searches them, so a
        /// selection can only land on an item from the last Refresh.
        /// </summary>
        private readonly List<IItemPresenter> presenters = new List<IItemPresenter>();
        /// <summary>
        /// Holds the selected presenter that current and the value label follow.
        /// </summary>
        private readonly ToggleHolder<IItemPresenter> toggleHolder = new ToggleHolder<IItemPresenter>();
        private GroupsListGeneric<IItemPresenter> itemsList;

        // Events

        /// <summary>Dispatched when user has selected an item.</summary>
        public event Action<T> OnUserSelectedItem;

        // Properties

        /// <summary>Currently selected item.</summary>
        public T current => toggleHolder.current.data;

        // Accessors

        private IToggleConsumer itemsListConsumer => itemsList;


        #region Init

        protected override void Awake()
        {
            base.Awake();

            ObjectPoolExtensions.CreatePool(itemPrefab, 1); // 1 instance for view

            // Built here because it needs the serialized listBuilder. It handles layout and Enter
            // selection, with multi-item operations turned off just below.
            itemsList = new GroupsListGeneric<IItemPresenter>(listBuilder, null, null, null, false); // No selection
            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            itemsList.ToggleMultiOpertaions(false);
            itemsList.ReOrder();

            // Shows presenters gathered by any Refresh that ran before Awake, because
            // TryRefreshItems skipped them while itemsList was still null.
            TryRefreshItems();
        }

        /// <summary>
        /// Refreshes item presenters with passed list of models.
        /// </summary>
        public void Refresh(IReadOnlyList<T> models)
        {
            // Old presenters are dropped, not merged, so calling Refresh twice with the same
            // models gives a fresh set with no duplicates.
            presenters.Clear();
            foreach (T model in models)
            {
                IItemPresenter presenter = CreateItemPresenter(model, itemPrefab);
                // Each lambda captures its own presenter, so the shared handlers know which item
                // raised the event.
                presenter.OnClick += () => HandleItemClick(presenter);
                presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
                presenter.OnEndHover += () => HandleItemEndHover(presenter);
                presenters.Add(presenter);
            }

            TryRefreshItems();
            // Selection is cleared after a rebuild because the old selected presenter is no longer
            // in the list. Callers re-select with TrySetSelection, as the custom tab does after
            // filling its dropdowns.
            SetSelection(null);
        }

        /// <summary>
        /// Sets selection by provided model data, or clears it if there is none with such a model..
        /// </summary>
        public void TrySetSelection(T data)
        {
            // Matching uses the subclass's IsSameModel. With no match, presenter is null and the
            // selection is cleared. Unlike a click, no OnUserSelectedItem event is raised.
            IItemPresenter presenter = presenters.FirstOrDefault(x => IsSameModel(x.data, data));
            SetSelection(presenter);
        }
        #endregion
        
        #region Common
        protected abstract IItemPresenter CreateItemPresenter(T model, DropdownItemSimple itemPrefab);
        protected abstract bool IsSameModel(T model, T other);
        
        private void TryRefreshItems()
        {
            // The list does not exist before Awake. Height is recomputed before the list refresh
            // so the popup size matches the new item count.
            if (itemsList != null)
            {
                RefreshHeight();
                itemsList.FullRefresh(presenters);
            }
        }
        #endregion


        #region Selection handling
        private void SetSelection(IItemPresenter presenter)
        {
            // The label is updated only when toggleHolder.Set returns true. A null presenter
            // passes a null caption to the label.
            if (toggleHolder.Set(presenter))
                SetValueCaption(presenter?.Caption);
        }

        private void HandleItemClick(IItemPresenter presenter)
        {
            SetSelection(presenter);
            // Selection is set before dispatch, so listeners that read current see the chosen
            // item.
            DispatchUserSelection(presenter);
        }

        /// <summary>
        /// Hover marks the item passively in the groups list without changing the toggled
        /// selection.
        /// </summary>
        private void HandleItemBeginHover(IItemPresenter presenter) =>
            itemsList.SelectSpecificPresenterPassive(presenter);

        private void HandleItemEndHover(IItemPresenter presenter) =>
            itemsList.DeselectSpecificPresenterPassive(presenter);

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<IItemPresenter>> toggledItems)
        {
            // If nothing is toggled, first is the default struct, its data is null, and nothing
            // is selected.
            ToggleDataStruct<IItemPresenter> first = toggledItems.FirstOrDefault(x => x.IsToggled);
            IItemPresenter presenter = first.data;
            if (presenter == null)
                return;
            SetSelection(presenter);
            DispatchUserSelection(presenter);
        }

        private void SetValueCaption(string caption) =>
            valueLabel.text = caption;

        private void DispatchUserSelection(IItemPresenter presenter)
        {
            // Collapsing goes through the Expanded override, which also deactivates the list
            // builder.
            this.Expanded = false;
            OnUserSelectedItem?.Invoke(presenter.data);
        }
        #endregion


        #region Auto Height
        private void RefreshHeight()
        {
            // Example: content height 90 with padding top 5 and bottom 5 gives 100. With maxHeight
            // 80 the popup is set to 80; with maxHeight 120 it stays at 100.
            float height = GetItemsContentHeight();
            RectOffset padding = dropdownContentLayout.padding;
            height += padding.top;
            height += padding.bottom;
            if (height > maxHeight)
                height = maxHeight;

            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private float GetItemsContentHeight()
        {
            // Filtered presenters take no space, so only unfiltered ones are counted, and all
            // items share the prefab height.
            int visiblesCount = presenters.Count(x => !x.isFiltered);
            return listBuilder.GetHeightForXElementsSameHeight(visiblesCount, itemPrefab.height);
        }

        #endregion


        #region Interfaces Impl

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                // The list builder is active only while the popup is expanded, and opening the
                // popup passively marks the first item.
                listBuilder.IsActive = value;
                if (value)
                    itemsList.SelectFirstPresenterPassive();
            }
        }

        /// <summary>
        /// The expanded state is what IToggleConsumer reports as active.
        /// </summary>
        public bool IsActive => Expanded;

        /// <summary>
        /// Input and log requests go to the groups list. The null-conditional covers calls made
        /// before Awake has created it.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData) =>
            itemsListConsumer?.Consume(inputData);

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Calibration Units Dropdown");
            itemsListConsumer?.Fill(log);
        }
        #endregion
    }
}

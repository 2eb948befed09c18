/*
 * Backs a searchable dropdown list picker whose concrete subclasses decide how items are built,
 * listed and toggled. RefreshItems turns each data item into a presenter, wires its click and
 * hover callbacks, and keeps all presenters in allPresenters, which the items list, the search
 * filter, the empty caption and the height calculation all read. SetView attaches the dropdown and
 * item prefab, builds the items list and subscribes to dropdown events; it must run before search,
 * locale refresh or hotkeys, since those use the dropdown without a null check. Typing in the
 * search box hides untoggled presenters that don't match. Collapsing the dropdown clears the
 * search, and Escape first clears the search and then collapses.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.Serialization;
using vim;

namespace info
{
    public abstract class ListInfoPickerPresenter<VIEW, DATA, PRESENTER> :
        input2.IInteractableConsumer
        where VIEW : class, IClickable, IViewPrefab, IHasHeight
        where PRESENTER : class, IListItemPresenter6<DATA>
    {
        /// <summary>
        /// Owned list of every item presenter, including filtered ones. RefreshItems replaces its
        /// contents, and the view methods count and scan it.
        /// </summary>
        protected List<PRESENTER> allPresenters = new List<PRESENTER>();

        protected VIEW itemPrefab;
        protected ListInfoPickerDropdown dropdown;

        /// <summary>
        /// Null until SetView builds the list, so the input methods use null-conditional calls to
        /// skip it while no view is attached.
        /// </summary>
        input2.IConsumer itemsListConsumer => itemsList;
        private GroupsListGeneric<PRESENTER> itemsList;

        /// <summary>
        /// True while the search text is non-empty. It picks between the "no matches" and "no
        /// items" captions and decides whether Escape clears the search or collapses.
        /// </summary>
        private bool hasAnyActiveSearch;
        /// <summary>
        /// Records that the search field's own cancel handled the Escape press, so
        /// HandleEscapeHotkey does not also collapse the dropdown on that same press.
        /// </summary>
        private bool wasSearchCanceledByUnitySinceLastEscape;

        public event Action OnInteracted;
        public event Action OnDropdownCollapsed;
        public event Action OnResetClicked;

        public ListInfoPickerPresenter()
        {
            // The Escape trigger is built here rather than in SetView, so it exists for the
            // presenter's whole life, independent of any view.
            InitHotkeys();
        }

        public void SetView(
            ListInfoPickerDropdown dropdown,
            VIEW itemPrefab)
        {
            this.dropdown = dropdown;
            this.itemPrefab = itemPrefab;

            ConfigureView();

            // The items list depends on the dropdown's ListBuilder, so it is created only after
            // the dropdown field is assigned.
            itemsList = CreateItemsList();
            itemsList.FullRefresh(allPresenters, true);

            // A new view starts with no search, even if the previous view was released mid-search.
            hasAnyActiveSearch = false;
            wasSearchCanceledByUnitySinceLastEscape = false;

            Subscribe();

            // Both refreshes read allPresenters, so items added before SetView show up correctly
            // the moment the view attaches.
            RefreshEmptyView();
            RefreshContentHeight();
        }

        public void ReleaseView()
        {
            // Unsubscribing only when a dropdown is attached makes a second ReleaseView, or one
            // without a prior SetView, a no-op apart from clearing fields.
            if (dropdown != null)
            {
                dropdown.ListBuilder.Release();
                Unsubscribe();
            }

            itemsList = null;
            dropdown = null;
            itemPrefab = null;
        }

        /// <summary>
        /// Can be called with or without a view attached. Presenters are always rebuilt, but the
        /// dropdown and list are refreshed only when present.
        /// </summary>
        public void RefreshItems(IEnumerable<DATA> items)
        {
            allPresenters.Clear();
            foreach (var item in items)
            {
                AddPresenterFor(item);
            }

            if (dropdown != null)
            {
                RefreshEmptyView();
                RefreshContentHeight();
            }
            itemsList?.FullRefresh(allPresenters, true);
        }

        public void RefreshLocale() {
            foreach (var presenter in allPresenters) {
                presenter.RefreshLocale();
            }

            RefreshEmptyView();
            RefreshContentHeight();
        }

        protected virtual void Subscribe()
        {
            dropdown.OnResetClicked += Dropdown_OnResetClicked;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
            dropdown.OnSearchViewValueChanged += Dropdown_OnSearchViewValueChanged;

            itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
        }

        protected virtual void Unsubscribe()
        {
            dropdown.OnResetClicked -= Dropdown_OnResetClicked;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
            dropdown.OnSearchViewValueChanged -= Dropdown_OnSearchViewValueChanged;

            itemsList.OnItemsSelectedByEnter -= ItemsList_OnSelectedByEnter;
        }

        private void AddPresenterFor(DATA item)
        {
            var presenter = CreatePresenterFor(item);
            // Each lambda captures its own presenter, so the shared handlers know which item
            // raised the click or hover.
            presenter.OnClick += () => Presenter_OnClick(presenter);
            presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
            presenter.OnEndHover += () => Presenter_OnEndHover(presenter);

            allPresenters.Add(presenter);
        }

        private void ProcessSearch(string searchStr, bool wasCanceledByUnity)
        {
            // A null or empty string, as passed on collapse, turns the search off and unfilters
            // every presenter.
            hasAnyActiveSearch = !string.IsNullOrEmpty(searchStr);
            wasSearchCanceledByUnitySinceLastEscape = wasCanceledByUnity;

            Regex wildcardRegex = null;
            if (hasAnyActiveSearch)
            {
                wildcardRegex = TypeHelper.WildcardToRegex(searchStr, RegexOptions.IgnoreCase);
            }

            foreach (var presenter in allPresenters)
            {
                // Toggled presenters are never filtered, so selected items stay visible during a
                // search. With an active search, an untoggled item is hidden only when
                // CheckPresenterMatchesSearch returns false.
                presenter.isFiltered = hasAnyActiveSearch && !presenter.IsToggled && !CheckPresenterMatchesSearch(presenter, wildcardRegex);
            }

            RefreshEmptyView();
            RefreshContentHeight();
            // Reorder, focus and passive selection run after filtering, so the first visible item
            // becomes the keyboard target after each keystroke.
            itemsList.ReOrder();
            itemsList.FocusOnFirstVisibleElem(0f, true, true);
            itemsList.SelectFirstPresenterPassive();
        }

        protected virtual bool CheckPresenterMatchesSearch(PRESENTER presenter, Regex wildcardRegex)
        {
            // With no regex, meaning no active search, every presenter matches. Otherwise the
            // caption is tested against the case-insensitive regex built from the search text.
            return wildcardRegex is null || wildcardRegex.IsMatch(presenter.Caption);
        }

        protected void RefreshContentHeight()
        {
            // Despite its name, this counts the presenters that are still visible. For example, 3
            // visible out of 5 gives the height for 3 rows of itemPrefab.height.
            int filteredPresenters = 0;
            foreach (var presenter in allPresenters)
            {
                if (!presenter.isFiltered)
                {
                    filteredPresenters++;
                }
            }

            var requiredHeight = dropdown.ListBuilder.GetHeightForXElementsSameHeight(filteredPresenters, itemPrefab.height);
            dropdown.RefreshHeight(requiredHeight);
        }

        protected bool CheckHasAnySelection()
        {
            return allPresenters.Any(x => x.IsToggled);
        }

        private void RefreshEmptyView()
        {
            // Stays null while at least one presenter is visible. When none is visible, it holds
            // NoMatchesLabel during a search and NoItemsLabel otherwise.
            string emptyLabel = null;
            bool hasMatchesForSearch = allPresenters.Any(x => !x.isFiltered);
            if (!hasMatchesForSearch)
            {
                if (hasAnyActiveSearch)
                {
                    emptyLabel = NoMatchesLabel;
                }
                else
                {
                    emptyLabel = NoItemsLabel;
                }
            }

            dropdown.SetEmptyViewCaption(emptyLabel);
        }

        protected virtual string NoMatchesLabel => UserText.NoMatchesFound;
        protected virtual string NoItemsLabel => UserText.NoItems;

        private void Presenter_OnBeginHover(PRESENTER presenter)
        {
            // Hover selection is passive, so it moves the highlight without toggling the item.
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }

        private void Presenter_OnEndHover(PRESENTER presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        private void Presenter_OnClick(PRESENTER presenter)
        {
            // The list applies the click and returns the toggle changes, which the subclass then
            // interprets in ProcessToggle.
            var changedItems = itemsList.Presenter_OnClick(presenter);
            ProcessToggle(changedItems);
        }

        private void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            ProcessToggle(toggledItems);
        }

        private void Dropdown_OnResetClicked()
        {
            OnResetClicked?.Invoke();
        }

        private void Dropdown_OnSearchViewValueChanged(string searchStr, bool wasCanceledByUnity)
        {
            ProcessSearch(searchStr, wasCanceledByUnity);
        }

        private void Dropdown_OnExpandedChanged()
        {
            if (dropdown.Expanded)
            {
                OnInteracted?.Invoke();
            }
            else
            {
                // Collapsing resets the search, so the next expand shows the full unfiltered list.
                // OnDropdownCollapsed fires only after that reset.
                dropdown.ClearSearch(true);
                ProcessSearch(null, false);

                OnDropdownCollapsed?.Invoke();
            }
        }

        protected abstract GroupsListGeneric<PRESENTER> CreateItemsList();
        protected abstract void ConfigureView();
        protected abstract PRESENTER CreatePresenterFor(DATA item);
        protected abstract void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledPresenters);

        #region Consumers

        /// <summary>
        /// False whenever no view is attached or the dropdown is collapsed.
        /// </summary>
        public bool IsActive => dropdown != null && dropdown.Expanded;

        private List<input2.TriggerData> triggers;

        private void InitHotkeys()
        {
            triggers = new List<input2.TriggerData>();

            triggers.Add(
                new input2.TriggerData(
                    "Esc",
                    HandleEscapeHotkey,
                    new input2.HotKeyConfig(
                        KeyCode.Escape,
                        input2.HotkeyOptions.FullMatch_Blocker_NotLetter)));
        }

        private void HandleEscapeHotkey()
        {
            // Escape is handled in stages: with search text, it clears the search; without, it
            // collapses the dropdown, unless the search field's own cancel already handled this
            // press.
            if (hasAnyActiveSearch)
            {
                dropdown.ClearSearch(true);
                ProcessSearch(null, wasSearchCanceledByUnitySinceLastEscape);
            }
            else if (!wasSearchCanceledByUnitySinceLastEscape)
            {
                dropdown.Expanded = false;
            }

            // The flag is reset after every Escape, so only the one press the field cancelled is
            // ignored.
            wasSearchCanceledByUnitySinceLastEscape = false;
        }

        public void Consume(input2.IReusableData inputData)
        {
            // The items list gets input before the Escape trigger, so its own navigation keys are
            // handled first.
            itemsListConsumer?.Consume(inputData);

            input2.Strategy.Consume(inputData, triggers);
        }

        public void Fill(input2.Input2Log log)
        {
            itemsListConsumer?.Fill(log);

            input2.TriggerData.Fill(log, triggers);
        }

        #endregion
    }
}

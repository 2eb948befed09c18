/*
 * Generic selectable list behind a filter dropdown. It builds one PRESENTER per DATA item through
 * a supplied factory, sorts them into a toggled group and a normal group inside a
 * GroupsListGeneric, and drives a CustomListView's empty state, select-all button and content
 * height. The class calls Toggle only in RefreshItems and RefreshSelection; clicks, Enter and
 * select-all just raise OnChangeSelectItemsRequested with the affected data and whether to select.
 * A search marks untoggled presenters that do not match as filtered, and only unfiltered ones
 * count toward the view state. SetView has to come before ProcessSearch, which uses the items list
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui;
using ui6;
using UnityEngine;
using ui.groups_list;
using Group = ui.groups_list.Group;

namespace ClashDetection
{
    public class CustomListPresenter<VIEW, DATA, PRESENTER> : ICustomListPresenter, IInteractableConsumer, IToggleConsumer
        where VIEW : class, ui6.IClickable, IViewPrefab, ui6.IHasHeight
        where PRESENTER : class, ui6.IListItemPresenter6<DATA>
    {
        public event Action OnInteracted;
        public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;

        /// <summary>
        /// Toggled presenters go into the "_T" group and the rest into "N". Only the "N" group's
        /// delimiter shows a line.
        /// </summary>
        private const string ToggledGroupId = "_T";
        private const string NormalGroupId = "N";

        private bool allowToggleSelectAll;

        private Func<DATA, VIEW, PRESENTER> createPresenterFunc;
        /// <summary>
        /// Called only with a non-null regex, because ProcessSearch short-circuits before calling
        /// it when the search string is empty.
        /// </summary>
        private Func<PRESENTER, Regex, bool> checkPresenterMatchSearchFunc;
        private VIEW itemPrefab;
        private SceneScreen5Delimiter itemDelimiterPrefab;

        private List<PRESENTER> allPresenters = new List<PRESENTER>();
        private ui.groups_list.GroupsListGeneric<PRESENTER> itemsList;
        private CustomListView view;

        /// <summary>
        /// Re-evaluated on each enumeration, so it always reflects the current isFiltered flags.
        /// </summary>
        private IEnumerable<PRESENTER> visiblePresenters => this.allPresenters.Where(x => !x.isFiltered);

        /// <summary>
        /// Updated only while a view is set and RefreshView is asked to recompute it.
        /// </summary>
        public float ContentHeight { get; private set; }
        public bool AnyItemsVisible { get; private set; }

        public IReadOnlyCollection<PRESENTER> AllPresenters => allPresenters;

        public CustomListPresenter(
            bool allowToggleSelectAll,
            Func<DATA, VIEW, PRESENTER> createPresenterFunc,
            Func<PRESENTER, Regex, bool> checkPresenterMatchSearchFunc,
            VIEW itemPrefab,
            SceneScreen5Delimiter itemDelimiterPrefab)
        {
            this.allowToggleSelectAll = allowToggleSelectAll;
            this.createPresenterFunc = createPresenterFunc;
            this.checkPresenterMatchSearchFunc = checkPresenterMatchSearchFunc;
            this.itemPrefab = itemPrefab;
            this.itemDelimiterPrefab = itemDelimiterPrefab;
        }

        /// <summary>
        /// Replaces every presenter. Membership uses Contains on selectedItems, so each item scans
        /// that sequence with default equality.
        /// </summary>
        public void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
        {
            this.allPresenters.Clear();
            foreach (var item in items)
            {
                bool isToggled = selectedItems.Contains(item);
                this.AddPresenterFor(item, isToggled);
            }

            RefreshView();
            // Before SetView the items list is null, and CreateItemsList later fills it from
            // allPresenters.
            itemsList?.FullRefresh(this.allPresenters, true);
        }

        /// <summary>
        /// With reGroup false, presenters keep their current group and position, and ContentHeight
        /// is left as it was.
        /// </summary>
        public void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup)
        {
            foreach (var presenter in this.allPresenters)
            {
                bool isToggled = selectedItems.Contains(presenter.data);
                presenter.Toggle(isToggled);
                if (reGroup)
                {
                    presenter.groupId = isToggled ? ToggledGroupId : NormalGroupId;
                }
            }

            if (reGroup)
            {
                itemsList?.ReOrder();
            }

            RefreshView(reGroup);
        }

        /// <summary>
        /// Order matters: the items list needs the view's ListBuilder, RefreshView needs the view,
        /// and Subscribe needs both.
        /// </summary>
        public void SetView(CustomListView view)
        {
            ReleaseView();
            this.view = view;
            this.CreateItemsList();
            this.RefreshView();
            Subscribe();
        }

        public void ReleaseView()
        {
            if (this.view != null)
            {
                Unsubscribe();
                this.view.Release();
                this.view = null;
                this.itemsList = null;
            }
        }

        /// <summary>
        /// Toggled presenters stay visible whatever the search; for example, a toggled "Door" stays
        /// listed while searching "wall". An empty or null string clears every filter flag.
        /// </summary>
        public void ProcessSearch(string searchStr, bool focus = true)
        {
            bool isSearchStrExists = !String.IsNullOrEmpty(searchStr);
            Regex regex = null;
            if (isSearchStrExists)
            {
                regex = TypeHelper.WildcardToRegex(searchStr, RegexOptions.IgnoreCase);
            }

            foreach (var presenter in allPresenters)
            {
                presenter.isFiltered = isSearchStrExists && !presenter.IsToggled && !this.checkPresenterMatchSearchFunc(presenter, regex);
            }

            RefreshView();
            itemsList.ReOrder();
            if (focus)
            {
                this.itemsList.FocusOnFirstVisibleElem();
                this.itemsList.SelectFirstPresenterPassive();
            }
        }

        public void RefreshLocale()
        {
            foreach (var presenter in allPresenters)
            {
                presenter.RefreshLocale();
            }
        }

        /// <summary>
        /// Joins the captions of toggled presenters in list order, for example "A, C" when A and C
        /// are toggled. With none toggled it returns UserText.All. The flag really means "something
        /// has already been appended".
        /// </summary>
        public string GetSelectionCaption()
        {
            StringBuilder caption = new StringBuilder();
            bool isFirstSelected = false;
            foreach (var presenter in allPresenters)
            {
                if (presenter.IsToggled)
                {
                    if (isFirstSelected)
                    {
                        caption.Append(',');
                        caption.Append(' ');
                    }
                    caption.Append(presenter.Caption);
                    isFirstSelected = true;
                }
            }

            if (!isFirstSelected)
            {
                return UserText.All;
            }
            else
            {
                return caption.ToString();
            }
        }

        public bool CheckHasAnySelection()
        {
            return this.allPresenters.Any(x => x.IsToggled);
        }

        /// <summary>
        /// Returns false as soon as a second toggled presenter is seen, and also returns false when
        /// none is toggled.
        /// </summary>
        public bool CheckHasOnlyOneItemSelected()
        {
            int count = 0;
            foreach (var presenter in this.allPresenters)
            {
                if (presenter.IsToggled)
                {
                    count++;
                    if (count > 1) return false;
                }
            }

            return count == 1;
        }

        public void PassiveSelectSet()
        {
            if (this.itemsList != null)
            {
                this.itemsList.SelectFirstPresenterPassive();
            }
        }

        public void PassiveSelectClear()
        {
            if (this.itemsList != null)
            {
                this.itemsList.ClearAllPassiveSelected();
            }
        }

        private void Subscribe()
        {
            view.OnToggleSelectAllClick += View_OnToggleSelectAllClick;
            this.itemsList.OnItemsSelectedByEnter += this.ItemsList_OnSelectedByEnter;
        }

        private void Unsubscribe()
        {
            view.OnToggleSelectAllClick -= View_OnToggleSelectAllClick;
            this.itemsList.OnItemsSelectedByEnter -= this.ItemsList_OnSelectedByEnter;
        }

        private void AddPresenterFor(DATA item, bool isToggled)
        {
            var presenter = createPresenterFunc(item, itemPrefab);
            presenter.groupId = isToggled ? ToggledGroupId : NormalGroupId;
            presenter.Toggle(isToggled);
            // Each lambda captures its own presenter, so the shared handlers know which item
            // raised the event.
            presenter.OnClick += () => this.Presenter_OnClick(presenter);
            presenter.OnBeginHover += () => this.Presenter_OnBeginHover(presenter);
            presenter.OnEndHover += () => this.Presenter_OnEndHover(presenter);
            this.allPresenters.Add(presenter);
        }

        /// <summary>
        /// Selection is requested if any affected entry reports IsToggled. x.data is the PRESENTER
        /// and x.data.data is its DATA item.
        /// </summary>
        private void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            bool needSelect = toggledItems.Any(x => x.IsToggled);
            this.OnChangeSelectItemsRequested?.Invoke(toggledItems.Select(x => x.data.data), needSelect);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Counts only unfiltered presenters. Without a view, AnyItemsVisible is forced to false
        /// and nothing else changes.
        /// </summary>
        private void RefreshView(bool refreshContentHeight = true)
        {
            if (this.view != null)
            {
                int visiblePresenterCount = 0;
                int toggledVisiblePresenterCount = 0;

                foreach (var presenter in this.visiblePresenters)
                {
                    visiblePresenterCount++;
                    if (presenter.IsToggled) toggledVisiblePresenterCount++;
                }


                // anyItemsFilteredOut compares visible presenters with all presenters. With 0 of 5
                // visible it is true and the empty view reports no matches rather than no items.
                var viewRefreshData = new CustomListView.RefreshData()
                {
                    allowToggleSelectAll = this.allowToggleSelectAll,
                    anyItemsVisible = visiblePresenterCount > 0,
                    anyItemsFilteredOut = visiblePresenterCount < this.allPresenters.Count,
                    selectionState = this.GetSelectionState(visiblePresenterCount, toggledVisiblePresenterCount),
                };
                view.Refresh(viewRefreshData);

                if (refreshContentHeight)
                {
                    this.RefreshContentHeight(visiblePresenterCount, toggledVisiblePresenterCount);
                }

                this.AnyItemsVisible = visiblePresenterCount > 0;
            }
            else
            {
                this.AnyItemsVisible = false;
            }
        }

        private void RefreshContentHeight(int visiblePresenterCount, int toggledVisiblePresenterCount)
        {
            if (this.view != null)
            {
                float delimiterHeight = 0;
                // One delimiter separates the groups only when both have visible members. With 5
                // visible and 2 toggled it is added; with 5 of 5 toggled or 0 toggled it is not.
                if (visiblePresenterCount > 0 && toggledVisiblePresenterCount > 0 && toggledVisiblePresenterCount < visiblePresenterCount)
                {
                    delimiterHeight = this.GetDelimiterHeight(NormalGroupId);
                }
                this.ContentHeight = view.GetPreferredHeight(visiblePresenterCount, this.itemPrefab.height) + delimiterHeight;
            }
        }

        /// <summary>
        /// With select-all allowed and 4 visible presenters, 4 toggled gives On, 0 gives Off and 2
        /// gives Multiple. Without select-all, or with nothing visible, it is always Off.
        /// </summary>
        private CustomListView.SelectionState GetSelectionState(int visiblePresenterCount, int toggledVisiblePresenterCount)
        {
            CustomListView.SelectionState state;
            if (this.allowToggleSelectAll && visiblePresenterCount > 0)
            {
                if (toggledVisiblePresenterCount == visiblePresenterCount)
                {
                    state = CustomListView.SelectionState.On;
                }
                else if (toggledVisiblePresenterCount == 0)
                {
                    state = CustomListView.SelectionState.Off;
                }
                else
                {
                    state = CustomListView.SelectionState.Multiple;
                }
            }
            else
            {
                state = CustomListView.SelectionState.Off;
            }
            return state;
        }

        private void Presenter_OnBeginHover(PRESENTER presenter)
        {
            // Hovering marks the presenter as passively selected in the list, and leaving it
            // clears that mark.
            this.itemsList.SelectSpecificPresenterPassive(presenter, false);
            OnInteracted?.Invoke();
        }

        private void Presenter_OnEndHover(PRESENTER presenter)
        {
            this.itemsList.DeselectSpecificPresenterPassive(presenter);
            OnInteracted?.Invoke();
        }

        private void Presenter_OnClick(PRESENTER presenter)
        {
            // The items list decides which presenters a click affects, and this class only
            // forwards the result as a selection request.
            var toggledItems = itemsList.Presenter_OnClick(presenter);
            this.ProcessToggle(toggledItems);
        }

        private void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            this.ProcessToggle(toggledItems);
        }

        private void View_OnToggleSelectAllClick()
        {
            // If no visible presenter is toggled, all visible ones are requested selected;
            // otherwise all visible ones are requested deselected. With 1 of 4 toggled, all four
            // are deselected.
            var needSelect = !this.visiblePresenters.Any(x => x.IsToggled);
            OnChangeSelectItemsRequested?.Invoke(this.visiblePresenters.Select(x => x.data), needSelect);
            OnInteracted?.Invoke();
        }

        private void CreateItemsList()
        {
            var cmp = NaturalOrderComparer.Instance;
            this.itemsList = new ui.groups_list.GroupsListGeneric<PRESENTER>(
                view.ListBuilder,
                this.GetDelimiter,
                cmp,
                cmp
            );
            // Both group ids that presenters use are registered before the first FullRefresh.
            this.itemsList.SetGroup(ToggledGroupId, new Group(ToggledGroupId), false, false);
            this.itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId), false, false);
            this.itemsList.ToggleMultiOpertaions(true);
            this.itemsList.FullRefresh(this.allPresenters, true);

        }

        private ui.groups_list.IDelimeterInGroup GetDelimiter()
        {
            // Factory the items list calls for each delimiter. Each delimiter gets
            // CheckShouldShowDelimiterLine to decide whether it shows its line.
            return new SceneScreen5DelimiterPresenter(this.itemDelimiterPrefab, this.CheckShouldShowDelimiterLine);
        }

        private float GetDelimiterHeight(string groupId)
        {
            // The height estimate always uses the non-odd delimiter state.
            bool isOddDelimiter = false;
            bool shouldShowDelimiterLine = CheckShouldShowDelimiterLine(groupId);
            return this.itemDelimiterPrefab.GetHeightByState(isOddDelimiter, shouldShowDelimiterLine);
        }

        private bool CheckShouldShowDelimiterLine(string groupId)
        {
            return groupId == NormalGroupId;
        }

        #region KeyboardInput
        /// <summary>
        /// True whenever a view is set, whether or not the dropdown is open.
        /// </summary>
        public bool IsActive => this.itemsList != null;

        /// <summary>
        /// Null when the items list is absent or does not implement IConsumer, and then input is
        /// ignored.
        /// </summary>
        private IConsumer itemsListConsumer => this.itemsList as IConsumer;

        public void Consume(IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            itemsListConsumer?.Fill(log);
        }
        #endregion
    }
}

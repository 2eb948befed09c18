/*
 * Drives a grid filter made of two lists. Items for which ClashDetectionDataHelper.IsGridXLine is
 * true go to the left list and all others go to the right. Both lists share one item factory and
 * one search predicate. Selection change requests from either list go out through one event. The
 * search field filters both lists at once. Left and right arrow hotkeys move keyboard input
 * between the lists: the list that is the "current consumer" receives input first. CreateView must
 * run before the view-dependent calls have any effect, and ReleaseView detaches and recycles the
 * view.
 */
using aux;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui6;
using UnityEngine;

namespace ClashDetection
{
    /// <summary>
    /// to be used inside FilterPanel as FilterPresenterProxy for GridFilterType.Equals,
    /// also responsible for storing logic for InputController HotKeys call
    /// </summary>
    public class GridFilterCustomViewPresenter : IFilterCustomViewPresenter, input2.IToggleConsumer, input2.IConsumer
    {
        public GridFilterCustomViewPresenter(FiltersPanel.Prefabs prefabs)
        {
            prefab = prefabs.customFilters.gridView;
            DropdownItemMulti itemPrefab = prefabs.listFilterItems.simpleItem;
            SceneScreen5Delimiter delimiter = prefabs.listFilterCommon.delimiter;
            // The two list presenters are built the same way and differ only in the items that
            // RefreshItems gives them.
            leftListPresenter = new CustomListPresenter<DropdownItemMulti, GridMem, GridFilterItemPresenter>(allowToggleSelectAll: true,
                                    createPresenterFunc: CreatePresenter,
                                    checkPresenterMatchSearchFunc: CheckPresenterMatchSearch,
                                    itemPrefab: itemPrefab,
                                    itemDelimiterPrefab: delimiter);
            rightListPresenter = new CustomListPresenter<DropdownItemMulti, GridMem, GridFilterItemPresenter>(allowToggleSelectAll: true,
                                    createPresenterFunc: CreatePresenter,
                                    checkPresenterMatchSearchFunc: CheckPresenterMatchSearch,
                                    itemPrefab: itemPrefab,
                                    itemDelimiterPrefab: delimiter);

            leftListPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
            // When the user touches a list it becomes the current consumer, but it is not given a
            // passive selection, because focus is not requested.
            leftListPresenter.OnInteracted += () => { SetCurrentListConsumer(leftListPresenter); };

            rightListPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
            rightListPresenter.OnInteracted += () => { SetCurrentListConsumer(rightListPresenter); };

            InitHotkeys();
        }



        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);

            leftListPresenter.SetView(view.leftList);
            rightListPresenter.SetView(view.rightList);

            // The lists may already hold items from earlier RefreshItems calls, so their height is
            // applied as soon as the view exists.
            RefreshContentHeight();

            view.filterView.OnFilterValueChanged += FilterView_OnFilterValueChanged;
        }


        public void SetListsActive(bool active)
        {
            if (view != null)
            {
                view.leftList.ListBuilder.IsActive = active;
                view.rightList.ListBuilder.IsActive = active;
            }
        }


        /// <summary>
        /// Both lists get the full selected set. Each list only holds its own side's items, so it
        /// can only mark those.
        /// </summary>
        public void RefreshItems(IEnumerable<GridMem> allItems, IEnumerable<GridMem> selectedItems)
        {
            List<GridMem> lefts = new List<GridMem>();
            List<GridMem> rights = new List<GridMem>();

            foreach (GridMem gridMem in allItems)
            {
                if (ClashDetectionDataHelper.IsGridXLine(gridMem))
                {
                    lefts.Add(gridMem);
                }
                else
                {
                    rights.Add(gridMem);
                }
            }           

            leftListPresenter.RefreshItems(lefts, selectedItems);
            rightListPresenter.RefreshItems(rights, selectedItems);

            RefreshContentHeight();
        }


        public void RefreshSelection(IEnumerable<GridMem> selectedItems, bool reGroup)
        {
            leftListPresenter.RefreshSelection(selectedItems, reGroup);
            rightListPresenter.RefreshSelection(selectedItems, reGroup);

            RefreshContentHeight();
        }


        public void RefreshLocale()
        {
            leftListPresenter.RefreshLocale();
            rightListPresenter.RefreshLocale();
        }


        public bool CheckHasAnySelection()
        {
            return leftListPresenter.CheckHasAnySelection() || rightListPresenter.CheckHasAnySelection();
        }


        public void TryFocusSearch()
        {
            if (view != null)
            {
                view.filterView.Focus();
            }
        }


        public void ClearSearch()
        {
            // The field is reset through ValueSilent. The lists are then cleared of the search
            // directly and do not rely on the value-change handler.
            if (view != null)
            {
                view.filterView.ValueSilent = null;
            }

            leftListPresenter.ProcessSearch(null);
            rightListPresenter.ProcessSearch(null);

            //grab hotkeys into left listConsumer
            SetCurrentListConsumer(leftListPresenter, true);

            RefreshContentHeight();
        }


        /// <summary>
        /// With nothing selected the caption is the localized "All". If only one side has
        /// selections, the caption is a single name or the joined names, in natural name order.
        /// </summary>
        public string GetSelectionCaption()
        {
            if (CheckHasAnySelection())
            {
                List<GridMem> selectedLefts = leftListPresenter.AllPresenters.Where(x => x.IsToggled).Select(x => x.data).ToList();
                selectedLefts.Sort((x, y) => aux.NaturalOrderComparer.Instance.Compare(x.name, y.name));

                List<GridMem> selectedRights = rightListPresenter.AllPresenters.Where(x => x.IsToggled).Select(x => x.data).ToList();
                selectedRights.Sort((x, y) => aux.NaturalOrderComparer.Instance.Compare(x.name, y.name));

                List<GridMem> selectedList = new List<GridMem>();
                selectedList.AddRange(selectedLefts);
                selectedList.AddRange(selectedRights);

                // With selections on both sides, the combined list is lefts then rights. Every
                // pair i<j with differing names is concatenated. For example, lefts "A" and "B"
                // with right "1" give "AB", "A1" and "B1". This includes the pair of two lefts.
                if (!selectedLefts.Any() || !selectedRights.Any())
                {
                    //only one type is selected (lefs OR rights)
                    return selectedList.Count == 1 ? selectedList[0].name : selectedList.FormStringGeneric(null, x => x.name);
                }
                else
                {
                    //mix of lefts and rights, we need to display in form of array
                    List<string> result = new List<string>();

                    for (int i = 0; i < selectedList.Count; i++)
                    {
                        for (int j = i + 1; j < selectedList.Count; j++)
                        {
                            string one = selectedList[i].name;
                            string two = selectedList[j].name;

                            if (one != two)
                            {
                                string pair = string.Format("{0}{1}", one, two);
                                result.Add(pair);
                            }
                        }
                    }

                    return result.FormString();
                }
            }

            return aux.UserText.All;
        }



        public void ReleaseView()
        {
            if (view != null)
            {
                view.filterView.OnFilterValueChanged -= FilterView_OnFilterValueChanged;

                leftListPresenter.ReleaseView();
                rightListPresenter.ReleaseView();

                // The list builders are switched off before the view is recycled, so the returned
                // view does not keep lists active.
                view.leftList.ListBuilder.IsActive = false;
                view.rightList.ListBuilder.IsActive = false;

                view.Recycle();
                view = null;
            }
        }
























        private GridFilterCustomView prefab;
        private GridFilterCustomView view;

        private CustomListPresenter<DropdownItemMulti, GridMem, GridFilterItemPresenter> leftListPresenter;
        private CustomListPresenter<DropdownItemMulti, GridMem, GridFilterItemPresenter> rightListPresenter;

        public event Action<IEnumerable<GridMem>, bool> OnChangeSelectItemsRequested;


        /// <summary>
        /// The item's name is both its caption and the order key passed to the item presenter.
        /// </summary>
        private GridFilterItemPresenter CreatePresenter(GridMem data, DropdownItemMulti itemPrefab)
        {
            return new GridFilterItemPresenter(itemPrefab, data, data.name);
        }


        private bool CheckPresenterMatchSearch(GridFilterItemPresenter presenter, Regex wildcardRegex)
        {
            // A null regex means no search is active, so every item matches.
            return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
        }


        private void ListPresenter_OnChangeSelectItemsRequested(IEnumerable<GridMem> items, bool state)
        {
            OnChangeSelectItemsRequested?.Invoke(items, state);
        }


        private void FilterView_OnFilterValueChanged()
        {
            string searchText = view.filterView.Value;

            // Only the current consumer is asked to focus while searching, so the passive
            // highlight stays in one list.
            leftListPresenter.ProcessSearch(searchText, focus: leftListPresenter == currentListConsumer);
            rightListPresenter.ProcessSearch(searchText, focus: rightListPresenter == currentListConsumer);

            //if selected consumer has no items after filtering
            if (!currentListConsumer.AnyItemsVisible)
            {
                if (currentListConsumer == leftListPresenter)
                {
                    SetCurrentListConsumer(rightListPresenter, true);
                }
                else if (currentListConsumer == rightListPresenter)
                {
                    SetCurrentListConsumer(leftListPresenter, true);
                }
            }

            RefreshContentHeight();
        }


        /// <summary>
        /// The lists holder takes the taller list but never goes below one UI element or above the
        /// view's maximum. For example, with lists of 120 and 300, an element height of 40 and a
        /// maximum of 250, the result is 250. Setting both the min and preferred height pins the
        /// layout to that value.
        /// </summary>
        private void RefreshContentHeight()
        {
            if (view != null)
            {
                float height = Mathf.Max(leftListPresenter.ContentHeight, rightListPresenter.ContentHeight, HelperV5.UIElementHeight);
                height = Mathf.Min(height, view.maxListsHolderHeight);
                view.listsHolderLayout.minHeight = view.listsHolderLayout.preferredHeight = height;
            }
        }


        #region hotkeys
        /// <summary>
        /// Hotkey handling is reported active only while a view is spawned.
        /// </summary>
        public bool IsActive => view != null;


        private ICustomListPresenter currentListConsumer;
        private List<input2.TriggerData> triggers;


        private void InitHotkeys()
        {
            // The left list is the starting consumer, so currentListConsumer is set before any
            // input arrives.
            currentListConsumer = leftListPresenter;

            triggers = new List<input2.TriggerData>();

            triggers.Add(new input2.TriggerData("LeftArrow", HandleLeftArrow,
                new input2.HotKeyConfig(KeyCode.LeftArrow, input2.HotkeyOptions.ArrowLike)));

            triggers.Add(new input2.TriggerData("RightArrow", HandleRightArrow,
                new input2.HotKeyConfig(KeyCode.RightArrow, input2.HotkeyOptions.ArrowLike)));
        }


        /// <summary>
        /// Nothing changes if the target is already current or has no visible items. Otherwise the
        /// previous list loses its passive selection, and the new one gets a passive selection only
        /// when focus is requested.
        /// </summary>
        private void SetCurrentListConsumer(ICustomListPresenter listPresenter, bool focus = false)
        {
            if (listPresenter != currentListConsumer && listPresenter.AnyItemsVisible)
            {
                currentListConsumer?.PassiveSelectClear();

                currentListConsumer = listPresenter;

                if (focus)
                {
                    currentListConsumer.PassiveSelectSet();
                }
            }
        }


        private void HandleLeftArrow()
        {
            SetCurrentListConsumer(leftListPresenter, true);
        }


        private void HandleRightArrow()
        {
            SetCurrentListConsumer(rightListPresenter, true);
        }


        /// <summary>
        /// implementation of <see cref="input2.IConsumer"/>
        /// </summary>
        /// <param name="inputData"></param>
        public void Consume(input2.IReusableData inputData)
        {
            // The current list sees the input first, and only while it is active. The arrow
            // triggers are evaluated every time afterward, so switching lists works whatever the
            // list does with the input.
            if (currentListConsumer != null && currentListConsumer.IsActive)
            {
                currentListConsumer.Consume(inputData);
            }

            input2.Strategy.Consume(inputData, triggers);
        }


        /// <summary>
        /// The log gets the current list's entries and then the arrow triggers, in the same order
        /// that Consume uses.
        /// </summary>
        public void Fill(input2.Input2Log log)
        {
            if (currentListConsumer != null)
            {
                currentListConsumer.Fill(log);
            }

            input2.TriggerData.Fill(log, triggers);
        }

        #endregion

    }


    /// <summary>
    /// A list item for one grid. Its caption is the grid name, and it is always drawn as
    /// non-passive.
    /// </summary>
    public class GridFilterItemPresenter : ListItemPresenter6<DropdownItemMulti, GridMem>
    {
        public GridFilterItemPresenter(DropdownItemMulti prefab, GridMem data, string orderInGroup) : base(prefab, data, orderInGroup)
        {
        }

        protected override string GetCaption()
        {
            return data.name;
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, isPassive: false);
            }
        }
    }
}

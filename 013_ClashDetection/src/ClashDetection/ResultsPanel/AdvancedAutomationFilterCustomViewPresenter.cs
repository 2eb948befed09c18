/*
 * Drives a dropdown's custom filter that lists advanced automation rules as a multi-select list
 * and offers an Any/NoneOf mode switch. The nested radio group and the list presenter are built
 * once in the constructor and live without a view. CreateView attaches them to a spawned view, and
 * ReleaseView detaches and recycles everything. Flags set while no view exists are kept in fields
 * and applied when the view is created. User actions (mode clicks, item selection requests, the
 * test-rules button) are only raised as events; the owner must call back with SetFilterMode or
 * RefreshSelection to change what is shown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationFilterCustomViewPresenter : IFilterCustomViewPresenter, input2.IToggleConsumer, input2.IConsumer
    {
        /// <summary>
        /// Holds exactly two options, Any and NoneOf, fixed at construction, with at most one
        /// toggled at a time. Item presenters outlive their views, so the toggled state survives a
        /// ReleaseView/SetView cycle.
        /// </summary>
        private class RadioGroup
        {
            /// <summary>
            /// Keeps isToggled itself so a state set before any view exists is applied when
            /// SpawnView runs.
            /// </summary>
            private class ItemPresenter
            {
                public ListFilterMode Mode
                {
                    get;
                    private set;
                }

                public event Action OnClick;

                private FilterRadioGroupItem view;
                private bool isToggled;

                public ItemPresenter(ListFilterMode mode)
                {
                    Mode = mode;
                }

                /// <summary>
                /// Spawns at most once per view lifetime; while a view exists, further calls do
                /// nothing. The stored toggle and caption are pushed right after spawning because
                /// the new item starts with neither.
                /// </summary>
                public void SpawnView(FilterRadioGroupView groupView, FilterRadioGroupItem prefab)
                {
                    if(view == null)
                    {
                        view = groupView.SpawnItemView(prefab);

                        view.OnClick.AddListener(ClickedHandler);

                        view.SetState(isToggled);

                        RefreshCaption();
                    }
                }

                /// <summary>
                /// The listener is removed before recycling, so a pooled item reused elsewhere
                /// cannot call back into this presenter.
                /// </summary>
                public void ReleaseView()
                {
                    if(view != null)
                    {
                        view.OnClick.RemoveListener(ClickedHandler);
                        view.Recycle(true);
                        view = null;
                    }
                }

                public void RefreshCaption()
                {
                    view?.SetCaption(Mode.GetCaption());
                }

                public void SetIsToggled(bool value)
                {
                    isToggled = value;

                    view?.SetState(value);
                }

                private void ClickedHandler()
                {
                    OnClick?.Invoke();
                }
            }

            /// <summary>
            /// If Select was given a mode that neither option has, currentOption is null and this
            /// reports Any.
            /// </summary>
            public ListFilterMode CurrentValue
            {
                get
                {
                    return currentOption?.Mode ?? ListFilterMode.Any;
                }
            }

            /// <summary>
            /// Raised with the clicked option's mode; clicking does not change the selection, only
            /// a later Select does.
            /// </summary>
            public event Action<ListFilterMode> OnModeItemClicked;

            private FilterRadioGroupView view;
            private FilterRadioGroupItem itemPrefab;

            private ItemPresenter[] allPresenters;
            private ItemPresenter currentOption;

            public RadioGroup(ListFilterMode defaultMode, FilterRadioGroupItem itemPrefab)
            {
                this.itemPrefab = itemPrefab;

                allPresenters = new ItemPresenter[]
                {
                    SpawnPresenter(ListFilterMode.Any),
                    SpawnPresenter(ListFilterMode.NoneOf)
                };

                // At this point no views exist, so only the isToggled fields are set.
                Select(defaultMode);
            }

            private ItemPresenter SpawnPresenter(ListFilterMode mode)
            {
                var presenter = new ItemPresenter(mode);

                // The lambda captures mode, so each option reports its own mode when clicked.
                presenter.OnClick += () => { OnModeItemClicked?.Invoke(mode); };

                return presenter;
            }

            /// <summary>
            /// Without a view there are no captions to update; SetView sets the title again when
            /// one arrives.
            /// </summary>
            public void RefreshLoc()
            {
                if(view != null)
                {
                    view.SetTitle(UserText.Filters_Including + ":");

                    foreach (var presenter in allPresenters)
                    {
                        presenter.RefreshCaption();
                    }
                }
            }

            public void SetView(FilterRadioGroupView view)
            {
                this.view = view;

                view.SetTitle(UserText.Filters_Including + ":");

                foreach (ItemPresenter presenter in allPresenters)
                {
                    presenter.SpawnView(view, itemPrefab);
                }
            }

            public void ReleaseView()
            {
                if(view != null)
                {
                    foreach (var presenter in allPresenters)
                    {
                        presenter.ReleaseView();
                    }

                    view = null;
                }
            }

            /// <summary>
            /// Finds the option by a linear scan, untoggles the previous one, then toggles the new
            /// one. For example, Select(NoneOf) after the default Any turns Any off and NoneOf on.
            /// An unknown mode leaves nothing toggled.
            /// </summary>
            public void Select(ListFilterMode mode)
            {
                ItemPresenter targetOption = null;
                for (var i = 0; i < allPresenters.Length; i++)
                {
                    ItemPresenter item = allPresenters[i];
                    if(item.Mode == mode)
                    {
                        targetOption = item;
                        break;
                    }
                }

                if(currentOption != null)
                {
                    currentOption.SetIsToggled(false);
                }

                currentOption = targetOption;

                if(currentOption != null)
                {
                    currentOption.SetIsToggled(true);
                }
            }
        }

        /// <summary>
        /// True only between CreateView and ReleaseView.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return (view != null);
            }
        }

        public ListFilterMode CurrentFilterMode
        {
            get
            {
                return modeRadioGroup.CurrentValue;
            }
        }

        public event Action OnTestAutomationRulesClicked;
        /// <summary>
        /// Forwards the list presenter's request; the selection is not applied here, and the owner
        /// is expected to answer with RefreshSelection.
        /// </summary>
        public event Action<IEnumerable<AdvancedAutomationRuleWrapper>, bool> OnItemsSelectionStateChanged;
        public event Action<ListFilterMode> OnFilterModeChanged;

        private AdvancedAutomationFilterCustomView prefab;
        private AdvancedAutomationFilterCustomView view;

        private CustomListPresenter<DropdownItemMulti, AdvancedAutomationRuleWrapper, RuleFilterItemPresenter> customListPresenter;

        /// <summary>
        /// This flag and isDefaultState are applied in CreateView, and their setters also update a
        /// live view.
        /// </summary>
        private bool isNoAdvancedAutomationViewEnabled = false;

        private bool isDefaultState = false;

        /// <summary>
        /// In this section you can find radio group functionality that makes possible
        /// to change the filter mode from one to another (including/excluding)
        /// </summary>
        private RadioGroup modeRadioGroup;

        /// <summary>
        /// The radio group starts on Any. The list builds item presenters through CreatePresenter
        /// and filters them through CheckPresenterMatchSearch.
        /// </summary>
        public AdvancedAutomationFilterCustomViewPresenter(FiltersPanel.Prefabs prefabs)
        {
            prefab = prefabs.customFilters.ruleCustomView;

            modeRadioGroup = new RadioGroup(ListFilterMode.Any, prefabs.radio.groupItem);
            modeRadioGroup.OnModeItemClicked += (ListFilterMode mode) => {
                OnFilterModeChanged?.Invoke(mode);
            };

            var multiSelectListItemPrefab = prefabs.listFilterItems.simpleItem;
            var delimiterPrefab = prefabs.listFilterCommon.delimiter;

            customListPresenter = new CustomListPresenter<DropdownItemMulti, AdvancedAutomationRuleWrapper, RuleFilterItemPresenter>(
                true,
                CreatePresenter,
                CheckPresenterMatchSearch,
                multiSelectListItemPrefab,
                delimiterPrefab);

            customListPresenter.OnChangeSelectItemsRequested += (items, state) => { OnItemsSelectionStateChanged?.Invoke(items, state); };
        }

        public string GetSelectionCaption()
        {
            return customListPresenter.GetSelectionCaption();
        }

        /// <summary>
        /// False when the list is empty.
        /// </summary>
        public bool HasAnySelectedItem()
        {
            return customListPresenter.AllPresenters.Any(presenter => presenter.IsToggled);
        }

        public void SetFilterMode(ListFilterMode mode)
        {
            modeRadioGroup.Select(mode);
        }

        /// <summary>
        /// Shows exactly one of the two panels, the empty-state panel or the default one.
        /// </summary>
        public void SetNoAdavancedAutomationValue(bool value)
        {
            isNoAdvancedAutomationViewEnabled = value;

            if(view != null)
            {
                view.NoAdvancedAutomationView.SetActive(value);
                view.DefaultView.SetActive(!value);
            }
        }

        /// <summary>
        /// Dereferences view without a check, so it may only run while a view exists; ReleaseView
        /// calls it before clearing view.
        /// </summary>
        public void SetIsListBuilderActive(bool value)
        {
            view.CustomList.ListBuilder.IsActive = value;
        }

        /// <summary>
        /// Does nothing if a view already exists. The list gets its view before
        /// RefreshContentHeight, because the height is read from the list content.
        /// </summary>
        public void CreateView(CustomFilterDropdown dropdown)
        {
            if(view == null)
            {
                view = dropdown.SpawnCustomView<AdvancedAutomationFilterCustomView>(prefab);

                modeRadioGroup.SetView(view.RadioGroupView);

                view.NoAdvancedAutomationView.SetActive(isNoAdvancedAutomationViewEnabled);
                view.DefaultView.SetActive(!isNoAdvancedAutomationViewEnabled);

                customListPresenter.SetView(view.CustomList);

                RefreshContentHeight();

                view.ButtonTestAutomationRules.onClick.AddListener(ButtonTestAutomationRulesClickedHandler);

                view.RunAutomationConditionsTipContent.SetActive(isDefaultState);
                view.FilterModeContent.SetActive(!isDefaultState);

                RefreshView();
            }
        }

        /// <summary>
        /// A null argument becomes an empty list, so the list presenter never receives null. The
        /// second argument is always an empty list here.
        /// </summary>
        public void RefreshItems(IEnumerable<AdvancedAutomationRuleWrapper> allRules)
        {
            if (allRules == null)
            {
                customListPresenter.RefreshItems(new List<AdvancedAutomationRuleWrapper>(), new List<AdvancedAutomationRuleWrapper>(0));
            }
            else
            {
                customListPresenter.RefreshItems(allRules, new List<AdvancedAutomationRuleWrapper>(0));
            }
            
        }

        /// <summary>
        /// The default state shows the run-conditions tip in place of the filter mode section.
        /// </summary>
        public void SetDefaultState(bool value)
        {
            isDefaultState = value;

            if(view != null)
            {
                view.RunAutomationConditionsTipContent.SetActive(value);
                view.FilterModeContent.SetActive(!value);
            }
        }

        public void RefreshSelection(IEnumerable<AdvancedAutomationRuleWrapper> selectedRules, bool reGroup)
        {
            customListPresenter.RefreshSelection(selectedRules, reGroup);
        }

        /// <summary>
        /// Teardown runs while view is still set, because SetIsListBuilderActive reads it. The
        /// button listener is removed before recycling the pooled view.
        /// </summary>
        public void ReleaseView()
        {
            if(view != null)
            {
                customListPresenter.ReleaseView();

                SetIsListBuilderActive(false);

                modeRadioGroup.ReleaseView();

                view.ButtonTestAutomationRules.onClick.RemoveListener(ButtonTestAutomationRulesClickedHandler);

                view.Recycle(true);
                view = null;
            }
        }

        public void RefreshLocale()
        {
            modeRadioGroup.RefreshLoc();
            customListPresenter.RefreshLocale();
        }

        private void RefreshView()
        {

        }

        /// <summary>
        /// Clamps the content height between HelperV5.UIElementHeight and
        /// view.MaxListsHolderHeight. For example, with a maximum of 300, content of 500 gives 300,
        /// and empty content gives UIElementHeight. It runs only from CreateView.
        /// </summary>
        private void RefreshContentHeight()
        {
            if (view != null)
            {
                // Shrinks list to the minimal height which will fit the content. Do nothing on list growing.
                var listHeight = Mathf.Max(customListPresenter.ContentHeight, HelperV5.UIElementHeight);

                // And now corrects the height of the list by the max pannel height
                listHeight = Mathf.Min(listHeight, view.MaxListsHolderHeight);

                // In this way we grow the rule panel to fit content and keep it having minH and maxH values
                view.CustomListLayoutHolder.minHeight = view.CustomListLayoutHolder.preferredHeight = listHeight;
            }
        }

        /// <summary>
        /// The caption comes from the wrapper's Title; the order number, as a string, is passed as
        /// the third argument.
        /// </summary>
        private RuleFilterItemPresenter CreatePresenter(AdvancedAutomationRuleWrapper data, DropdownItemMulti itemPrefab)
        {
            return new RuleFilterItemPresenter(itemPrefab, data, data.OrderNumber.ToString());
        }

        /// <summary>
        /// A null regex matches every item; otherwise the regex is tested against the displayed
        /// caption.
        /// </summary>
        private bool CheckPresenterMatchSearch(RuleFilterItemPresenter presenter, Regex wildcardRegex)
        {
            return (wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption));
        }

        private void ButtonTestAutomationRulesClickedHandler()
        {
            OnTestAutomationRulesClicked?.Invoke();
        }

        public void Fill(input2.Input2Log log)
        {
        }

        public void Consume(input2.IReusableData inputData)
        {
            customListPresenter.Consume(inputData);
        }
    }
}

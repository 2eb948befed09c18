/*
 * Presents one bracketed group of search conditions by wrapping a BaseConditionList, which owns
 * the child presenters, and a SearchWithinPresenter for the group's scope row. Most public calls
 * forward to that list. Calls that change its contents then run RefreshView, which creates or
 * releases child views according to the expanded flag and ends with RefreshLayout. RefreshLayout
 * stacks the children vertically, computes the group's total height and raises OnHeightChanged
 * only when that height moves, so an enclosing list can lay itself out again. The list's events
 * are re-raised from here, with this group put in place of a null group.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using ui6;
using vim;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    public class GroupPresenter : Presenter<GroupView>, IConditionLikeItemPresenter, IDrawableCustomHeight, IConditionBuildBaseSource
    {
        //////////////////////
        // State

        private BaseConditionList baseList;
        /// <summary>
        /// Created in the constructor and handed to the list, so the group and its list share one
        /// scope state; it is bound to the view's SearchWithinView only while a view exists.
        /// </summary>
        private SearchWithinPresenter searchWithinPresenter;
        /// <summary>
        /// Read from the prefab: top and bottom add to the height in RefreshLayout, and horizontal
        /// is given to the list as its width insets.
        /// </summary>
        private RectOffset contentOffset;
        /// <summary>
        /// Prefab layout values read once in the constructor; RefreshLayout adds them around the
        /// items height.
        /// </summary>
        private int layoutVerticalOffset;
        private float headerHeight;
        private float searchWithinHeight;
        /// <summary>
        /// Kept so RefreshView can apply the current width to the view each time it runs with a
        /// view.
        /// </summary>
        private float availableWidth;

        //////////////////////
        // Exposed

        // Children change event
        public event Action OnInteracted;
        public event Action OnHeightChanged;
        public event Action OnCloseRequested;
        public event Action OnPropertyConditionFlagsChanged;
        public event Action<IConditionBuildSource> OnTestSelectionRequested;
        /// <summary>
        /// Raised with the group the list reports, or with this group when the list passes null.
        /// </summary>
        public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;
        public event Action<GroupPresenter> OnAddBoxConditionRequested;
        public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;

        public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;

        public event Action<  FindItemsGroupDropdown.MenuAction> OnMenuActionClicked;
        /// <summary>
        /// Validity is the list's; FillInConditionExpression writes no tokens while it is false.
        /// </summary>
        public IGetEventedProperty<bool> IsValidProp { get { return baseList.IsValidProp; } }
        /// <summary>
        /// Set only by RefreshLayout, from the offsets and the children's heights.
        /// </summary>
        public float height { get; private set; }
        /// <summary>
        /// Starts true, so the first layout in the constructor counts every child.
        /// </summary>
        public bool IsExpanded { get; private set; } = true;
        //////////////////////
        // Setup, SRP, COE

        public GroupPresenter(GroupView prefab, FindItemsConditionListItemFactory itemFactory, float availableWidth,
            Func<PropertyCondition.FlagsEnum> flagsForNewConditionProvider, AppProfiler.Dropdown replaceWithAnotherConditionDropdown) : base(prefab)
        {
            // Store assets
            this.layoutVerticalOffset = prefab.LayoutVerticalOffset;
            this.headerHeight = prefab.headerHeight;
            this.searchWithinHeight = prefab.SearchWithinView.Height;
            this.contentOffset = prefab.ContentOffset;
            this.availableWidth = availableWidth;

            // Form presenters on actives.
            this.searchWithinPresenter = new SearchWithinPresenter();
            // isInGroup marks the list as nested inside a group, and it gets the same
            // SearchWithinPresenter this group binds to its view.
            this.baseList = new BaseConditionList(itemFactory, flagsForNewConditionProvider, replaceWithAnotherConditionDropdown, isInGroup: true, searchWithinPresenter);
            // The same horizontal content padding is passed for both inset arguments.
            this.baseList.SetAvailableWidth(availableWidth, this.contentOffset.horizontal, this.contentOffset.horizontal);
            // Consume and IsActive check this flag before handing input to the list.
            this.baseList.IsActive = true;

            // The group re-raises the list's events so an owner needs to subscribe only to the
            // group.
            this.baseList.OnInteracted += DispatchOnInteracted;
            this.baseList.OnTestSelectionRequested += DispatchOnTestSelection;
            this.baseList.OnPropertyConditionFlagsChanged += DispatchOnPropertyConditionFlagsChanged;
            // A null group from the list stands for this group, so listeners always receive a
            // presenter.
            this.baseList.OnAddUnpackedSSet += (g, ss) => OnAddUnpackedSSet?.Invoke(g ?? this, ss);
            this.baseList.OnAddBoxConditionRequested += (g) => OnAddBoxConditionRequested?.Invoke(g ?? this);
            this.baseList.OnBoxConditionEditRequested += (p) => OnBoxConditionEditRequested?.Invoke(p);

            this.baseList.OnConditionReplaceBySectionBoxRequested += (p) => this.OnConditionReplaceBySectionBoxRequested(p);
            this.baseList.OnConditionReplaceBySearchSetConditionsRequested += (p) => this.OnConditionReplaceBySearchSetConditionsRequested(p);

            // When a child's size or contents change, the list asks for this group's layout or
            // view refresh, which lets a nested height change climb up to the enclosing list.
            this.baseList.OnRefreshLayoutRequired += this.RefreshLayout;
            this.baseList.OnRefreshViewRequired += this.RefreshView;
            // Reorganize layout calculation
            RefreshLayout();
        }

        //////////////////////
        // Utilities

        public void GetBlockerErrors(List<string> errorOutputList)
        {
            this.baseList.GetBlockerErrors(errorOutputList);
        }

        public IEnumerable<DragNDropDragable> GetVisibleDragables()
        {
            return this.baseList.GetVisibleDragables();
        }

        public IEnumerable<DragNDropTarget> GetVisibleDropTargets(IItemPresenter skipItem)
        {
            return this.baseList.GetVisibleDropTargets(skipItem);
        }

        public void RefreshSearchSetsBrokenStatus()
        {
            this.baseList.RefreshSearchSetsBrokenStatus();
        }

        public FlagState CheckPropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag)
        {
            return this.baseList.CheckPropertyConditionFlag(singleFlag);
        }

        public void SetFlagsState(PropertyCondition.FlagsEnum changedFlags, bool boolState)
        {
            this.baseList.SetFlagsState(changedFlags, boolState);
        }

        public void SetAvailableWidth(float availableWidth)
        {
            this.availableWidth = availableWidth;
            baseList.SetAvailableWidth(availableWidth, contentOffset.horizontal, contentOffset.horizontal);
            // With no view, only the stored width changes; RefreshView applies it when it next
            // runs with a view.
            if (IsViewExist)
            {
                View.SetAvailableWidth(availableWidth);
            }
        }

        public void CollapseDropdowns()
        {
            this.baseList.CollapseDropdowns();
            // The null-conditional skips the view part when no view is bound.
            this.View?.CollapseDropdowns();
        }

        public void AddConditions<T>(List<T> conditions, LogicalOP logical) where T : Condition
        {
            // RefreshView then creates views for the new children if the group is expanded and
            // recomputes the height.
            baseList.AddConditions(conditions, logical);
            // Re-form presenters
            RefreshView();
        }

        public void AddTokens(List<ralveto.Project.Props5.Search.Set.Token> expression)
        {
            baseList.AddTokens(expression);
            RefreshView();
        }
        public void AddTokensAsNewGroup(List<ralveto.Project.Props5.Search.Set.Token> expression)
        {
            // The tokens become a nested group inside this group's list instead of being appended
            // to its own items.
            baseList.AddGroup(expression, LogicalOP.AND, false);
            RefreshView();
        }

        public void RefreshByTokens(List<ralveto.Project.Props5.Search.Set.Token> expression)
        {
            baseList.RefreshByTokens(expression);
            RefreshView();
        }

        public void RefreshSearchWithinByForeignPresenter(SearchWithinPresenter presenter)
        {
            // No view refresh is run here, unlike the token methods above.
            baseList.RefreshSearchWithinByForeignPresenter(presenter);
        }

        public bool FindAndReplaceConditionRecursive(IItemPresenter presenter, Func<BaseConditionList, IItemPresenter> newPresenterGetter)
        {
            return baseList.FindAndReplaceConditionRecursive(presenter, newPresenterGetter);
        }


        public bool CheckGroupExistsRecursive(GroupPresenter group)
        {
            return baseList.CheckGroupExistsRecursive(group);
        }

        public bool CheckAnyInvalidConditions()
        {
            return this.baseList.CheckAnyInvalidConditionsRecursive();
        }

        public bool RemoveInvalidConditionsRecursive()
        {
            // The view and layout are refreshed only when something was actually removed.
            var removed = this.baseList.RemoveInvalidConditionsRecursive();
            if (removed)
            {
                this.RefreshView();
            }
            return removed;
        }


        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {

            // An invalid group writes nothing, not even brackets; a valid group holding A AND B
            // writes ( A AND B ).
            if (this.IsValidProp.Value)
            {
                conditionBuilder.AddLeftBracket();
                baseList.FillInExpressionTokens(conditionBuilder);
                conditionBuilder.AddRightBracket();
            }
        }

        //////////////////////
        // Implementation

        // Calculate and apply height (if height is the same - don't notify anybody)
        private void RefreshLayout()
        {
            // Kept to compare against the new height, so listeners are told only about a real
            // change.
            var prevHeight = this.height;

            // Calculate content height (depending on expansion flag)
            var itemsHeight = 0f;
            if (IsExpanded)
            {
                // Example: top 4 and two children of 30 and 20 place them at 4 and 34, giving 54;
                // adding a search-within height of 24 gives 78, and with vertical offset 8, header
                // 40 and bottom 4 the total is 130. Collapsed, the total is 8 + 40 + 0 + 4 = 52.
                itemsHeight += contentOffset.top;
                foreach (var presenter in baseList.Presenters)
                {
                    presenter.SetPosition(0, itemsHeight);
                    itemsHeight += presenter.height;
                }
                itemsHeight += this.searchWithinHeight;
            }
            // Calculate total height
            height = this.layoutVerticalOffset + this.headerHeight + itemsHeight + contentOffset.bottom;

            // Apply layout
            if (IsViewExist)
            {
                // The content area gets only the items height, while the root gets the full height
                // including the header and offsets.
                View.ContentArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, itemsHeight);
                View.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
            // Approximately ignores float noise, so a repeated layout with the same result does
            // not trigger another parent relayout.
            if (!Mathf.Approximately(height, prevHeight))
            {
                OnHeightChanged?.Invoke();
            }
        }

        // Re-create (if necessary) view and forms subviews for each condition presented. Remove useless subviews. Update all layouts.
        protected override void RefreshView()
        {
            // With a view: expanded creates missing child views inside ItemsContainer, and
            // collapsed releases them. Without a view, every child view is released because it has
            // nothing to live in.
            if (IsViewExist)
            {
                View.SetAvailableWidth(availableWidth);
                View.SetExpanded(IsExpanded);
                // Add necessary
                foreach (var presenter in baseList.Presenters)
                {
                    if (IsExpanded)
                    {
                        if (!presenter.IsViewExist)
                        {
                            presenter.Create(View.ItemsContainer);
                        }
                    }
                    else if(presenter.IsViewExist)
                    {
                        presenter.Release();
                    }

                }
            }
            else
            {
                // Remove useless
                foreach (var presenter in baseList.Presenters)
                {
                    if (presenter.IsViewExist)
                    {
                        presenter.Release();
                    }
                }
            }

            // Layout runs last so that positions and sizes are applied to the child views that now
            // exist.
            RefreshLayout();
        }

        // Change state (for view dependent layout changes)
        public void SetExpanded(bool value)
        {
            // There is no early exit for an unchanged value, so a call always refreshes the view
            // and layout.
            IsExpanded = value;
            RefreshView();
        }

        protected override void SubscribeForView()
        {
            // The scope row presenter is bound to the subview that belongs to this group's view.
            this.searchWithinPresenter.SetView(View.SearchWithinView);
            this.View.OnCloseRequested += View_OnCloseRequested;
            this.View.OnMenuActionClicked += View_OnMenuActionClicked;
            this.View.OnToggleExpandRequested += View_OnToggleExpandRequested;
        }

        protected override void UnsubscribeFromView()
        {
            // Unbinding the scope row and releasing the child views here means none of them
            // outlives the group's view.
            this.searchWithinPresenter.SetView(null);

            this.baseList.ReleaseChildren();
            this.View.OnCloseRequested -= View_OnCloseRequested;
            this.View.OnMenuActionClicked -= View_OnMenuActionClicked;
            this.View.OnToggleExpandRequested -= View_OnToggleExpandRequested;
        }

        private void View_OnToggleExpandRequested()
        {
            // A toggle from the view goes through SetExpanded, so views are created or released
            // and the height is recomputed.
            SetExpanded(!IsExpanded);
        }

        private void View_OnMenuActionClicked(FindItemsGroupDropdown.MenuAction action)
        {
            this.OnMenuActionClicked?.Invoke(action);
        }

        // Event to listen from upper dialog
        private void View_OnCloseRequested()
        {
            OnCloseRequested?.Invoke();
        }

        private void DispatchOnInteracted()
        {
            this.OnInteracted?.Invoke();
        }

        private void DispatchOnTestSelection(IConditionBuildSource condition)
        {
            this.OnTestSelectionRequested?.Invoke(condition);
        }

        private void DispatchOnPropertyConditionFlagsChanged()
        {
            this.OnPropertyConditionFlagsChanged?.Invoke();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            this.baseList.GetActiveGesturesBlockers(list);
            if (IsViewExist)
            {
                View.GetActiveGesturesBlockers(list);
            }
        }

        public RectTransform GetActiveDragableArea()
        {
            // Returns null when no view is bound; the same holds for GetActiveViewArea.
            return IsViewExist ? View.DragArea : null;
        }

        public RectTransform GetActiveViewArea()
        {
            return IsViewExist ? View.RectTransform : null;
        }

        public void ForceRefreshView()
        {
            RefreshView();
        }

        /// <summary>
        /// The clone is added to this group's own list with the given operator, NOT flag and
        /// refresh choice.
        /// </summary>
        public void AddCloneOfForeignPresenter(IConditionLikeItemPresenter foreignPresenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = false)
        {
            // It's a group - use automatic cloning.
            this.baseList.AddCloneOfForeignPresenter(foreignPresenter, logical, isLogicalNot, instantRefresh);
        }

        public IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
        {
            // The cloner is given the list itself, so it copies the group's contents.
            return cloner.CloneGroup(baseList);
        }

        public bool IsActive
        {
            get
            {
                // Never active without a view; with one, it is active if either the view or the
                // list is active.
                return IsViewExist && (this.View.IsActive || this.baseList.IsActive) ;
            }
        }

        public void Consume(IReusableData inputData)
        {
            // The view is tried first and then the list, and both can consume the same input.
            if(this.View?.IsActive == true)
                this.View.Consume(inputData);
            if(this.baseList.IsActive)
                this.baseList.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            // The view logs first, then the list.
            this.View?.Fill(log);
            this.baseList.Fill(log);
        }
    }
}

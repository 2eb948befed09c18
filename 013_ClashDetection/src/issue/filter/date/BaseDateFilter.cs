/*
 * Links a date filter's header and its on-screen DateFilterView to the rule held by an
 * IDateFilterDataProvider, and turns view and header clicks into events for a controller. Init
 * must run before SetView or RefreshSelection, because both read dataProvider.SelectedRule and the
 * header is wired only there. SetView and ClearView form a pair. The first subscribes to the view
 * and activates it; the second unsubscribes, releases the view and nulls it, which also flips
 * IsShown. Subclasses supply the header locale key and usage logging.
 */
using System;
using aux;
using Date;
using Date.Filter;
using UnityEngine;

namespace issue.filter.date
{
    public abstract class BaseDateFilter : IDateFilter
    {
        public event Action<IDateFilterRule> OnUserSelectedRule;
        public event Action OnUserRequestedClear;
        public event Action OnUserClickedHeader;
        public IssueFilterRuleType RuleType { get; }
        public virtual bool IsAvailable => true;
        public bool IsShown => view != null;
        public IFilterHeader FilterHeader => filterHeader;

        /// <summary>
        /// Passed to the view on activation to choose which rule set it shows.
        /// </summary>
        private bool isUsingDeadlineRuleSet;
        protected DateFilterView view;

        private FilterHeader filterHeader;
        private IDateFilterDataProvider dataProvider;
        private ITumblerValueAccessor<IssueFilterMode> filterModeControl;

        protected BaseDateFilter(IssueFilterRuleType ruleType, bool isUsingDeadlineRuleSet)
        {
            this.RuleType = ruleType;
            this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;
            filterHeader = new FilterHeader();
        }

        public void Init(IDateFilterDataProvider dataProvider, FilterElementPrefabs prefabs)
        {
            this.dataProvider = dataProvider;

            filterHeader.SetViewPrefab(prefabs.filterHeaderPrefab);
            filterHeader.OnSelectClicked += HandleFilterHeaderSelectClicked;
            filterHeader.OnClearClicked += HandleClearClicked;
            // Sets the caption at once, so the header has text before any language change arrives.
            RefreshLocale();
        }

        public abstract void LogUsageStat();

        public virtual void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            eventDispatcher.OnLanguageChanged += RefreshLocale;
        }

        public void Show(FilterEditViews views)
        {
            views.ShowDateView(this);
        }

        public void SetView(DateFilterView view)
        {
            this.view = view;

            // The header state reads IsShown, so it is refreshed only after the view field is
            // assigned.
            RefreshHeaderState();
            view.Activate(isUsingDeadlineRuleSet);
            view.RefreshSelection(dataProvider.SelectedRule);
            view.OnUserSelectedRule += HandleUserSelectedRule;
            view.OnClearClicked += HandleClearClicked;
        }

        public void ClearView()
        {
            view.OnUserSelectedRule -= HandleUserSelectedRule;
            view.OnClearClicked -= HandleClearClicked;
            view.Release();
            view = null;

            // The view is null now, so the header toggles to its not-shown state.
            RefreshHeaderState();
        }

        public void RefreshSelection()
        {
            if (view != null)
                view.RefreshSelection(dataProvider.SelectedRule);
            RefreshHeaderState();
        }

        public abstract string GetHeaderCaptionLocaleKey();

        private void RefreshLocale()
        {
            string captionLocaleKey = GetHeaderCaptionLocaleKey();
            string localizedCaption = UserText.GetLocalizedString(captionLocaleKey);
            filterHeader.SetCaption(localizedCaption);
        }

        private void RefreshHeaderState()
        {
            filterHeader.Toggle(IsShown);
            // A date filter holds at most one rule, so the count is always 0 or 1.
            filterHeader.SetSelectedCount(dataProvider.SelectedRule == null ? 0 : 1);
        }

        private void HandleUserSelectedRule(IDateFilterRule rule)
        {
            // Usage is logged only when a listener exists, so a selection with no subscriber is
            // neither forwarded nor counted.
            if (OnUserSelectedRule != null)
            {
                OnUserSelectedRule(rule);
                LogUsageStat();
            }
        }

        private void HandleFilterHeaderSelectClicked()
        {
            OnUserClickedHeader?.Invoke();
        }

        private void HandleClearClicked()
        {
            OnUserRequestedClear?.Invoke();
        }
    }
}

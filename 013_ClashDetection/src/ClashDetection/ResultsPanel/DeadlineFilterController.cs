/*
 * Deadline filter that maps presenter requests onto a single selected date rule in
 * DeadlineCoreFilter. Every handler changes the core first and then redraws the presenter from
 * coreFilter.SelectedRule. Requests that change the rule raise OnSelectionChanged so results are
 * filtered again. Activate, Reset and selection completion only redraw the presenter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using Date.Filter;

namespace ClashDetection.ResultsPanel
{
    public class DeadlineFilterController : IFilterController
    {
        public event Action OnSelectionChanged;
        
        public string Title => presenter.Title;
        public IInteractableConsumer HotkeysConsumer => presenter;

        private bool isActive;
        private DeadlineCoreFilter coreFilter;
        private DeadlineFilterPresenter presenter;

        /// <summary>
        /// IsActive is implemented explicitly, so it is visible only through IFilterController.
        /// </summary>
        bool IFilterController.IsActive => isActive;
        
        public DeadlineFilterController(DeadlineCoreFilter coreFilter, DeadlineFilterPresenter presenter)
        {
            this.coreFilter = coreFilter;
            this.presenter = presenter;
            
            presenter.OnChangeSelectionRequested += Presenter_OnChangeSelectionRequested;
            presenter.OnInvalidSelectionRequested += Presenter_OnInvalidSelectionRequested;
            presenter.OnClearSelectionRequested += Presenter_OnClearSelectionRequested;
            presenter.OnDeactivateRequested += Presenter_OnDeactivateRequested;
            presenter.OnSelectionCompleted += Presenter_OnSelectionCompleted;
        }

        /// <summary>
        /// Usage is logged only when the new rule leaves the filter away from its default state.
        /// </summary>
        private void Presenter_OnChangeSelectionRequested(IDateFilterRule rule)
        {
            coreFilter.SelectedRule = rule;
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
            DispatchSelectionChanged();

            if (!coreFilter.IsDefaultState)
            {
                FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.Deadline,
                    ClashResultFilterScope.Groups);
            }
        }

        /// <summary>
        /// An invalid request clears the rule like a clear request does, but redraws the presenter
        /// with false instead of true.
        /// </summary>
        private void Presenter_OnInvalidSelectionRequested()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, false);
            DispatchSelectionChanged();
        }

        private void Presenter_OnClearSelectionRequested()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
            DispatchSelectionChanged();
        }

        /// <summary>
        /// Completion only redraws the presenter from the core; the rule was already applied by an
        /// earlier request, so no event is raised.
        /// </summary>
        private void Presenter_OnSelectionCompleted()
        {
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
        }

        private void Presenter_OnDeactivateRequested()
        {
            Deactivate();
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }

        public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            presenter.Activate(headerHolder, dropdownHolder);

            presenter.RefreshSelection(coreFilter.SelectedRule, true);
        }

        /// <summary>
        /// No selection event here; FiltersController.ResetAll reruns filtering once after
        /// resetting all active filters.
        /// </summary>
        public void Reset()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
        }

        /// <summary>
        /// The rule is cleared and the event raised, so a hidden deadline filter no longer narrows
        /// the results.
        /// </summary>
        public void Deactivate()
        {
            isActive = false;
            presenter.Deactivate();
            coreFilter.Reset();
            DispatchSelectionChanged();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }

        protected void DispatchSelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }
    }
}

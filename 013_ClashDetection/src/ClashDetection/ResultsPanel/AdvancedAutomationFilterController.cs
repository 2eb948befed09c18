/*
 * Keeps the advanced-automation rule filter's core state and its presenter in step, and raises
 * OnSelectionChanged whenever results must be filtered again. The constructor subscribes to the
 * presenter's events. Each handler updates coreFilter first and then copies the core's selection
 * or mode back to the presenter. When a different clash test becomes current, or its automation
 * data appears or disappears, the filter is cleared and the rule list emptied. The list is filled
 * from the current test only when the user asks for the rules. prevClashTestGUID and
 * hasClashTestAdvancedAutomationData hold the last-seen test state used to detect those changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using ClashTestDataWrapper = ClashDetection.TestPanel.ClashTestDataWrapper;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationFilterController : IFilterController
    {
        public event Action OnSelectionChanged;
        public bool IsActive => isActive;
        public string Title => presenter.Title;
        public IInteractableConsumer HotkeysConsumer => presenter;

        protected AdvancedAutomationCoreFilter coreFilter;
        protected AdvancedAutomationFilterPresenter presenter;
        private bool isActive = false;
        /// <summary>
        /// Starts as Guid.Empty, so the first CurrentTestsChanged call with a real test GUID always
        /// resets the filter.
        /// </summary>
        private Guid prevClashTestGUID;
        /// <summary>
        /// Whether the current test has AdvancedAutomationData. It is compared in
        /// CurrentTestIssueAutomationFieldChanged, so only a change in availability resets the
        /// filter, and GetRulesList reads it to decide between an empty list and the real rules.
        /// </summary>
        private bool hasClashTestAdvancedAutomationData;

        public AdvancedAutomationFilterController(
            AdvancedAutomationCoreFilter filter,
            AdvancedAutomationFilterPresenter presenter)
        {
            coreFilter = filter;
            this.presenter = presenter;

            presenter.OnTestAutomationRulesClicked += ButtonTestAutomationRuleClickedHandler;
            presenter.OnItemsSelectionStateChanged += ItemsIsSelectedStateChangedHandler;
            presenter.OnDeactivateRequested += Deactivate;
            presenter.OnListFilterModeChanged += FilterModeChangedHandler;
        }
        public void CurrentTestsChanged(ClashTestDataWrapper currentTest)
        {
            // Repeated notifications for the same test keep the user's selection and rule list;
            // only a new GUID clears them.
            if (!prevClashTestGUID.Equals(currentTest.GUID))
            {
                prevClashTestGUID = currentTest.GUID;
                // A missing Revision or Customization counts as having no automation data.
                hasClashTestAdvancedAutomationData = currentTest.Data.Revision?.Customization?.IssueAutomation.AdvancedAutomationData != null;
                SetDefaultState(currentTest.Data);
            }
        }
        public void CurrentTestIssueAutomationFieldChanged(ClashTestDataWrapper currentTest)
        {
            bool isAvailable = currentTest.Data.Revision?.Customization?.IssueAutomation.AdvancedAutomationData != null;
            // Edits that keep the data present, or keep it absent, leave the selection alone. Only
            // a switch between the two states resets.
            if (isAvailable != hasClashTestAdvancedAutomationData)
            {
                hasClashTestAdvancedAutomationData = isAvailable;
                SetDefaultState(currentTest.Data);
            }
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            presenter.Activate(headerHolder, dropdownHolder);
            // The presenter is shown the selection coreFilter already holds, so opening the filter
            // never changes what is filtered.
            RefreshPresenterSelectionByCoreSelection();
        }

        public void Deactivate()
        {
            isActive = false;
            presenter.Deactivate();
            // The core is cleared after the presenter is hidden, and the event fires so results
            // are filtered again without this rule filter.
            coreFilter.Reset();

            OnSelectionChanged?.Invoke();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }

        /// <summary>
        /// No OnSelectionChanged here; FiltersController.ResetAll resets every active filter and
        /// then reruns filtering once itself.
        /// </summary>
        public void Reset()
        {
            coreFilter.Reset();
            RefreshPresenterSelectionByCoreSelection();
            presenter.SetMode(coreFilter.FilterMode);
        }

        private void ButtonTestAutomationRuleClickedHandler()
        {
            TryRefreshAvailableRules();
        }

        private void TryRefreshAvailableRules()
        {
            // Reset returns whether there was a selection to clear. Only then does filtering need
            // to rerun, which happens on every exit path below.
            bool hasAnyProps = coreFilter.Reset();
            IClashesTest currentTest = ClashTestsManager.Instance.GetCurrentTest();
            if (currentTest == null)
            {
                Debug.LogError($"Advanced automation filter. Can't get current clash test to build rules list");
                if (hasAnyProps)
                {
                    FireSelectionChangedEvent();
                }

                return;
            }

            // Like the null-conditional checks elsewhere, a missing Revision or Customization
            // means there is no automation data.
            var customization = currentTest.Revision?.Customization;
            var automationData = customization?.IssueAutomation.AdvancedAutomationData;

            // When the search sets have a problem, a warning is shown and the rule list stays as
            // it was. The presenter is re-synced with the core selection, which Reset has just
            // cleared.
            if (customization != null && !string.IsNullOrEmpty(CDStateHelper.GetAdvancedAutomationSearchsetsWarning(customization.IssueAutomation, true)))
            {
                MessageBoxPopup.Instance.ShowWarning($"{UserText.ClashDetection_AdvancedAutomationFilter_ProblemInSearchSets} {UserText.CD_ReferToAutomation}");
                RefreshPresenterSelectionByCoreSelection();
                if (hasAnyProps)
                {
                    FireSelectionChangedEvent();
                }

                return;
            }            

            presenter.SetDefaultState(false);
            // Refreshed from the test fetched just now, so GetRulesList and the no-data indicator
            // both use current data.
            hasClashTestAdvancedAutomationData = automationData != null;

            presenter.SetNoAdavancedAutomationValue(!hasClashTestAdvancedAutomationData);
            List<AdvancedAutomationRuleWrapper> rulesList = GetRulesList(automationData);

            presenter.RefreshItems(rulesList);

            if (customization != null)
            {
                // The core cache is rebuilt only when there is a customization to build it from.
                coreFilter.RecalculateCache(customization.IssueAutomation);
            }

            if (hasAnyProps)
            {
                FireSelectionChangedEvent();
            }
        }
        /// <summary>
        /// Clears the core and shows an empty rule list with the current mode. Unlike
        /// TryRefreshAvailableRules, it fires the selection event unconditionally.
        /// </summary>
        private void SetDefaultState(IClashesTest currentTest)
        {
            coreFilter.Reset();

            presenter.SetNoAdavancedAutomationValue(!hasClashTestAdvancedAutomationData);
            presenter.SetMode(coreFilter.FilterMode);
            presenter.RefreshItems(new List<AdvancedAutomationRuleWrapper>());
            presenter.SetDefaultState(true);

            FireSelectionChangedEvent();
        }

        /// <summary>
        /// Builds the presenter list from the test's rules and appends a default rule after them,
        /// so with 3 rules the default rule is created with index 3. With no data the list is empty
        /// and has no default rule.
        /// </summary>
        private List<AdvancedAutomationRuleWrapper> GetRulesList(SAdvancedAutomationData automationData)
        {
            if (!hasClashTestAdvancedAutomationData)
            {
                return new List<AdvancedAutomationRuleWrapper>(0);
            }
            else
            {
                List<AdvancedAutomationRuleWrapper> listOfRules = new List<AdvancedAutomationRuleWrapper>();

                listOfRules.AddRange(automationData.AdvancedAutomationRules.Select(apiRule => new AdvancedAutomationRuleWrapper(listOfRules.Count, apiRule)));

                listOfRules.Add(AdvancedAutomationRuleWrapper.GetDefaultRule(listOfRules.Count));

                return listOfRules;
            }
        }

        /// <summary>
        /// The core applies the change first. The presenter is then redrawn from the core
        /// selection, so it always shows what the core accepted.
        /// </summary>
        private void ItemsIsSelectedStateChangedHandler(IEnumerable<AdvancedAutomationRuleWrapper> items, bool state)
        {
            coreFilter.RefreshSelection(items, state);
            RefreshPresenterSelectionByCoreSelection();

            OnSelectionChanged?.Invoke();

            LogUsageStat();
        }

        private void RefreshPresenterSelectionByCoreSelection()
        {
            presenter.RefreshSelection(coreFilter.GetSelection(), false);
        }

        private void FireSelectionChangedEvent()
        {
            OnSelectionChanged?.Invoke();
        }

        private void FilterModeChangedHandler(ListFilterMode mode)
        {
            coreFilter.SetMode(mode);

            presenter.SetMode(mode);
            FireSelectionChangedEvent();

            // Usage is logged only when the chosen mode leaves the filter away from its default
            // state.
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        private void LogUsageStat()
        {
            FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.AdvancedAutomation,
                ClashResultFilterScope.Groups);
        }
    }
}

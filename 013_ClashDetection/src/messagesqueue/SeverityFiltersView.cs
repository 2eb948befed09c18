/*
 * Shows four severity toggle buttons with a message count beside each, and keeps a bitmask of the
 * severities currently selected. MessagesQueueView calls Refresh when the panel opens, calls the
 * add and remove handlers as messages come and go, and listens to OnFlagsChanged to filter again.
 * Clicking a toggle flips its bit in the mask.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

namespace messagesqueue
{
    public class SeverityFiltersView : MonoBehaviour
    {
        [SerializeField]
        ToggleButton infoToggle;
        [SerializeField]
        ToggleButton successToggle;
        [SerializeField]
        ToggleButton warningToggle;
        [SerializeField]
        ToggleButton errorToggle;

        [SerializeField]
        Element infoCountElement;
        [SerializeField]
        Element successCountElement;
        [SerializeField]
        Element warningCountElement;
        [SerializeField]
        Element errorCountElement;

        /// <summary>
        /// All four keys are seeded by ResetCounters, because incrementing a missing key through
        /// the indexer would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<Severity, int> counters = new Dictionary<Severity, int>();

        public Severity SeverityFlags { get; private set; }

        public event Action OnFlagsChanged;

        private void Awake()
        {
            ResetCounters();

            this.SeverityFlags = Severity.NONE;

            infoToggle.clickCallback += () => ToggleSeverityFilter(Severity.Info);
            successToggle.clickCallback += () => ToggleSeverityFilter(Severity.Success);
            warningToggle.clickCallback += () => ToggleSeverityFilter(Severity.Warning);
            errorToggle.clickCallback += () => ToggleSeverityFilter(Severity.Error);
        }

        public void Refresh(List<IMessagePresenter> presenters)
        {
            ResetCounters();

            // Each refresh clears the selected filters and recounts the presenters from zero.
            this.SeverityFlags = Severity.NONE;

            foreach (var presenter in presenters)
            {
                counters[presenter.Severity]++;
            }

            RefreshSeverityView();
            RefreshCountersView();
        }

        public void HandlePresenterAdded(IMessagePresenter presenter)
        {
            counters[presenter.Severity]++;

            RefreshCountersView();
        }

        public void HandlePresenterRemoved(IMessagePresenter presenter)
        {
            counters[presenter.Severity]--;

            RefreshCountersView();
        }

        private void ResetCounters()
        {
            counters[Severity.Info] = 0;
            counters[Severity.Success] = 0;
            counters[Severity.Warning] = 0;
            counters[Severity.Error] = 0;
        }

        private void ToggleSeverityFilter(Severity singleFilterFlag)
        {
            // XOR flips just this severity's bit. For example, NONE ^ Info gives Info, and Info ^
            // Info gives NONE again.
            this.SeverityFlags ^= singleFilterFlag;

            RefreshSeverityView();

            this.OnFlagsChanged?.Invoke();
        }

        private void RefreshSeverityView()
        {
            // A toggle shows state 1 when its severity's bit is set in the mask and state 0 when
            // it is not.
            infoToggle.CurrentState = (SeverityFlags & Severity.Info) == 0 ? 0 : 1;
            successToggle.CurrentState = (SeverityFlags & Severity.Success) == 0 ? 0 : 1;
            warningToggle.CurrentState = (SeverityFlags & Severity.Warning) == 0 ? 0 : 1;
            errorToggle.CurrentState = (SeverityFlags & Severity.Error) == 0 ? 0 : 1;
        }

        private void RefreshCountersView()
        {
            infoCountElement.Title = counters[Severity.Info].ToString();
            successCountElement.Title = counters[Severity.Success].ToString();
            warningCountElement.Title = counters[Severity.Warning].ToString();
            errorCountElement.Title = counters[Severity.Error].ToString();
        }
    }
}

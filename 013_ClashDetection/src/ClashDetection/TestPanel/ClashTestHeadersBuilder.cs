/*
 * Builds the clash test panel headers and lets a dropdown switch columns on and off.
 */
using aux;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using UnityEngine;
using vim;

namespace ClashDetection.TestPanel
{
    public class ClashTestHeadersBuilder : HeadersBuilder<ClashTestHeaderPresenter, eHeaderType>
    {
        [SerializeField] private TestPanelColumnSwitcherDropdown ColumnSwitcherDropdown;

        protected override void Awake()
        {
            base.Awake();
            ColumnSwitcherDropdown.OnColumnClicked += Dropdown_OnColumnClicked;
        }

        /// <summary>
        /// Reads the column's enabled state once, then gives the inverse to both the dropdown and
        /// HeadersBuilderHelper so the two agree. OnColumnIsEnabledStateChanged then lets the base
        /// builder react to the new column set.
        /// </summary>
        private void Dropdown_OnColumnClicked(eHeaderType type)
        {
            var data = HeadersBuilderHelper.GetData(type);
            ColumnSwitcherDropdown.SetIsColumnEnabled(type, !data.IsEnabled);
            HeadersBuilderHelper.SetIsHeaderEnabled(type, !data.IsEnabled);

            OnColumnIsEnabledStateChanged();
        }
    }
}

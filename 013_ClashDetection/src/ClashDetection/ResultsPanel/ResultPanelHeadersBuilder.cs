/*
 * Header builder for the results panel that also listens to the column switcher dropdown and flips
 * a column's enabled state when its entry is clicked.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ResultPanelHeadersBuilder : HeadersBuilder<ResultsPanelHeaderPresenter, eHeaderType>
    {
        [SerializeField] private ColumnSwitcherDropdown ColumnSwitcherDropdown;

        protected override void Awake()
        {
	        base.Awake();
	        ColumnSwitcherDropdown.OnColumnClicked += Dropdown_OnColumnClicked;
        }

        private void Dropdown_OnColumnClicked(eHeaderType type)
        {
	        // The current flag comes from HeadersBuilderHelper; the inverted value goes to both
	        // the dropdown and the helper before the base builder is notified.
	        var columnData = HeadersBuilderHelper.GetData(type);
	        
	        ColumnSwitcherDropdown.SetIsColumnEnabled(type, !columnData.IsEnabled);
	        
	        HeadersBuilderHelper.SetIsHeaderEnabled(type, !columnData.IsEnabled);
	        
	        OnColumnIsEnabledStateChanged();
        }
    }
}

/*
 * Defines the date-filter presenter contract: raise a rule change request and accept a rule to
 * show, with a UI update flag.
 */
using ClashDetection.Filter.Implementation;
using Date.Filter;
using input2;

namespace ClashDetection
{
	public interface IDateFilterPresenter : IFilterPresenter
	{
		event System.Action<IDateFilterRule>                       OnChangeSelectionRequested;

		void RefreshSelection ( IDateFilterRule dateFilterRule, bool updateSelectionUI );
	}
}

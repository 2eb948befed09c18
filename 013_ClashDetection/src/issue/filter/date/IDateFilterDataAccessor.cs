/*
 * Controller-side access to date filter data: apply a generic or date rule, reset, clear.
 */
using Date.Filter;

namespace issue.filter.date
{
	public interface IDateFilterDataAccessor {
		void ApplyRule(IFilteringRule rule);
		void ApplyRule(IDateFilterRule rule);
		bool Reset();
		bool Clear();
	}
}

/*
 * Pairs a set of ids with a filter mode, OR unless given; the constructor copies the caller's set,
 * so later edits to that set do not reach the rule.
 */
using System.Collections.Generic;

namespace issue.filter
{
	public class FilteringRule : IFilteringRule
	{
		public HashSet<string> ids { get; private set; }

		public IssueFilterMode filterMode { get; private set; }

		public FilteringRule(HashSet<string> ids, IssueFilterMode filterMode = IssueFilterMode.OR)
		{
			this.filterMode = filterMode;
			this.ids = new HashSet<string>(ids);
		}
	}
}

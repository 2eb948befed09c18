/*
 * Holds at most one rule per filter rule type; Add replaces any earlier rule for the same type and
 * logs an error instead of storing a null rule.
 */
using System.Collections.Generic;
using UnityEngine;

namespace issue.filter
{
	public class FilteringPreset : IFilteringPreset
	{

		public void Add(IssueFilterRuleType filter, IFilteringRule rule)
		{
			if (rule == null)
			{
				Debug.LogError("filter or rule is null");
				return;
			}

			rules[filter] = rule;
		}

		public Dictionary<IssueFilterRuleType, IFilteringRule> GetRules()
		{
			// Hands out the live dictionary, so callers that edit it change this preset.
			return rules;
		}

		public void ClearRules()
		{
			rules.Clear();
		}

		private Dictionary<IssueFilterRuleType, IFilteringRule> rules = new Dictionary<IssueFilterRuleType, IFilteringRule>();
	}
}

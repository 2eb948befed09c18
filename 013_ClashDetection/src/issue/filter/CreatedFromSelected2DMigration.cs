/*
 * Rewrites a saved rule dictionary in place: when the created-from rule lists the Selected 2D id,
 * that id is removed and a fixed sheet id is put into the sheet rule, which is created when the
 * dictionary has none.
 */
using System.Collections.Generic;

namespace issue.filter
{
	public class CreatedFromSelected2DMigration
	{
		public const IssueFilterRuleType REQUIRED_RULE_TYPE = IssueFilterRuleType.ByCreatedFrom;
		public const string BY_SELECTED_2D_ID = "Selected 2D";

		/// <summary>
		/// Expects a ByCreatedFrom entry, since the dictionary indexer throws KeyNotFoundException
		/// when that key is absent; with no Selected 2D id nothing changes.
		/// </summary>
		public static void Apply(Dictionary<IssueFilterRuleType, FilteringRule> rules)
		{
			// If BY_CREATED_FROM contains SELECTED_2D key replace it with appropriate sheet filters
			var byCreatedFrom = rules[IssueFilterRuleType.ByCreatedFrom];
			if (byCreatedFrom.ids.Contains(BY_SELECTED_2D_ID))
			{
				byCreatedFrom.ids.Remove(BY_SELECTED_2D_ID);

				if (rules.TryGetValue(IssueFilterRuleType.BySheets, out FilteringRule bySheetRule))
				{
					bySheetRule.ids.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
				}
				else
				{
					bySheetRule = new FilteringRule(new HashSet<string>() { "f7866d11-a54d-4d30-8ced-71d9127fc0b1" });
					rules.Add(IssueFilterRuleType.BySheets, bySheetRule);
				}
			}
		}
	}
}

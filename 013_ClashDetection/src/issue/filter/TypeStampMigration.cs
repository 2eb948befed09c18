/*
 * Converts saved filter rules from older type and stamp-abbreviation rule types into the ByType2,
 * ByCreatedFrom, ByType3 and ByStamp2 forms, editing the dictionary in place. Apply runs the type
 * 1 step first so that a type 2 rule made from type 1 flows on into the type 3 and stamp step;
 * each legacy key is removed once processed. Where a rule of the target type already exists, it is
 * kept and nothing is written for that type.
 */
using System.Collections.Generic;

namespace issue.filter
{
	public static class TypeStampMigration
	{
		private static readonly HashSet<string> type2_Ids = new HashSet<string>
		{
			type2_StampId,
			type2_RegularId,
			type2_ClashesId
		};

		private const string type2_StampId = "Stamp";
		private const string type2_ClashesId = "Clash";
		private const string type2_RegularId = "Regular";


		/// <summary>
		/// True when any of the three legacy keys is present.
		/// </summary>
		public static bool IsRequired(System.Collections.Generic.IReadOnlyDictionary<IssueFilterRuleType, FilteringRule> rules)
		{
			return rules.ContainsKey(IssueFilterRuleType.ByType)
					|| rules.ContainsKey(IssueFilterRuleType.ByType2)
					|| rules.ContainsKey(IssueFilterRuleType.ByStampAbbrr);
		}
		public static void Apply(System.Collections.Generic.Dictionary<IssueFilterRuleType, FilteringRule> rules)
		{
			TryConvertType1ToType2(rules);
			TryConvertType2AndStampAbrToType3AndStamps(rules);
		}

		/// <summary>
		/// Splits a type 1 rule into a type 2 rule and a created-from rule, each keeping only the
		/// ids its target accepts and the old mode; then drops type 1.
		/// </summary>
		private static void TryConvertType1ToType2(Dictionary<IssueFilterRuleType, FilteringRule> rules)
		{
			if (rules.TryGetValue(IssueFilterRuleType.ByType, out FilteringRule type1Rule))
			{
				TryUpdateRulesByAvailableIds(IssueFilterRuleType.ByType2, type1Rule, type2_Ids, rules);
				TryUpdateRulesByAvailableIds(IssueFilterRuleType.ByCreatedFrom, type1Rule, CreatedFromCoreFilter.ids, rules);
				rules.Remove(IssueFilterRuleType.ByType);
			}
		}

		/// <summary>
		/// Maps type 2 ids onto a Type3 rule, always in OR mode, plus a stamp mode and dummy flag.
		/// Example: OR with {Clash} gives Type3 {Clash} and no dummy; OR with {Stamp} gives no
		/// Type3 but an OR ByStamp2 rule holding the dummy; OR with {Regular, Stamp} gives neither
		/// and NOT as the stamp mode. When a ByType3 rule already exists, type 2 is only removed
		/// and the defaults stay.
		/// </summary>
		private static void TryConvertType2AndStampAbrToType3AndStamps(Dictionary<IssueFilterRuleType, FilteringRule> rules)
		{
			HashSet<string> newStamps = new();
			IssueFilterMode type2ApplyMode = IssueFilterMode.OR;
			var addStampDummy = false;

			// Convert issue type 2 filter to issue type 3
			if (rules.TryGetValue(IssueFilterRuleType.ByType2, out FilteringRule type2Rule))
			{
				if (!rules.ContainsKey(IssueFilterRuleType.ByType3))
				{
					var newType3s = new HashSet<string>();

					bool containsStamp = type2Rule.ids.Contains(type2_StampId);
					bool containsClash = type2Rule.ids.Contains(type2_ClashesId);
					bool containsRegular = type2Rule.ids.Contains(type2_RegularId);

					if (type2Rule.filterMode == IssueFilterMode.OR)
					{
						var addRegural = !containsClash && !containsStamp;
						var addClash = containsClash && !containsRegular;

						if (containsRegular)
						{
							type2ApplyMode = IssueFilterMode.NOT;
							addStampDummy = !containsStamp;
						}
						else
						{
							type2ApplyMode = IssueFilterMode.OR;
							addStampDummy = containsStamp;
						}

						if (addRegural)
						{
							newType3s.Add("Regular");
						}

						if (addClash)
						{
							newType3s.Add("Clash");
						}
					}
					else if (type2Rule.filterMode == IssueFilterMode.NOT)
					{
						// NOT mode inverts the mapping: NOT {Regular} gives Type3 {Clash}, OR as
						// the stamp mode and the dummy stamp.
						var addRegural = containsClash;
						var addClash = containsRegular;

						if (containsRegular)
						{
							type2ApplyMode = IssueFilterMode.OR;
							addStampDummy = !containsStamp;
						}
						else
						{
							type2ApplyMode = IssueFilterMode.NOT;
							addStampDummy = containsStamp;
						}

						if (addRegural)
						{
							newType3s.Add("Regular");
						}

						if (addClash)
						{
							newType3s.Add("Clash");
						}
					}
					else
					{
						// Any other mode yields no Type3 rule, and type 2 is still removed below.
						UnityEngine.Debug.LogErrorFormat("TypeStampMigration failed to process Type2 filter mode {0}, will remove Type2 filter", type2Rule.filterMode);
					}

					if (newType3s.Count > 0)
					{
						rules.Add(IssueFilterRuleType.ByType3, new FilteringRule(newType3s));
					}
				}

				rules.Remove(IssueFilterRuleType.ByType2);
			}

			if (rules.TryGetValue(IssueFilterRuleType.ByStampAbbrr, out FilteringRule stampRule))
			{
				foreach(var newStamp in stampRule.ids)
				{
					newStamps.Add(newStamp);
				}

				// The stamp abbreviation rule's mode wins only when no dummy is added; otherwise
				// the mode chosen from type 2 stays.
				if (!addStampDummy)
				{
					type2ApplyMode = stampRule.filterMode;
				}

				rules.Remove(IssueFilterRuleType.ByStampAbbrr);
			}

			//Because of invalid logic for type 2 filter, we can use this dummy stamp to allow normal stamps
			if (addStampDummy)
			{
				newStamps.Add("78f63fa3-0bfa-44ec-928f-5c92bab647f2");
			}
			
			// An existing ByStamp2 rule takes priority, so nothing is added then.
			if (newStamps.Count > 0 && !rules.ContainsKey(IssueFilterRuleType.ByStamp2))
			{
				var rule = new FilteringRule(newStamps, type2ApplyMode);
				rules.Add(IssueFilterRuleType.ByStamp2, rule);
			}
		}

		/// <summary>
		/// Does nothing if the target type already has a rule. Otherwise it keeps only the old ids
		/// found in the allowed set and adds the rule even when none remain; for example {Stamp, X}
		/// with allowed {Stamp, Clash, Regular} becomes {Stamp} with the old mode.
		/// </summary>
		private static void TryUpdateRulesByAvailableIds(IssueFilterRuleType type, FilteringRule oldRule, HashSet<string> avalibleIDs, Dictionary<IssueFilterRuleType, FilteringRule> dict)
		{
			if (dict.ContainsKey(type))
			{
				return;
			}

			var newTypeIDs = new HashSet<string>();
			foreach (var id in oldRule.ids)
			{
				if (avalibleIDs.Contains(id))
				{
					newTypeIDs.Add(id);
				}
			}

			dict.Add(type, new FilteringRule(newTypeIDs, oldRule.filterMode));
		}
	}
}

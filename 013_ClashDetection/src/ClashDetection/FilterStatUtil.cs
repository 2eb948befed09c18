/*
 * Sends filter usage statistics, tagging each event with the filter kind under FilterBy and, for
 * clash results, with the scope under ApplyTo; NONE stat types are skipped without logging.
 */
using System.Collections.Generic;
using ClashDetection.ResultsPanel;
using vim;

namespace ClashDetection
{
	public static class FilterStatUtil
	{
		private const string StatTypeParamKey = "FilterBy";
		private const string ScopeParamKey = "ApplyTo";

		public static void LogClashResultUsageStat(
			FilterClashResultStatType statType,
			ClashResultFilterScope scope = ClashResultFilterScope.Groups)
		{
			// A NONE stat type records nothing; otherwise the scope falls back to Groups when the
			// caller omits it.
			if (statType == FilterClashResultStatType.NONE)
			{
				return;
			}

			var dict = new Dictionary<string, string>
			{
				{ StatTypeParamKey, statType.ToString() },
				{ ScopeParamKey, scope.ToString() },
			};
			Statistics.AddStat(StatActionType.FilterClashResultByRequirement, dict);
		}

		public static void LogClashTestUsageStat(FilterClashTestStatType statType)
		{
			if (statType == FilterClashTestStatType.NONE)
			{
				return;
			}

			var dict = new Dictionary<string, string>
			{
				{ StatTypeParamKey, statType.ToString() },
			};
			Statistics.AddStat(StatActionType.FilterClashTestByRequirement, dict);
		}
	}
}

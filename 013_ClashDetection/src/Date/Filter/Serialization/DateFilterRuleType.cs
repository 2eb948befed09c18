
/*
 * Serialized date rule kinds, eleven, named after the rule classes; NotSet is 0.
 */
namespace Date.Filter.Serialization
{
	public enum DateFilterRuleType
	{
		NotSet,
		BeforeNow,
		MoreThanNDaysAgo,
		WithinLastNDays,
		InNDaysFromNow,
		CustomEqual,
		CustomLess,
		CustomLessOrEqual,
		CustomMore,
		CustomMoreOrEqual,
		CustomBetween
	}
}

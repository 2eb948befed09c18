/*
 * Date filter rules with from and to dates; ShowIn and WriteInto hand each rule to a view or
 * writer that has one overload per concrete rule type.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
	public interface IDateFilterRule
	{
		IDateData FromDate { get; }
		IDateData ToDate { get; }

		bool IsSame ( IDateFilterRule other );
		void WriteInto ( IRuleWriter writer );
		void ShowIn ( IDateFilterRuleView view );
	}

	/// <summary>
	/// One Show overload per concrete rule class, eleven in all, so adding a rule class needs a new
	/// overload here.
	/// </summary>
	public interface IDateFilterRuleView
	{
		void Show ( NotSetRule notSetRule );

		void Show ( BeforeNowRule rule );

		void Show ( MoreThanNDaysAgoRule rule );

		void Show ( WithinLastNDaysRule withinLastNDaysRule );

		void Show ( InNDaysFromNowRule rule );

		void Show ( EqualCustomRule rule );

		void Show ( LessCustomRule rule );

		void Show ( LessOrEqualCustomRule rule );

		void Show ( MoreCustomRule moreCustomRule );

		void Show ( MoreOrEqualCustomRule moreOrEqualCustomRule );

		void Show ( BetweenCustomRule rule );
	}
}

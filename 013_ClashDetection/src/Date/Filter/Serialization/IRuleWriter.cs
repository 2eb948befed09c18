/*
 * Serialization writer with one Write overload per date filter rule class, eleven overloads;
 * IDateFilterRule.WriteInto receives it, so a new rule class needs an overload here too.
 */
namespace Date.Filter.Serialization
{
	public interface IRuleWriter
	{
		void Write ( BeforeNowRule rule );

		void Write ( BetweenCustomRule rule );

		void Write ( EqualCustomRule rule );

		void Write ( InNDaysFromNowRule rule );

		void Write ( LessCustomRule rule );

		void Write ( LessOrEqualCustomRule rule );

		void Write ( MoreCustomRule rule );

		void Write ( MoreOrEqualCustomRule rule );

		void Write ( MoreThanNDaysAgoRule rule );

		void Write ( NotSetRule rule );

		void Write ( WithinLastNDaysRule rule );
	}
}

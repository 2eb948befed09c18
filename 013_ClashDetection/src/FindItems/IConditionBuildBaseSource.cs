/*
 * Source that fills its condition expression into an IConditionBuilder.
 */
namespace FindItems
{
	public interface IConditionBuildBaseSource
	{
		void				FillInConditionExpression	( IConditionBuilder conditionBuilder );
	}
}

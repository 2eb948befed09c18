/*
 * Open-or-expand flag plus optional add and edit condition parameters.
 */
namespace FindItems
{
	public struct Params
	{
		public bool						openOrExpand;
		public AddConditionParam?		addCondition;
		public EditConditionParam?		editCondition;
	}
}

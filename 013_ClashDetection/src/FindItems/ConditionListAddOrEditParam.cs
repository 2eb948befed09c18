/*
 * Two small value structs pair a condition with where it goes: a group presenter to add it into,
 * or an existing single-condition presenter whose condition it replaces.
 */
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public struct AddConditionParam
	{
		public GroupPresenter group;
		public Condition condition;

		public AddConditionParam(GroupPresenter group, Condition condition)
		{
			this.group = group;
			this.condition = condition;
		}
	}

	public struct EditConditionParam
	{
		public ISingleConditionPresenter presenter;
		public Condition condition;

		public EditConditionParam(ISingleConditionPresenter presenter, Condition condition)
		{
			this.presenter = presenter;
			this.condition = condition;
		}
	}
}

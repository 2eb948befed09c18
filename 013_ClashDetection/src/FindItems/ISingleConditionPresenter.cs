using System;

namespace FindItems
{
	/// <summary>
	/// A condition row of the find-items list (written from its callers: BaseSingleConditionPresenter, BaseConditionList, Manager).
	/// </summary>
	public interface ISingleConditionPresenter: IConditionLikeItemPresenter
	{
	}
}

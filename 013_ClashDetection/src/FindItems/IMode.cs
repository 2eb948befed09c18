/*
 * Internal find-items mode: a consumer with visibility and button availability, activated and
 * closed, that adds property conditions, adds a condition to a group, or replaces one in a
 * presenter.
 */
using System.Collections.Generic;
using input2;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	internal interface IMode: IConsumer
	{
		bool				buttonsAvaliable			{ get; }
		bool				IsVisible					{ get; }

		void				Activate					( );
		void				Close						( );

		void				AddPropertyConditions		( List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags );
		void				AddCondition				( GroupPresenter targetGroup, Condition condition );
		void				ReplaceCondition			( ISingleConditionPresenter presenter, Condition condition );
	}
}

/*
 * Base list item that is a condition source, custom-height drawable and filterable; it reports
 * gesture blockers and view area, collapses dropdowns, takes width.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace FindItems
{
	public interface IItemPresenter: IConditionBuildBaseSource, IDrawableCustomHeight, IFilterable, IHasHeight
	{
		void				GetActiveGesturesBlockers	( List<RectTransform> list );
		void				CollapseDropdowns			( );
		void				SetAvailableWidth			( float availableWidth );
		RectTransform		GetActiveViewArea			( );
	}
}

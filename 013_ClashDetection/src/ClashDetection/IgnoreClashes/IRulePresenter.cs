/*
 * Ignore-clashes rule row that draws, filters and has height; it reports fill status, toggles
 * interactivity, requests deletion and returns its rule data.
 */
using ui6;
using System;

namespace ClashDetection.IgnoreClashes
{
	public interface IRulePresenter : IDrawableCustomHeight,
									  IFilterable,
									  IHasHeight
	{
		event Action	OnDeleteRequested;

		bool			IsFilled						{ get; }

		void			SetInteractable					( bool value );
		IgnoreClashesRuleData GetData					( );
	}
}

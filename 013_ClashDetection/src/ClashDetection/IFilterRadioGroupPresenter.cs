/*
 * Radio-group presenter with height that creates its view in a holder, releases it, relocalizes.
 */
using ui6;
using UnityEngine;

namespace ClashDetection
{
	public interface IFilterRadioGroupPresenter: IHasHeight
	{
		void						CreateView					( IFilterRadioGroupHolder dropdown );
		void						ReleaseView					( );

		void						RefreshLocale				( );
	}
}

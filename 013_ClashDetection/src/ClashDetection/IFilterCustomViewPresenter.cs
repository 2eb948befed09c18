/*
 * Presenter that creates and releases its view inside a CustomFilterDropdown and relocalizes.
 */
using UnityEngine;

namespace ClashDetection
{
	public interface IFilterCustomViewPresenter
	{
		void				CreateView					( CustomFilterDropdown dropdown );
		void				ReleaseView					( );

		void				RefreshLocale				( );
	}
}

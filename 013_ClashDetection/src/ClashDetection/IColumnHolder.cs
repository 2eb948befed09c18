/*
 * Indexed header-presenter list that supports lookup by index or by header, and reordering between
 * positions.
 */
using UnityEngine;
using ClashDetection.ResultsPanel;

namespace ClashDetection
{
	public interface IColumnHolder
	{
		int							Count				{get;}

		IHeaderPresenter			Get						( int i );
		int							GetIndex				( IHeader target );
		void						ChangeHeaderPos			( int from, int to );
	}
}

/*
 * Generic list filter: all items, selected items, batch selection state setting, and clearing
 * selection.
 */
using System.Collections.Generic;

namespace ClashDetection
{
	public interface IListCoreFilter<T> :ICoreFilter
	{
		IEnumerable<T>		GetAllDatas			( );
		IEnumerable<T>		GetSelectedDatas	( );

		void				SetSelection		( IEnumerable<T> items, bool state );
		bool				ClearSelection		( );
	}
}

/*
 * Pager contract: the UI connection gives previous and next buttons, total-pages text and current
 * page, and the module adds a request-page event and Close.
 */
using System;
using UnityEngine;

namespace embedded_viewer
{
	public interface IPagesModuleUIConnection
	{
		IconButtonConnection prevPage { get; }
		IconButtonConnection nextPage { get; }
		
		//UI part IO
		IGetEventedProperty<string> totalPages { get; }
		IGetEventedProperty<int> currentPage { get; }
		void UserEnteredPageNumberHandler(int obj);
	}
	public interface IPagesModule : IPagesModuleUIConnection
	{
		event Action<int> OnUserWantsToOpenPageIndex;
		void Close();
	}
}

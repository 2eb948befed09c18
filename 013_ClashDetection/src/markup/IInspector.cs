/*
 * Markup inspector that consumes input, shows a model, exposes combo boxes and visibility, and
 * raises delete and close-request events.
 */
using System;
using System.Collections.Generic;
using input2;
using iGUI;

namespace markup
{
	public interface IInspector : IToggleConsumer
	{
		event Action OnDelete;
		event Action OnWantsToBeClosed;
		IInspectorModel Model { get; set; }

		bool IsVisible { get; set; }
		void Show(IInspectorModel model, bool dummyInspector);
		List<iGUIElement> GetComboboxes();
		void ForceRefresh();
	}
}

/*
 * Collects gesture handlers, each tagged with a priority, and returns them as a list sorted by
 * that priority. It sorts only when a handler has been added since the last ToList call. Each
 * addition raises OnHandlerChanged unless the caller passes callOnChanged false or
 * CanCallOnChanged is false.
 */
using System;
using System.Collections.Generic;

public class GestureHandlersBuilder : IDisposable
{
	public enum Priority
	{
		Blocker,
		PanelBlocker,
		Layout,
		Panel,
		HoverNoneHandler
	}

	private bool isDirty;

	public bool CanCallOnChanged = true;

	public event Action OnHandlerChanged;

	private List<Wrapper> wrappers = new List<Wrapper>();

	private struct Wrapper
	{
		public IGestureHandler handler;

		public Priority priority;
	}

	public void TryAddHandler(IGestureHandler handler, Priority priority = Priority.Panel, bool callOnChanged = true)
	{
		if (handler != null)
		{
			Wrapper item = new Wrapper
			{
				handler = handler,
				priority = priority
			};
			wrappers.Add(item);
			isDirty = true;
			if (callOnChanged)
			{
				CallOnChange();
			}
		}
	}

	private void CallOnChange()
	{
		if (CanCallOnChanged)
		{
			if (this.OnHandlerChanged != null)
			{
				this.OnHandlerChanged();
			}
		}
	}

	public List<IGestureHandler> ToList()
	{
		if (isDirty)
		{
			isDirty = false;
			// The sort is descending, so HoverNoneHandler entries come first and Blocker entries
			// come last. A consumer that scans from the end, as GestureSystem.ConsumeGesture does,
			// therefore asks Blocker handlers first. List.Sort is not stable, so handlers with
			// equal priority may swap places.
			wrappers.Sort((Wrapper a, Wrapper b) => b.priority.CompareTo(a.priority));
		}
		List<IGestureHandler> list = new List<IGestureHandler>();
		foreach (Wrapper wrapper in wrappers)
		{
			list.Add(wrapper.handler);
		}
		return list;
	}

	public void Dispose()
	{
		wrappers.Clear();
	}
}

/*
 * Generic column header settings: tooltip, width and minimum width, enabled flag, position, and a
 * Type of T.
 */
using System;

namespace ClashDetection.ResultsPanel
{
	public struct HeaderData<T>
	{
		public string				Tooltip				;
		public int					Width				;
		public int					MinWidth			;
		public bool					IsEnabled			;
		public T					Type				;
		public int					Position			;
	}
}

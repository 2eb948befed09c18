/*
 * Inspector model base: a change event and saving of shape properties.
 */
using System;

namespace markup
{
	public interface IInspectorModel
	{
		event Action OnModelWasChanged;
		void SaveShapeProps();
	}
}

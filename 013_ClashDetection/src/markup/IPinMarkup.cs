/*
 * Editable markup shown as a pin with visibility, position, size and a stamp flag.
 */
using UnityEngine;

namespace markup
{
	public interface IPinMarkup
		: IEditableMarkup
	{
		bool PinVisible { get; set; }
		Vector2 PinPosition { get; }

		float PinSize { get; set; }
		bool isStampPin { get; }
	}
}

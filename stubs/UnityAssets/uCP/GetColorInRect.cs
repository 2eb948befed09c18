// Stand-in for the uCP colour-picker asset's "colour in rect" component (the project carries the asset's other files
// in 013/uCP). It holds the colour its owner sets; picking with the pointer (which raises OnColorWasChanged) is the
// asset's drawing-side job and is not part of this stand-in.
using System;
using UnityEngine;

namespace uCP
{
	public class GetColorInRect : MonoBehaviour
	{
		public Color Color { get; set; } = Color.white;

		public event Action OnColorWasChanged;
	}
}

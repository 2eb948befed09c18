// Stand-in for the uCP colour-picker asset's picker component (the project carries the asset's other files in 013/uCP).
// Holds the picked colour as HSV and tells its listeners (the rects and axes under it) when it changes.
using UnityEngine;
using UnityEngine.Events;

namespace uCP
{
	public class ColorPicker : MonoBehaviour
	{
		[System.Serializable]
		public class HSVEvent : UnityEvent<HSV> { }

		public HSVEvent OnChange_HSV = new HSVEvent();

		HSV hsv = new HSV(0f, 0f, 1f, 1f);

		public HSV HSV
		{
			get { return hsv; }
			set
			{
				hsv = value;
				OnChange_HSV.Invoke(hsv);
			}
		}

		public Color Color
		{
			get { return (Color)hsv; }
			set { HSV = value; }
		}
	}
}

/*
 * Sets the alpha of all four gradient corner colors from one chosen channel of the picker's
 * current color, and refreshes on every HSV change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace uCP
{
	[AddComponentMenu("uCP/Alpha Rect")]
	public class AlphaRect: GradationUI
	{
		public ColorAxis Property;
		public bool InverseValue;
		[System.NonSerialized]
		public ColorPicker _colorPicker;
		/// <summary>
		/// Found lazily among the parents. The setter moves the UpdateUI listener to the new
		/// picker.
		/// </summary>
		public ColorPicker colorPicker
		{
			get
			{
				if (_colorPicker == null)
				{
					_colorPicker = GetComponentInParent<ColorPicker>();
				}
				return _colorPicker;
			}
			set
			{
				if (_colorPicker != null)
				{
					_colorPicker.OnChange_HSV.RemoveListener(UpdateUI);
				}
				_colorPicker = value;
				_colorPicker.OnChange_HSV.AddListener(UpdateUI);
			}
		}
		protected override void Awake()
		{
			if (!Application.isPlaying)
				return;
			base.Awake();
			colorPicker.OnChange_HSV.AddListener(UpdateUI);
		}
		public virtual void UpdateUI(HSV hsv)
		{
			var c = (Color)hsv;
			var val = 1f;
			switch (Property)
			{
				case ColorAxis.Red:	 	  val = c.r; break;
				case ColorAxis.Green: 	  val = c.g; break;
				case ColorAxis.Blue:      val = c.b; break;
				case ColorAxis.Hue: 	  val = hsv.h; break;
				case ColorAxis.Saturation:val = hsv.s; break;
				case ColorAxis.Value: 	  val = hsv.v; break;
				case ColorAxis.Alpha:     val = hsv.a; break;
			}

			// InverseValue flips the value: for example, a saturation of 0.25 gives alpha 0.75. An
			// unmatched axis uses 1 before inversion.
			colors[0].a = colors[1].a = colors[2].a = colors[3].a = InverseValue? 1 - val : val;
			UpdateColors();
		}
	}
}

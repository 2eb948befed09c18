// Stand-in for the HSV colour of the uCP colour-picker asset (the project carries the asset's other files in 013/uCP).
// Real conversions between RGB and HSV.
using UnityEngine;

namespace uCP
{
	/// <summary>
	/// A colour as hue, saturation, value and alpha, each from 0 to 1; converts to and from
	/// Color both ways.
	/// </summary>
	public struct HSV
	{
		public float h;
		public float s;
		public float v;
		public float a;

		public HSV(float h, float s, float v, float a = 1f)
		{
			this.h = h;
			this.s = s;
			this.v = v;
			this.a = a;
		}

		public static implicit operator HSV(Color c)
		{
			float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
			float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
			float delta = max - min;
			float hue = 0f;
			if (delta > 0f)
			{
				if (max == c.r)
				{
					hue = (c.g - c.b) / delta;
					if (hue < 0f)
					{
						hue += 6f;
					}
				}
				else if (max == c.g)
				{
					hue = (c.b - c.r) / delta + 2f;
				}
				else
				{
					hue = (c.r - c.g) / delta + 4f;
				}
				hue /= 6f;
			}
			return new HSV(hue, max > 0f ? delta / max : 0f, max, c.a);
		}

		public static implicit operator Color(HSV hsv)
		{
			float hue = (hsv.h - Mathf.Floor(hsv.h)) * 6f;
			int sector = (int)Mathf.Floor(hue) % 6;
			float f = hue - Mathf.Floor(hue);
			float p = hsv.v * (1f - hsv.s);
			float q = hsv.v * (1f - hsv.s * f);
			float t = hsv.v * (1f - hsv.s * (1f - f));
			switch (sector)
			{
				case 0: return new Color(hsv.v, t, p, hsv.a);
				case 1: return new Color(q, hsv.v, p, hsv.a);
				case 2: return new Color(p, hsv.v, t, hsv.a);
				case 3: return new Color(p, q, hsv.v, hsv.a);
				case 4: return new Color(t, p, hsv.v, hsv.a);
				default: return new Color(hsv.v, p, q, hsv.a);
			}
		}
	}
}

/*
 * Binds an InputField to one channel of a color, or to the whole color as an RGB hex string when
 * the axis is None. Refresh writes the model's value into the field with a guard flag set, so the
 * onValueChanged callback that the assignment raises is ignored. User edits arrive both per
 * keystroke and on end of edit, and both go through endEditHandler. That handler parses the text,
 * builds a new color from the current one, and passes it to ChangeModel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(InputField))]
	public sealed class ColorInputField : ColorPropertyController
	{
		[NonSerialized]		private InputField			inputField;

							/// <summary>
							/// Channels are shown on a 0-255 scale with no decimals; for example, r
							/// = 0.2 shows as "51". Hex text has six digits and no alpha.
							/// </summary>
							private void				Refresh(Color c)
		{
			switch(property)
			{
				// in html format
				case uCP.ColorAxis.None:
				inputField.text = ColorUtility.ToHtmlStringRGB(c);
			break;
				case uCP.ColorAxis.Red:
				inputField.text = (c.r * 255).ToString("F0");
			break;
				case uCP.ColorAxis.Green:
				inputField.text = (c.g * 255).ToString("F0");
			break;
				case uCP.ColorAxis.Blue:
				inputField.text = (c.b * 255).ToString("F0");
			break;
				case uCP.ColorAxis.Alpha:
				inputField.text = (c.a * 255).ToString("F0");
			break;
				case uCP.ColorAxis.Value:
				{
					uCP.HSV	hsv = c;
					inputField.text = (hsv.v * 255).ToString("F0");
				}
			break;
				default:
				inputField.text = "unsupported";
			break;
			}
		}

							/// <summary>
							/// Used for every axis except None. Each channel is scaled by
							/// brightness before conversion. For Value, the brightness itself is
							/// shown; for example, brightness 0.4 shows as "102".
							/// </summary>
							private void				Refresh(float brightness, Color c)
		{
			switch (property)
			{
				case uCP.ColorAxis.Red:
					inputField.text = (c.r * brightness * 255).ToString("F0");
					break;
				case uCP.ColorAxis.Green:
					inputField.text = (c.g * brightness * 255).ToString("F0");
					break;
				case uCP.ColorAxis.Blue:
					inputField.text = (c.b * brightness * 255).ToString("F0");
					break;
				case uCP.ColorAxis.Alpha:
					inputField.text = (c.a * brightness * 255).ToString("F0");
					break;
				case uCP.ColorAxis.Value:
					{
						uCP.HSV hsv = c;
						inputField.text = (brightness * 255).ToString("F0");
					}
					break;
				default:
					inputField.text = "unsupported";
					break;
			}

		}

		/// <summary>
		/// True only while Refresh assigns the field text, so valueChangedHandler can tell its own
		/// writes apart from typing.
		/// </summary>
		private bool				isIputFieldChangedInRefresh;

		protected override void		Refresh()
		{
			isIputFieldChangedInRefresh = true;
			if(property == uCP.ColorAxis.None) Refresh(Color); else Refresh((float)Brightness, BaseColor);
			isIputFieldChangedInRefresh = false;
		}

		private void				Awake()													{ inputField = GetComponent<InputField>(); inputField.onValueChanged.AddListener(valueChangedHandler); inputField.onEndEdit.AddListener(endEditHandler); }

		private void				valueChangedHandler(string s)							{ if(isIputFieldChangedInRefresh) return; endEditHandler(s); }
		private void				endEditHandler(string s)
		{
			if(string.IsNullOrEmpty(s)) return;

			// Starts from the current model color, so only the edited channel changes.
			Color	c = Color;

			if(property == uCP.ColorAxis.None)
			{
				// Hex input is normalised to exactly six digits. Shorter text is left-padded with
				// zeros ("ff" becomes "0000ff"), and longer text keeps its last six ("12345678"
				// becomes "345678"). A '#' is then prefixed for TryParseHtmlString.
				s = s.Trim().TrimStart('#');
				if(s.Length == 0) return;
				if(s.Length < 6)
					s = s.PadLeft(6, '0');
				else
				if(s.Length > 6)
					s = s.Substring(s.Length - 6, 6);

				if(s.StartsWith("#") == false) s = "#" + s;

				// Unparseable hex rewrites the field from the model instead of leaving the bad
				// text.
				if(!ColorUtility.TryParseHtmlString(s, out c))
				{
					Refresh();
					return;
				}
			}
			else
			{
				// Non-numeric text is ignored, and every keystroke also arrives
				// here via valueChangedHandler.
				float	bright;
				if(!float.TryParse(s, out bright)) return;
				uCP.HSV	hsvCurrentColor = c;

				// Hue text is read on a 0-359 scale and every other axis on 0-255, then clamped to
				// 0..1. For example, "300" on Red gives about 1.18, which is clamped to 1.
				if(property == uCP.ColorAxis.Hue)
					bright /= 359;
				else
					bright /= 255;

				bright = Mathf.Clamp01(bright);

				switch(property)
				{
					case uCP.ColorAxis.Red:
						c.r = bright;
					break;
					case uCP.ColorAxis.Green:
						c.g = bright;
					break;
					case uCP.ColorAxis.Blue:
						c.b = bright;
					break;
					case uCP.ColorAxis.Alpha:
						c.a = bright;
					break;
					case uCP.ColorAxis.Value:
						hsvCurrentColor.v = bright;
						c = hsvCurrentColor;
						break;
				}
			}
            ChangeModel(c);
		}
	}
}

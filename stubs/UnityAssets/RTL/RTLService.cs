// Stand-in for the RTL text library (namespace RTL) used with Unity UI: converts right-to-left text into the visual
// order Unity draws, optionally word-wrapped to a width first, by handing on to the RTLTMPro text fixer.
using System.Text;
using UnityEngine;

namespace RTL
{
	/// <summary>The font that measures text for word wrapping.</summary>
	public class UnityFontInfo
	{
		public Font Font;
		public int FontSize;
		public FontStyle FontStyle;
	}

	public static class RTLService
	{
		/// <summary>True when the text last converted held right-to-left letters.</summary>
		public static bool ᙑ { get; private set; }

		public static string Convert(string text)
		{
			bool isRTL;
			var result = RTLTMPro.RTLSupport.FixRTL(text, out isRTL);
			ᙑ = isRTL;
			return result;
		}

		/// <summary>Breaks the text into lines no wider than width (at spaces where possible), then converts it.</summary>
		public static string ConvertWordWrap(string text, float width, UnityFontInfo fontInfo)
		{
			var sb = new StringBuilder(text.Length + 16);
			float spaceWidth = measure(" ", fontInfo);
			foreach (var paragraph in text.Split('\n'))
			{
				if (sb.Length > 0)
					sb.Append('\n');
				float lineWidth = 0f;
				int lineStart = sb.Length;
				foreach (var word in paragraph.Split(' '))
				{
					float wordWidth = measure(word, fontInfo);
					if (sb.Length > lineStart && lineWidth + spaceWidth + wordWidth > width)
					{
						sb.Append('\n');
						lineStart = sb.Length;
						lineWidth = 0f;
					}
					else if (sb.Length > lineStart)
					{
						sb.Append(' ');
						lineWidth += spaceWidth;
					}
					sb.Append(word);
					lineWidth += wordWidth;
				}
			}
			return Convert(sb.ToString());
		}

		static float measure(string s, UnityFontInfo fontInfo)
		{
			int size = fontInfo != null && fontInfo.FontSize > 0 ? fontInfo.FontSize : 14;
			float w = 0f;
			foreach (char c in s)
			{
				CharacterInfo info;
				if (fontInfo != null && fontInfo.Font != null && fontInfo.Font.GetCharacterInfo(c, out info, size, fontInfo.FontStyle))
					w += info.advance;
				else
					w += size * 0.5f;
			}
			return w;
		}
	}
}

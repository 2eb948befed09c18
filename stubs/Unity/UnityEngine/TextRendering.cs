// Stand-in for the Unity engine (UnityEngine): Font, TextGenerator and text layout types. With no font files
// here, glyphs get fixed metrics (advance 0.5 em, line height 1.15 em); layout (wrapping, extents) computes
// from those.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Font answers every glyph query from Metrics. TextGenerator.Layout runs the same Metrics over
	/// a string, clearing earlier results, scaling size by scaleFactor, wrapping at the last space
	/// (or mid-word) and recording cursor positions and line tops that run downward from zero. The
	/// preferred-size calls and Populate all go through Layout.
	/// </summary>
	public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
	public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
	public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
	public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

	public struct CharacterInfo
	{
		public int index;
		public int size;
		public FontStyle style;
		public int advance { get; set; }
		public int glyphWidth { get; set; }
		public int glyphHeight { get; set; }
		public int minX { get; set; }
		public int maxX { get; set; }
		public int minY { get; set; }
		public int maxY { get; set; }
	}

	public sealed class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }

		public int fontSize { get; private set; } = 16;
		public int lineHeight => Metrics.LineHeight(fontSize);
		public bool dynamic => true;
		public Material material { get; set; }
		public string[] fontNames { get; set; } = new string[0];

		/// <summary>
		/// Always true here, unlike Unity, which reports whether the font contains the character.
		/// </summary>
		public bool HasCharacter(char c) => true;
		public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
		/// <summary>
		/// Always fills metrics and returns true, unlike Unity, which returns false for a character
		/// not yet in the font texture.
		/// </summary>
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
		{
			int s = size > 0 ? size : fontSize;
			int adv = Metrics.Advance(ch, s, style);
			info = new CharacterInfo { index = ch, size = s, style = style, advance = adv, glyphWidth = adv, glyphHeight = s, minX = 0, maxX = adv, minY = 0, maxY = s };
			return true;
		}
	}

	internal static class Metrics
	{
		public static int Advance(char c, int size, FontStyle style)
		{
			if (c == '\n' || c == '\r') return 0;
			float w = c == ' ' ? 0.3f : c == '\t' ? 1.2f : char.IsUpper(c) || char.IsDigit(c) ? 0.6f : 0.5f;
			if (style == FontStyle.Bold || style == FontStyle.BoldAndItalic) w += 0.05f;
			return Math.Max(1, (int)Math.Round(w * size));
		}
		public static int LineHeight(int size) => (int)Math.Ceiling(size * 1.15f);
	}

	public struct TextGenerationSettings
	{
		public Font font;
		public Color color;
		public int fontSize;
		public float lineSpacing;
		public bool richText;
		public float scaleFactor;
		public FontStyle fontStyle;
		public TextAnchor textAnchor;
		public bool alignByGeometry;
		public bool resizeTextForBestFit;
		public int resizeTextMinSize;
		public int resizeTextMaxSize;
		public bool updateBounds;
		public VerticalWrapMode verticalOverflow;
		public HorizontalWrapMode horizontalOverflow;
		public Vector2 generationExtents;
		public Vector2 pivot;
		public bool generateOutOfBounds;
	}

	public struct UICharInfo
	{
		public Vector2 cursorPos;
		public float charWidth;
	}

	public struct UILineInfo
	{
		public int startCharIdx;
		public int height;
		public float topY;
		public float leading;
	}

	public struct UIVertex
	{
		public Vector3 position;
		public Vector3 normal;
		public Vector4 tangent;
		public Color32 color;
		public Vector2 uv0;
		public Vector2 uv2;

		public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
	}

	public sealed class TextGenerator
	{
		readonly List<UICharInfo> m_Characters = new List<UICharInfo>();
		readonly List<UILineInfo> m_Lines = new List<UILineInfo>();
		readonly List<UIVertex> m_Verts = new List<UIVertex>();

		public TextGenerator() { }
		public TextGenerator(int initialCapacity) { }

		public IList<UICharInfo> characters => m_Characters;
		public IList<UILineInfo> lines => m_Lines;
		public IList<UIVertex> verts => m_Verts;
		public int characterCount => m_Characters.Count;
		public int characterCountVisible { get; private set; }
		public int lineCount => m_Lines.Count;
		public int vertexCount => m_Verts.Count;
		public Rect rectExtents { get; private set; }
		public int fontSizeUsedForBestFit { get; private set; }

		public float GetPreferredWidth(string str, TextGenerationSettings settings)
		{
			var s = settings;
			s.horizontalOverflow = HorizontalWrapMode.Overflow;
			s.generationExtents = Vector2.zero;
			Layout(str, s, out float w, out _);
			return w;
		}

		public float GetPreferredHeight(string str, TextGenerationSettings settings)
		{
			var s = settings;
			s.verticalOverflow = VerticalWrapMode.Overflow;
			Layout(str, s, out _, out float h);
			return h;
		}

		/// <summary>
		/// Only lays out text and sets rectExtents; verts stays empty, unlike Unity, which builds
		/// vertices for every glyph.
		/// </summary>
		public bool Populate(string str, TextGenerationSettings settings)
		{
			Layout(str, settings, out float w, out float h);
			float ox = settings.generationExtents.x * -settings.pivot.x;
			float oy = settings.generationExtents.y * (1f - settings.pivot.y);
			rectExtents = new Rect(ox, oy - h, w, h);
			return true;
		}

		public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => Populate(str, settings);

		public void Invalidate()
		{
			m_Characters.Clear();
			m_Lines.Clear();
			m_Verts.Clear();
		}

		// Greedy word wrap on fixed metrics; fills characters/lines, returns the text's width and height (pixels).
		void Layout(string str, TextGenerationSettings settings, out float width, out float height)
		{
			Invalidate();
			str = str ?? "";
			float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
			int size = (int)Math.Round((settings.fontSize > 0 ? settings.fontSize : settings.font != null ? settings.font.fontSize : 14) * scale);
			// Best fit is ignored here: this is always the plain requested size, unlike Unity,
			// which searches between resizeTextMinSize and resizeTextMaxSize.
			fontSizeUsedForBestFit = size;
			float spacing = settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
			int lineH = Metrics.LineHeight(size);
			float maxW = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f ? settings.generationExtents.x * scale : float.PositiveInfinity;

			float x = 0f, widest = 0f;
			int line = 0, lineStart = 0, lastSpace = -1;
			var widths = new float[str.Length];
			m_Lines.Add(new UILineInfo { startCharIdx = 0, height = lineH, topY = 0f });
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				float adv = Metrics.Advance(c, size, settings.fontStyle);
				widths[i] = adv;
				if (c == '\n')
				{
					m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, -line * lineH * spacing), charWidth = 0f });
					widest = Math.Max(widest, x);
					x = 0f; line++; lineStart = i + 1; lastSpace = -1;
					m_Lines.Add(new UILineInfo { startCharIdx = lineStart, height = lineH, topY = -line * lineH * spacing });
					continue;
				}
				if (x + adv > maxW && i > lineStart)
				{
					int breakAt = lastSpace >= lineStart ? lastSpace + 1 : i;
					float lineW = 0f;
					for (int k = lineStart; k < breakAt; k++) lineW += widths[k];
					widest = Math.Max(widest, lineW);
					line++; lineStart = breakAt; lastSpace = -1;
					m_Lines.Add(new UILineInfo { startCharIdx = lineStart, height = lineH, topY = -line * lineH * spacing });
					x = 0f;
					for (int k = breakAt; k < i; k++)
					{
						var ci = m_Characters[k];
						ci.cursorPos = new Vector2(x, -line * lineH * spacing);
						m_Characters[k] = ci;
						x += widths[k];
					}
				}
				if (c == ' ') lastSpace = i;
				m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, -line * lineH * spacing), charWidth = adv });
				x += adv;
			}
			widest = Math.Max(widest, x);
			m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, -line * lineH * spacing), charWidth = 0f });
			characterCountVisible = str.Length;
			float maxH = settings.verticalOverflow == VerticalWrapMode.Truncate && settings.generationExtents.y > 0f ? settings.generationExtents.y * scale : float.PositiveInfinity;
			for (int l = 0; l < m_Lines.Count; l++)
				if (-m_Lines[l].topY + lineH > maxH + 0.001f)
				{
					characterCountVisible = l == 0 ? 0 : m_Lines[l].startCharIdx;
					break;
				}
			width = widest;
			height = lineH + line * lineH * spacing;
		}
	}
}

// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (GUI, GUILayout, GUIUtility, GUIStyle,
// GUISkin, GUIContent, Event, TextEditor). Nothing is drawn; sizes and the text editor's caret logic compute
// on the stand-in text metrics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's immediate-mode GUI through static state shared by Event, GUI and
	/// GUIUtility. Layout and drawing calls do nothing, while GUIStyle measures text through
	/// TextGenerator so that TextEditor can map carets to pixels and back.
	/// </summary>
	public enum EventType
	{
		MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
		DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
		ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
	}

	public enum FocusType { Keyboard = 1, Passive = 2 }
	public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
	public enum TextClipping { Overflow = 0, Clip = 1 }
	public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }

	public sealed class Event
	{
		static Event s_Current;
		static readonly Queue<Event> s_Queue = new Queue<Event>();

		public Event() { }
		public Event(Event other)
		{
			type = other.type; rawType = other.rawType; mousePosition = other.mousePosition; delta = other.delta; button = other.button;
			modifiers = other.modifiers; clickCount = other.clickCount; character = other.character; keyCode = other.keyCode; commandName = other.commandName;
		}

		public static Event current { get => s_Current; set => s_Current = value; }

		public EventType type { get; set; } = EventType.Layout;
		public EventType rawType { get; set; } = EventType.Layout;
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public EventModifiers modifiers { get; set; }
		public int clickCount { get; set; }
		public char character { get; set; }
		public KeyCode keyCode { get; set; }
		public string commandName { get; set; } = "";
		public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => Flag(EventModifiers.Shift, value); }
		public bool control { get => (modifiers & EventModifiers.Control) != 0; set => Flag(EventModifiers.Control, value); }
		public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => Flag(EventModifiers.Alt, value); }
		public bool command { get => (modifiers & EventModifiers.Command) != 0; set => Flag(EventModifiers.Command, value); }
		public bool numeric => (modifiers & EventModifiers.Numeric) != 0;

		void Flag(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }

		public void Use() { type = EventType.Used; }
		/// <summary>
		/// This stub returns the raw type whatever the control ID, unlike Unity, which filters the
		/// type by hot and keyboard control.
		/// </summary>
		public EventType GetTypeForControl(int controlID) => type;

		// queued events, as the engine hands them out in OnGUI / PopEvent
		public static int GetEventCount() => s_Queue.Count;
		public static bool PopEvent(Event outEvent)
		{
			if (s_Queue.Count == 0) return false;
			var e = s_Queue.Dequeue();
			outEvent.type = e.type; outEvent.rawType = e.rawType; outEvent.mousePosition = e.mousePosition; outEvent.delta = e.delta;
			outEvent.button = e.button; outEvent.modifiers = e.modifiers; outEvent.clickCount = e.clickCount; outEvent.character = e.character;
			outEvent.keyCode = e.keyCode; outEvent.commandName = e.commandName;
			return true;
		}
		internal static void Enqueue(Event e) => s_Queue.Enqueue(e);
	}

	[Serializable]
	public class GUIContent
	{
		public GUIContent() { }
		public GUIContent(string text) { this.text = text; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
		public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
		public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

		public string text { get; set; } = "";
		public Texture image { get; set; }
		public string tooltip { get; set; } = "";

		/// <summary>
		/// This stub builds a new instance on every read, unlike Unity, which shares one static
		/// instance.
		/// </summary>
		public static GUIContent none => new GUIContent("");
	}

	[Serializable]
	public sealed class GUIStyleState
	{
		public Texture2D background { get; set; }
		public Color textColor { get; set; } = Color.black;
	}

	[Serializable]
	public sealed class GUIStyle
	{
		public GUIStyle() { }
		/// <summary>
		/// This stub copies only the normal state, so hover, active, focused and onNormal start
		/// fresh; Unity copies every state of the source style.
		/// </summary>
		public GUIStyle(GUIStyle other)
		{
			name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
			richText = other.richText; alignment = other.alignment; clipping = other.clipping; imagePosition = other.imagePosition;
			padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
			margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
			border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
			overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
			fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
			contentOffset = other.contentOffset;
			normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
		}

		public static GUIStyle none => new GUIStyle();

		public string name { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public bool wordWrap { get; set; }
		public bool richText { get; set; } = true;
		public TextAnchor alignment { get; set; }
		public TextClipping clipping { get; set; }
		public ImagePosition imagePosition { get; set; }
		public RectOffset padding { get; set; } = new RectOffset();
		public RectOffset margin { get; set; } = new RectOffset();
		public RectOffset border { get; set; } = new RectOffset();
		public RectOffset overflow { get; set; } = new RectOffset();
		public float fixedWidth { get; set; }
		public float fixedHeight { get; set; }
		public bool stretchWidth { get; set; } = true;
		public bool stretchHeight { get; set; }
		public Vector2 contentOffset { get; set; }
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public GUIStyleState hover { get; set; } = new GUIStyleState();
		public GUIStyleState active { get; set; } = new GUIStyleState();
		public GUIStyleState focused { get; set; } = new GUIStyleState();
		public GUIStyleState onNormal { get; set; } = new GUIStyleState();
		public float lineHeight => Metrics.LineHeight(EffectiveSize);

		int EffectiveSize => fontSize > 0 ? fontSize : font != null ? font.fontSize : 13;

		TextGenerationSettings Settings(float width) => new TextGenerationSettings
		{
			font = font, fontSize = EffectiveSize, fontStyle = fontStyle, scaleFactor = 1f, lineSpacing = 1f,
			horizontalOverflow = wordWrap && width > 0f ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow,
			generationExtents = new Vector2(width, 0f),
		};

		public Vector2 CalcSize(GUIContent content)
		{
			var gen = new TextGenerator();
			var s = Settings(0f);
			float w = gen.GetPreferredWidth(content.text, s);
			float h = gen.GetPreferredHeight(content.text, s);
			if (content.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
			return new Vector2(fixedWidth > 0f ? fixedWidth : w + padding.horizontal, fixedHeight > 0f ? fixedHeight : h + padding.vertical);
		}

		public float CalcHeight(GUIContent content, float width)
		{
			if (fixedHeight > 0f) return fixedHeight;
			float h = new TextGenerator().GetPreferredHeight(content.text, Settings(width - padding.horizontal));
			return h + padding.vertical;
		}

		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
		{
			maxWidth = CalcSize(content).x;
			float longestWord = 0f;
			foreach (var word in (content.text ?? "").Split(' ', '\n'))
				longestWord = Math.Max(longestWord, CalcSize(new GUIContent(word)).x);
			minWidth = wordWrap ? longestWord : maxWidth;
		}

		public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
		{
			var gen = new TextGenerator();
			gen.Populate(content.text, Settings(position.width - padding.horizontal));
			int i = Math.Max(0, Math.Min(cursorStringIndex, gen.characters.Count - 1));
			var p = gen.characters.Count > 0 ? gen.characters[i].cursorPos : Vector2.zero;
			return new Vector2(position.x + padding.left + p.x, position.y + padding.top - p.y);
		}

		public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
		{
			var gen = new TextGenerator();
			gen.Populate(content.text, Settings(position.width - padding.horizontal));
			var local = new Vector2(cursorPixelPosition.x - position.x - padding.left, -(cursorPixelPosition.y - position.y - padding.top));
			int best = 0; float bestD = float.MaxValue;
			int lineH = Metrics.LineHeight(EffectiveSize);
			for (int i = 0; i < gen.characters.Count; i++)
			{
				var c = gen.characters[i].cursorPos;
				if (local.y > c.y || local.y < c.y - lineH) continue;
				float d = Math.Abs(local.x - c.x);
				if (d < bestD) { bestD = d; best = i; }
			}
			return Math.Min(best, (content.text ?? "").Length);
		}

		/// <summary>
		/// All Draw and DrawCursor overloads do nothing in this stub; in Unity they render the
		/// style's background and content.
		/// </summary>
		public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, GUIContent content, int controlID) { }
		public void Draw(Rect position, GUIContent content, int controlID, bool on) { }
		public void DrawCursor(Rect position, GUIContent content, int controlID, int character) { }

		public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
	}

	[Serializable]
	public sealed class GUISettings
	{
		public bool doubleClickSelectsWord { get; set; } = true;
		public bool tripleClickSelectsLine { get; set; } = true;
		public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
	}

	public sealed class GUISkin : ScriptableObject
	{
		public Font font { get; set; }
		public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
		public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
		public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
		public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
		public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
		public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
		public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
		public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
		public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
		public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
		public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
		public GUISettings settings { get; } = new GUISettings();

		/// <summary>
		/// In this stub a name missing from the skin gives a fresh style with that name, unlike
		/// Unity, which logs a warning and returns the skin's error style.
		/// </summary>
		public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };
		public GUIStyle FindStyle(string styleName)
		{
			foreach (var s in new[] { box, label, button, toggle, textField, textArea, window, verticalScrollbar, horizontalScrollbar, scrollView })
				if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			foreach (var s in customStyles)
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			return null;
		}
	}

	public class GUI
	{
		static GUISkin s_Skin;

		public static GUISkin skin
		{
			get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>());
			set => s_Skin = value;
		}
		public static Color color { get; set; } = Color.white;
		public static bool changed { get; set; }
		public static string tooltip { get; set; } = "";

		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, GUIContent content) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }
		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, GUIContent content) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }
		public static bool Button(Rect position, string text) => Clicked(position);
		public static bool Button(Rect position, GUIContent content) => Clicked(position);
		public static bool Button(Rect position, Texture image) => Clicked(position);
		public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);
		public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(position);
		public static bool Button(Rect position, Texture image, GUIStyle style) => Clicked(position);

		/// <summary>
		/// This stub treats any MouseUp inside the rect as a click; Unity also requires that the
		/// mouse went down on the same button, which it tracks through hotControl.
		/// </summary>
		static bool Clicked(Rect position)
		{
			var e = Event.current;
			if (e == null || e.type != EventType.MouseUp || !position.Contains(e.mousePosition)) return false;
			e.Use();
			changed = true;
			return true;
		}

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }

		/// <summary>
		/// BeginGroup and EndGroup do nothing in this stub, so positions are neither offset nor
		/// clipped as they are in Unity.
		/// </summary>
		public static void BeginGroup(Rect position) { }
		public static void BeginGroup(Rect position, GUIStyle style) { }
		public static void EndGroup() { }
		public static void FocusWindow(int windowID) { }
	}

	public sealed class GUILayoutOption
	{
		internal GUILayoutOption() { }
	}

	public class GUILayout
	{
		public static void Label(string text, params GUILayoutOption[] options) { }
		public static void Label(GUIContent content, params GUILayoutOption[] options) { }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
		public static void FlexibleSpace() { }
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
	}

	public class GUIUtility
	{
		static int s_NextControlId = 1;
		static readonly Dictionary<KeyValuePair<Type, int>, object> s_States = new Dictionary<KeyValuePair<Type, int>, object>();
		static string s_CopyBuffer = "";


		/// <summary>
		/// This stub keeps the buffer in a static string instead of the system clipboard that Unity
		/// uses, and it stores null as an empty string.
		/// </summary>
		public static string systemCopyBuffer
		{
			get => s_CopyBuffer;
			set => s_CopyBuffer = value ?? "";
		}

		/// <summary>
		/// This stub returns a counter that ignores hint, focus and rect and is never reset. Unity
		/// gives the same ID to the same control across all events of one frame.
		/// </summary>
		public static int GetControlID(FocusType focus) => s_NextControlId++;
		public static int GetControlID(int hint, FocusType focus) => s_NextControlId++;
		public static int GetControlID(GUIContent contents, FocusType focus) => s_NextControlId++;
		public static int GetControlID(FocusType focus, Rect position) => s_NextControlId++;
		public static int GetControlID(int hint, FocusType focus, Rect position) => s_NextControlId++;

		public static object GetStateObject(Type t, int controlID)
		{
			var key = new KeyValuePair<Type, int>(t, controlID);
			if (!s_States.TryGetValue(key, out var o)) s_States[key] = o = Activator.CreateInstance(t);
			return o;
		}

	}

	// The engine's single-field text editor: text with a caret (cursorIndex) and a selection anchor (selectIndex).
	public class TextEditor
	{
		public enum DblClickSnapping : byte { WORDS = 0, PARAGRAPHS = 1 }

		public int controlID;
		public GUIStyle style = GUIStyle.none;
		public bool multiline;
		public Vector2 scrollOffset = Vector2.zero;
		public Vector2 graphicalCursorPos;

		string m_Text = "";
		Rect m_Position;
		int m_CursorIndex, m_SelectIndex;
		DblClickSnapping m_DblClickSnap;
		bool m_WholeWords;

		public string text { get => m_Text; set { m_Text = value ?? ""; ClampTextIndex(ref m_CursorIndex); ClampTextIndex(ref m_SelectIndex); } }
		public Rect position { get => m_Position; set => m_Position = value; }
		public int cursorIndex { get => m_CursorIndex; set { m_CursorIndex = value; ClampTextIndex(ref m_CursorIndex); } }
		public int selectIndex { get => m_SelectIndex; set { m_SelectIndex = value; ClampTextIndex(ref m_SelectIndex); } }
		public bool hasSelection => m_CursorIndex != m_SelectIndex;
		public string SelectedText
		{
			get
			{
				int a = Math.Min(m_CursorIndex, m_SelectIndex), b = Math.Max(m_CursorIndex, m_SelectIndex);
				return m_Text.Substring(a, b - a);
			}
		}

		void ClampTextIndex(ref int index) => index = Mathf.Clamp(index, 0, m_Text.Length);

		public void SelectAll() { m_SelectIndex = 0; m_CursorIndex = m_Text.Length; }

		public bool DeleteSelection()
		{
			if (!hasSelection) return false;
			int a = Math.Min(m_CursorIndex, m_SelectIndex), b = Math.Max(m_CursorIndex, m_SelectIndex);
			m_Text = m_Text.Substring(0, a) + m_Text.Substring(b);
			m_CursorIndex = m_SelectIndex = a;
			return true;
		}
		public void ReplaceSelection(string replace)
		{
			DeleteSelection();
			m_Text = m_Text.Insert(m_CursorIndex, replace);
			m_SelectIndex = m_CursorIndex += replace.Length;
		}
		public void Insert(char c) => ReplaceSelection(c.ToString());
		public bool Delete()
		{
			if (DeleteSelection()) return true;
			if (m_CursorIndex >= m_Text.Length) return false;
			m_Text = m_Text.Remove(m_CursorIndex, 1);
			return true;
		}
		public bool Backspace()
		{
			if (DeleteSelection()) return true;
			if (m_CursorIndex == 0) return false;
			m_Text = m_Text.Remove(m_CursorIndex - 1, 1);
			m_SelectIndex = --m_CursorIndex;
			return true;
		}
		public void Copy() { if (hasSelection) GUIUtility.systemCopyBuffer = SelectedText; }
		public bool Cut() { if (!hasSelection) return false; Copy(); return DeleteSelection(); }
		public bool Paste()
		{
			var s = GUIUtility.systemCopyBuffer;
			if (string.IsNullOrEmpty(s)) return false;
			if (!multiline) s = s.Replace("\n", " ").Replace("\r", "");
			ReplaceSelection(s);
			return true;
		}

		public void MoveLeft() { if (hasSelection) m_CursorIndex = m_SelectIndex = Math.Min(m_CursorIndex, m_SelectIndex); else if (m_CursorIndex > 0) m_SelectIndex = --m_CursorIndex; }
		public void MoveRight() { if (hasSelection) m_CursorIndex = m_SelectIndex = Math.Max(m_CursorIndex, m_SelectIndex); else if (m_CursorIndex < m_Text.Length) m_SelectIndex = ++m_CursorIndex; }
		public void SelectLeft() { if (m_CursorIndex > 0) m_CursorIndex--; }
		public void SelectRight() { if (m_CursorIndex < m_Text.Length) m_CursorIndex++; }
		public void MoveLineStart() { m_CursorIndex = m_SelectIndex = LineStart(m_CursorIndex); }
		public void MoveLineEnd() { m_CursorIndex = m_SelectIndex = LineEnd(m_CursorIndex); }
		public void MoveWordLeft() { m_CursorIndex = m_SelectIndex = WordStart(Math.Max(0, m_CursorIndex - 1)); }
		public void MoveWordRight() { m_CursorIndex = m_SelectIndex = WordEnd(m_CursorIndex); }

		int LineStart(int i) { int p = i > 0 ? m_Text.LastIndexOf('\n', i - 1) : -1; return p + 1; }
		int LineEnd(int i) { int p = m_Text.IndexOf('\n', i); return p < 0 ? m_Text.Length : p; }
		static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
		int WordStart(int i) { while (i > 0 && IsWordChar(m_Text[i - 1])) i--; return i; }
		int WordEnd(int i) { while (i < m_Text.Length && !IsWordChar(m_Text[i])) i++; while (i < m_Text.Length && IsWordChar(m_Text[i])) i++; return i; }

		public void SelectCurrentWord()
		{
			int i = Math.Min(m_CursorIndex, m_Text.Length);
			int a = i, b = i;
			while (a > 0 && IsWordChar(m_Text[a - 1])) a--;
			while (b < m_Text.Length && IsWordChar(m_Text[b])) b++;
			m_SelectIndex = a;
			m_CursorIndex = b;
		}
		public void SelectCurrentParagraph()
		{
			m_SelectIndex = LineStart(m_CursorIndex);
			m_CursorIndex = LineEnd(m_CursorIndex);
		}
		public void DblClickSnap(DblClickSnapping snapping) => m_DblClickSnap = snapping;
		public void MouseDragSelectsWholeWords(bool on) => m_WholeWords = on;

		int IndexAt(Vector2 cursorPosition) => style.GetCursorStringIndex(m_Position, new GUIContent(m_Text), cursorPosition + scrollOffset);
		public void MoveCursorToPosition(Vector2 cursorPosition)
		{
			m_SelectIndex = m_CursorIndex = IndexAt(cursorPosition);
		}
		public void SelectToPosition(Vector2 cursorPosition)
		{
			int i = IndexAt(cursorPosition);
			if (m_WholeWords)
			{
				if (m_DblClickSnap == DblClickSnapping.WORDS) i = i < m_SelectIndex ? WordStart(i) : WordEnd(i);
				else i = i < m_SelectIndex ? LineStart(i) : LineEnd(i);
			}
			m_CursorIndex = i;
		}

		public void DrawCursor(string newText) { }

		// Caret movement, deletion and clipboard keys, as in the engine's key map; returns whether the key was handled.
		public bool HandleKeyEvent(Event e)
		{
			if (e.type != EventType.KeyDown) return false;
			bool shift = e.shift, ctrl = e.control || e.command;
			switch (e.keyCode)
			{
				case KeyCode.LeftArrow: if (shift) SelectLeft(); else if (ctrl) MoveWordLeft(); else MoveLeft(); return true;
				case KeyCode.RightArrow: if (shift) SelectRight(); else if (ctrl) MoveWordRight(); else MoveRight(); return true;
				case KeyCode.Home: if (shift) m_CursorIndex = LineStart(m_CursorIndex); else MoveLineStart(); return true;
				case KeyCode.End: if (shift) m_CursorIndex = LineEnd(m_CursorIndex); else MoveLineEnd(); return true;
				case KeyCode.Backspace: Backspace(); return true;
				case KeyCode.Delete: Delete(); return true;
				case KeyCode.A: if (ctrl) { SelectAll(); return true; } break;
				case KeyCode.C: if (ctrl) { Copy(); return true; } break;
				case KeyCode.V: if (ctrl) { Paste(); return true; } break;
				case KeyCode.X: if (ctrl) { Cut(); return true; } break;
			}
			return false;
		}
	}
}

// Stand-in for the Unity engine (UnityEngine): the legacy Input class, KeyCode, Touch and related enums.
// Input answers what the host delivers through StandIn.HostInput (keys, mouse buttons, pointer, wheel); there are no touches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's legacy input API: the key-code and touch enums, a Touch struct, a Gyroscope
	/// with fixed readings, and a static Input class. Input's queries read three key sets and the
	/// mouse values, which HostInput fills and EndFrame clears. There are never any touches.
	/// </summary>
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
		Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
		LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
		Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
		Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
		LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
		A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
		N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
		LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
		Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
		Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
		KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
		UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
		F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
		F13 = 294, F14 = 295, F15 = 296,
		Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
		RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
		LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
		Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
	}

	[Flags]
	public enum EventModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Command = 8,
		Numeric = 16,
		CapsLock = 32,
		FunctionKey = 64,
	}

	public enum TouchPhase
	{
		Began = 0,
		Moved = 1,
		Stationary = 2,
		Ended = 3,
		Canceled = 4,
	}

	public enum TouchType
	{
		Direct = 0,
		Indirect = 1,
		Stylus = 2,
	}

	public enum IMECompositionMode
	{
		Auto = 0,
		On = 1,
		Off = 2,
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
		public TouchType type { get; set; }
		public float pressure { get; set; }
	}

	public class Gyroscope
	{
		public bool enabled { get; set; }
		public Vector3 rotationRateUnbiased => Vector3.zero;
		public Vector3 gravity => new Vector3(0f, -1f, 0f);
		public Quaternion attitude => Quaternion.identity;
	}

	public static class Input
	{
		static readonly Gyroscope m_Gyro = new Gyroscope();
		// What the host delivers (StandIn.HostInput): keys and mouse buttons held, pressed or released this frame.
		static readonly HashSet<KeyCode> m_Held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> m_Down = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> m_Up = new HashSet<KeyCode>();
		static Vector3 m_MousePosition;
		static Vector2 m_MouseDelta;
		static Vector2 m_ScrollDelta;

		public static bool GetKey(KeyCode key) => m_Held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => m_Down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => m_Up.Contains(key);
		public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
		public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
		public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
		/// <summary>
		/// A name is turned into a KeyCode by a case-insensitive enum parse after its spaces are
		/// removed. An unknown name gives false in this stub, where Unity throws an
		/// ArgumentException.
		/// </summary>
		static bool TryKey(string name, out KeyCode key) => Enum.TryParse(name.Replace(" ", ""), true, out key);

		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

		// The default input manager's axes: the mouse's motion this frame, the wheel, and the arrow/WASD keys.
		public static float GetAxis(string axisName)
		{
			switch (axisName)
			{
				case "Mouse X": return m_MouseDelta.x * 0.1f;
				case "Mouse Y": return m_MouseDelta.y * 0.1f;
				case "Mouse ScrollWheel": return m_ScrollDelta.y * 0.1f;
				// Horizontal and Vertical jump straight to -1, 0 or 1 from the keys held, without
				// Unity's smoothing. An axis not named here gives 0 in this stub, unlike Unity,
				// which throws.
				case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
				case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
				default: return 0f;
			}
		}
		public static float GetAxisRaw(string axisName) => Math.Sign(GetAxis(axisName));
		/// <summary>
		/// Buttons always read false, whereas Unity looks them up in its input manager.
		/// </summary>
		public static bool GetButton(string buttonName) => false;
		public static bool GetButtonDown(string buttonName) => false;
		public static bool GetButtonUp(string buttonName) => false;

		public static bool anyKey => m_Held.Count > 0;
		public static bool anyKeyDown => m_Down.Count > 0;
		public static Vector3 mousePosition => m_MousePosition;
		public static Vector2 mouseScrollDelta => m_ScrollDelta;
		public static bool mousePresent => true;
		public static int touchCount => 0;
		public static Touch[] touches => new Touch[0];
		public static Gyroscope gyro => m_Gyro;
		public static IMECompositionMode imeCompositionMode { get; set; }
		public static string compositionString => "";
		public static Vector2 compositionCursorPos { get; set; }

		internal static void SetKey(KeyCode key, bool pressed)
		{
			if (pressed ? m_Held.Add(key) : m_Held.Remove(key)) (pressed ? m_Down : m_Up).Add(key);
		}
		internal static void MoveMouse(Vector2 position)
		{
			m_MouseDelta += position - (Vector2)m_MousePosition;
			m_MousePosition = position;
		}
		internal static void Scroll(Vector2 delta) => m_ScrollDelta += delta;

		// the frame's presses and releases as IMGUI events (MouseDown/MouseUp, KeyDown/KeyUp)
		internal static List<KeyValuePair<EventType, KeyCode>> FrameEvents()
		{
			var events = new List<KeyValuePair<EventType, KeyCode>>();
			foreach (var key in m_Down)
				events.Add(new KeyValuePair<EventType, KeyCode>(key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? EventType.MouseDown : EventType.KeyDown, key));
			foreach (var key in m_Up)
				events.Add(new KeyValuePair<EventType, KeyCode>(key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? EventType.MouseUp : EventType.KeyUp, key));
			return events;
		}

		// at the end of each frame: what happened in it is over
		internal static void EndFrame()
		{
			m_Down.Clear();
			m_Up.Clear();
			m_MouseDelta = Vector2.zero;
			m_ScrollDelta = Vector2.zero;
		}
	}

	namespace StandIn
	{
		/// <summary>The host's input: keys and mouse buttons pressed and released, the mouse moved and its wheel turned,
		/// seen by Input from the next frame on.</summary>
		public static class HostInput
		{
			public static void Press(KeyCode key) => Input.SetKey(key, true);
			public static void Release(KeyCode key) => Input.SetKey(key, false);
			public static void MoveMouse(Vector2 position) => Input.MoveMouse(position);
			public static void Scroll(Vector2 delta) => Input.Scroll(delta);
		}
	}
}

/*
 * Text field variants built on TextControl. MultilineField and OnelineField differ in the
 * multiline flag and in how Enter behaves. The password field masks its visible text while
 * drawing, and a separate component swaps in a font on iPhone.
 */
using iGUI;
using ui.common;

using System;
using UnityEngine;

using Enums = System.Enum;
using Event = UnityEngine.Event;
using EventType = UnityEngine.EventType;
using Tuple = System.Tuple;
using Action = System.Action;

namespace ui.text
{
	public class MultilineField : TextControl
	{
		#region [TextControl]
		protected override void Awake()
		{
			base.Awake();
			multiline = true;
		}

		protected override void Start()
		{
			base.Start();
			// Subscribed in Start, after the base Start has run, so the visible text is recomputed
			// every time the field's rect is refreshed.
			OnRectDidRefresh += RefreshVisibleText;
		}

		/// <summary>
		/// Enter or keypad Enter pressed with Shift or Control is passed on to the base handling. A
		/// plain Enter is consumed: the field loses focus, enterKeyCallback fires, and false is
		/// returned to stop further handling.
		/// </summary>
		protected override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;

			var modifiers = currentEvent.Modifiers;
			if (modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control))
				return true;
			currentEvent.Raw.Use();

			unFocus();
			if (enterKeyCallback != null)
				enterKeyCallback(this);
			return false;
		}
		#endregion
	}

	public class OnelineField : TextControl
	{
		#region [TextControl]
		protected override void Awake()
		{
			base.Awake();
			multiline = false;
		}

		/// <summary>
		/// Any Enter, with or without modifiers, consumes the event, unfocuses the field and fires
		/// enterKeyCallback.
		/// </summary>
		protected override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;
			
			currentEvent.Raw.Use();
			unFocus();
			if (enterKeyCallback != null)
				enterKeyCallback(this);
			return false;
		}
		#endregion
	}

	public class OnelinePasswordField : OnelineField
	{
		public char MaskCharacter = '*';

		#region [TextControl]
		protected override void Awake()
		{
			base.Awake();
		}

		/// <summary>
		/// Only the getter masks the text. The setter stores the real text through the base class.
		/// </summary>
		public override string VisibleText
		{
			get { return PasswordFieldGetStrToShow(_visibleText, MaskCharacter); }
			protected set
			{
				base.VisibleText = value;
			}
		}
		#endregion

		#region [Private Impl]
		/// <summary>
		/// Masks only during Repaint and MouseDown events and returns the real text during other
		/// events. For example, "abc" is drawn as "***". A null or empty password is returned
		/// unchanged.
		/// </summary>
		private static string PasswordFieldGetStrToShow(string password, char maskChar)
		{
			if (string.IsNullOrEmpty(password))
				return password;

			bool useMask = Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown;
			return (useMask) ? string.Empty.PadRight(password.Length, maskChar) : password;
		}
		#endregion
	}

	[RequireComponent(typeof(TextControl))]
	public class PlatformFontChanger : MonoBehaviour
	{
		public Font defaultFont;
		public Font iosFont;

		/// <summary>
		/// Changes the font only on iPhone, and only once at Awake. defaultFont is not used here.
		/// </summary>
		void Awake()
		{
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				var textControl = this.GetComponent<TextControl>();
				textControl.Style.font = this.iosFont;
			}
		}
	}
}

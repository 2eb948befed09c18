// New in the build: written from its callers (OnelineField, MultilineField, OnelinePasswordField, FocusManager,
// Visualizer, the style controllers and the screens that read and edit their fields).
using System;
using System.Linq;
using aux;
using Daltalia.Localization;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.text
{
	/// <summary>
	/// Base of the iGUI text inputs. It holds the value, draws it while unfocused (formatted through
	/// FormatProvider, or the empty text when there is none) and edits it through Visualizer.TextField
	/// while it holds the FocusManager's focus. Only typing goes through ShouldChangeValue; Value and
	/// ValueSilent set by code are taken as they are.
	/// </summary>
	public class TextControl : Element
	{
		#region [In Inspector]
		/// <summary>
		/// A read-only field can take the focus (to select and copy) but its text is not edited.
		/// </summary>
		[SerializeField]
		public bool readOnly;

		[SerializeField]
		protected bool multiline;

		/// <summary>
		/// A negative length means no limit.
		/// </summary>
		[SerializeField]
		protected int maxLength = -1;

		[SerializeField]
		private string emptyText;

		[SerializeField]
		private Color defaultTextColor = Color.black;
		#endregion

		#region [Callbacks]
		[NonSerialized] public Action<TextControl> valueChangeCallback;
		[NonSerialized] public Action<TextControl> enterKeyCallback;
		[NonSerialized] public Action<TextControl> focusCallback;
		[NonSerialized] public Action<TextControl> unFocusCallback;
		[NonSerialized] public Action<EventWrapper> keyPressedCallback;
		[NonSerialized] public Action tabKeyPressedCallback;

		/// <summary>
		/// Asked with (old text, new text) before a typed change is taken; every handler must agree.
		/// </summary>
		public event Func<string, string, bool> ShouldChangeValue;
		#endregion

		private string _value = string.Empty;
		private IFormatProvider formatProvider;
		private iGUIElement anchor;
		private bool centerOnAnchor;

		#region [Value]
		public string Value
		{
			get { return _value; }
			set { SetValue(value, false); }
		}

		public string ValueSilent
		{
			get { return _value; }
			set { SetValue(value, true); }
		}

		private void SetValue(string value, bool silent)
		{
			value = value ?? string.Empty;
			if (_value == value)
				return;

			_value = value;
			RefreshVisibleText();

			if (!silent && valueChangeCallback != null)
				valueChangeCallback(this);
		}

		/// <summary>
		/// Formats the unfocused text, e.g. PercentFormatter shows "50" as "50%"; the value itself
		/// stays as typed.
		/// </summary>
		public IFormatProvider FormatProvider
		{
			get { return formatProvider; }
			set
			{
				formatProvider = value;
				RefreshVisibleText();
			}
		}

		public Color DefaultTextColor
		{
			get { return defaultTextColor; }
			set { defaultTextColor = value; }
		}

		/// <summary>
		/// The text shown while the field is empty and unfocused; it is localized as a title is.
		/// </summary>
		public void ChangeEmptyText(string text)
		{
			emptyText = text;
		}

		/// <summary>
		/// The height that shows the whole text at the field's width.
		/// </summary>
		public float RequiredHeight()
		{
			temporaryContent.text = DisplayText;
			return style.CalcHeight(temporaryContent, rect.width);
		}
		#endregion

		#region [Focus]
		public bool Focused
		{
			// No control can hold the focus before focus() made the FocusManager, so none is looked up.
			get { return Singleton<FocusManager>.IsInstantiated() && FocusManager.Instance.FocusedControl == this; }
		}

		public void focus()
		{
			if (Focused)
				return;

			// The control that held the focus loses it first, so its unFocusCallback runs.
			var old = FocusManager.Instance.FocusedControl;
			if (old != null)
				old.unFocus();

			FocusManager.Instance.FocusedControl = this;
			RefreshVisibleText();
			PlaceComposition();

			if (focusCallback != null)
				focusCallback(this);
		}

		public void unFocus()
		{
			if (!Focused)
				return;

			FocusManager.Instance.FocusedControl = null;
			if (FocusManager.Instance.HotControl == Id)
				FocusManager.Instance.HotControl = 0;
			RefreshVisibleText();

			if (unFocusCallback != null)
				unFocusCallback(this);
		}

		/// <summary>
		/// The IME composition window opens at the anchor element (its centre, or its lower left
		/// corner) instead of at this field.
		/// </summary>
		public void SetAnchor(iGUIElement element, bool centerOnElement)
		{
			anchor = element;
			centerOnAnchor = centerOnElement;
			if (Focused)
				PlaceComposition();
		}

		private void PlaceComposition()
		{
			var r = anchor != null ? anchor.getAbsoluteRect() : getAbsoluteRect();
			Input.compositionCursorPos = (anchor != null && centerOnAnchor) ? r.center : new Vector2(r.xMin, r.yMax);
		}
		#endregion

		#region [Element]
		protected override void Awake()
		{
			base.Awake();
			// What the user types is never looked up as a phrase; only the empty text is localized.
			shouldBeLocalized = false;
		}

		protected override void OnDestroy()
		{
			unFocus();
			base.OnDestroy();
		}

		/// <summary>
		/// While focused the whole value is edited; unfocused it is formatted and may be clipped.
		/// </summary>
		public override string VisibleText
		{
			get { return base.VisibleText; }
			protected set
			{
				if (Focused)
				{
					_visibleText = value;
					label.text = value;
				}
				else
				{
					base.VisibleText = value;
				}
			}
		}

		private string DisplayText
		{
			get
			{
				if (Focused || formatProvider == null)
					return _value;
				return string.Format(formatProvider, "{0}", _value);
			}
		}

		public override void RefreshVisibleText()
		{
			var text = DisplayText;
			LocalazedText = text;
			VisibleText = text;
		}

		public override void LocalizeVisibleText()
		{
			RefreshVisibleText();
		}

		protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
		{
			// Element draws its label on Repaint; a text control draws itself below.
			if (eventTypeForControl != EventType.Repaint)
				base.EventDispatcher(eventTypeForControl, currentEvent);

			if (!Visible || style == null)
				return;

			switch (eventTypeForControl)
			{
				case EventType.MouseDown:
					if (rect.Contains(currentEvent.mousePosition))
						focus();
					else if (Focused)
						unFocus();
					break;
				case EventType.KeyDown:
					if (Focused && !ProcessKeyDown(new EventWrapper(currentEvent)))
					{
						currentEvent.Use();
						return;
					}
					break;
			}

			if (!Focused)
			{
				if (eventTypeForControl == EventType.Repaint)
					DrawUnfocused();
				return;
			}

			var edited = Visualizer.TextField(currentEvent, rect, Id, VisibleText, multiline, maxLength, style, null, null);
			// Only a key changes the text; other events may hand back the masked display text.
			if (eventTypeForControl != EventType.KeyDown || readOnly || edited == _value)
				return;
			if (CanChange(_value, edited))
				Value = edited;
		}

		/// <summary>
		/// Every key reaches keyPressedCallback. Tab is not typed: it goes to tabKeyPressedCallback.
		/// False means the key is handled and the field stops there.
		/// </summary>
		protected override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (keyPressedCallback != null)
				keyPressedCallback(currentEvent);

			if (currentEvent.KeyCode == KeyCode.Tab || currentEvent.Character == '\t')
			{
				if (tabKeyPressedCallback != null)
					tabKeyPressedCallback();
				return false;
			}

			// A callback may have moved the focus to another field.
			return Focused;
		}
		#endregion

		#region [Private Impl]
		private bool CanChange(string before, string after)
		{
			if (ShouldChangeValue == null)
				return true;
			return ShouldChangeValue.GetInvocationList().Cast<Func<string, string, bool>>().All(f => f(before, after));
		}

		private void DrawUnfocused()
		{
			var showEmpty = string.IsNullOrEmpty(_value) && !string.IsNullOrEmpty(emptyText);
			var textColorBackup = style.normal.textColor;
			var color = defaultTextColor;
			if (showEmpty)
			{
				// The empty text is drawn at half the opacity of the value's colour.
				color.a *= 0.5f;
				temporaryContent.text = LocalizationImpl.IsInstantiated() ? LocalizationImpl.Instance.Localize(emptyText, FullName) : emptyText;
			}
			else
			{
				// A subclass may show other characters than the ones that were converted into the label.
				var visible = VisibleText;
				temporaryContent.text = visible == _visibleText ? label.text : visible;
			}
			temporaryContent.tooltip = label.tooltip;

			style.normal.textColor = color;
			try
			{
				style.Draw(rect, temporaryContent, Id);
			}
			finally
			{
				style.normal.textColor = textColorBackup;
			}

			if (IsMouseOver)
				TooltipCache = label.tooltip;
		}
		#endregion
	}
}

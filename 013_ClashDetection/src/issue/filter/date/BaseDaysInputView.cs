/*
 * Base for an item view with one numeric field for a day count. Input is limited to at most three
 * characters that pass the digit check, then parsed into a nullable ushort. The field is
 * interactable only while the item is toggled on, and any focus change or edit asks to select this
 * item.
 */
using System;
using UnityEngine;
using ui.text;
using ui.common;
using ui6;
using aux;

namespace issue.filter.date
{
	/// <summary>
	/// Base class for item views with one input field for a number of days
	/// </summary>
	public abstract class BaseDaysInputView : BaseItemView
	{
		
		[SerializeField]
		private Area inputGroup;

		[SerializeField]
		private OnelineField input;

		/// <summary>
		/// Three digits cap the value at 999, well within the ushort range.
		/// </summary>
		private const int MAX_INPUT_DIGITS = 3;

		protected ushort? value;

		// ----- INIT ----- //

		protected override void Awake()
		{
			base.Awake();
			input.ShouldChangeValue += Input_ShouldChangeValue;
			input.valueChangeCallback += Input_ValueChangeCallback;
			// Focus and unfocus both request selection, so typing in the field picks this item.
			input.focusCallback += (x => DispatchShouldBecomeSelected());
			input.unFocusCallback += (x => DispatchShouldBecomeSelected());
			RefreshInputInteractable();
		}

		protected void Refresh(ushort? value)
		{
			this.value = value;
			if (!value.HasValue)
			{
				input.ValueSilent = null;
			}
			else
			{
				input.ValueSilent = value.Value.ToString();
			}
		}

		public override void Toggle(bool state)
		{
			base.Toggle(state);
			RefreshInputInteractable();
		}

		// ----- INTERACTABLE ----- //

		private void RefreshInputInteractable()
		{
			inputGroup.Interactable = IsToggled;
		}

		// ----- INPUT ----- //

		protected override void OnClicked()
		{
			base.OnClicked();
			if (!input.Focused)
			{
				input.focus();
			}
		}

		private void Input_ValueChangeCallback(TextControl textControl)
		{
			if (String.IsNullOrEmpty(input.Value))
			{
				value = null;
			}
			else
			{
				ushort newValue;
				// If parsing fails, value keeps its previous number.
				if (ushort.TryParse(input.Value, out newValue))
				{
					value = newValue;
				}
			}
			DispatchShouldBecomeSelected();
		}

		private bool Input_ShouldChangeValue(String before, String after)
		{
			return (after.Length <= MAX_INPUT_DIGITS && TypeHelper.ValidateDigits(before, after));
		}

		// ----- HAS DATA ----- //

		public override bool HasValidData
		{
			// An empty field means a null value and no valid data, so the tab dispatches null
			// rather than a rule.
			get { return value.HasValue; }
		}
	}
}

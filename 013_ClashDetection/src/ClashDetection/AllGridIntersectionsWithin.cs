/*
 * Shows one settings row: a toggle, a distance input with a unit caption, an optional edit button
 * and a warning area that makes the row taller. The distance always goes in and comes out in feet.
 * The input shows feet or metres depending on UnitsConverter.CurrentLinearUnits: SetFeets converts
 * for display, and Feets converts back. Toggle and edit clicks are only passed on as events, so
 * the owner must call Refresh to change what the toggle shows.
 */
using settings;
using System;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ClashDetection
{
	public class AllGridIntersectionsWithin : MonoBehaviour
	{
		public event Action OnToggleButtonClicked;
		public event Action OnEditButtonClicked;

		/// <summary>
		/// Row heights for the layout: 32 without a warning, 60 while the warning message is shown.
		/// </summary>
		private const int NormalHeight = 32;
		private const int WarningHeight = 60;

		[SerializeField]
		private LayoutElement layoutElement;

		[SerializeField]
		private ToggleButton6 toggle;

		[SerializeField]
		private InputField inputField;

		[SerializeField]
		private Text unitsCaption;

		[SerializeField]
		private Button buttonEdit;

		[SerializeField]
		private GameObject warningIcon;

		[SerializeField]
		private GameObject warningMessageContent;

		[SerializeField]
		private Text warningMessageCaption;

		public bool IsOn => toggle.IsOn.Value;
		/// <summary>
		/// Parsed again on every read, so it reflects whatever the user has typed since the last
		/// SetFeets.
		/// </summary>
		public float Feets => GetFeetsFromInputField();

		private void Awake()
		{
			toggle.OnClick.AddListener(delegate
			{
				OnToggleButtonClicked?.Invoke();
			});
			buttonEdit.onClick.AddListener(() => { OnEditButtonClicked?.Invoke(); });
		}

		public void Refresh(bool isOn)
		{
			toggle.SetState(isOn);
		}

		public void SetIsInteractable(bool value)
		{
			toggle.SetInteractable(value);
			inputField.interactable = value;
		}

		public void SetFeets(float feets)
		{
			RefreshUnitCaption();
			FillInputFieldWithCurrentUnits(feets);
		}

		public void RefreshWarning(bool enabled, string message = "")
		{
			warningIcon.SetActive(enabled);
			warningMessageContent.SetActive(enabled);
			warningMessageCaption.text = message;
			// Setting both min and preferred height fixes the row at 60 with a warning or 32
			// without.
			int rowHeight = (enabled ? WarningHeight : NormalHeight);
			layoutElement.minHeight = rowHeight;
			layoutElement.preferredHeight = rowHeight;
		}

		private void RefreshUnitCaption()
		{
			unitsCaption.text = GetUnitsSuffix();
		}

		public void SetIsEditButtonEnabled(bool value)
		{
			buttonEdit.gameObject.SetActive(value);
		}

		private void FillInputFieldWithCurrentUnits(float feets)
		{
			string inputFieldText = string.Empty;

			if (IsCurrentSettingsFeets())
			{
				inputFieldText = feets.ToString();
			}
			else
			{
				// Converts feet to metres for display, e.g. 10 ft is shown as 10 / 3.28084 ≈
				// 3.048.
				inputFieldText = (feets / 3.28084f).ToString();
			}

			inputField.text = inputFieldText;
		}

		private float GetFeetsFromInputField()
		{
			string valueString = inputField.text;
			float value = 0.0f;
			// Empty or unparseable text yields 0, and parsing follows float.TryParse's
			// current-culture rules.
			if (!float.TryParse(valueString, out value))
			{
				value = 0.0f;
			}

			if (IsCurrentSettingsFeets())
			{
				return value;
			}
			else
			{
				// Converts metres back to feet: typing 2 returns 2 * 3.28084 = 6.56168.
				return value * 3.28084f;
			}
		}

		private bool IsCurrentSettingsFeets()
		{
			switch (UnitsConverter.CurrentLinearUnits)
			{
				case UnitsEnum.Feet_And_Inches:
				case UnitsEnum.Decimal_Feet:
					return true;
				// Millimeters also count as not feet, so in that mode the value is shown and read
				// as metres with an "m" caption.
				case UnitsEnum.Meters:
				case UnitsEnum.Millimeters:
					return false;
			}

			// Any other unit logs an error and falls back to metres.
			Debug.LogError("Unhandled units");
			return false;
		}

		private string GetUnitsSuffix()
		{
			if (IsCurrentSettingsFeets())
			{
				return "ft";
			}

			return "m";
		}
	}
}

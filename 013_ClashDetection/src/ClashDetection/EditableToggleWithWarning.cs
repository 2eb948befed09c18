/*
 * Shows a toggle row with an edit button and a warning area. It remembers the last state the user
 * chose separately from the state displayed. Clicks are only passed on as events; the owner calls
 * Refresh to change what is shown.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ClashDetection
{
	public class EditableToggleWithWarning : MonoBehaviour
	{
		public event Action OnToggleButtonClicked;
		public event Action OnEditButtonClicked;

		/// <summary>
		/// Row height is 32 normally and 60 while a warning is shown.
		/// </summary>
		private const int NormalHeight = 32;
		private const int WarningHeight = 60;

		[SerializeField]
		private LayoutElement layoutElement;

		[SerializeField]
		private ToggleButton6 toggle;

		[SerializeField]
		private Button buttonEdit;

		[SerializeField]
		private GameObject warningIcon;

		[SerializeField]
		private GameObject warningMessageContent;

		[SerializeField]
		private Text warningMessageCaption;

		public bool Value => toggle.IsOn.Value;
		public bool UserValue => userValue;

		/// <summary>
		/// Starts false and changes only through Refresh with byUser true.
		/// </summary>
		private bool userValue;

		private void Awake()
		{
			toggle.OnClick.AddListener(delegate
			{
				OnToggleButtonClicked?.Invoke();
			});
			buttonEdit.onClick.AddListener(() => { OnEditButtonClicked?.Invoke(); });
		}

		/// <summary>
		/// With byUser false the toggle changes but userValue does not. After Refresh(true, true)
		/// then Refresh(false, false), Value is false and UserValue is true, and RestoreUserValue
		/// turns it on again.
		/// </summary>
		public void Refresh(bool isOn, bool byUser)
		{
			if (byUser)
			{
				userValue = isOn;
			}

			toggle.SetState(isOn);
		}

		public void RestoreUserValue()
		{
			toggle.SetState(userValue);
		}

		public void SetIsInteractable(bool value)
		{
			toggle.SetInteractable(value);
		}

		public void SetIsEditButtonEnabled(bool value)
		{
			buttonEdit.gameObject.SetActive(value);
		}

		public void RefreshWarning(bool enabled, string message = "")
		{
			warningIcon.SetActive(enabled);
			warningMessageContent.SetActive(enabled);
			warningMessageCaption.text = message;
			int rowHeight = (enabled ? WarningHeight : NormalHeight);
			layoutElement.minHeight = rowHeight;
			layoutElement.preferredHeight = rowHeight;
		}
	}
}

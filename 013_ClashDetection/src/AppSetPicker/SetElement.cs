/*
 * View for one set row, showing a name, a selectable button with an optional toggle, and broken,
 * shared and home-set icons. It raises both button and toggle clicks as events. The setters only
 * change visuals, and the caller keeps the state.
 */
using System;
using UnityEngine;
using ui6;
using UnityEngine.UI;

namespace AppSetPicker
{
	public class SetElement : BaseView5
	{
		/// <summary>
		/// Left offsets for the selection background, which moves further right when the toggle is
		/// visible.
		/// </summary>
		private const int selectionBGOffsetWithToggle = 54;
		private const int selectionBGOffsetWithoutToggle = 30;

		[SerializeField]
		private Text textName;

		[SerializeField]
		private MultiStateButton6 multiStateButton;

		[SerializeField]
		private ToggleButton6 toggleButton;

		[SerializeField]
		private GameObject toggleContent;

		[SerializeField]
		private GameObject iconBroken;

		[SerializeField]
		private GameObject iconShared;

		[SerializeField]
		private GameObject iconHomeSet;

		[SerializeField]
		private RectTransform selectionBackground;

		public event Action OnClicked;
		public event Action OnToggleClicked;

		private void Awake()
		{
			this.multiStateButton.OnClick.AddListener(() =>
			{
				this.OnClicked?.Invoke();
			});
			this.toggleButton.OnClick.AddListener(() =>
			{
				this.OnToggleClicked?.Invoke();
			});
			// Only the height is forced to the shared element height; the width stays as laid out.
			this.thisContainer.sizeDelta = new Vector2(this.thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
		}

		public void SetIsToggleEnabled(bool value)
		{
			this.toggleContent.SetActive(value);
			var left = value ? SetElement.selectionBGOffsetWithToggle : SetElement.selectionBGOffsetWithoutToggle;
			UIHelper.SetLeft(this.selectionBackground, left);
		}

		public void SetIsHomeSet(bool value)
		{
			this.iconHomeSet.SetActive(value);
		}

		public void SetName(string name)
		{
			this.textName.text = name;
		}

		public void SetIsSelected(bool value)
		{
			// Button and toggle are driven together so both show the same selection; the button
			// uses state 1 for selected and 0 otherwise.
			this.multiStateButton.SetState(value ? 1 : 0);
			this.toggleButton.SetState(value);
		}

		public void SetIsBroken(bool value)
		{
			this.iconBroken.SetActive(value);
		}

		public void SetIsShared(bool value)
		{
			this.iconShared.SetActive(value);
		}

		public void SetInteractable(bool value)
		{
			this.multiStateButton.SetInteractable(value);
			this.toggleButton.SetInteractable(value);
		}
	}
}

/*
 * Checkbox row in the toggle column: it forwards clicks from its MultistateCheckbox as OnClick and
 * lets a presenter set its state, position and interactivity.
 */
using System;
using UnityEngine;

namespace SearchSetPickerComponent
{
	public class SearchSetPickerToggleView : MonoBehaviour
	{
		public event Action OnClick;

		[SerializeField]
		private RectTransform rectTransform;

		[SerializeField]
		private MultistateCheckbox multistateCheckbox;

		/// <summary>
		/// Subscribes in Awake, so clicks reach OnClick only after this component has woken.
		/// </summary>
		private void Awake()
		{
			multistateCheckbox.OnClick += delegate
			{
				this.OnClick?.Invoke();
			};
		}

		public void Refresh(MultistateCheckbox.eCheckboxState state)
		{
			multistateCheckbox.Refresh(state);
		}

		public void SetPosition(Vector2 vec)
		{
			rectTransform.anchoredPosition = vec;
		}

		public void SetIsInteractable(bool value)
		{
			multistateCheckbox.SetIsInteractable(value);
		}
	}
}

/*
 * Wraps a MultiStateButton6 as a three-state checkbox, forwarding its clicks through OnClick and
 * showing an eCheckboxState as the button state.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using ui6;

namespace SearchSetPickerComponent
{
	public class MultistateCheckbox : MonoBehaviour
	{
		/// <summary>
		/// The value is cast to int for SetState, so None, All and Some map to states 0, 1 and 2;
		/// reordering changes what is shown.
		/// </summary>
		public enum eCheckboxState
		{
			None,
			All,
			Some
		}

		[SerializeField]
		private MultiStateButton6 multistateButton;

		public event Action OnClick;

		private void Awake()
		{
			multistateButton.OnClick.AddListener(delegate
			{
				this.OnClick?.Invoke();
			});
		}

		public void SetIsInteractable(bool value)
		{
			multistateButton.SetInteractable(value);
		}

		public void Refresh(eCheckboxState state)
		{
			multistateButton.SetState((int)state);
		}
	}
}

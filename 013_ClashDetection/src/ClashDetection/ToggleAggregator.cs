/*
 * Keeps a select-all toggle in step with a group of toggles and raises one change event for each
 * change it handles.
 */
using aux;
using System;
using ui6;
using UnityEngine.Events;

namespace ClashDetection
{
	/// <summary>
	/// Handles toggles, allows to toggle the set of toggles and does dirty mechanism
	/// that may be enabled when there is no need to call refresh because of popup inactivity.
	/// </summary>
	public class ToggleAggregator
	{
		public event Action OnToggleChangedValue;

		private ToggleButton6 mainToggle;
		private ToggleButton6[] toggles;

		private bool isToggled;
		private bool refreshDisabled = false;

		private bool isActive = false;
		private bool isStateDirty = false;

		public ToggleAggregator(ToggleButton6 main, params ToggleButton6[] toggles)
		{
			mainToggle = main;
			main.OnClick.AddListener(MainToggleClickHandler);
			this.toggles = toggles;

			// Every child change goes through one handler; while inactive it only marks the state
			// dirty, and SetIsActive later refreshes once.
			foreach (var toggle in toggles)
			{
				toggle.IsOn.SetHandlerAndRefresh((value) =>
				{
					ToggleValueChangedHandler();
				});
			}
		}

		public void SetIsActive(bool value)
		{
			isActive = value;
			if (value && isStateDirty)
			{
				isStateDirty = false;
				Refresh();
			}
		}

		public void SetIsInteractable(bool value)
		{
			mainToggle.SetInteractable(value);
			foreach (var toggle in toggles)
			{
				toggle.SetInteractable(value);
			}
		}

		private void ToggleValueChangedHandler()
		{
			if (isActive)
			{
				Refresh();
				return;
			}

			isStateDirty = true;
		}

		private void Refresh()
		{
			if (refreshDisabled || !isActive)
			{
				return;
			}

			// Main counts as on only if every child is on, and an empty group counts as all on.
			var isOn = true;
			foreach (var toggle in toggles)
			{
				if (!toggle.IsOn.Value)
				{
					isOn = false;
					break;
				}
			}

			// Main's state is set only when it differs from the cached value.
			if (isToggled != isOn)
			{
				isToggled = isOn;
				mainToggle.SetState(isToggled);
			}

			OnToggleChangedValue?.Invoke();
		}

		private void MainToggleClickHandler()
		{
			isToggled = !isToggled;
			mainToggle.SetState(isToggled);

			// Refresh is suppressed while the children are set in bulk, so a single event is
			// raised at the end instead of one per child, and no dirty flag is left behind.
			refreshDisabled = true;
			foreach (var toggle in toggles)
			{
				toggle.SetState(isToggled);
			}
			refreshDisabled = false;

			OnToggleChangedValue?.Invoke();
		}
	}
}

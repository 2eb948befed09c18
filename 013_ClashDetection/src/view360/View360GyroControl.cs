using aux;
using Menu.Scripts.Gyroscope;
using UnityEngine;

namespace view360
{
	/// <summary>
	/// Turns gyroscope axis changes into View360 rotations while active. SetActive switches the
	/// gyroscope on or off and subscribes or unsubscribes the handler to match.
	/// </summary>
	public class View360GyroControl
	{
		public bool IsActive { get; private set; }

		private View360Controller view360Controller;

		public View360GyroControl()
		{
			view360Controller = Singleton<View360Controller>.Instance;
			IsActive = false;
		}

		private void OnGyroWereChanged(GyroAxesChange ev)
		{
			if (!IsActive) return;

			// The axes are swapped: the negated gyro y drives pitch and gyro x drives yaw.
			var stateAxes = new Vector2(-ev.stateAxes.y, ev.stateAxes.x);
			view360Controller.ModifyRotation(stateAxes);
		}

		public void SetActive(bool value)
		{
			IsActive = value;
			if (IsActive)
			{
				GyroscopeController.Instance.IsActivated = true;
				Events.Subscribe<GyroAxesChange>(OnGyroWereChanged);
			}
			else
			{
				GyroscopeController.Instance.IsActivated = false;
				Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
			}
		}
	}
}

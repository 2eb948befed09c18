/*
 * A button whose public State flag is kept in step with its toggle by SetIsToggled.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class ToggleableSmartHoverButton : SmartHoverTextButton
	{
		[SerializeField] ui5.Toggle5 toggle;
		public bool State;

		public void SetIsToggled(bool value)
		{
			State = value;
			toggle.SetState(value);
		}
	}
}

/*
 * Shows or hides its own GameObject with the toggle state, inverted when reverseLogic is set.
 */
using UnityEngine;

namespace ui5
{
	public class ToggleActive5 : Toggle5
	{
		[SerializeField] private bool reverseLogic;

		protected override void RefreshView()
		{
			if (reverseLogic == false)
				gameObject.SetActive(_state);
			else
				gameObject.SetActive(!_state);
		}
	}
}

/*
 * One radio option row: it sets the caption label and the toggle state, and exposes the toggle's
 * click event for a presenter to subscribe to.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class FilterRadioGroupItem : MonoBehaviour
	{
		[SerializeField] ZText titleLabel = null;
		[SerializeField] ToggleButton6 toggle = null;

		public Button.ButtonClickedEvent OnClick => toggle.OnClick;

		public void SetCaption(string caption)
		{
			titleLabel.text = caption;
		}

		public void SetState(bool isOn)
		{
			toggle.SetState(isOn);
		}
	}
}

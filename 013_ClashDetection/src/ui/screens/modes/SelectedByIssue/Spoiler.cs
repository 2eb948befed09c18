/*
 * A collapsible section: clicking the area flips IsOpened, which shows either the up or the down
 * arrow and shows or hides the body. Awake applies the value set in the Inspector, so the first
 * frame matches it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.modes.SelectedByIssue
{
	public class Spoiler : MonoBehaviour
	{
		[SerializeField] private GameObject arrowUp;
		[SerializeField] private GameObject arrowDown;
		[SerializeField] private GameObject Body;
		[SerializeField] private Button clickArea;

		public bool IsOpened = false;

		private void Awake()
		{
			SetIsOpened(IsOpened);
			clickArea.onClick.AddListener(OnClick_Handler);
		}

		private void OnClick_Handler()
		{
			SetIsOpened(!IsOpened);
		}

		public void SetIsOpened(bool value)
		{
			IsOpened = value;
			arrowUp.SetActive(value);
			arrowDown.SetActive(!value);
			Body.SetActive(value);
		}
	}
}

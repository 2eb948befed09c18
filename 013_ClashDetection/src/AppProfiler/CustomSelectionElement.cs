/*
 * Relays clicks on the serialized button to OnClick subscribers and lets the owner set the
 * button's caption.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;
using System;

namespace AppProfiler
{
	public class CustomSelectionElement : MonoBehaviour
	{
		[SerializeField]
		private Button clickArea;
		[SerializeField]
		private Text buttonTitle;

		public event Action OnClick;

		void Awake()
		{
			// Wired in Awake, so OnClick can only fire after the component has woken.
			this.clickArea.onClick.AddListener(this.clickArea_ClickHandler);
		}

		private void clickArea_ClickHandler()
		{
			this.OnClick?.Invoke();
		}

		public void SetButtonText(string str)
		{
			this.buttonTitle.text = str;
		}
	}
}

/*
 * A row between conditions that shows their AND or OR operator. A click raises
 * OnAndOrToggleClicked without changing anything here; the owner flips the operator and calls
 * Refresh to show the result.
 */
using System;
using aux;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class LogicalView : MonoBehaviour
	{
		[SerializeField] public float height;
		[SerializeField] private RectTransform rt;
		[SerializeField] private Button andOrButton;
		[SerializeField] private ZText andOrLabel;

		public event Action OnAndOrToggleClicked;

		public RectTransform RectTransform => rt;

		private void Start()
		{
			// The listener is added once, in Start.
			this.andOrButton.onClick.AddListener(HandleAndOrToggle);
		}

		public void Refresh(bool isVisible, SLogicalOPEnum logicalOP, bool isViewOnly)
		{
			this.gameObject.SetActive(isVisible);
			// In view-only mode the button is made passive, but the row still shows its operator.
			UIHelper.SetPassive(this.andOrButton, isViewOnly);
			// Any value other than And is shown as OR.
			this.andOrLabel.text = logicalOP == SLogicalOPEnum.And ? UserText.AND : UserText.OR;
		}

		private void HandleAndOrToggle()
		{
			OnAndOrToggleClicked?.Invoke();
		}
	}
}

/*
 * Toggle view for an object row: shows the selected state, lets the presenter set the row height,
 * and raises OnClick when its click area is pressed.
 */
using System;
using ui.screens.modes;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectToggleElement : BaseView5
	{
		[SerializeField] private ColorToggle5 colorToggle;
		[SerializeField] private Button clickArea;

		public event Action OnClick;
		
		private void Awake()
		{
			clickArea.onClick.AddListener(() =>
			{
				OnClick?.Invoke();
			});
		}

		public void SetIsSelected(bool value)
		{
			colorToggle.SetState(value);
		}

		public void SetHeight(float h)
		{
			var size = thisContainer.sizeDelta;
			size.y = h;
			thisContainer.sizeDelta = size;
		}
	}
}

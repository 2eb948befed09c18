/*
 * Wraps a ButtonToggle5 as the checkbox cell of a tree row: Refresh pushes a state into it, and
 * its clicks are re-raised as OnClick.
 */
using System;
using ui5;
using ui6;
using UnityEngine;

namespace V50
{
	public class ObjectsTreeElementViewCheckbox : BaseView5
	{
		[SerializeField] ButtonToggle5 checkbox;

		public event Action OnClick;

		private void Awake ()
		{
			checkbox.clickCallback += HandleCheckboxClick;
		}

		public void Refresh(bool state)
		{
			checkbox.SetState(state);
		}

		private void HandleCheckboxClick()
		{
			OnClick?.Invoke();
		}

		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}
	}
}

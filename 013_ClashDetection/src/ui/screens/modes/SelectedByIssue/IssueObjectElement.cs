/*
 * View for one object row in an issue's selection: a name, a selection toggle and a multi-state
 * control kept in step, and either the object icon or a broken icon. Clicks and double clicks are
 * passed on as events. GetWidth reports the width the row needs for its icon and name.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectElement : BaseView5
	{
		[SerializeField] private Text Name;
		[SerializeField] private ColorToggle5 colorToggle;
		[SerializeField] private Image icon;
		[SerializeField] private GameObject brokenIcon;
		[SerializeField] private MultiStateButton6 multistateController;
		[SerializeField] private DoubleClickButton doubleClickHandler;

		public event Action OnClick;
		public event Action OnDoubleClick;

		private void Awake()
		{
			doubleClickHandler.onClick.AddListener(() => { OnClick.Invoke(); });
			doubleClickHandler.onDoubleClick.AddListener(OnDoubleClick_Handler);
		}

		private void OnDoubleClick_Handler()
		{
			OnDoubleClick?.Invoke();
		}

		public void SetName(string name)
		{
			Name.text = name;
		}

		public void SetIsSelected(bool value)
		{
			colorToggle.SetState(value);
			// State 1 is the selected look and state 0 the unselected one.
			multistateController.SetState(value ? 1 : 0);
		}

		public void SetIsBroken(bool value)
		{
			// The object icon and the broken icon are never shown together.
			icon.gameObject.SetActive(!value);
			brokenIcon.SetActive(value);
		}

		public void SetIcon(Sprite sprite)
		{
			icon.sprite = sprite;
		}

		public void SetHeight(float h)
		{
			var size = thisContainer.sizeDelta;
			size.y = h;
			thisContainer.sizeDelta = size;
		}

		public float GetWidth()
		{
			float nameWidth = LayoutUtility.GetPreferredWidth(Name.rectTransform);
			float brokeIconWidth = 30f;
			float spaceBtwnBrokeIconAndName = 14f;
			// Icon width 30 plus a 14 gap plus the name's preferred width; a 100-wide name gives
			// 144.
			return brokeIconWidth + spaceBtwnBrokeIconAndName + nameWidth;
		}
	}
}

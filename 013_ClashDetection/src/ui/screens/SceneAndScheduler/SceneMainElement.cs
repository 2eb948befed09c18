/*
 * Unity view for one row of the scene tree. It turns clicks on its click area, checkbox, expand
 * button and right-click area into plain events. It offers setters that a presenter calls to draw
 * the name, icon, indent, expansion arrow, selection and checkbox state. Awake fixes the row
 * height to the shared UI element height.
 */
using SelInspector;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.SceneAndScheduler
{
	public class SceneMainElement : BaseView5
	{
		[SerializeField] private Button             expandBtn;
		[SerializeField] private GameObject         arrowDown;
		[SerializeField] private GameObject         arrowRight;
		[SerializeField] private Image              fileIcon;
		[SerializeField] private Text               nameCaption;
		[SerializeField] private MultiStateButton6  checkBox;
		[SerializeField] private LayoutElement      hierarchyLevelElt;
		[SerializeField] private MultiStateButton6  clickArea;
		[SerializeField] private RightClickArea     rightClickArea;
		[SerializeField] private ButtonStateController buttonStateColntroller;

		public event Action OnExpandBtnClick;
		public event Action OnClick;
		public event Action OnRightClick;
		public event Action OnCheckboxClick;

		private void Awake()
		{
			clickArea.OnClick.AddListener(() => OnClick?.Invoke());
			checkBox.OnClick .AddListener(() => OnCheckboxClick?.Invoke());
			expandBtn.onClick.AddListener(() => OnExpandBtnClick?.Invoke());
			rightClickArea.onRightClick += () => OnRightClick?.Invoke();

			var rectTransform = transform as RectTransform;
			rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, HelperV5.UIElementHeight);
		}

		public void SetIcon(Sprite sprite)
		{
			fileIcon.sprite = sprite;
		}

		public void SetText(string str)
		{
			nameCaption.text = str;
		}

		public void SetHierarchyLevel(int lvl)
		{
			// Indent grows by 10 per level from a base of 10: level 0 gives 10, level 3 gives 40.
			hierarchyLevelElt.minWidth = lvl * 10 + 10;
		}

		public void SetIsExpanded(bool value)
		{
			// Exactly one arrow is visible: right when collapsed, down when expanded.
			arrowRight.SetActive(!value);
			arrowDown .SetActive(value);
		}

		public void SetIsSelected(bool value)
		{
			// Selection reuses the checkbox states on the click area: Everything when selected, Nothing
			// otherwise.
			clickArea.SetState(value ? (int)CheckboxState.Everything : (int)CheckboxState.Nothing);
		}

		public void SetCheckboxState(CheckboxState state)
		{
			checkBox.SetState((int)state);
		}

		public ButtonStateController GetButtonController()
		{
			return buttonStateColntroller;
		}

		public void SetHasChilds(bool value)
		{
			// A row without children hides its expand button entirely.
			expandBtn.gameObject.SetActive(value);
		}
	}
}

/*
 * Shows the name cell of an archived-test row, with a click area and a toggle. After Awake has
 * wired the listeners, their clicks are forwarded through OnClicked and OnToggleClicked.
 * SetIsSelected drives the click area (state 1 or 0) and the toggle together so they stay in step.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ui6;

namespace ClashDetection.ArchivedTestsScreen
{
	using SelInspector;

	public class ArchivedTestMainView : MonoBehaviour
	{
		public event Action OnClicked;
		public event Action OnToggleClicked;

		[SerializeField]
		Text caption;

		[SerializeField]
		ToggleButton6 toggleClickArea;
		[SerializeField]
		MultiStateButton6 clickArea;

		[SerializeField]
		ButtonStateController buttonStateController;

		[SerializeField]
		RectTransform rectTransform;

		void Awake()
		{
			clickArea.OnClick.AddListener(() =>
			{
				OnClicked?.Invoke();
			});
			toggleClickArea.OnClick.AddListener(() =>
			{
				OnToggleClicked?.Invoke();
			});
		}

		public ButtonStateController GetButtonController()
		{
			return buttonStateController;
		}

		public void Refresh(string name)
		{
			caption.text = name;
		}

		public void SetIsSelected(bool value)
		{
			clickArea.SetState(value ? 1 : 0);
			toggleClickArea.SetState(value);
		}

		public void SetPosition(float x, float y)
		{
			rectTransform.anchoredPosition = new Vector2(x, y);
		}
	}
}

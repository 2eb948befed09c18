/*
 * A row of filter tab buttons acting as a single-choice toggle: each button's FilterEnum is its
 * index in the serialized array, clicks route to SetValue, and SetValue updates every button's
 * visual state and raises OnChangeState. Button widths follow the container width through an
 * observer polled every frame.
 */
using AppProfiler;
using System;
using UnityEngine;

public class AppearanceProfilerToggleGroup : MonoBehaviour
{
	private FilterEnum value;

	[SerializeField]
	private AppearanceProfilerToggleGroupItem[] buttons;

	[SerializeField]
	private RectTransform rectTransform;

	private WidthChangeObserver widthChangeObs;

	public event Action<FilterEnum> OnChangeState;

	private void Awake()
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].ApplyGroup((FilterEnum)i);
			buttons[i].OnClick += Item_ClickHandler;
		}
		SetValue(FilterEnum.All);
		widthChangeObs = new WidthChangeObserver(rectTransform);
		widthChangeObs.OnChanged += OnChangeWidth;
	}

	private void Update()
	{
		widthChangeObs.Tick();
	}

	private void OnChangeWidth()
	{
		// The width is split into four equal parts whatever the number of buttons; a rect 400 wide
		// gives 100 per button.
		float w = rectTransform.rect.width / 4f;
		AppearanceProfilerToggleGroupItem[] array = buttons;
		for (int i = 0; i < array.Length; i++)
		{
			array[i].SetWidth(w);
		}
	}

	private void Item_ClickHandler(FilterEnum value)
	{
		SetValue(value);
	}

	public void SetValue(FilterEnum value)
	{
		this.value = value;
		AppearanceProfilerToggleGroupItem[] array = buttons;
		foreach (AppearanceProfilerToggleGroupItem appearanceProfilerToggleGroupItem in array)
		{
			appearanceProfilerToggleGroupItem.SetState(value);
		}
		this.OnChangeState?.Invoke(value);
	}

	public AppearanceProfilerToggleGroupItem[] GetButtons()
	{
		return buttons;
	}
}

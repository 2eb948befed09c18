/*
 * Shows one filter tab button. It learns its FilterEnum from ApplyGroup, reports that value when
 * clicked, and shows state 1 when SetState receives its own value and state 0 otherwise.
 */
using AppProfiler;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class AppearanceProfilerToggleGroupItem : MonoBehaviour
{
	[SerializeField]
	private MultiStateButton6 multiStateBtn;

	[SerializeField]
	private Image background;

	private FilterEnum value;

	[SerializeField]
	private LayoutElement layoutElement;

	public event Action<FilterEnum> OnClick;

	private void Awake()
	{
		multiStateBtn.OnClick.AddListener(delegate
		{
			this.OnClick?.Invoke(value);
		});
	}

	public void ApplyGroup(FilterEnum filter)
	{
		value = filter;
		// A newly assigned group starts unselected until SetState is called.
		Unselect();
	}

	public void SetState(FilterEnum value)
	{
		if (value == this.value)
		{
			Select();
		}
		else
		{
			Unselect();
		}
	}

	private void Select()
	{
		multiStateBtn.SetState(1);
	}

	private void Unselect()
	{
		multiStateBtn.SetState(0);
	}

	public void SetWidth(float w)
	{
		layoutElement.preferredWidth = w;
	}
}

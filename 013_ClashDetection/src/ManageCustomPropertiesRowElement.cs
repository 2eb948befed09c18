/*
 * Displays one table row with three text cells, a row button, a checkbox and a right-click area,
 * whose events are re-raised as plain actions for the presenter. Selection drives both buttons to
 * state 1 or 0, and column widths are applied by index to the category, property and type cells.
 */
using System;
using UnityEngine;
using ui6;
using UnityEngine.UI;

public class ManageCustomPropertiesRowElement : BaseView5
{
	public event Action OnClick;
	public event Action OnRightClick;
	public event Action OnCheckboxClicked;

	[SerializeField] private Text Category;
	[SerializeField] private Text Property;
	[SerializeField] private Text Type;

	[SerializeField] private RightClickArea rightClickArea;
	[SerializeField] private MultiStateButton6 stateButton;
	[SerializeField] private MultiStateButton6 checkbox;

	[SerializeField] private LayoutElement CategoryColumn;
	[SerializeField] private LayoutElement PropertyColumn;
	[SerializeField] private LayoutElement TypeColumn;
	private LayoutElement[] columns;

	private void Awake()
	{
		columns = new LayoutElement[] { CategoryColumn, PropertyColumn, TypeColumn };

		// Handlers are null-checked, since a view can raise events while no presenter is
		// subscribed.
		rightClickArea.onRightClick += () => OnRightClick?.Invoke();
		stateButton.OnClick.AddListener(() => OnClick?.Invoke());
		checkbox.OnClick.AddListener(() => OnCheckboxClicked?.Invoke());
	}

	public void SetData(MCPData data)
	{
		Category.text = data.Category;
		Property.text = data.Property;
		Type.text = data.TypeName;
	}

	public void SetIsSelected(bool value)
	{
		checkbox.SetState(value ? 1 : 0);
		stateButton.SetState(value ? 1 : 0);
	}

	public void SetHeight(float h)
	{
		thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, h);
	}

	/// <summary>
	/// Index 0 is category, 1 property and 2 type, matching the header order the controller uses to
	/// build the array.
	/// </summary>
	public void RefreshWidth(float[] widthArray)
	{
		for (int i = 0; i < widthArray.Length; i++)
		{
			columns[i].minWidth = widthArray[i];
		}
	}
}

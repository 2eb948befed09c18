/*
 * Keeps a row's data, selection and column widths whether or not a view is attached, and pushes
 * them into the view when it exists or is refreshed. View events are forwarded as the presenter's
 * own events through the base class subscribe and unsubscribe hooks.
 */
using System;
using ui6;
using UnityEngine;

public class ManageCustomPropertiesRowPresenter : Presenter<ManageCustomPropertiesRowElement>, IDrawableCustomHeight, IFilterable
{
	public MCPData data;
	public bool IsCategory;
	public float height => HelperV5.UIElementHeight;
	public float[] WidthArray { get; private set; }

	public bool IsSelected { get; private set; }

	public event Action OnClick;
	public event Action OnCheckboxClicked;
	public event Action OnRightClick;

	public ManageCustomPropertiesRowPresenter(MCPData data, ManageCustomPropertiesRowElement prefab) : base(prefab)
	{
		this.data = data;
		// A Type of -1 marks a category row.
		IsCategory = data.Type == -1;
	}

	public void SetIsSelected(bool value)
	{
		IsSelected = value;
		if (IsViewExist)
		{
			View.SetIsSelected(value);
		}
	}

	public void SetWidth(float[] widthArray)
	{
		WidthArray = widthArray;
		if (IsViewExist)
		{
			View.RefreshWidth(WidthArray);
		}
	}

	/// <summary>
	/// Reapplies the stored state to a newly attached view. Widths are applied only once set,
	/// because new rows receive widths only after RefreshWidthOfPresentersColumns.
	/// </summary>
	protected override void RefreshView()
	{
		View.SetData(data);
		View.SetIsSelected(IsSelected);
		View.SetHeight(height);
		if (WidthArray != null)
		{
			View.RefreshWidth(WidthArray);
		}
	}

	protected override void SubscribeForView()
	{
		View.OnClick += View_OnClick;
		View.OnRightClick += View_OnRightClick;
		View.OnCheckboxClicked += View_OnCheckboxClick;
	}

	protected override void UnsubscribeFromView()
	{
		View.OnClick -= View_OnClick;
		View.OnRightClick -= View_OnRightClick;
		View.OnCheckboxClicked -= View_OnCheckboxClick;
	}

	private void View_OnClick()
	{
		OnClick?.Invoke();
	}

	private void View_OnRightClick()
	{
		OnRightClick?.Invoke();
	}

	private void View_OnCheckboxClick()
	{
		OnCheckboxClicked?.Invoke();
	}
}

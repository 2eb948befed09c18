/*
 * Holds one license and its selected flag, and re-renders the attached view whenever either
 * changes, rewiring the view's pointer click to this model's Click event.
 */
using System;
using aux;
using ui5;

public class PickLicenseModel : ViewModelBase<PickLicenseView>
{
	public vim.UserInfo.License license;
	
	bool selected;
	
	public event Action Click = ()=>{};


	public PickLicenseModel(vim.UserInfo.License license)
	{
		Refresh(license);
	}

	public void Refresh(vim.UserInfo.License license)
	{
		this.license = license;
		RefreshView();
	}

	public void ToggleSelected(bool select)
	{
		selected = select;
		RefreshView();
	}
	
	/// <summary>
	/// Resetting the view's events before subscribing leaves exactly one click subscription per
	/// refresh.
	/// </summary>
	protected override void RefreshView()
	{
		if(View != null)
		{
			View.ResetEvents();
			View.Refresh(license, selected);

			View.OnPointerClickWasOccurred += (data) =>
				{
					Click?.Invoke();
				};
		}
	}
}

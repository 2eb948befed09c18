using System;
using aux;
using UnityEngine;
using ui5;
using static ralveto.Project;


/// <summary>
/// Holds one team user and its selected flag, and re-renders the attached view on each change.
/// Button clicks are rewired to Click after every refresh.
/// </summary>
public class PickUserModel : ViewModelBase<PickUserView>
{
	public TeamUser user;
	
	bool selected;
	
	public event Action Click = () => { };

	public PickUserModel(TeamUser user)
	{
		Refresh(user);
	}
	
	public void Refresh(TeamUser user)
	{
		this.user = user;
		RefreshView();
	}

	public void ToggleSelected(bool select)
	{
		selected = select;
		RefreshView();
	}

	protected override void RefreshView()
	{
		if(View != null)
		{
			View.ResetEvents();
			View.Refresh(user, selected);
			// Listeners were removed just before this, so exactly one click listener is attached
			// per refresh.
			View.btn.onClick.AddListener(() => { Click(); });
		}
	}
}

/*
 * Shows the Box sign-in state in a profile panel. Repaint fills the email and description fields,
 * and Fetch resets the visual state when login or logout events fire, when the login window
 * returns, or when a logout request answers. Logout asks for confirmation first and shows an
 * in-progress state until the request finishes.
 */
using amazon.lib;
using aux;
using iGUI;
using ui.profile;
using System;

public sealed class BoxProfilePanelController : CommonIntegrationPanelController
{
	public override void Repaint()
	{
		// When logged out, the email title is set to empty.
		this.emailElement.Title = (Box.IsLoggedIn ? Box.UserLogin : string.Empty);
		this.descriptionElement.Title = UserText.BoxDescription;
		base.Repaint();
	}

	protected override void Subscribe()
	{
		Box.OnLoggedIn += this.Fetch;
		Box.OnLoggedOut += this.Fetch;
	}

	protected override void Unsubscribe()
	{
		Box.OnLoggedIn -= this.Fetch;
		Box.OnLoggedOut -= this.Fetch;
	}

	protected override void LoginHandler()
	{
		IntegrationLoginWindow.Instance.LoginToBox(delegate(bool result)
		{
			this.Fetch();
		}, false);
	}

	protected override void LogoutHandler()
	{
		// If already logged out, only the state is resynced and no confirmation is shown.
		if (!Box.IsLoggedIn)
		{
			this.Fetch();
			return;
		}
		// Fetch runs whether or not the logout succeeded, so the panel leaves the in-progress
		// state; a failure is only logged.
		Action<ResultInfo> answer = delegate(ResultInfo info)
		{
			if (!info.IsSucceeded)
			{
				Trace.Error(NetworkHelper.ToMessage(info.res, new object[0]));
			}
			this.Fetch();
		};
		Action<bool> action = delegate(bool approved)
		{
			// Declining the confirmation leaves the state unchanged.
			if (!approved)
			{
				return;
			}
			this.VisualState = CommonIntegrationPanelController.VisualStateEnum.LoggedOutInProgress;
			Box.RequestLoggedOut(answer);
		};
		MessageBoxPopup.Instance.ShowConfirmation(UserText.GetLocalizedString("Are you sure you want to log out from Box?"), action);
	}

	public override void Fetch()
	{
		this.VisualState = (Box.IsLoggedIn ? CommonIntegrationPanelController.VisualStateEnum.LoggedIn : CommonIntegrationPanelController.VisualStateEnum.LoggedOut);
	}
}

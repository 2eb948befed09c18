/*
 * Keeps a profile panel's visual state in step with the Forge login. It resyncs from
 * Forge.IsLoggedIn whenever Forge reports a login or logout. Login goes through the shared login
 * window, and logout asks for confirmation before sending the request.
 */
using System;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.profile
{
	[RequireComponent(typeof(iGUIElement))]
	public sealed class ForgeProfilePanelController : CommonIntegrationPanelController
	{
		public override void Repaint()
		{
			base.Repaint();
			// The login name is shown only while logged in, so no stale name stays on screen after
			// logout.
			emailElement.Title = Forge.IsLoggedIn ? Forge.UserLogin : string.Empty;
			descriptionElement.Title = UserText.ForgeDescription;
		}

		protected override void Subscribe()
		{
			Forge.OnLoggedIn += Fetch;
			Forge.OnLoggedOut += Fetch;
		}

		protected override void Unsubscribe()
		{
			Forge.OnLoggedIn -= Fetch;
			Forge.OnLoggedOut -= Fetch;
		}


		protected override void LoginHandler()
		{
			// The login result is ignored, because Fetch reads the state from Forge again either
			// way.
			IntegrationLoginWindow.Instance.LoginToForge(result => Fetch());
		}

		protected override void LogoutHandler()
		{
			// When already logged out there is nothing to confirm, so only a resync is needed.
			if (!Forge.IsLoggedIn)
			{
				Fetch();
				return;
			}

			Action<ResultInfo> answer = info =>
			{
				if (!info.IsSucceeded)
					Trace.Error(NetworkHelper.ToMessage(info.res));
				Fetch();
			};

			Action<bool> okCallback = approved =>
			{
				if (!approved)
					return;

				// Shows progress until the logout answer arrives; a failed answer is traced and the
				// state resynced.
				VisualState = VisualStateEnum.LoggedOutInProgress;
				Forge.RequestLoggedOut(answer);
			};

			MessageBoxPopup.Instance.ShowConfirmation(
				UserText.GetLocalizedString("Are you sure you want to log out from Autodesk BIM 360?"),
				okCallback);
		}

		public override void Fetch() => VisualState = Forge.IsLoggedIn ? VisualStateEnum.LoggedIn : VisualStateEnum.LoggedOut;
	}
}

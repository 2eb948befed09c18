/*
 * Profile panel for the Procore integration. Fetch derives the visual state from
 * Procore.IsLoggedIn, and login and logout events call Fetch so the panel follows changes made
 * elsewhere. Login opens the login window and refetches on any result. Logout asks for
 * confirmation, shows an in-progress state, then requests logout and refetches when the answer
 * arrives.
 */
using amazon.lib;
using ui.profile;
using aux;
using System;

public sealed class ProcoreProfilePanelController : CommonIntegrationPanelController
{
    public override void Repaint()
    {
        // The email is shown only while logged in.
        emailElement.Title = Procore.IsLoggedIn
            ? Procore.UserLogin
            : string.Empty;

        descriptionElement.Title = UserText.ProcoreDescription;

        base.Repaint();
    }

    protected override void Subscribe()
    {
        Procore.OnLoggedIn += Fetch;
        Procore.OnLoggedOut += Fetch;
    }

    protected override void Unsubscribe()
    {
        // Removes the same two handlers Subscribe adds, so the calls must stay paired.
        Procore.OnLoggedIn -= Fetch;
        Procore.OnLoggedOut -= Fetch;
    }

    protected override void LoginHandler()
    {
        // The result is ignored; Fetch reads the login state directly.
        IntegrationLoginWindow.Instance.LoginToProcore(result => Fetch(), false);
    }

    protected override void LogoutHandler()
    {
        // Already logged out: just resync the state, with no prompt.
        if (!Procore.IsLoggedIn)
        {
            Fetch();
            return;
        }

        // A failure is traced, and Fetch resyncs the state either way.
        Action<ResultInfo> answer = info =>
        {
            if (!info.IsSucceeded)
            {
                Trace.Error(NetworkHelper.ToMessage(info.res));
            }

            Fetch();
        };

        Action<bool> confirmationHandler = approved =>
        {
            if (!approved)
                return;

            // Stays in this state until the answer's Fetch replaces it.
            VisualState = VisualStateEnum.LoggedOutInProgress;
            Procore.RequestLoggedOut(answer);
        };

        MessageBoxPopup.Instance.ShowConfirmation(
            UserText.GetLocalizedString("Are you sure you want to log out from Procore?"),
            confirmationHandler);
    }

    public override void Fetch()
        => VisualState = Procore.IsLoggedIn ? VisualStateEnum.LoggedIn : VisualStateEnum.LoggedOut;
}

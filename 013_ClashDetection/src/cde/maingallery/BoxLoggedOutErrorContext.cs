/*
 * Error context for a signed-out Box session; its action button opens the Box login window instead
 * of retrying directly.
 */
using amazon.lib;
using ui.profile;
using aux;
using System;

namespace cde.maingallery
{
    public class BoxLoggedOutErrorContext : BaseErrorContext
    {
        public BoxLoggedOutErrorContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null) : base(headerPresenter, pathSource) { }

        protected override string GetActionBtnMessage()
        {
            return UserText.LogInTitle;
        }

        protected override string GetErrorMessage()
        {
            return BoxHelper.NotLoggedInText;
        }

        public override void HandleActionRequested()
        {
            // A retry is requested only when the login finished signed in; a cancelled or failed
            // login leaves the error shown.
            Action<bool> onLoginFinish = (isLoggedIn) =>
            {
                if (isLoggedIn)
                    CallRetry();
            };

            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onLoginFinish, true);
        }
    }
}

/*
 * Error context shown when the Procore session is missing. It shows the not-logged-in text with a
 * log-in button, and a successful log-in started from that button triggers a retry.
 */
using amazon.lib;
using ui.profile;
using aux;
using cde.util;
using System;

namespace cde.maingallery
{
   public class ProcoreLoggedOutErrorContext : BaseErrorContext
   {
      public ProcoreLoggedOutErrorContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null) :
     base (headerPresenter, pathSource)
      {
      }

      protected override string GetActionBtnMessage()
      {
         return UserText.LogInTitle;
      }
      protected override string GetErrorMessage()
      {
         return ProcoreHelper.NotLoggedInText;
      }

      public override void HandleActionRequested()
      {
         // A false result does nothing; only true calls CallRetry.
         Action<bool> listener = (bool isLoggedIn) => { if (isLoggedIn) CallRetry(); };
         Singleton<IntegrationLoginWindow>.Instance.LoginToProcore(listener, true);
      }
   }
}

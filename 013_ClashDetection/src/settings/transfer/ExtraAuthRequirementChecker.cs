/*
 * Refreshes the user's licenses, then reports through the callback whether extra authentication is
 * needed, reading LicensesHelper whether the refresh succeeded or failed. Cancel only drops the
 * callback, so a later result is discarded.
 */
using System;
using static amazon.lib.RevisionControl;
using UnityEngine;
using loader;
using amazon.lib;
using licenses;

namespace settings.transfer {
	public class ExtraAuthRequirementChecker : ICancelable {

		private Action<bool> callback = null;

		public ExtraAuthRequirementChecker(Action<bool> callback) {
			this.callback = callback;

			RequestUpdateUserLicenses(HandleRequestDone);
		}

		private void HandleRequestDone(ResultInfo resultInfo) {
			if (resultInfo.IsOk) {
				Debug.Log("RequestUpdateUserLicenses SUCCESSFULLY ended");
			} else {
				Debug.Log("RequestUpdateUserLicenses FAILED, result: " + resultInfo.ToString());
			}
			
			bool result = LicensesHelper.DoesAuthenticationNeed;
			callback?.Invoke(result);
		}

		public void Cancel() {
			callback = null;
		}
	}
}

/*
 * Shows a three-choice warning popup about confusing logical operators and reports the choice
 * through the stored callback: true to regroup, false to skip. The third choice also saves a
 * preference that turns Enabled off. This class only stores the preference; callers read Enabled
 * to decide whether to show the popup.
 */
using aux;
using System;

namespace FindItems
{
	public class ConfusingLogicalsWarning
	{
		private const string PrefsKey = "FindObjects_WarnAboutConfusingLogicals";

		private Action<bool> callback;
		
		public bool Enabled
		{
			get
			{
				// A missing key defaults to 1, so the warning counts as on until the user picks
				// the don't-show-again choice.
				int storedValue = UnityEngine.PlayerPrefs.GetInt(PrefsKey, 1);
				return storedValue > 0;
			}
			private set
			{
				UnityEngine.PlayerPrefs.SetInt(PrefsKey, value ? 1 : 0);
			}
		}

		public void Show(Action<bool> shouldRegroupCallback)
		{
			callback = shouldRegroupCallback;

			var viewParams = new @async.InterruptionViewParams {
				iconType = @async.IconTypeEnum.Warning,
				DecisionTitle1 = UserText.FI_ConfusingLogicals_GroupORConditions,
				DecisionTitle2 = UserText.FI_ConfusingLogicals_Skip,
				DecisionTitle3 = UserText.FI_ConfusingLogicals_SkipDontShowAgain,
				DecisionReaction1 = CallRegroup,
				DecisionReaction2 = CallSkip,
				DecisionReaction3 = CallSkipDisable,
			};

			MessageBoxPopup.Instance.ShowMessage(UserText.FI_ConfusingLogicals_Message, viewParams);
		}

		private void CallRegroup()
		{
			Enabled = true;
			callback?.Invoke(true);
		}

		private void CallSkip()
		{
			Enabled = true;
			callback?.Invoke(false);
		}

		private void CallSkipDisable()
		{
			Enabled = false;
			callback?.Invoke(false);
		}
	}
}

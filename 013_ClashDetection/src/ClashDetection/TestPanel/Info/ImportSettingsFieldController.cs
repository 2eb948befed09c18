/*
 * Provides the button that imports settings into one or several clash tests. The button is shown
 * and enabled only when the access checker is null or returns true. A click opens the
 * ImportClashTestSettings popup for the held tests, and only a Done result applies the imported
 * settings to all of them through ClashTestsManager. SetView subscribes to the click and
 * ReleaseView unsubscribes, so a released controller no longer opens the popup.
 */
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;

namespace ClashDetection.TestPanel.Info
{
	public class ImportSettingsFieldController : BaseFieldController<SingleButtonInfo.RefreshData, SingleButtonInfo>
	{
		private List<ClashTestDataWrapper> clashTests;
		private System.Func<bool> accessChecker;

		/// <summary>
		/// Wraps a single test in a one-element list so both constructors feed the same list-based
		/// import path.
		/// </summary>
		public ImportSettingsFieldController(ClashTestDataWrapper clashTest, System.Func<bool> accessChecker) 
		{
			// Single clash test
			clashTests = new List<ClashTestDataWrapper>() { clashTest };
			this.accessChecker = accessChecker;
		}

		public ImportSettingsFieldController(List<ClashTestDataWrapper> clashTests, System.Func<bool> accessChecker)
		{
			// Multiple clash tests
			this.clashTests = clashTests;
			this.accessChecker = accessChecker;
		}

		protected override SingleButtonInfo GetView(ClashTestSettingsPanel view)
		{
			return view.importSettingsInfo;
		}

		public override void SetView(ClashTestSettingsPanel view)
		{
			base.SetView(view);
			this.view.OnButtonClick += View_OnButtonClick;
		}

		/// <summary>
		/// Hides the field and detaches the click handler before the base class releases the view.
		/// </summary>
		public override void ReleaseView() 
		{
			view.Visible = false;
			view.OnButtonClick -= View_OnButtonClick;
			base.ReleaseView();
		}

		protected override SingleButtonInfo.RefreshData GetViewData()
		{
			// A null checker counts as granted access; visibility and interactivity always share
			// this one flag.
			bool test = accessChecker == null || accessChecker();
			return new SingleButtonInfo.RefreshData()
			{
				isVisible = test,
				isInteractable = test,
			};
		}

		private void View_OnButtonClick()
		{
			ImportClashTestSettings.Instance.Open(clashTests, ImportSettingsPopup_OnDone);
		}

		private void ImportSettingsPopup_OnDone(ImportClashTestSettings.Result result)
		{
			// Any other result type leaves the clash tests untouched.
			if (result.Type == ImportClashTestSettings.eResulType.Done)
			{
				ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(clashTests, result);
			}
		}
	}
}

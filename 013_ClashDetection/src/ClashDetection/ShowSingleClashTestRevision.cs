/*
 * Opens the single-test revision screen through the features state machine. Open stores the test
 * and switches state, and the state-change handler opens the controller when this state is entered
 * and closes it when the state is left. Switching to a message box or modal box neither shows nor
 * hides the screen, and IsActive stops a repeated show from reopening it.
 */
using application.logic;
using aux;
using ClashDetection.TestPanel;

namespace ClashDetection
{
	public class ShowSingleClashTestRevision
	{
		private ClashTestDataWrapper clashTest;
		
		private ClashTestRevisionSingleController controller => Singleton<ClashTestRevisionSingleController>.Instance;

		private ScreensEnum thisState = ScreensEnum.CLASH_TEST_REVISION_SINGLE;

		public ShowSingleClashTestRevision()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += FeaturesController_CurrentStateChangedHandler;
		}
		
		public void Open(ClashTestDataWrapper clashTest)
		{
			this.clashTest = clashTest;
			Singleton<FeaturesController>.Instance.ChangeCurrentState(thisState);
		}

		private void FeaturesController_CurrentStateChangedHandler(ScreensEnum old, ScreensEnum now)
		{
			if (now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX)
				return;

			if (now == thisState)
			{
				Show();
			}
			else if (old == thisState)
			{
				Hide();
			}
		}

		private void Show()
		{
			if (!controller.IsActive)
				controller.Open(clashTest, ControllerCloseRequestHandler);
		}

		/// <summary>
		/// Only reverts the state; closing the controller is left to Hide, which runs when the
		/// state-change handler reports this state as the old one.
		/// </summary>
		private void ControllerCloseRequestHandler()
		{
			if (Singleton<FeaturesController>.Instance.CurrentState == thisState) 
				Singleton<FeaturesController>.Instance.RevertState();
		}
		
		private void Hide()
		{
			controller.Close();
			
			// The check stops a second revert when Hide was itself triggered by leaving this
			// state.
			if (Singleton<FeaturesController>.Instance.CurrentState == thisState) 
				Singleton<FeaturesController>.Instance.RevertState();
		}
	}
}

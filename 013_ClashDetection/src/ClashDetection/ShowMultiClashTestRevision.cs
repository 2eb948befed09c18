/*
 * Opens the multi-test revision screen through the features state machine. Open stores the tests
 * and switches state; the state-change handler then opens the controller when this state is
 * entered and closes it when the state is left. Message-box and modal-box states are ignored in
 * both directions.
 */
using System.Collections.Generic;
using application.logic;
using aux;
using ClashDetection.TestPanel;

namespace ClashDetection
{
	public class ShowMultiClashTestRevision
	{
		private List<ClashTestDataWrapper> clashTest;
		
		private ClashTestsRevisionsMultiController controller => Singleton<ClashTestsRevisionsMultiController>.Instance;

		private ScreensEnum thisState = ScreensEnum.CLASH_TEST_REVISION_MULTI;

		public ShowMultiClashTestRevision()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += FeaturesController_CurrentStateChangedHandler;
		}
		
		public void Open(List<ClashTestDataWrapper> clashTest)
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
			// IsActive keeps a repeated show from reopening the screen; a close request from the
			// controller goes straight to Hide.
			if (!controller.IsActive)
				controller.Open(clashTest, Hide);
		}
		
		private void Hide()
		{
			controller.Close();
			
			// Reverts only if this screen is still the current state, so a hide caused by leaving
			// the state does not revert a second time.
			if (Singleton<FeaturesController>.Instance.CurrentState == thisState) 
				Singleton<FeaturesController>.Instance.RevertState();
		}
	}
}

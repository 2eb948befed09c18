/*
 * Opens or closes the import-settings screen singleton as FeaturesController changes state. It
 * also keeps popup transitions from this screen out of the history check. Both handlers are
 * subscribed in the constructor.
 */
using application.logic;
using aux;

namespace settings.transfer.import
{
	public class ImportSettingsScreenLogic
	{
		private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;

		private ImportSettingsScreen view => Singleton<ImportSettingsScreen>.Instance;
		private bool isViewExist => Singleton<ImportSettingsScreen>.IsInstantiated();

		public ImportSettingsScreenLogic()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
		}

		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Message and modal boxes show over the screen, so they leave it as it is.
			if (to == ScreensEnum.MEASSAGE_BOX)
				return;

			if (to == ScreensEnum.MODAL_BOX)
				return;

			var isViewAlreadyOpened = isViewExist && view.IsMinimized == false;
			var needOpenView = to == ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;

			// Enter or Exit runs only when the wanted state differs from the current one, so
			// repeated transitions do not reopen the screen.
			if (needOpenView != isViewAlreadyOpened)
			{
				if (needOpenView)
				{
					view.Enter();
				}
				else
				{
					view.Exit();
				}
			}
		}

		private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
		{
			if (from != ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN)
				return true;

			// This range check relies on the popup values lying next to each other in the enum,
			// from POPUP_CLOSE to POPUP_SIZE_CONFIRMATION.
			var isPopup = to >= ScreensEnum.POPUP_CLOSE && to <= ScreensEnum.POPUP_SIZE_CONFIRMATION;
			if (isPopup)
				return false;

			return true;
		}
	}
}

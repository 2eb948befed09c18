/*
 * Holds only a constant naming the import-settings screen and does nothing with it.
 */
using UnityEngine;
using UnityEngine.UI;
using Input2 = input2.Input2;
using ScreensEnum = application.logic.ScreensEnum;

namespace settings.transfer.import
{
	public class ImportSettingsScreenBehaviourController
	{
		private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
	}
}

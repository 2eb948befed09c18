/*
 * Opens the sheet with the given UUID with forced reload, waits one second, and fails unless the
 * documents gallery is visible with a message box as the current screen.
 */
using System.Collections;
using System.Collections.Generic;
using application.logic;
using aux;
using ui5;
using UnityEngine;
using static ralveto.Project;

public class TestOpenBrokenSheet : TestBase
{
	private string sheetUUID;

	public TestOpenBrokenSheet(string sheetUUID)
	{
		this.sheetUUID = sheetUUID;
	}

	protected override IEnumerator InnerRun()
	{
		SheetOpenData so = new SheetOpenData(sheetUUID, SheetOpenData.Mode.NORMAL, true);
		so.forceReload = true;
		LSingleton<SheetFullscreenLogic>.Instance.Open(so);
		yield return new WaitForSeconds(1f);
		if (!InDocumentsModeWithWarningMessage)
		{
			CallFinish(TestResult.FAIL);
		}
	}

	private void OnLoadFinished()
	{
		CallFinish(TestResult.FAIL);
	}

	/// <summary>
	/// Also polled by TestOpenAllSheetsView to end its per-sheet wait early.
	/// </summary>
	public static bool InDocumentsModeWithWarningMessage => Singleton<DocumentsGallery>.Instance.IsVisible && Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX;
}

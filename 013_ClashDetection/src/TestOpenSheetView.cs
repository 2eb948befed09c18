/*
 * Opens a sheet by UUID with forced reload; the load callback reports OK, and FAIL is reported
 * once five seconds pass.
 */
using System.Collections;
using aux;
using UnityEngine;

public class TestOpenSheetView : TestBase
{
    private string sheetUUID;

	public TestOpenSheetView(string sheetUUID)
    {
        this.sheetUUID = sheetUUID;
    }

    protected override IEnumerator InnerRun()
    {
		SheetOpenData so = new SheetOpenData(this.sheetUUID, SheetOpenData.Mode.NORMAL, true);
		so.forceReload = true;
		// OnLoadFinished is the only path to an OK result.
		so.whenSheetLoadedArg = OnLoadFinished;
        LSingleton<SheetFullscreenLogic>.Instance.Open(so);
        yield return new WaitForSeconds(5);
		CallFinish(TestResult.FAIL);
    }

    private void OnLoadFinished()
    {
        CallFinish(TestResult.OK);
    }
}

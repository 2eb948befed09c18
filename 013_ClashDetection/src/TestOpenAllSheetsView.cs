/*
 * Opens every sheet in turn with forced reload, counts those that never signal loaded, and then
 * checks the fullscreen sheet history. History is cleared first so its count reflects only this
 * run, and the test requires at least one broken sheet before comparing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using ui5;
using static ralveto.Project;

public class TestOpenAllSheetsView : TestBase
{

    protected override IEnumerator InnerRun()
    {
        yield return null;
        List<Sheet> sheets = SheetsHelper.GetSheets();
        List<Sheet> brokenSheets = new List<Sheet>();
        ISheetLogicTest testSheet = LSingleton<SheetFullscreenLogic>.Instance;
        testSheet.ClearHistory();
        foreach (Sheet sheet in sheets)
        {
            bool sheetOpened = false;
            Debug.Log($"open sheet {sheet.GetFullName()}");
            var so = new SheetOpenData(sheet.UUID, SheetOpenData.Mode.NORMAL, true);
            so.forceReload = true;
            so.whenSheetLoadedArg = () => sheetOpened = true;
            LSingleton<SheetFullscreenLogic>.Instance.Open(so);
            // Each sheet gets up to 2.5 seconds; the wait ends early on the load callback or when
            // the documents gallery shows its message box, the state TestOpenBrokenSheet treats as
            // a broken sheet.
            float timeLeft = 2.5f;
            while (sheetOpened == false && TestOpenBrokenSheet.InDocumentsModeWithWarningMessage == false && timeLeft > 0f)
            {
                timeLeft -= Time.deltaTime;
                yield return null;
            }
            if (sheetOpened == false)
            {
                brokenSheets.Add(sheet);
                Debug.LogError($"sheet load failed: {sheet.GetFullName()}");
                yield return null;
            }
            else
            {
                Debug.Log($"sheet opened{sheet.GetFullName()}");
                yield return null;
            }
        }
        if (brokenSheets.Count == 0)
        {
            Debug.LogError("need broken sheets for the test");
            CallFinish(TestResult.FAIL);
            yield break;
        }
        int cnt = testSheet.GetHistoryStackCount();
        Debug.LogError($"history stack {cnt} vs {sheets.Count} - {brokenSheets.Count}");
        // Only loaded sheets should enter history: with 10 sheets and 2 broken, the stack must
        // hold 8.
        if (cnt != (sheets.Count - brokenSheets.Count))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
        Debug.Log($"history stack match");
    }
}

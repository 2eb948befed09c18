/*
 * Runs TestOpenSheetView for the inspector-set UUID; ticking setCurrentOrRandomSheetUUID fills
 * that UUID on the next Update and then clears the flag.
 */
using System.Linq;
using System.Collections.Generic;
using aux;
using UnityEngine;


public class TestOpenSheetView_Container : TestMonoContainer
{
    [SerializeField]
    private string sheetUUID;

    [SerializeField]
    private bool setCurrentOrRandomSheetUUID;

    protected override void Update()
    {
        base.Update();
        if (setCurrentOrRandomSheetUUID)
        {
            setCurrentOrRandomSheetUUID = false;
            GetAnyUUID();
        }
    }

    protected override ITest CreateTest()
    {
        return new TestOpenSheetView(sheetUUID);
    }

    private void GetAnyUUID()
    {
		if (!Application.isPlaying)
		{
			return;
		}
        // A sheet already open in fullscreen takes priority over a random pick.
        ralveto.Project.Sheet currentSheet = LSingleton<SheetFullscreenLogic>.Instance.sheetDocument;
        if (currentSheet != null)
        {
            sheetUUID = currentSheet.UUID;
            return;
        }
        List<ralveto.Project.Sheet> sheets = SheetsHelper.GetSheets();
        if (sheets.Any())
        {
            // Random.Range with ints excludes the upper bound, so the index is 0 to Count-1; the
            // Any() check keeps it off an empty list.
            sheetUUID = sheets[UnityEngine.Random.Range(0, sheets.Count)].UUID;
        }
    }
}

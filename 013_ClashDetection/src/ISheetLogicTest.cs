/*
 * Test hooks for sheet logic: clear and count the history, simulate a markup click, and read the
 * current markups.
 */
using UnityEngine;

public interface ISheetLogicTest
{
    void ClearHistory();
    int GetHistoryStackCount();
    void SimulateMarkupClick(MarkerComponent issue);
    SheetModeBase.SheetMarkupsData GetCurrentMarkupsOnSheet();
}

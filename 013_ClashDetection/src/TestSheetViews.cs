/*
 * Drives one sheet through a scripted sequence of 2D display changes and checks, after each, which
 * layers and whether the issue tracker are visible. It opens the sheet, cycles the filter mode
 * through NONE, PINS and MARKUPS, clicks a known markup to open the tracker, clears the selection,
 * repeats the cycle with the tracker expected open, then clicks a second marker, switches the
 * tracker to 2D mode and closes it. Each step changes state, waits delta seconds, then compares
 * through CheckSheetViewState and reports FAIL on a mismatch.
 */
using System.Collections;
using aux;
using UnityEngine;


public class TestSheetViews : TestBase
{
	private string sheetUUID;
	private string issue2dFomSheetGuid;
	private string otherIssue2dFomSheetGuid;

    /// <summary>
    /// Settle time in seconds between each action and its check.
    /// </summary>
    private float delta = 0.2f;

	public TestSheetViews(string sheetUUID, string issue2dFomSheetGuid, string otherIssue2dFomSheetGuid)
	{
		this.sheetUUID = sheetUUID;
		this.issue2dFomSheetGuid = issue2dFomSheetGuid;
		this.otherIssue2dFomSheetGuid = otherIssue2dFomSheetGuid;
	}

	protected override IEnumerator InnerRun()
	{
		yield return OpenSheetWithTimer(sheetUUID, null, Vector2.zero, true, SheetOpenData.Mode.NORMAL);

		bool issueTrackerShouldBeVisible = false;

		yield return TestModeNone(issueTrackerShouldBeVisible);

		yield return TestModePins(issueTrackerShouldBeVisible);

		yield return TestModeMarkups(issueTrackerShouldBeVisible);

		yield return SimulateMarkupClick();

		yield return SimulateNoMarkerSelect();

		// The markup click opened the tracker and clearing the selection kept it open, so the
		// second filter cycle expects it visible.
		issueTrackerShouldBeVisible = true;

		yield return TestModeNone(issueTrackerShouldBeVisible);

		yield return TestModePins(issueTrackerShouldBeVisible);

		yield return TestModeMarkups(issueTrackerShouldBeVisible);

		yield return SimulateOtherMarkerClickFromList();

		yield return Simulate2DIssueTrackerMode();

		yield return Simulate2DClick();
	}

	private IEnumerator TestModeNone(bool withIssueTracker)
	{
		settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.NONE;
		yield return new WaitForSeconds(delta);
		// NONE shows links and viewports but neither pins nor markups.
		if (!CheckSheetViewState(withIssueTracker, true, true, false, false))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator TestModePins(bool withIssueTracker)
	{
		settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.PINS;
		yield return new WaitForSeconds(delta);
		// PINS adds pins to the layers shown in NONE.
		if (!CheckSheetViewState(withIssueTracker, true, true, true, false))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator TestModeMarkups(bool withIssueTracker)
	{
		settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.MARKUPS;
		yield return new WaitForSeconds(delta);
		// MARKUPS hides links, viewports and pins and shows only markups.
		if (!CheckSheetViewState(withIssueTracker, false, false, false, true))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator SimulateMarkupClick()
	{
        // Markers are matched by GUID string; if the configured issue is not on this sheet, the
        // test fails before clicking.
        MarkerComponent issue2d = markers2.markers.Find(mrk => mrk.data.GUID.ToString() == issue2dFomSheetGuid);
        if (issue2d == null)
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
        ((ISheetLogicTest)sheetLogic).SimulateMarkupClick(issue2d);
		yield return new WaitForSeconds(delta);
		if (IssueTrackerScreen.issueModes.current != ToggleIssueModes.Mode.ModeMarkup || !CheckSheetViewState(true, false, false, false, true))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator SimulateOtherMarkerClickFromList()
	{
		// Captured so the check can confirm the click stayed on the same sheet instead of
		// navigating away.
		ralveto.Project.Sheet sheetDoc = sheetLogic.sheetDocument;
        MarkerComponent otherSheet = markers2.markers.Find(mrk => mrk.data.GUID.ToString() == otherIssue2dFomSheetGuid);
        if(otherSheet == null)
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
        markers2.MarkerClicked(new Markers2.IssueClick(otherSheet, false), null);
		yield return new WaitForSeconds(delta);
		if (IssueTrackerScreen.issueModes.current != ToggleIssueModes.Mode.ModeMarkup || sheetLogic.sheetDocument.UUID != sheetDoc.UUID || !CheckSheetViewState(true, false, false, false, true))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator SimulateNoMarkerSelect()
	{
		markersList.ClearSelectedMarker();
		yield return new WaitForSeconds(delta);
		// With no marker selected the tracker stays visible but its issue-mode toggle must be
		// hidden.
		if (IssueTrackerScreen.issueModes.Visible || !CheckSheetViewState(true, false, false, false, true))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator Simulate2DIssueTrackerMode()
	{
		ralveto.Project.Sheet sheetDoc = sheetLogic.sheetDocument;
		issueTracker.currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.Mode2D);
		yield return new WaitForSeconds(delta);
		// 2D mode brings back links, viewports and pins and hides markups, still on the same
		// sheet.
		if (IssueTrackerScreen.issueModes.current != ToggleIssueModes.Mode.Mode2D || sheetLogic.sheetDocument.UUID != sheetDoc.UUID || !CheckSheetViewState(true, true, true, true, false))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	private IEnumerator Simulate2DClick()
	{
		issueTracker.CallCloseOnHandler();
		yield return new WaitForSeconds(delta);
		// After closing the tracker only markups remain visible.
		if (!CheckSheetViewState(false, false, false, false, true))
		{
			CallFinish(TestResult.FAIL);
			yield break;
		}
	}

	/// <summary>
	/// True only when all five flags match exactly, in the order tracker, links, viewports, pins,
	/// markups.
	/// </summary>
	private bool CheckSheetViewState(bool issueTrackerVisible, bool links, bool viewports, bool pins, bool markups)
	{
		ISheetViewTest sheetView = aux.Singleton<SheetFullViewScreen>.Instance;
		return 
			issueTracker.Visible == issueTrackerVisible 
			&& sheetView.IsLinksVisible == links 
			&& sheetView.IsViewportsVisible == viewports 
			&& sheetView.IsPinsVisible == pins 
			&& sheetView.IsMarkupsVisible == markups;
	}
}

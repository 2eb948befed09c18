/*
 * Builds the sheet view test either from the TestSheetData asset or, with runForAllSheets, for
 * every suitable sheet in the project.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;

public class TestSheetViews_Container : TestMonoContainer
{
	[SerializeField]
	private TestSheetData data;
	[SerializeField]
	private bool runForAllSheets;

	protected override ITest CreateTest()
	{
		if (runForAllSheets)
		{
			List<Sheet> sheets = SheetsHelper.GetSheets();
			List<ITest> tests = new List<ITest>();
			foreach (Sheet sheet in sheets)
			{
				List<IssueSheetCache.MarkerCreateData> issuesOnSheet = TestHelper.Get2dIssues(sheet);
				// Each test needs two 2D issues, so sheets with fewer are skipped; the first two
				// issues supply the marker GUIDs.
				if (issuesOnSheet.Count >= 2)
				{
					tests.Add(new TestSheetViews(sheet.UUID, issuesOnSheet[0].marker.data.GUID.ToString(), issuesOnSheet[1].marker.data.GUID.ToString()));
				}
			}
			UnityEngine.Debug.LogFormat("created {0} tests", new object[] { tests.Count });
			return new MultiTest(tests);
		}
		return new TestSheetViews(data.normalSheetUUID, data.issue2dOnNormalSheet, data.issue2dOnNormalSheet2);
	}
}

/*
 * Play-mode test that edits an issue's markups twice, first in normal 2D mode and again while
 * another issue is current in the issue tracker, and checks each time that the visible markup
 * count changes by exactly the amount added or removed. The container picks the first sheet with
 * at least two 2D issues, or returns null if none has them.
 */
using aux;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using static vim.Marker;

public class TestEditNotCurrentMarkup : TestBase
{
    private string sheetUUID;
    private Texture2D testSnapshot;
    
    public TestEditNotCurrentMarkup(string sheetUUID, Texture2D testSnapshot)
    {
        this.sheetUUID = sheetUUID;
        this.testSnapshot = testSnapshot;
    }

    /// <summary>
    /// Before any edit, the tracker must be hidden and the sheet must show at least two opaque
    /// markups and no transparent ones.
    /// </summary>
    protected override IEnumerator InnerRun()
    {
        yield return OpenSheetWithTimer(sheetUUID);
        yield return ShowAllIssuessAndWaitToApply();

        settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.MARKUPS;

        if (issueTracker.Visible)
        {
            CallFinish(TestResult.FAIL);
        }

        yield return null;

        var curMarkups = sheetLogicTest.GetCurrentMarkupsOnSheet();
        if (curMarkups == null || !curMarkups.IsVisible || curMarkups.transparentMarkups.Count > 0)
        {
            CallFinish(TestResult.FAIL);
        }
        
        if (curMarkups.opaqueMarkups.Count < 2)
        {
            CallFinish(TestResult.FAIL);
        }

        var issue1 = curMarkups.opaqueMarkups[0].marker;
        var issue2 = curMarkups.opaqueMarkups[1].marker;
        yield return null;
        Debug.Log("test change issue in normal 2d mode");
        yield return TestChangeIssueMarkup(issue1);

        // Clicking the second issue should open the tracker in markup mode with issue2 current, so
        // the next edit of issue1 targets a non-current issue, with ShowOtherMarkupsInIT turned
        // on.
        sheetLogicTest.SimulateMarkupClick(issue2);
        settings.ShowOtherMarkupsInIT.Value = true;
        yield return null;

        if (!issueTracker.Visible || !sheetLogic.IsVisible || IssueTrackerScreen.issueModes.current != ToggleIssueModes.Mode.ModeMarkup)
        {
            CallFinish(TestResult.FAIL);
        }

        Debug.Log("test change issue in issue traker 2d mode");
        yield return TestChangeIssueMarkup(issue1);
    }

    /// <summary>
    /// Waits three frames after resetting the filters so they can apply.
    /// </summary>
    private IEnumerator ShowAllIssuessAndWaitToApply()
    {
        IssueFiltersPanel.Instance.ResetToALLIssues();
        yield return null;
        yield return null;
        yield return null;
    }

    /// <summary>
    /// With more than two markups the last one is removed (3 becomes 2, diff -1); otherwise a
    /// random arrow is added (2 becomes 3, diff 1). After one frame, the visible count must have
    /// changed by diff.
    /// </summary>
    private IEnumerator TestChangeIssueMarkup(MarkerComponent issue)
    {
        int prevMarkupsCount = sheetViewTest.GetVisibleMarkupsCount;

        var markupsListForTest = new List<Markup>(issue.data.Markups);
        int diff = 0;
        if (markupsListForTest.Count > 2)
        {
            Debug.Log("remove one markup");
            markupsListForTest.RemoveAt(markupsListForTest.Count - 1);
            diff = -1;
        }
        else
        {
            Debug.Log("add one markup");
            markupsListForTest.Add(CreateArrowMarkup());
            diff = 1;
        }

        Markers2.SendMarkup(issue.data, markupsListForTest, default(global::issue.TextureInfo?), new SnapshotAndPreview(testSnapshot, false, false));

        api.Change(issue.data, SMarkerOperation.Src.Regular, false);

        yield return null;

        if ((sheetViewTest.GetVisibleMarkupsCount - prevMarkupsCount) != diff)
        {
            CallFinish(TestResult.FAIL);
        }
    }

    /// <summary>
    /// The arrow starts at a random point in the unit square and ends 0.1 higher in y; fill, rect,
    /// text and polyline are left null.
    /// </summary>
    private Markup CreateArrowMarkup()
    {
        float x = Random.Range(0f, 1f);
        float y = Random.Range(0f, 1f);
        MarkupArrow arrow = new MarkupArrow(TypeHelper.ToMrkrV2(new UnityEngine.Vector2(x, y)), TypeHelper.ToMrkrV2(new UnityEngine.Vector2(x, y + 0.1f)), 1.0f, 0, 3);
        MarkupStroke stroke = new MarkupStroke(1, 0.002f, 1);
        MarkupFill fill = null;
        MarkupRect outerRect = null;
        MarkupText text = null;
        List<vim.Marker.Vector2> polyline = null;
        return new Markup(MarkupType.Arrow, outerRect, fill, stroke, text, arrow, polyline, false);
    }
}

public class TestEditNotCurrentMarkup_Container : TestMonoContainer
{
    [SerializeField] private Texture2D testSnapshot;

    protected override ITest CreateTest()
    {
        var sheets = SheetsHelper.GetSheets();
        foreach (var sheet in sheets)
        {
            var issues = TestHelper.Get2dIssues(sheet);
            if (issues.Count >= 2)
            {
                return new TestEditNotCurrentMarkup(sheet.UUID, testSnapshot);
            }
        }
        return null;
    }
}

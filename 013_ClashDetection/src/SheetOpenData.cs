/*
 * Describes how a sheet should be opened: its UUID, the mode, an optional issue and position,
 * reload and animation flags, and per-mode extras for the issue tracker and stamp modes.
 */
using System;
using UnityEngine;

public class SheetOpenData
{
    public enum Mode
    {
        NORMAL,
        ISSUE_TRACKER,
        STAMPS
    }


    public string sheetUUID;
    public MarkerComponent issue;
    public bool forceFilter;

    public Rect? Rect { get; private set; }


    public Mode mode;

    public bool forceReload;

    public bool animatePositionWithCurrentZoom = true;

    // action to execute when sheet loaded
    public Action whenSheetLoadedArg;

    public SheetOpenData_IssueTrackerMode issueTrakerOpenData;
    public SheetOpenData_StampMode stampOpenData;


    public SheetOpenData(string sheetUUID, Mode mode)
    {
        this.sheetUUID = sheetUUID;
        this.mode = mode;
    }

    public SheetOpenData(string sheetUUID, Mode mode, bool forceFilter)
        : this(sheetUUID, mode)
    {
        this.forceFilter = forceFilter;
    }

    public void SetPosition(Vector2? pos)
    {
        // A point is stored as a zero-size rectangle at that point, so readers use Rect for both
        // forms. Null clears it.
        if (pos == null)
            Rect = null;
        else
            Rect = new Rect(pos.Value, Vector2.zero);
    }

    public void SetPosition(Rect? rect)
    {
        Rect = rect;
    }
}


public class SheetOpenData_IssueTrackerMode
{
    /// <summary>
    /// Null means the issue tracker opens without forcing a sub-mode.
    /// </summary>
    public ToggleIssueModes.Mode? issueTrackerMode;

    public SheetOpenData_IssueTrackerMode() { }

    public SheetOpenData_IssueTrackerMode(ToggleIssueModes.Mode mode)
    {
        this.issueTrackerMode = mode;
    }
}

public class SheetOpenData_StampMode
{
    public MarkerComponent stampIssue { get; private set; }
    public IAttachId attachIdToSelect;
    public ChatMessageController.Data? chatInputData;


    public SheetOpenData_StampMode(MarkerComponent stampIssue)
    {
        // Only a 2D stamp is kept. Null or any other issue leaves stampIssue null.
        if (stampIssue != null && StampsHelper.IsStamp2D(stampIssue.selectedData))
            this.stampIssue = stampIssue;
    }

}

/*
 * Writes clash-detection results to an Excel workbook with the EPPlus library in three calls.
 * StartToExcel fixes the target file, AppendData may run any number of times to buffer tests,
 * groups and clashes, and FinalizeExport builds and saves the workbook. FinalizeExport makes one
 * GroupStat per group, keyed by group Guid. The clash sheet fills those stats as it writes each
 * clash row, and only then is the group sheet written from them. The buffered lists and the target
 * file are instance state shared by all three calls, so StartToExcel must run before
 * FinalizeExport.
 */
using amazon.lib;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using vim;
using Void = amazon.lib.Void;

namespace BribeRo
{
    internal class ExcelExporter: IExportSupporter
    {
        private const int TitleColumn = 1;
        private const string ExcelFormat_Text = "@";

        /// <summary>
        /// Set only by StartToExcel; FinalizeExport opens the package on it, so it stays null if
        /// StartToExcel was never called or failed.
        /// </summary>
        private FileInfo TargetFile;
        /// <summary>
        /// Clears the way for a new workbook: an existing file at the path is deleted up front, so
        /// the package later starts from an empty file. Any failure is logged and returned as an
        /// Error status carrying the full exception text.
        /// </summary>
        public ExportProtocolResponse StartToExcel(StartArgs request)
        {
            try
            {
                FileInfo f = new FileInfo(request.Path);
                if (f.Exists)
                {
                    f.Delete();
                    // A fresh FileInfo is made after Delete so the stored object reflects the
                    // file's new, absent state rather than the state cached before deletion.
                    f = new FileInfo(request.Path);
                }
                TargetFile = f;
                return new ExportProtocolResponse { Status = ExportProtocolStatus.Initialized };
            }
            catch (Exception exc)
            {
                Log.WriteError(nameof(StartToExcel), exc);
                return new ExportProtocolResponse { Status = ExportProtocolStatus.Error, ErrorMessage = exc.ToString() };
            }
        }
        /// <summary>
        /// Buffers filled by AppendData and read only at FinalizeExport; they are never cleared, so
        /// one instance serves a single export.
        /// </summary>
        private readonly List<SClashesTestWrapper> Tests = new List<SClashesTestWrapper>();
        private readonly List<SGroupWrapper> Groups = new List<SGroupWrapper>();
        private readonly List<SClashWrapper> Clashes = new List<SClashWrapper>();
        /// <summary>
        /// Adds whatever the request carries to the buffers, in arrival order, skipping null lists;
        /// nothing is deduplicated, so sending the same batch twice writes its rows twice.
        /// </summary>
        public ExportProtocolResponse AppendData(AppendDataToExportArgs request)
        {
            if (request.Tests != null)
            {
                Tests.AddRange(request.Tests);
            }
            if (request.Groups != null)
            {
                Groups.AddRange(request.Groups);
            }
            if (request.Clashes != null)
            {
                Clashes.AddRange(request.Clashes);
            }
            return new ExportProtocolResponse { Status = ExportProtocolStatus.AppendedData };
        }
        /// <summary>
        /// Builds all three sheets and saves. Any exception, including a duplicate group Guid in
        /// the dictionary Add below, is logged, and only its message is returned.
        /// </summary>
        public SimpleResponse FinalizeExport(Void request)
        {
            try
            {
                using (var package = new ExcelPackage(TargetFile))
                {
                    var testsWs = package.Workbook.Worksheets.Add(LocResources.Resources.ClashTests);
                    FillClashTests(testsWs);
                    Dictionary<string, GroupStat> groupStats = new Dictionary<string, GroupStat>();
                    foreach (SGroupWrapper item in Groups)
                    {
                        groupStats.Add(item.Guid, new GroupStat(item));
                    }
                    // The groups sheet is added before the clashes sheet so the tabs run tests,
                    // groups, clashes, but it is filled after FillClashes because its counts and
                    // locations come from the clash pass.
                    var groupsWs = package.Workbook.Worksheets.Add(LocResources.Resources.ClashGroups);
                    var clashWs = package.Workbook.Worksheets.Add(LocResources.Resources.Clashes);
                    // FillClashes mutates the GroupStat objects in place; FillClashGroups then
                    // reads those same objects.
                    FillClashes(clashWs, ref groupStats);
                    FillClashGroups(groupsWs, groupStats);
                    package.Save();
                }
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write(exc.ToString());
                return new SimpleResponse { Result = Result.Error, ErrorMessage = exc.Message };
            }
            return new SimpleResponse { Result = Result.OK };
        }

        /// <summary>
        /// Writes a bold header row of 20 columns and one row per buffered test from row 2 down.
        /// </summary>
        private void FillClashTests(ExcelWorksheet ws)
        {
            // Sets outline level 1 on the first column.
            ws.Column(1).OutlineLevel = 1;
            ws.Cells[1, 1, 1, 20].Style.Font.Bold = true;
            ws.Cells[1, 1].Value = LocResources.Resources.TestName;
            ws.Cells[1, 2].Value = LocResources.Resources.ClashDetectionStatus;
            ws.Cells[1, 3].Value = LocResources.Resources.IssueTrackerSyncStatus;
            ws.Cells[1, 4].Value = LocResources.Resources.LockedBy;
            ws.Cells[1, 5].Value = LocResources.Resources.Clashes;
            ws.Cells[1, 6].Value = LocResources.Resources.Groups;
            ws.Cells[1, 7].Value = LocResources.Resources.Clashing;
            ws.Cells[1, 8].Value = LocResources.Resources.Resolved;
            ws.Cells[1, 9].Value = LocResources.Resources.New;
            ws.Cells[1, 10].Value = LocResources.Resources.Issues;
            ws.Cells[1, 11].Value = LocResources.Resources.StampDefault;
            ws.Cells[1, 12].Value = LocResources.Resources.AssigneeDefault;
            ws.Cells[1, 13].Value = LocResources.Resources.PriorityDefault;
            ws.Cells[1, 14].Value = LocResources.Resources.DeadlineDefault;
            ws.Cells[1, 15].Value = LocResources.Resources.CreatedDate;
            ws.Cells[1, 16].Value = LocResources.Resources.CreatedBy;
            ws.Cells[1, 17].Value = LocResources.Resources.LastClashRunDate;
            ws.Cells[1, 18].Value = LocResources.Resources.LastClashRunBy;
            ws.Cells[1, 19].Value = LocResources.Resources.LastIssueSyncDate;
            ws.Cells[1, 20].Value = LocResources.Resources.LastIssueSyncBy;

            int row = 1;
            foreach (SClashesTestWrapper item in Tests)
            {
                row++;
                ws.Cells[row, 1].Value = item.TestName;
                // A status of exactly 1 shows as up to date; every other value, including 0 or
                // unexpected codes, shows as not up to date.
                ws.Cells[row, 2].Value = item.ClashDetectionStatus == 1 ? LocResources.Resources.UpToDate : LocResources.Resources.NotUpToDate;
                ws.Cells[row, 3].Value = item.IssueTrackerSyncStatus == 1 ? LocResources.Resources.UpToDate : LocResources.Resources.NotUpToDate;
                ws.Cells[row, 4].Value = item.LockedBy;
                ws.Cells[row, 5].Value = item.ClashesCount;
                ws.Cells[row, 6].Value = item.GroupsCount;
                ws.Cells[row, 7].Value = item.ClashingCount;
                ws.Cells[row, 8].Value = item.ResolvedCount;
                ws.Cells[row, 9].Value = item.NewCount;
                ws.Cells[row, 10].Value = item.IssuesCount;
                ws.Cells[row, 11].Value = item.StampDefault;
                ws.Cells[row, 12].Value = item.AssigneeDefault;
                // The stored integer is cast to the priority enum before being written to the
                // cell.
                ws.Cells[row, 13].Value = (Marker.PriorityEnum)item.PriorityDefault;
                ws.Cells[row, 14].Value = item.DeadlineDefault;
                ws.Cells[row, 15].Value = PrintDate(item.CreatedDate);
                ws.Cells[row, 16].Value = item.CreatedBy;
                ws.Cells[row, 17].Value = PrintDate(item.LastClashRunDate);
                ws.Cells[row, 18].Value = item.LastClashRunBy;
                ws.Cells[row, 19].Value = PrintDate(item.LastIssueSyncDate);
                ws.Cells[row, 20].Value = item.LastIssueSyncBy;
            }
            ws.Column(1).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            // A failure in automatic column fitting is only logged, so the sheet is still produced
            // with default widths.
            try
            {
                ws.Cells.AutoFitColumns();
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write(exc.ToString());
            }
            // Fits column 1 again with a minimum width of 40, after wrap text was turned on for
            // it.
            ws.Column(1).AutoFit(40);
            // Freezes above row 2 so the header row stays visible while scrolling.
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Writes one row per buffered group, in buffer order, using the stats gathered during
        /// FillClashes. The lookup by Guid cannot miss, because FinalizeExport built the dictionary
        /// from this same list.
        /// </summary>
        private void FillClashGroups(ExcelWorksheet ws, IReadOnlyDictionary<string, GroupStat> groupStats)
        {
            ws.Column(1).OutlineLevel = 1;
            ws.Cells[1, 1, 1, 20].Style.Font.Bold = true;
            ws.Cells[1, 1].Value = LocResources.Resources.TestName;
            ws.Cells[1, 2].Value = LocResources.Resources.GroupName;
            ws.Cells[1, 3].Value = LocResources.Resources.NumberTitle;
            ws.Cells[1, 4].Value = LocResources.Resources.ClashCount;
            ws.Cells[1, 5].Value = LocResources.Resources.Clashing;

            ws.Cells[1, 6].Value = LocResources.Resources.ClashGroup_NewTitle;

            ws.Cells[1, 7].Value = LocResources.Resources.ClashGroup_Status;
            ws.Cells[1, 8].Value = LocResources.Resources.ClashGroup_Stamp;
            ws.Cells[1, 9].Value = LocResources.Resources.ClashGroup_Priority;

            ws.Cells[1, 10].Value = LocResources.Resources.ClashGroup_Level;
            ws.Cells[1, 11].Value = LocResources.Resources.ClashGroup_Grid;
            ws.Cells[1, 12].Value = LocResources.Resources.ClashGroup_Room;
            ws.Cells[1, 13].Value = LocResources.Resources.ClashGroup_Area;
            ws.Cells[1, 14].Value = LocResources.Resources.ClashGroup_Zone;
            ws.Cells[1, 15].Value = LocResources.Resources.ClashGroup_Space;

            ws.Cells[1, 16].Value = LocResources.Resources.ApprovedBy;
            ws.Cells[1, 17].Value = LocResources.Resources.ApprovedAt;
            ws.Cells[1, 18].Value = LocResources.Resources.FoundAt;
            ws.Cells[1, 19].Value = LocResources.Resources.Assignee;
            ws.Cells[1, 20].Value = LocResources.Resources.Deadline;

            int row = 1;
            foreach (SGroupWrapper group in Groups)
            {
                GroupStat stats = groupStats[group.Guid];
                row++;
                ws.Cells[row, 1].Value = group.TestName;
                ws.Cells[row, 2].Value = group.GroupName;
                ws.Cells[row, 3].Value = group.Number;
                
                ws.Cells[row, 4].Value = stats.ClashCount;
                ws.Cells[row, 5].Value = stats.ClashingCount;
                // Marks the group as new when at least one of its clashes had the New flag;
                // otherwise the cell holds an empty string.
                ws.Cells[row, 6].Value = stats.NewCount > 0 ? LocResources.Resources.ClashGroup_New : String.Empty;
                PrintStatus(ws.Cells[row, 7], group);
                // Stamp, priority, assignee and deadline belong to a linked issue, so they are
                // written only when IssueId is positive; otherwise those cells stay blank.
                if (group.IssueId > 0)
                {
                    ws.Cells[row, 8].Value = group.Stamp;
                    ws.Cells[row, 9].Value = (Marker.PriorityEnum)group.Priority;
                    ws.Cells[row, 19].Value = group.Assignee;
                    ws.Cells[row, 20].Value = group.Deadline;
                }

                // Each location set already holds distinct non-empty values, so e.g. clashes on
                // levels "L1", "L1", "L2" produce two entries joined with a comma and space.
                ws.Cells[row, 10].Value = String.Join(", ", stats.Level);
                ws.Cells[row, 11].Value = String.Join(", ", stats.Grid);
                ws.Cells[row, 12].Value = String.Join(", ", stats.Room);
                ws.Cells[row, 13].Value = String.Join(", ", stats.Area);
                ws.Cells[row, 14].Value = String.Join(", ", stats.Zone);
                ws.Cells[row, 15].Value = String.Join(", ", stats.Space);
                // Approver and approval date are shown only when every clash of the group was
                // approved. A group with no clashes keeps AllApproved true, but its ApprovedBy is
                // null and ApprovedAt is default, so both cells come out empty.
                if (stats.AllApproved)
                {
                    ws.Cells[row, 16].Value = stats.ApprovedBy;
                    ws.Cells[row, 17].Value = PrintDate(stats.ApprovedAt);
                }
                ws.Cells[row, 18].Value = PrintDate(stats.FoundAt);
            }
            // The first column and the six location columns wrap text and are later fitted with
            // minimum widths of 40 and 30.
            ws.Column(1).Style.WrapText = true;
            ws.Column(10).Style.WrapText = true;
            ws.Column(11).Style.WrapText = true;
            ws.Column(12).Style.WrapText = true;
            ws.Column(13).Style.WrapText = true;
            ws.Column(14).Style.WrapText = true;
            ws.Column(15).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            try
            {
                ws.Cells.AutoFitColumns();
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write(exc.ToString());
            }
            ws.Column(1).AutoFit(40);
            ws.Column(10).AutoFit(30);
            ws.Column(11).AutoFit(30);
            ws.Column(12).AutoFit(30);
            ws.Column(13).AutoFit(30);
            ws.Column(14).AutoFit(30);
            ws.Column(15).AutoFit(30);
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Writes the status text into the cell and adds a solid background fill only when a color
        /// is returned.
        /// </summary>
        private static void PrintStatus(ExcelRange wsCell, SGroupWrapper group)
        {
            var (sText, sColor) = GetStatusString(group);
            wsCell.Value = sText;
            if (sColor.HasValue)
            {
                wsCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsCell.Style.Fill.BackgroundColor.SetColor(sColor.Value);
            }
        }

        /// <summary>
        /// A linked issue, meaning a positive IssueId, takes precedence: its status gives the text
        /// with the issue ID appended, plus a fill color. An issue status outside the four handled
        /// values yields empty text and no fill, without falling back to the review status. Without
        /// an issue, the review status gives the text, never with a color.
        /// </summary>
        private static (string, System.Drawing.Color?) GetStatusString(SGroupWrapper group)
        {
            if (group.IssueId > 0)
            {
                switch ((Marker.StatusEnum)group.IssueStatus)
                {
                    case Marker.StatusEnum.Open: return ($"{LocResources.Resources.ClashGroup_IssueOpen} (ID {group.IssueId})", System.Drawing.Color.FromArgb(0xFFCCCC));
                    case Marker.StatusEnum.InProgress: return ($"{LocResources.Resources.ClashGroup_IssueInProgress} (ID {group.IssueId})", System.Drawing.Color.FromArgb(0xFFF2CC));
                    case Marker.StatusEnum.Solved: return ($"{LocResources.Resources.ClashGroup_IssueSolved} (ID {group.IssueId})", System.Drawing.Color.FromArgb(0xE2EFDA));
                    case Marker.StatusEnum.Closed: return ($"{LocResources.Resources.ClashGroup_IssueClosed} (ID {group.IssueId})", System.Drawing.Color.FromArgb(0xD0CECE));
                    default: return (String.Empty, null);
                }
            }
            switch ((ClashReviewStatus)group.Status)
            {
                case ClashReviewStatus.NOT_REVIEWED: return (LocResources.Resources.ClashGroup_NotReviewed, null);
                case ClashReviewStatus.REVIEWED: return (LocResources.Resources.ClashGroup_Reviewed, null);
                case ClashReviewStatus.APPROVED: return (LocResources.Resources.ClashGroup_Approved, null);
            }
            return (String.Empty, null);
        }

        /// <summary>
        /// Writes one row per buffered clash and, for clashes whose parent group is known, folds
        /// each clash into that group's GroupStat. The folding depends on list order in two places:
        /// the earliest found date and the approval fields.
        /// </summary>
        private void FillClashes(ExcelWorksheet ws, ref Dictionary<string, GroupStat> groupStats)
        {
            ws.Column(1).OutlineLevel = 1;
            ws.Cells[1, 1].Value = LocResources.Resources.TestName;
            ws.Cells[1, 2].Value = LocResources.Resources.ParentGroupName;
            ws.Cells[1, 3].Value = LocResources.Resources.ParentGroupNumber;
            ws.Cells[1, 4].Value = LocResources.Resources.ParentGroupStatus;

            ws.Cells[1, 5].Value = LocResources.Resources.ClashName;
            ws.Cells[1, 6].Value = LocResources.Resources.NumberTitle;
            ws.Cells[1, 7].Value = LocResources.Resources.ClashingStatus;

            ws.Cells[1, 8].Value = LocResources.Resources.Clashes_NewTitle;

            ws.Cells[1, 9].Value = LocResources.Resources.Clashes_Level;
            ws.Cells[1, 10].Value = LocResources.Resources.Clashes_Grid;
            ws.Cells[1, 11].Value = LocResources.Resources.Clashes_Room;
            ws.Cells[1, 12].Value = LocResources.Resources.Clashes_Area;
            ws.Cells[1, 13].Value = LocResources.Resources.Clashes_Zone;
            ws.Cells[1, 14].Value = LocResources.Resources.Clashes_Space;

            ws.Cells[1, 15].Value = LocResources.Resources.ApprovedBy;
            ws.Cells[1, 16].Value = LocResources.Resources.ApprovedAt;
            ws.Cells[1, 17].Value = LocResources.Resources.FoundAt;
            ws.Cells[1, 18].Value = LocResources.Resources.AuthoringToolIds;
            ws.Cells[1, 19].Value = LocResources.Resources.EvvirelIds;
            // Applies Excel's text number format to the header cells of the two id columns only.
            ws.Cells[1, 18].Style.Numberformat.Format = ExcelFormat_Text;
            ws.Cells[1, 19].Style.Numberformat.Format = ExcelFormat_Text;

            ws.Cells[1, 1, 1, 19].Style.Font.Bold = true;

            int row = 1;
            foreach (SClashWrapper clash in Clashes)
            {
                row++;
                // A clash whose parent Guid matches no buffered group still gets a row, but the
                // four parent columns stay empty and no group stat is changed.
                if (groupStats.ContainsKey(clash.ParentGroupGuid))
                {
                    GroupStat gs = groupStats[clash.ParentGroupGuid];
                    ws.Cells[row, 1].Value = gs.Group.TestName;
                    ws.Cells[row, 2].Value = gs.Group.GroupName;
                    ws.Cells[row, 3].Value = gs.Group.Number;
                    PrintStatus(ws.Cells[row, 4], gs.Group);

                    gs.ClashCount += 1;
                    // The clashing count grows for clashes whose status is New, while the separate
                    // New flag drives NewCount.
                    if (clash.ClashingStatus == ClashStatus.New)
                    {
                        gs.ClashingCount += 1;
                    }
                    if (clash.New)
                    {
                        gs.NewCount += 1;
                    }
                    if (!String.IsNullOrEmpty(clash.Area)) gs.Area.Add(clash.Area);
                    if (!String.IsNullOrEmpty(clash.Grid)) gs.Grid.Add(clash.Grid);
                    if (!String.IsNullOrEmpty(clash.Level)) gs.Level.Add(clash.Level);
                    if (!String.IsNullOrEmpty(clash.Room)) gs.Room.Add(clash.Room);
                    if (!String.IsNullOrEmpty(clash.Space)) gs.Space.Add(clash.Space);
                    if (!String.IsNullOrEmpty(clash.Zone)) gs.Zone.Add(clash.Zone);
                    // Once one clash is not approved, AllApproved stays false for the rest of the
                    // group.
                    gs.AllApproved &= clash.ClashingStatus == ClashStatus.Approved;
                    // Keeps the latest approval while all clashes so far are approved. Example:
                    // approvals at 10:00 by A, then 11:00 by B leave B and 11:00; a later
                    // unapproved clash turns AllApproved off, so neither is printed.
                    if (gs.AllApproved && clash.ApprovedAt > gs.ApprovedAt)
                    {
                        gs.ApprovedBy = clash.ApprovedBy;
                        gs.ApprovedAt = clash.ApprovedAt;

                    }
                    // The stored group status moves from Clashing to Approved on an approved
                    // clash, and any New clash sets it to New.
                    if (gs.Status == ClashStatus.Clashing && clash.ClashingStatus == ClashStatus.Approved) gs.Status = ClashStatus.Approved;
                    else if (clash.ClashingStatus == ClashStatus.New) gs.Status = ClashStatus.New;
                    // Keeps the first non-default found date in list order; a clash with a default
                    // date leaves the field for the next clash to set.
                    if (gs.FoundAt == default(DateTime)) gs.FoundAt = clash.FoundAt;
                }
                ws.Cells[row, 5].Value = clash.ClashName;
                ws.Cells[row, 6].Value = clash.ClashNumber;
                ws.Cells[row, 7].Value = clash.ClashingStatus;
                ws.Cells[row, 8].Value = clash.New ? LocResources.Resources.Clashes_New : String.Empty;
                ws.Cells[row, 9].Value = clash.Level;
                ws.Cells[row, 10].Value = clash.Grid;
                ws.Cells[row, 11].Value = clash.Room;
                ws.Cells[row, 12].Value = clash.Area;
                ws.Cells[row, 13].Value = clash.Zone;
                ws.Cells[row, 14].Value = clash.Space;
                ws.Cells[row, 15].Value = clash.ApprovedBy;
                ws.Cells[row, 16].Value = PrintDate(clash.ApprovedAt);
                ws.Cells[row, 17].Value = PrintDate(clash.FoundAt);
                // Both id pairs are written as "first:second" text, e.g. 12 and 34 give "12:34";
                // the second pair is cast to long before formatting.
                ws.Cells[row, 18].Value = $"{clash.AuthoringToolId1}:{clash.AuthoringToolId2}";
                ws.Cells[row, 19].Value = $"{(long)clash.EvvirelId1}:{(long)clash.EvvirelId2}";
            }
            ws.Column(1).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            try
            {
                ws.Cells.AutoFitColumns();
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write(exc.ToString());
            }
            ws.Column(1).AutoFit(40);
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Default DateTime prints as an empty cell; any other value is converted with ToLocalTime,
        /// which treats an unspecified kind as UTC, then formatted with the current culture.
        /// </summary>
        private static string PrintDate(DateTime date)
        {
            return date == default(DateTime) ? String.Empty : date.ToLocalTime().ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Per-group accumulator created from a group in FinalizeExport and filled clash by clash
        /// in FillClashes. The sets drop duplicate location names, AllApproved starts true and can
        /// only become false, and ApprovedAt starts at default so the first approved clash with a
        /// later time replaces it.
        /// </summary>
        private class GroupStat
        {
            public readonly SGroupWrapper Group;
            public int NewCount = 0;
            public DateTime FoundAt = new DateTime();
            public ClashStatus Status;
            public readonly HashSet<string> Level = new HashSet<string>();
            public readonly HashSet<string> Grid = new HashSet<string>();
            public readonly HashSet<string> Room = new HashSet<string>();
            public readonly HashSet<string> Area = new HashSet<string>();
            public readonly HashSet<string> Zone = new HashSet<string>();
            public readonly HashSet<string> Space = new HashSet<string>();
            public int ClashCount;
            public int ClashingCount;
            public bool AllApproved = true;
            public string ApprovedBy;
            public DateTime ApprovedAt;

            public GroupStat(SGroupWrapper group)
            {
                Group = group;
            }
        }
    }
}

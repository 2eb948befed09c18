/*
 * Drives the GUI's Excel clash exporter the way the viewer does: StartToExcel with a target path,
 * several AppendData messages carrying tests, groups and clashes, then FinalizeExport. The
 * workbook is then read back with EPPlus to check its three sheets. xUnit builds a new class
 * instance per fact, so each fact gets its own temp folder and its own exporter. Nothing
 * AppendData collects reaches disk until FinalizeExport. Two groups with one Guid make finalize
 * fail and leave no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Evvirel.Clashes;
using OfficeOpenXml;
using Xunit;
using Res = LocResources.Resources;

namespace BribeRo.Tests
{
    /// <summary>
    /// The viewer's clash report (RpcRequest_Export_StartToExcel / _AppendData / _FinalizeExport):
    /// the GUI's ExcelExporter collects tests, groups and clashes over several messages and writes
    /// one workbook of three sheets.
    /// </summary>
    public class ExcelExportTests : IDisposable
    {
        /// <summary>
        /// Every instance gets a folder under a fresh Guid, deleted recursively in Dispose, so
        /// reports from other runs never collide.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "bribero_xlsx_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The exporter is found by its full type name in the assembly that holds ExportType. The
        /// true passed to GetType throws at once if the name does not resolve. The true passed to
        /// CreateInstance allows a non-public constructor.
        /// </summary>
        readonly object exporter = Activator.CreateInstance(typeof(ExportType).Assembly.GetType("BribeRo.ExcelExporter", true), true);

        public ExcelExportTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// GetMethod(name) looks up by name only, so each exporter method called here must have a
        /// single public overload. The argument is passed as a one-element object array.
        /// </summary>
        object Call(string name, object arg)
        {
            return exporter.GetType().GetMethod(name).Invoke(exporter, new[] { arg });
        }

        // each message as it crosses the pipe from the viewer
        static AppendDataToExportArgs Wire(AppendDataToExportArgs args)
        {
            // Serializes and deserializes the message, so the exporter only sees what survives
            // that round trip.
            return AppendDataToExportArgs.Deserialize(AppendDataToExportArgs.SerializeToBytes(args));
        }

        /// <summary>
        /// All groups share one test name. The guid is what clashes point at through
        /// ParentGroupGuid.
        /// </summary>
        static SGroupWrapper Group(string guid, string name, long number) => new SGroupWrapper
        {
            TestName = "Walls vs Ducts", Guid = guid, GroupName = name, Number = number,
        };

        /// <summary>
        /// ClashNumber comes from the name's length, so "Clash1" gets 6. ApprovedAt stays default
        /// unless it is passed, as it is for the approved clash.
        /// </summary>
        static SClashWrapper Clash(string group, string name, ClashStatus status, bool isNew, string level, DateTime approvedAt = default(DateTime)) => new SClashWrapper
        {
            ParentGroupGuid = group, ClashName = name, ClashNumber = name.Length, ClashingStatus = status, New = isNew,
            Level = level, ApprovedBy = "anna@example.com", ApprovedAt = approvedAt, FoundAt = new DateTime(2026, 3, 1),
        };

        [Fact]
        public void ClashReportIsWrittenAsTestsGroupsAndClashesSheets()
        {
            string path = Path.Combine(dir, "clashes.xlsx");
            // A stale file sits at the target path, and StartToExcel must remove it.
            File.WriteAllText(path, "an older report");

            // The start arguments take the same serialize round trip before reaching StartToExcel.
            var start = (ExportProtocolResponse)Call("StartToExcel", StartArgs.Deserialize(StartArgs.SerializeToBytes(new StartArgs { Path = path })));
            Assert.Equal(ExportProtocolStatus.Initialized, start.Status);
            Assert.False(File.Exists(path));

            // ClashDetectionStatus 1 and IssueTrackerSyncStatus 0 are read back below as the
            // up-to-date and not-up-to-date texts.
            Call("AppendData", Wire(new AppendDataToExportArgs { Tests = new List<SClashesTestWrapper> {
                new SClashesTestWrapper { TestName = "Walls vs Ducts", ClashDetectionStatus = 1, IssueTrackerSyncStatus = 0, ClashesCount = 3, GroupsCount = 2, LockedBy = "bob" } } }));
            // g1 is linked to issue 17 with an in-progress status and has a stamp. Its issue
            // column therefore shows the status text followed by the ID, and its stamp column is
            // filled.
            var g1 = Group("g1", "Level 1 walls", 1);
            g1.IssueId = 17;
            g1.IssueStatus = (int)vim.Marker.StatusEnum.InProgress;
            g1.Stamp = "ST";
            // g2 has no issue, so its review status text fills the issue column and its stamp
            // column stays empty.
            var g2 = Group("g2", "Roof", 2);
            g2.Status = (int)ClashReviewStatus.APPROVED;
            Call("AppendData", Wire(new AppendDataToExportArgs { Groups = new List<SGroupWrapper> { g1, g2 } }));
            // Two clashes belong to g1 and one to g2. The last one names a group that was never
            // appended.
            var appended = (ExportProtocolResponse)Call("AppendData", Wire(new AppendDataToExportArgs { Clashes = new List<SClashWrapper> {
                Clash("g1", "Clash1", ClashStatus.New, true, "L1"),
                Clash("g1", "Clash2", ClashStatus.Clashing, false, "L2"),
                Clash("g2", "Clash3", ClashStatus.Approved, false, "Roof", new DateTime(2026, 3, 2)),
                Clash("none", "Orphan", ClashStatus.Clashing, false, null) } }));
            Assert.Equal(ExportProtocolStatus.AppendedData, appended.Status);

            var end = (amazon.lib.SimpleResponse)Call("FinalizeExport", new amazon.lib.Void());
            Assert.Equal(amazon.lib.Result.OK, end.Result);

            // Worksheets are indexed from 1, and data starts on row 2 below the header row.
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var sheets = package.Workbook.Worksheets;
                Assert.Equal(3, sheets.Count);
                Assert.Equal(new[] { Res.ClashTests, Res.ClashGroups, Res.Clashes }, new[] { sheets[1].Name, sheets[2].Name, sheets[3].Name });

                var tests = sheets[Res.ClashTests];
                Assert.Equal("Walls vs Ducts", tests.Cells[2, 1].Text);
                Assert.Equal(Res.UpToDate, tests.Cells[2, 2].Text);
                Assert.Equal(Res.NotUpToDate, tests.Cells[2, 3].Text);
                Assert.Equal("bob", tests.Cells[2, 4].Text);
                Assert.Equal(3L, Convert.ToInt64(tests.Cells[2, 5].Value));

                var groups = sheets[Res.ClashGroups];
                Assert.Equal("Level 1 walls", groups.Cells[2, 2].Text);
                Assert.Equal(2, Convert.ToInt32(groups.Cells[2, 4].Value));      // clashes of the group
                Assert.Equal(1, Convert.ToInt32(groups.Cells[2, 5].Value));      // of which new-clashing
                Assert.Equal(Res.ClashGroup_New, groups.Cells[2, 6].Text);
                Assert.Equal($"{Res.ClashGroup_IssueInProgress} (ID 17)", groups.Cells[2, 7].Text);
                Assert.Equal("ST", groups.Cells[2, 8].Text);
                // Levels are joined with ", " in no guaranteed order, so the check compares them
                // as sets.
                Assert.Equal(new HashSet<string> { "L1", "L2" }, new HashSet<string>(groups.Cells[2, 10].Text.Split(new[] { ", " }, StringSplitOptions.None)));
                Assert.Equal("", groups.Cells[2, 16].Text);                       // not every clash approved
                // the second group: review status, not linked to an issue, all its clashes approved
                Assert.Equal(Res.ClashGroup_Approved, groups.Cells[3, 7].Text);
                Assert.Equal("", groups.Cells[3, 8].Text);
                Assert.Equal("anna@example.com", groups.Cells[3, 16].Text);

                var clashes = sheets[Res.Clashes];
                Assert.Equal("Level 1 walls", clashes.Cells[2, 2].Text);
                Assert.Equal("Clash1", clashes.Cells[2, 5].Text);
                Assert.Equal(Res.Clashes_New, clashes.Cells[2, 8].Text);
                // Clash rows follow the appended order, so Clash3 of g2 lands on row 4 and the
                // orphan on row 5.
                Assert.Equal("Roof", clashes.Cells[4, 2].Text);
                // a clash of no appended group still has its row, without group columns
                Assert.Equal("", clashes.Cells[5, 2].Text);
                Assert.Equal("Orphan", clashes.Cells[5, 5].Text);
            }
        }

        [Fact]
        public void TwoGroupsOfOneGuidEndTheReportWithAnErrorAndNoFile()
        {
            string path = Path.Combine(dir, "dup.xlsx");
            // These messages go to the exporter directly, without the serialize round trip.
            Call("StartToExcel", new StartArgs { Path = path });
            Call("AppendData", new AppendDataToExportArgs { Groups = new List<SGroupWrapper> { Group("g", "A", 1), Group("g", "B", 2) } });

            // The duplicate Guid goes unnoticed while appending and only surfaces here: an error
            // result with a message, and no file written.
            var end = (amazon.lib.SimpleResponse)Call("FinalizeExport", new amazon.lib.Void());

            Assert.Equal(amazon.lib.Result.Error, end.Result);
            Assert.False(string.IsNullOrEmpty(end.ErrorMessage));
            Assert.False(File.Exists(path));
        }
    }
}

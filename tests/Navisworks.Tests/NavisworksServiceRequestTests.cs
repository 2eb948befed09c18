/*
 * Tests of the service's non-export requests to the plug-in, sharing one NavisworksHost fixture
 * across the "Navisworks" collection. Each test sends a request through host.Request, which calls
 * the master client's method by name and blocks until it answers. Document changes go through
 * host.OnUiThread, because the plug-in works on Navisworks' UI thread. The fixture's document is
 * shared, so any test that changes selection, visibility, viewpoint, clash tests or sheets
 * restores them in a finally block. The navis alias reaches the plug-in's own types to read state
 * that the RPC answers don't return.
 */
extern alias navis;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using DorviLin;
using vim.Switchback;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>The service's other requests to the Navisworks plug-in, through its master client.</summary>
    [Collection("Navisworks")]
    public class NavisworksServiceRequestTests
    {
        /// <summary>
        /// The same fixture instance for every test in the collection, so state left behind here is
        /// seen by later tests.
        /// </summary>
        readonly NavisworksHost host;
        public NavisworksServiceRequestTests(NavisworksHost host) { this.host = host; }

        [Fact]
        public void ViewsSelectionAndMergeDataDescribeTheDocument()
        {
            // Null data, because these requests take no arguments; each answer comes back
            // serialized and is deserialized here.
            var views = vim.ExportNightViewsAndWorksets.Deserialize(host.Request("rpcRequestGetViews", null));
            Assert.Equal("Default view", views.current_view.name);
            var overview = Assert.Single(views.views, v => v.name == "Overview");
            // The uuid must be the Guid of the single saved viewpoint that the host created, so a
            // GUI can name it back.
            Assert.Equal(host.Doc.SavedViewpoints.RootItem.Children.Single().Guid.ToString(), overview.uuid);

            // Each call asks again, so it reflects the selection at that moment.
            bool Selected() => MsgArg.Deserialize(host.Request("rpcRequestIsSelected", null)).asBool.val;
            Assert.False(Selected());
            host.OnUiThread(() => host.Doc.CurrentSelection.CopyFrom(new[] { host.Wall }));
            // The finally clears the selection even if the assert fails, so other tests start with
            // nothing selected.
            try { Assert.True(Selected()); }
            finally { host.OnUiThread(() => host.Doc.CurrentSelection.Clear()); }

            // the model file is the model a later export merges with
            var merge = vim.CadMergeData.Deserialize(host.Request("rpcRequestGetMergeData", null));
            // The merge model is named after the model file the host added ("Plant.nwc"), not its
            // path.
            Assert.Equal(new[] { "Plant.nwc" }, merge.models.Select(m => m.name));
        }

        /// <summary>
        /// Serializes the request, sends it as rpcRequestClashes and deserializes the SMarkerApi
        /// answer. Every clash pass below uses this.
        /// </summary>
        vim.SMarkerApi Clashes(vim.SMarkerApi request) => vim.SMarkerApi.Deserialize(host.Request("rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(request)));

        [Fact]
        public void ClashesAreReadFromClashDetectiveAndUpdatedBack()
        {
            // The test must run before the clash is read. The wall (x 0..4) and the column (x
            // 1..1.4) overlap, which gives exactly one result.
            host.OnUiThread(() => host.Doc.GetClash().TestsData.TestsRunTest(host.Test));
            var result = (ClashResult)host.Test.Children.Single();

            // The preview pass lists tests and clashes without building cameras or pictures.
            var preview = Clashes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.I2_BUILD_CLASH_TEST_PREVIEW });
            Assert.Equal(vim.SMarkerApi.Code.ClashesGetPreview, preview.code);
            Assert.Equal(0, preview.result);
            Assert.Equal("Walls vs Columns", Assert.Single(preview.clash_tests).name);
            var marker = Assert.Single(preview.markers);
            Assert.Equal(result.Guid.ToString(), marker.clash.guid);
            var item = Assert.Single(marker.clash.items);
            // The ids come from the LcRevitId properties that the host set: 1001 on the wall and
            // 1002 on the column.
            Assert.Equal(new[] { "1001", "1002" }, new[] { item.authoring_tool_id0, item.authoring_tool_id1 });
            Assert.Null(marker.camera);

            // the full pass gives each clash a camera on it and a section box around it, in the exported axes, and the
            // clashes the GUI names without a snapshot their pictures (blank: the stand-in has no renderer)
            var full = Clashes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.I2_BUILD_CLASH_TEST, clash_box_scale = 1, markers = preview.markers });
            // The preview's markers are passed back, so the full pass completes the same clash.
            marker = Assert.Single(full.markers);
            using (var picture = new System.Drawing.Bitmap(marker.snapshot.links.original))
                Assert.Equal(host.Doc.ActiveView.Width, picture.Width);
            using (var thumb = new System.Drawing.Bitmap(marker.snapshot.links.small))
                Assert.Equal(300, thumb.Width);
            Assert.NotNull(marker.camera);
            // One plane for each face of the section box.
            Assert.Equal(6, marker.sectioncuts.Count);
            // Worked example: 3 m / 0.3048 ≈ 9.8425 ft, so the top plane has normal y = 1 and dist
            // ≈ -9.8425.
            Assert.Contains(marker.sectioncuts, p => p.normal.y == 1 && System.Math.Abs(p.dist + 3 / 0.3048) < 1e-3); // the clash's top at 3 m, in the exported feet

            // the GUI's status, assignee and comment go back into Clash Detective
            marker.clash.navisworks_status = (int)Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_APPROVED;
            marker.clash.assigned = "Ann";
            marker.comments = new List<vim.SMarker.Comment> { new vim.SMarker.Comment { text = "moved", author = "Ann" } };
            // UPDATE_CLASH_MARKER writes the marker's status, assignee and comment onto the
            // existing ClashResult found by its guid.
            var updated = Clashes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.UPDATE_CLASH_MARKER, markers = new List<vim.SMarker> { marker } });
            Assert.Equal(0, updated.result);
            Assert.Equal(ClashResultStatus.Approved, result.Status);
            Assert.Equal("Ann", result.AssignedTo);
            Assert.Equal("moved", Assert.Single(result.Comments).Body);
        }

        [Fact]
        public void ClashGroupSeenInPerspectiveTakesTheViewsFieldOfView()
        {
            // a test whose clash sits in a group, exported while the current view is a perspective one of 60 degrees
            var test = new ClashTest { DisplayName = "Grouped" };
            var group = new ClashResultGroup { DisplayName = "Walls" };
            // The box is the wall/column overlap: x 1..1.4, y 0..0.2 (the wall's depth), z 0..3.
            var box = new BoundingBox3D(new Point3D(1, 0, 0), new Point3D(1.4, 0.2, 3));
            group.Children.Add(new ClashResult { DisplayName = "Clash1", Item1 = host.Wall, Item2 = host.Column, BoundingBox = box, Center = box.Center });
            test.Children.Add(group);
            Viewpoint old = null;
            host.OnUiThread(() =>
            {
                host.Doc.GetClash().TestsData.Tests.Add(test);
                // A copy of the current viewpoint, kept so the finally can restore it.
                old = host.Doc.CurrentViewpoint.Value.CreateCopy();
                var view = old.CreateCopy();
                // PI/3 radians is 60 degrees. The marker's fov is checked in degrees.
                view.HeightField = System.Math.PI / 3;
                host.Doc.CurrentViewpoint.CopyFrom(view);
            });
            try
            {
                // No markers are named, so the pass covers the document's clashes, including the
                // grouped one just added.
                var full = Clashes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.I2_BUILD_CLASH_TEST, clash_box_scale = 1, markers = new List<vim.SMarker>() });
                // The title joins the test's and the group's display names.
                var marker = Assert.Single(full.markers, m => m.title == "Grouped: Walls");
                Assert.Equal(vim.SMarker.CameraTransform.CameraType.Perspective, marker.camera.type);
                Assert.Equal(60f, marker.camera.fov, 3);
            }
            finally
            {
                host.OnUiThread(() =>
                {
                    // The finally removes the extra test and restores the viewpoint, so other
                    // clash tests still see only "Walls vs Columns".
                    host.Doc.GetClash().TestsData.TestsRemove(test);
                    host.Doc.CurrentViewpoint.CopyFrom(old);
                });
            }
        }

        [Fact]
        public void IssueTrackerStateIsReadyOnlyWithItsDataAndEditorReady()
        {
            // Sends a system-state notification with the given bits, then reads the plug-in
            // instance's readiness flag directly.
            bool Ready(int bits)
            {
                host.Request("rpcRequestMarker", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.AP_IPC_CMD_PASS_PARAM_SYSTEM_STATE_NOTIFY, result = bits }));
                return ((navis::Evvirel.NavisToEvvirel)navis::Evvirel.NavisToEvvirel.Instance).IsIssueTrackerReady;
            }
            // 3 sets both low bits. 1 leaves the second bit clear, and the tracker then reads as
            // not ready.
            Assert.True(Ready(3));
            Assert.False(Ready(1));
        }

        [Fact]
        public void SwitchbackShowsTheViewersItemsAndSheet()
        {
            // The camera is given in the exported axes and feet and is converted into Navisworks'
            // axes.
            var camera = new CameraSwitchback { Type = vim.CameraTransform5.CameraType.Perspective, FieldOfView = 60 };
            camera.Position = new vim.Vector3d { x = -2, y = 1.5, z = 10 }; // in the exported feet: Navisworks (2, -10, 1.5) ft
            camera.Forward = new vim.Vector3 { x = 0, y = 0, z = -1 };
            camera.Up = new vim.Vector3 { x = 0, y = 1, z = 0 };
            // ShowOnly with 1002 selects the column and hides everything else.
            var request = new From3d_Request
            {
                CommonArgs = new CommonArgs { Camera = camera },
                Selected = new List<Entity> { new Entity { AuthoringToolId = "1002" } },
                VisualOperation = VisualOperation.ShowOnly,
            };
            try
            {
                var response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From3d", From3d_Request.SerializeToBytes(request)));
                Assert.Equal(Result.Success, response.Result);
                Assert.Equal(new[] { host.Column }, host.Doc.CurrentSelection.SelectedItems);
                Assert.True(host.Wall.IsHidden);
                Assert.False(host.Column.IsHidden);
                var position = host.Doc.CurrentViewpoint.Value.Position;
                // The position is read back in metres and turned into feet. Exported (-2, 1.5, 10)
                // maps to (2, -10, 1.5): X = -x, Y = -z, Z = y.
                Assert.Equal(new[] { 2.0, -10.0, 1.5 }, new[] { position.X, position.Y, position.Z }.Select(v => System.Math.Round(v / 0.3048, 6)));

                // a clash shows both of its items
                var clash = new FromClash_Request
                {
                    CommonArgs = new CommonArgs(),
                    Selected = new List<Entity> { new Entity { AuthoringToolId = "1001" }, new Entity { AuthoringToolId = "1002" } },
                    VisualOperation = VisualOperation.IsolateClashed,
                };
                // IsolateClashed shows both items again, which undoes the wall's hiding from the
                // ShowOnly step.
                response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_FromClash", FromClash_Request.SerializeToBytes(clash)));
                Assert.Equal(Result.Success, response.Result);
                Assert.False(host.Wall.IsHidden);
                Assert.Equal(2, host.Doc.CurrentSelection.SelectedItems.Count);

                // an issue puts its camera and its section cuts into the view; an issue made now carries the same cuts
                var cut = new vim.SPlane5(new vim.Vector3 { x = 0, y = 1, z = 0 }, -5);
                // The cut has normal y = 1 and dist -5. No entities are selected, so only the
                // camera and the cut act.
                var issue = new From3d_Request { CommonArgs = new CommonArgs { Camera = camera, SectionCuts = new List<vim.SPlane5> { cut } }, Selected = new List<Entity>() };
                response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_FromIssue", From3d_Request.SerializeToBytes(issue)));
                Assert.Equal(Result.Success, response.Result);
                List<vim.SPlane5> cuts = null;
                // Read on the UI thread: these are the cuts an issue made now would carry.
                host.OnUiThread(() => cuts = navis::Evvirel.Utils.GetSectionsForIssue());
                var back = Assert.Single(cuts);
                // Rounding to six places absorbs float conversion in the round trip.
                Assert.Equal(new[] { 0.0, 1.0, 0.0, -5.0 }, new[] { back.normal.x, back.normal.y, back.normal.z, back.dist }.Select(v => System.Math.Round(v, 6)));

                // a sheet named by the viewer becomes the active sheet
                var sheet = new SheetInfo("sheet-a101", "Sheet: A101 - Plan", SheetType.Sheet2d);
                // The sheet is added to the document info so the plug-in can find it by its guid.
                host.Doc.DocumentInfo.Children.Add(sheet);
                var toSheet = new From2d_Request { Sheet = new vim.SMarker.Sheet { guid = sheet.Guid.ToString(), number = "A101", name = "Plan" } };
                response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From2d", From2d_Request.SerializeToBytes(toSheet)));
                Assert.Equal(Result.Success, response.Result);
                // Assert.Same requires the exact SheetInfo instance, not an equal one.
                Assert.Same(sheet, host.Doc.ActiveSheet);
            }
            finally
            {
                // Restores visibility, selection, the 3d sheet and section cuts for the tests that
                // follow.
                host.OnUiThread(() =>
                {
                    host.Doc.Models.ResetAllHidden();
                    host.Doc.CurrentSelection.Clear();
                    host.Doc.SetActiveSheet("3d");
                    // An empty list of planes clears the section cuts set by the issue step.
                    navis::Evvirel.ViewPoints.SectionsExecute(new List<vim.SPlane5>(), false);
                });
            }
        }
    }
}

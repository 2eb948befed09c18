/*
 * Exercises the plug-in's answers to service requests sent through the shared RevitHost: each test
 * calls host.Request with a method name and serialized bytes, deserializes the reply and checks it
 * against the document. Changes to the document, active view, selection or project position are
 * undone in finally blocks. All tests in the "Revit" collection share one document, so a leftover
 * change would reach later tests. Switchback replies come back before the plug-in has finished
 * changing views. Tests therefore poll the active view, selection or zoom corners up to 100 times,
 * 20 ms apart. Switchback3d and TopCamera hold the request-and-wait pattern shared by the 3D
 * switchback tests.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DorviLin;
using vim.Switchback;
using Xunit;

namespace Revit.Tests
{
    /// <summary>The service's other requests to the Revit plug-in, through its master client.</summary>
    [Collection("Revit")]
    public class RevitServiceRequestTests
    {
        /// <summary>
        /// Comes in through the constructor and persists across the collection's tests, so every
        /// test must put back what it changes.
        /// </summary>
        readonly RevitHost host;
        public RevitServiceRequestTests(RevitHost host) { this.host = host; }

        [Fact]
        public void MalformedExportRequestIsAnsweredWithTheError()
        {
            // a project name that claims 100 bytes and carries one
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", new byte[] { 0x0A, 0x64, 0x41 }));
            // The reply is still an ExportArgs message, carrying the fixed code -3 and an error
            // text instead of leaving the request unanswered.
            Assert.Equal(-3, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }

        [Fact]
        public void ExportFromAViewThatIsNot3dIsRefused()
        {
            // Keeps the starting view so finally can reactivate it; the cast requires the document
            // to start on a View3D.
            View3D view3d = null;
            host.OnRevitThread(() =>
            {
                view3d = (View3D)host.Doc.ActiveView;
                // Adding a plan view and activating it makes the active view not 3D; like every
                // document change here, it runs on Revit's thread.
                host.Doc.ActiveView = host.Doc.AddElement(new ViewPlan { Name = "Level 1" });
            });
            try
            {
                var args = host.NewExportArgs("revit_no3d");
                // model3d asks for a 3D export, which the plug-in checks against the type of the
                // active view.
                args.export_params = new vim.ExportParams { model3d = true };
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                // Any non-zero res counts as a refusal; the exact user_message is what the user is
                // shown.
                Assert.NotEqual(0, answer.res);
                Assert.Equal("Please select the 3D View first.", answer.user_message);
            }
            finally
            {
                // Runs even when an assertion failed, so later tests start from the 3D view again.
                host.OnRevitThread(() => host.Doc.ActiveView = view3d);
            }
        }

        [Fact]
        public void ViewsSelectionAndMergeDataDescribeTheActiveModel()
        {
            // A null payload is sent because these queries take no arguments.
            var views = vim.ExportNightViewsAndWorksets.Deserialize(host.Request("rpcRequestGetViews", null));
            var view3d = host.Doc.Elements.OfType<View3D>().Single();
            // The document has exactly one 3D view, so the reply must list only it, named {3D}
            // with its UniqueId as uuid; joining name and uuid checks both fields in one sequence.
            Assert.Equal(new[] { "{3D}:" + view3d.UniqueId }, views.views.Select(v => v.name + ":" + v.uuid));

            // Asks the plug-in afresh on every call, so the second call sees the selection made on
            // Revit's thread.
            bool Selected() => MsgArg.Deserialize(host.Request("rpcRequestIsSelected", null)).asBool.val;
            Assert.False(Selected());
            var wall = host.Doc.Elements.Single(e => e.Name == "Wall A");
            host.OnRevitThread(() => host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id }));
            // The selection is cleared in finally because Switchback3d stops waiting at the first
            // non-empty selection, and a wall still selected from here would end that wait early.
            try { Assert.True(Selected()); }
            finally { host.OnRevitThread(() => host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>())); }

            var merge = vim.CadMergeData.Deserialize(host.Request("rpcRequestGetMergeData", null));
            // Only Model.rvt is open, so the merge data lists that one file name.
            Assert.Equal(new[] { "Model.rvt" }, merge.models.Select(m => m.name));
        }

        [Fact]
        public void FileDescriptionOfALocalModelIsAnsweredWithNoA360ProjectIdentities()
        {
            // a busy master answers null; the plug-in answers the description it builds (a local model: no entries)
            var answer = host.Request("rpcRequestGetFileDesc", null);
            Assert.NotNull(answer);
            Assert.Empty(vim.ObjectDescripData.Deserialize(answer).descriptions);
        }

        [Fact]
        public void SwitchbackFrom3dShowsTheCameraInTheIsometricView()
        {
            View3D view3d = null;
            // Only the starting view is captured; the switchback then activates a different,
            // isometric view.
            host.OnRevitThread(() => view3d = (View3D)host.Doc.ActiveView);
            try
            {
                // An orthogonal camera at viewer (20, 10, 5), looking along -x with +y up, at
                // scale 1.
                var request = new From3d_Request
                {
                    CommonArgs = new CommonArgs
                    {
                        Camera = new CameraSwitchback
                        {
                            Type = vim.CameraTransform5.CameraType.Orthogonal,
                            Position = new vim.Vector3d(20, 10, 5),
                            Forward = new vim.Vector3 { x = -1, y = 0, z = 0 },
                            Up = new vim.Vector3 { x = 0, y = 1, z = 0 },
                            ViewToWorldScale = 1,
                        }
                    }
                };
                var response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From3d", From3d_Request.SerializeToBytes(request)));
                // Success only means the request was accepted; the view change is awaited by the
                // loop below.
                Assert.Equal(Result.Success, response.Result);
                View active = null;
                // Waits up to about 2 s (100 × 20 ms) for the active view to change; if it never
                // does, active stays the original view and the name assertion fails.
                for (int i = 0; i < 100 && (active = host.Doc.ActiveView) == view3d; i++) System.Threading.Thread.Sleep(20);
                var iso = Assert.IsType<View3D>(active);
                var o = iso.GetOrientation();
                Assert.Equal("Evvirel isometric", iso.Name);
                // the viewer's (x, y, z) is Revit's (-X, Z, -Y)
                Assert.True(o.EyePosition.IsAlmostEqualTo(new XYZ(-20, -5, 10)), o.EyePosition.ToString());
                // Traced through that mapping, forward (-1, 0, 0) becomes (1, 0, 0), up (0, 1, 0)
                // becomes (0, 0, 1) and position (20, 10, 5) becomes (-20, -5, 10).
                Assert.True(o.ForwardDirection.IsAlmostEqualTo(new XYZ(1, 0, 0)));
                Assert.True(o.UpDirection.IsAlmostEqualTo(new XYZ(0, 0, 1)));
            }
            finally
            {
                // Restores the starting view so the isometric one isn't left active for later
                // tests.
                host.OnRevitThread(() => host.Doc.ActiveView = view3d);
            }
        }
    
        [Fact]
        public void TheServicesMarkerRequestForTheProjectLocationIsAnsweredWithTheModelsPosition()
        {
            // The original Position is kept so finally can put it back for the other tests.
            var location = host.Doc.ActiveProjectLocation;
            var before = location.Position;
            location.Position = new ProjectPosition { EastWest = 100, NorthSouth = -50, Angle = 0.25, Elevation = 3 };
            try
            {
                // The request carries only the code SetProjectLocation; the reply comes back under
                // OnGetProjectLocation with the model's current position.
                var answer = vim.SMarkerApi.Deserialize(host.Request("rpcRequestMarker", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.SetProjectLocation })));
                Assert.Equal(vim.SMarkerApi.Code.OnGetProjectLocation, answer.code);
                var p = answer.project_location;
                // All four fields are compared as doubles in one array; the angle 0.25 must come
                // back exactly as set.
                Assert.Equal(new[] { 100, -50, 0.25, 3 }, new[] { p.EastWest, p.NorthSouth, p.Angle, p.Elevation });
            }
            finally
            {
                location.Position = before;
            }
        }

        [Fact]
        public void TheActiveDocumentFollowsRevitsDocumentEvents()
        {
            // what the plug-in broadcasts to the service also sets its master client's active document
            var active = new List<string>();
            host.OnRevitThread(() =>
            {
                // The events are raised and documentActive is read inside one Revit-thread call,
                // so each handler has run before the read that follows it.
                var app = host.UiApp.Application;
                var events = host.UiControlled.ControlledApplication;
                var dir = System.IO.Path.GetDirectoryName(host.Doc.PathName);
                // The second model lies next to Model.rvt, so only the file name tells the two
                // apart.
                var other = RevitExample.ExampleModel.Open(app, System.IO.Path.Combine(dir, "Other.rvt"));
                try
                {
                    events.RaiseDocumentOpened(other);
                    // Both the open and a view activation from the fixture's view to the other
                    // document's view are raised before the first read.
                    host.UiControlled.RaiseViewActivated(host.Doc.ActiveView, other.ActiveView);
                    active.Add(host.Master.documentActive);
                    // saved under another name: the active document is renamed
                    var original = other.PathName;
                    // PathName changes before the event and the old path is passed along, so the
                    // handler finds the new name on the document itself.
                    other.PathName = System.IO.Path.Combine(dir, "Renamed.rvt");
                    events.RaiseDocumentSavedAs(other, original);
                    active.Add(host.Master.documentActive);
                    // closed: no active document
                    events.RaiseDocumentClosing(other);
                    // After closing and closed the master holds no document; the null is recorded
                    // and kept as null by the final comparison.
                    events.RaiseDocumentClosed();
                    active.Add(host.Master.documentActive);
                }
                finally
                {
                    // Removes the other model and reactivates the fixture's view; that activation
                    // is what sets documentActive back to Model.rvt, as checked after the block.
                    app.Documents.Remove(other);
                    host.UiControlled.RaiseViewActivated(null, host.Doc.ActiveView);
                }
            });
            // Only file names are compared, since the directory depends on where the fixture's
            // model lies.
            Assert.Equal(new[] { "Other.rvt", "Renamed.rvt", null }, active.Select(d => d == null ? null : System.IO.Path.GetFileName(d)));
            Assert.EndsWith("Model.rvt", host.Master.documentActive);
        }

        /// <summary>
        /// The viewer camera at (5, 20, -5) looks along -y with up -z. By the (-X, Z, -Y) mapping
        /// that is Revit eye (-5, 5, 20), looking down -Z with +Y up: a top view.
        /// </summary>
        static CommonArgs TopCamera() => new CommonArgs
        {
            Camera = new CameraSwitchback
            {
                Type = vim.CameraTransform5.CameraType.Orthogonal,
                Position = new vim.Vector3d(5, 20, -5),
                Forward = new vim.Vector3 { x = 0, y = -1, z = 0 },
                Up = new vim.Vector3 { x = 0, y = 0, z = -1 },
                ViewToWorldScale = 1,
            }
        };

        /// <summary>Sends a 3D switchback request, waits for its visual operations (the selection set) and runs check on Revit's thread.</summary>
        void Switchback3d(string method, byte[] request, System.Action<View3D, ICollection<ElementId>> check)
        {
            // Kept so finally can reactivate it and clear the selection, whatever check asserts.
            View view3d = null;
            host.OnRevitThread(() => view3d = host.Doc.ActiveView);
            try
            {
                Assert.Equal(Result.Success, PlainResponse.Deserialize(host.Request(method, request)).Result);
                ICollection<ElementId> selected = null;
                // The selection becoming non-empty is taken as the sign that the plug-in has
                // applied the request. If it never fills, check receives the empty collection and
                // its assertions fail.
                for (int i = 0; i < 100; i++)
                {
                    host.OnRevitThread(() => selected = host.UiApp.ActiveUIDocument.Selection.GetElementIds());
                    if (selected.Count > 0) break;
                    System.Threading.Thread.Sleep(20);
                }
                // check runs on Revit's thread so it can read filters and overrides and even
                // change view state, as the clash test does.
                host.OnRevitThread(() => check(Assert.IsType<View3D>(host.Doc.ActiveView), selected));
            }
            finally
            {
                host.OnRevitThread(() =>
                {
                    host.Doc.ActiveView = view3d;
                    // Clearing the selection matters because the next call's polling loop stops at
                    // the first non-empty selection.
                    host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());
                });
            }
        }

        [Fact]
        public void SwitchbackToAPerspectiveViewIsRefused()
        {
            // The same view object is made perspective; after the refusal it must still be the
            // active one.
            var view3d = (View3D)host.Doc.ActiveView;
            host.OnRevitThread(() => view3d.IsPerspective = true);
            try
            {
                var response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From3d", From3d_Request.SerializeToBytes(new From3d_Request { CommonArgs = TopCamera() })));
                // Same shows that no other view was activated when the request was refused.
                Assert.Equal(Result.PerspectiveViewNotSupported, response.Result);
                Assert.Same(view3d, host.Doc.ActiveView);
            }
            finally
            {
                host.OnRevitThread(() => view3d.IsPerspective = false);
            }
        }

        [Fact]
        public void SwitchbackFromIssueSelectsAndIsolatesTheIssuesElementsInTransparency()
        {
            var wall = host.Doc.Elements.Single(e => e.Name == "Wall A");
            var floor = host.Doc.Elements.Single(e => e.Name == "Floor B");
            // Entities name Revit elements by AuthoringToolId, the element's integer id as a
            // string.
            var wallEntity = new Entity { AuthoringToolId = wall.Id.IntegerValue.ToString() };
            // The wall is both selected and isolated; IsolateInTransparencyHalf's effect is
            // checked through the view filter below.
            var request = new From3d_Request { CommonArgs = TopCamera(), Selected = new List<Entity> { wallEntity }, Isolated = new List<Entity> { wallEntity },
                VisualOperation = VisualOperation.IsolateInTransparencyHalf };
            Switchback3d("RpcRequest_Switchback_FromIssue", From3d_Request.SerializeToBytes(request), (view, selected) =>
            {
                Assert.Equal("Evvirel isometric", view.Name);
                Assert.Equal(new[] { wall.Id }, selected);
                // the rest of the view goes into the plug-in's filter, half transparent and halftone
                var filterId = Assert.Single(view.GetFilters());
                var filter = (SelectionFilterElement)host.Doc.GetElement(filterId);
                Assert.StartsWith("Evvirel", filter.Name);
                Assert.Contains(floor.Id, filter.GetElementIds());
                Assert.DoesNotContain(wall.Id, filter.GetElementIds());
                // 50 is the half transparency named by IsolateInTransparencyHalf.
                Assert.Equal(50, view.GetFilterOverrides(filterId).Transparency);
                Assert.True(view.GetFilterOverrides(filterId).Halftone);
            });
        }

        [Fact]
        public void SwitchbackFromClashSelectsTheClashingElementsAndAppliesTheOperationToThem()
        {
            var floor = host.Doc.Elements.Single(e => e.Name == "Floor B");
            // Only Selected is set; the assertion on TemporaryHidden shows Hide is applied to
            // those selected clash elements.
            var request = new FromClash_Request { CommonArgs = TopCamera(), Selected = new List<Entity> { new Entity { AuthoringToolId = floor.Id.IntegerValue.ToString() } },
                VisualOperation = VisualOperation.Hide };
            Switchback3d("RpcRequest_Switchback_FromClash", FromClash_Request.SerializeToBytes(request), (view, selected) =>
            {
                Assert.Equal(new[] { floor.Id }, selected);
                // the clash's own elements get the operation
                Assert.Equal(new[] { floor.Id }, view.TemporaryHidden);
                // Ends the temporary hide here, since the finally in Switchback3d only restores
                // the view and the selection.
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            });
        }

        [Fact]
        public void SwitchbackFrom2dOpensTheSheetZoomedOnTheMarker()
        {
            View previous = null;
            ViewSheet sheet = null;
            host.OnRevitThread(() =>
            {
                previous = host.Doc.ActiveView;
                // A 2 by 1 sheet outline, so the marker position and zoom can be traced in sheet
                // units.
                sheet = host.Doc.AddElement(new ViewSheet { Name = "Plan", SheetNumber = "A101", Outline = new BoundingBoxUV(0, 0, 2, 1) });
            });
            try
            {
                // the marker at a quarter of the sheet's width, half its height, shown at twice the sheet's size
                var request = new From2d_Request { Sheet = new vim.SMarker.Sheet { guid = sheet.UniqueId, name = "Plan", viewScale = 2, viewCenter = new vim.SMarker.Vector2 { x = 0.25f, y = 0.5f } } };
                var response = PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From2d", From2d_Request.SerializeToBytes(request)));
                Assert.Equal(Result.Success, response.Result);
                IList<XYZ> corners = null;
                for (int i = 0; i < 100; i++)
                {
                    // Reads the zoom corners only once the sheet is active and has an open UI
                    // view; otherwise null keeps the loop waiting.
                    host.OnRevitThread(() => corners = host.Doc.ActiveView == sheet ? host.UiApp.ActiveUIDocument.GetOpenUIViews().Single(v => v.ViewId == sheet.Id).GetZoomCorners() : null);
                    // Also waits for the expected lower corner, since the sheet can be active
                    // before its zoom is applied.
                    if (corners != null && corners[0].IsAlmostEqualTo(new XYZ(0, 0.359375, 0))) break;
                    System.Threading.Thread.Sleep(20);
                }
                // centred on the marker (0.5, 0.5), half the sheet's width across, in the window's proportions (1280 x 720)
                Assert.True(corners[0].IsAlmostEqualTo(new XYZ(0, 0.359375, 0)), corners[0].ToString());
                // Centre: 0.25 × width 2 = 0.5 and 0.5 × height 1 = 0.5. Width across: sheet width
                // 2 / viewScale 2 = 1, so x runs from 0 to 1. The y corners 0.359375 and 0.640625
                // are symmetric about 0.5.
                Assert.True(corners[1].IsAlmostEqualTo(new XYZ(1, 0.640625, 0)), corners[1].ToString());
            }
            finally
            {
                // The previous view is reactivated before the sheet is deleted, so the deleted
                // sheet is never the active view.
                host.OnRevitThread(() => { host.Doc.ActiveView = previous; host.Doc.Delete(sheet.Id); });
            }
        }
    }
}

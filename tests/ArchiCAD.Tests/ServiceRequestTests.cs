/*
 * Exercises the requests the service GUI sends to ArchiCAD through the bridge, checking each
 * answer and, where the host is called back, what it received. Every test goes through the shared
 * bridge fixture, whose GUI client sends a method name and optional payload to the ArchiCAD peer.
 * Because the fixture outlives each test, tests count the host's recorded marker views before a
 * call and look only at the new ones. A test that changes the open document puts the fixture's own
 * document back afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Service.Tests;
using Xunit;

namespace ArchiCAD.Tests
{
    /// <summary>
    /// The service GUI's requests to ArchiCAD, through the service, with the example's native add-on
    /// as the host.
    /// </summary>
    [Collection("bridge")]
    public class ServiceRequestTests
    {
        /// <summary>
        /// Shared by every test in the "bridge" collection, so state left on the host (open
        /// document, recorded marker views) carries over to later tests.
        /// </summary>
        readonly BridgeFixture bridge;
        public ServiceRequestTests(BridgeFixture bridge) { this.bridge = bridge; }

        /// <summary>
        /// Sends from the GUI client to the ArchiCAD peer's id; a null payload is passed through
        /// for requests that carry no arguments.
        /// </summary>
        byte[] Request(string method, byte[] data = null) => bridge.Gui.Request(bridge.ArchiCAD.PeerID, method, data);

        [Fact]
        public void ViewsSelectionAndMergeDataOfTheBridge()
        {
            // the host hands over no views: the export takes the current 3D view
            var views = vim.ExportNightViewsAndWorksets.Deserialize(Request("rpcRequestGetViews")).views.Select(v => v.name);
            Assert.Equal(new[] { "Current View" }, views);
            Assert.False(DorviLin.MsgArg.Deserialize(Request("rpcRequestIsSelected")).asBool.val);
            // The null-coalescing lets both a null answer and an empty byte array count as an
            // empty reply.
            Assert.Empty(Request("rpcRequestGetMergeData") ?? new byte[0]);
        }

        [Fact]
        public void MarkupMessagesToTheBridgeAreAnsweredEmpty()
        {
            // Both marker codes are expected to get the same empty reply, so one loop checks them
            // alone.
            foreach (var code in new[] { vim.SMarkerApi.Code.MARKUP_TO_EVVIREL, vim.SMarkerApi.Code.GetLoaded })
                Assert.Empty(Request("rpcRequestMarker", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = code })) ?? new byte[0]);
        }

        [Fact]
        public void DocumentOpenIsBroadcast()
        {
            // Opening another document should make the bridge broadcast the open code followed by
            // a space and the path.
            bridge.ArchiCAD.OpenDocument("/projects/Barn.pln");
            // The check waits until the GUI's broadcasts contain that exact string rather than
            // reading them once.
            ServiceFixture.WaitFor(() => bridge.Gui.Broadcasts.Contains(vim.SMarkerApi.Code.OnDocumentOpened + " /projects/Barn.pln"));
            // Reopens the fixture's own document so later tests in the shared collection see the
            // original one.
            bridge.ArchiCAD.OpenDocument(bridge.ArchiCAD.DocumentPath);
        }

        [Fact]
        public void SwitchbackHandsTheIssuesViewToArchiCAD()
        {
            bridge.ArchiCAD.PressExport();   // registers the host's marker-view callback
            var common = new vim.Switchback.CommonArgs
            {
                Camera = new vim.Switchback.CameraSwitchback
                {
                    Position = new vim.Vector3d(5000, -8000, 1700),
                    Forward = new vim.Vector3 { x = 0, y = 1, z = 0 },
                    Up = new vim.Vector3 { x = 0, y = 0, z = 1 }
                },
                SectionCuts = new List<vim.SPlane5> { new vim.SPlane5 { normal = new vim.Vector3 { x = 0, y = 0, z = -1 }, dist = 2500 } }
            };
            // The same 3D request, with a selected element, is sent for both the From3d and the
            // FromIssue methods.
            var from3d = new vim.Switchback.From3d_Request
            {
                CommonArgs = common,
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "2F0C3A10-0001" } }
            };
            // Each entry pairs a method name with its serialized payload; the FromClash payload
            // carries only the shared camera and section cut.
            var calls = new[]
            {
                ("RpcRequest_Switchback_From3d", vim.Switchback.From3d_Request.SerializeToBytes(from3d)),
                ("RpcRequest_Switchback_FromIssue", vim.Switchback.From3d_Request.SerializeToBytes(from3d)),
                ("RpcRequest_Switchback_FromClash", vim.Switchback.FromClash_Request.SerializeToBytes(new vim.Switchback.FromClash_Request { CommonArgs = common })),
            };
            foreach (var (method, data) in calls)
            {
                // The count taken before the call lets Skip(seen).Single() require exactly one new
                // marker view per request.
                int seen = bridge.ArchiCAD.MarkerViews.Length;
                var answer = Request(method, data);
                Assert.Equal(vim.Switchback.Result.Success, vim.Switchback.PlainResponse.Deserialize(answer).Result);
                // the request as ArchiCAD gets it: its JSON, with the sections
                var view = JsonMapper.ToObject(bridge.ArchiCAD.MarkerViews.Skip(seen).Single());
                var camera = view["CommonArgs"]["Camera"];
                // Values come back as JSON numbers and are compared to 6 decimal places.
                Assert.Equal(5000.0, (double)camera["Position"]["x"], 6);
                Assert.Equal(-8000.0, (double)camera["Position"]["y"], 6);
                Assert.Equal(2500.0, (double)view["CommonArgs"]["SectionCuts"][0]["dist"], 6);
                // Only the From3d answer is checked for the selected element's id, though
                // FromIssue sends the same payload.
                if (method.EndsWith("From3d"))
                    Assert.Equal("2F0C3A10-0001", (string)view["Selected"][0]["AuthoringToolId"]);
            }

            // an issue on a sheet: the sheet and the point on it
            var from2d = new vim.Switchback.From2d_Request { Sheet = new vim.SMarker.Sheet { name = "Ground plan", guid = "5C6D7E8F-0001" }, Position = new vim.SMarker.Vector2 { x = 0.25f, y = 0.75f } };
            // Taken before the 2D request, so the single new marker view is the one this request
            // produced.
            int before = bridge.ArchiCAD.MarkerViews.Length;
            Assert.Equal(vim.Switchback.Result.Success, vim.Switchback.PlainResponse.Deserialize(
                Request("RpcRequest_Switchback_From2d", vim.Switchback.From2d_Request.SerializeToBytes(from2d))).Result);
            var sheetView = JsonMapper.ToObject(bridge.ArchiCAD.MarkerViews.Skip(before).Single());
            Assert.Equal("5C6D7E8F-0001", (string)sheetView["Sheet"]["guid"]);
            // 0.25 is exactly representable as a float, so the float-to-JSON round trip still
            // matches at 6 decimal places.
            Assert.Equal(0.25, (double)sheetView["Position"]["x"], 6);
        }

        [Fact]
        public void NewIssueCarriesTheViewAndTheSelectedElements()
        {
            // The link carries cad_id 4 and sceneBindUniqueId 99; both must reappear in the host's
            // answer and in the selection it builds.
            var link = new vim.SwitchbackLink { Type = vim.SwitchbackLink.LinkType.Model, LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 4, sceneBindUniqueId = 99 } };
            // The host gets the serialized link and answers with a serialized ToIssue_Request,
            // which is read back here.
            var request = vim.Switchback.ToIssue_Request.Deserialize(bridge.ArchiCAD.NewIssueRequest(vim.SwitchbackLink.SerializeToBytes(link)));

            // The link's scene id is echoed back unchanged in the request's own link.
            Assert.Equal(99L, (long)request.SwitchbackLink.LIIL.sceneBindUniqueId);
            Assert.Equal(5, request.Camera.Position.x, 6);
            Assert.Equal(8, request.Camera.Position.z, 6);
            // looking along -Z (the viewer's axes, Y up): up is rebuilt as +Y
            Assert.Equal(-1f, request.Camera.Forward.z, 5);
            Assert.Equal(1f, request.Camera.Up.y, 5);
            // the selected element through the ARCHICAD LIILS provider, with the link's ids
            var slot = request.VisualOperations.Single().selection.items.Single().selection_cond.storage_slot;
            // The slot's storage is itself a serialized LIILS item list, decoded a second time
            // here.
            var item = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(slot.storage).items.Single();
            Assert.Equal("2F0C3A10-0001", item.authoring_tool_id);
            Assert.Equal(99L, (long)item.sceneBindUniqueId);
            Assert.Equal(4, item.cad_id);
            // The slot's count agrees with the single item in its storage.
            Assert.Equal(1, slot.count);
        }
    }
}

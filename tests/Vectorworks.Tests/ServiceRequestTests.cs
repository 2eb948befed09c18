/*
 * Drives the service GUI's requests to a Vectorworks host over the bridge and checks each answer:
 * view lists, the selection flag, document-change broadcasts, positionings, unserved marker
 * requests and switchback. Some requests need a callback that the host registers only when Export
 * is pressed, so those tests press it first. The switchback and new-issue tests share one
 * coordinate mapping between the viewer (feet, Y up) and Vectorworks (millimetres, Z up), checked
 * in both directions with the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LitJson;
using Service.Tests;
using Xunit;

namespace Vectorworks.Tests
{
    /// <summary>
    /// The service GUI's requests to Vectorworks, through the service, with the example's native
    /// plug-in as the host.
    /// </summary>
    [Collection("bridge")]
    public class ServiceRequestTests
    {
        readonly BridgeFixture bridge;
        public ServiceRequestTests(BridgeFixture bridge) { this.bridge = bridge; }

        /// <summary>
        /// Sends a named request with an optional payload to the host's peer and returns the raw
        /// answer bytes, which may be null.
        /// </summary>
        byte[] Request(string method, byte[] data = null) => bridge.Gui.Request(bridge.Vectorworks.PeerID, method, data);

        [Fact]
        public void ViewsAreTheHostsViews()
        {
            var answer = Request("rpcRequestGetViews");
            var views = vim.ExportNightViewsAndWorksets.Deserialize(answer).views.Select(v => v.name);
            // Names are compared in order, so the host's view order must be kept.
            Assert.Equal(new[] { "Top", "Front" }, views);
        }

        [Fact]
        public void IsSelectedIsWhatTheExportButtonWasPressedWith()
        {
            bridge.Vectorworks.PressExport(isSelected: true);
            // The answer follows the most recent PressExport, so pressing again with false must
            // flip it.
            Assert.True(DorviLin.MsgArg.Deserialize(Request("rpcRequestIsSelected")).asBool.val);
            bridge.Vectorworks.PressExport(isSelected: false);
            Assert.False(DorviLin.MsgArg.Deserialize(Request("rpcRequestIsSelected")).asBool.val);
        }

        [Fact]
        public void DocumentChangeIsBroadcast()
        {
            bridge.Vectorworks.ChangeDocument("/projects/Barn.vwx");
            // The broadcast arrives asynchronously, so the test polls until the GUI has recorded
            // the text with the new path.
            ServiceFixture.WaitFor(() => bridge.Gui.Broadcasts.Contains("OnNewModelPathCallback /projects/Barn.vwx"));
        }

        [Fact]
        public void PositioningsAreTheDocumentsUserOriginAndTheOrigin()
        {
            bridge.Vectorworks.PressExport();   // registers the host's project-origin callback
            var list = vim.Positionings.Deserialize(Request("RpcRequest_Positionings_RpcGetCustomPositionings")).list;
            Assert.Equal(new[] { "UserOrigin", "Origin" }, list.Select(p => p.Name));
            // the user origin (3048, 6096) mm moves the model back by it, in feet, in plan only
            Assert.Equal(-10, list[0].Transform.Orig.x, 6);
            Assert.Equal(-20, list[0].Transform.Orig.y, 6);
            Assert.Equal(0, list[1].Transform.Orig.x, 6);
        }

        [Fact]
        public void MarkerRequestsTheBridgeDoesNotServeAreAnsweredEmpty()
        {
            var request = vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.GetLoaded });
            // A null answer and an empty array both count as empty.
            Assert.Empty(Request("rpcRequestMarker", request) ?? new byte[0]);
            Assert.Empty(Request("rpcRequestGetMergeData") ?? new byte[0]);
        }

        [Fact]
        public void SwitchbackShowsTheIssueInVectorworks()
        {
            bridge.Vectorworks.PressExport();   // registers the host's marker-view callback
            var request = new vim.Switchback.From3d_Request
            {
                CommonArgs = new vim.Switchback.CommonArgs
                {
                    Camera = new vim.Switchback.CameraSwitchback
                    {
                        Position = new vim.Vector3d(-10, 5, 20),          // viewer: feet, Y up
                        Forward = new vim.Vector3 { x = 0, y = 0, z = -1 },
                        Up = new vim.Vector3 { x = 0, y = 1, z = 0 }
                    },
                    SectionCuts = new List<vim.SPlane5> { new vim.SPlane5 { normal = new vim.Vector3 { x = 0, y = 1, z = 0 }, dist = -2 } }
                },
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "6F1A2B3C-0001" } },
                VisualOperation = vim.Switchback.VisualOperation.Isolate
            };
            // Counting the marker views first lets the test pick out only the one this request
            // produces.
            int seen = bridge.Vectorworks.MarkerViews.Length;

            var answer = Request("RpcRequest_Switchback_From3d", vim.Switchback.From3d_Request.SerializeToBytes(request));

            Assert.Equal(vim.Switchback.Result.Success, vim.Switchback.PlainResponse.Deserialize(answer).Result);
            var view = JsonMapper.ToObject(bridge.Vectorworks.MarkerViews.Skip(seen).Single());
            // Vectorworks: millimetres, Z up; (x, y, z) -> (-x, -z, y) * 304.8
            Assert.Equal(3048.0, (double)view["FROM_PT"]["X"], 6);
            Assert.Equal(-6096.0, (double)view["FROM_PT"]["Y"], 6);
            Assert.Equal(1524.0, (double)view["FROM_PT"]["Z"], 6);
            // Directions are only reoriented, not scaled: forward (0, 0, -1) becomes (0, 1, 0),
            // and up (0, 1, 0) becomes (0, 0, 1).
            Assert.Equal(1.0, (double)view["DIR"]["Y"], 6);
            Assert.Equal(1.0, (double)view["UP"]["Z"], 6);
            Assert.Equal("6F1A2B3C-0001", (string)view["SELECTED"][0]);
            Assert.True((bool)view["ISOLATE"]);
            var section = view["SECTIONS"][0];
            // The cut normal (0, 1, 0) maps to (0, 0, 1), so its Z component is 1; the distance of
            // -2 ft becomes -609.6 mm.
            Assert.Equal(1.0, (double)section[2], 6);
            Assert.Equal(-609.6, (double)section[3], 6);
        }

        [Fact]
        public void NewIssueCarriesTheViewAndTheSelectedObjects()
        {
            var link = new vim.SwitchbackLink { Type = vim.SwitchbackLink.LinkType.Model, LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 4, sceneBindUniqueId = 99 } };
            // model.json is read from the test's output folder, and its NEW_ISSUE object is the
            // view JSON handed to the issue tracker.
            var model = JsonMapper.ToObject(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json")));
            var view = model["NEW_ISSUE"];
            string screen = System.IO.Path.Combine(bridge.Service.Dir, "screen.png");
            using (var image = new System.Drawing.Bitmap(640, 480))
                image.Save(screen, System.Drawing.Imaging.ImageFormat.Png);
            // The screenshot path is pointed at a freshly saved 640 by 480 PNG, so the snapshot
            // bytes can be compared with it.
            view["SCREEN"] = screen;
            Assert.True(Evvirel.IssueTracker.TryCreateNewIssueRequest(link, view.ToJson(), out var request));

            // Same checks reference identity: the request carries the given link object itself.
            Assert.Same(link, request.SwitchbackLink);
            // the model's view from (3048, -6096, 1524) mm, the inverse of what switchback sends
            Assert.Equal(-10, request.Camera.Position.x, 6);
            Assert.Equal(5, request.Camera.Position.y, 6);
            Assert.Equal(20, request.Camera.Position.z, 6);
            // Exactly one visual operation with one selection item is expected, and its storage
            // slot holds the serialized LIILS items.
            var slot = request.VisualOperations.Single().selection.items.Single().selection_cond.storage_slot;
            var item = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(slot.storage).items.Single();
            Assert.Equal("6F1A2B3C-0001", item.authoring_tool_id);
            // The value must match the 99 set on the link above.
            Assert.Equal(99L, (long)item.sceneBindUniqueId);
            // The original snapshot buffer must match the saved file byte for byte.
            Assert.Equal(System.IO.File.ReadAllBytes(screen), request.Snapshot.buffer_original);
            // The small snapshot, decoded from its bytes, must measure 300 by 224.
            using (var small = new System.Drawing.Bitmap(new System.IO.MemoryStream(request.Snapshot.buffer_small)))
                Assert.Equal(new System.Drawing.Size(300, 224), small.Size);
        }
    }
}

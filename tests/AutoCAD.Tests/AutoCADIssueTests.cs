using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Evvirel;
using Xunit;

namespace AutoCAD.Tests
{
    /// <summary>
    /// Issues: the New Issue command's request once the service GUI has answered the switchback link (OnButtonNewIssue's
    /// callback), and how a switchback from the viewer names the drawing's entities.
    /// </summary>
    [Collection("AutoCAD")]
    public class AutoCADIssueTests
    {
        readonly AutoCADHost host;
        public AutoCADIssueTests(AutoCADHost host) { this.host = host; }

        static object Call(string method, params object[] args) =>
            typeof(AutocadToBeldelin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(MarkersApp.Instance, args);

        [Fact]
        public void NewIssueFromThePickFirstSelectionCarriesTheViewTheDrawingAndTheSelectionAsLiils()
        {
            // CreateIssue5 keeps the pick-first selection and asks the service for the switchback link (no service here)
            host.Doc.Editor.PickFirst = new[] { host.Wall };
            try { new CommandsAutocad5().CreateIssue5(); }
            finally { host.Doc.Editor.PickFirst = null; }
            var link = new vim.SwitchbackLink { Type = vim.SwitchbackLink.LinkType.Model, LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 7 } };
            object[] args = { link, null };
            Assert.True((bool)Call("TryCreateNewIssueRequest", args));
            MarkersApp.Instance.marker_selection = null;

            var request = (vim.Switchback.ToIssue_Request)args[1];
            Assert.Equal((int)vim.HostApp.Id.Autocad, request.CadHostAppId);
            Assert.Same(link, request.SwitchbackLink);
            // the current view (plan, looking down, 100 mm high) in metres, in the viewer's axes (-X, Z, -Y)
            Assert.Equal(vim.CameraTransform5.CameraType.Orthogonal, request.Camera.Type);
            Assert.Equal(-1, request.Camera.Forward.y, 6);
            Assert.Equal(0.1, request.Camera.ViewToWorldScale, 6);
            // the drawing as the sheet it was made on
            Assert.Equal("Plan", request.Sheet.guid);
            // the selection: the wall, by its handle, in the link's CAD
            var slot = Assert.Single(request.VisualOperations).selection.items.Single().selection_cond.storage_slot;
            var item = Assert.Single(vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(new MemoryStream(slot.storage)).items);
            Assert.Equal(host.Wall.Handle.ToString(), item.authoring_tool_id);
            Assert.Equal(7, item.cad_id);
        }

        // From3d/FromIssue/FromClash (OnShowMarker, OnShowClashes) name WPF's MessageBox and cannot be compiled under Mono;
        // the isolation and selection they apply name none.
        [Fact]
        public void SwitchbackIsolatesAndSelectsTheEntitiesItNamesByHandle()
        {
            Entity Get(ObjectId id) { using (var t = host.Doc.Database.TransactionManager.StartTransaction()) return (Entity)t.GetObject(id, OpenMode.ForRead); }
            var named = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = host.Brick.Handle.ToString() } };
            Call("ApplyIsolate", named);
            Call("ApplySelection", named);
            Assert.True(Get(host.Brick).Visible && Get(host.Brick).IsHighlighted);
            Assert.False(Get(host.Wall).Visible || Get(host.Wall).IsHighlighted);
            Call("MakeAllEntityVisible");
            Assert.True(Get(host.Wall).Visible);
            Assert.False(Get(host.Brick).IsHighlighted);
        }
    }
}

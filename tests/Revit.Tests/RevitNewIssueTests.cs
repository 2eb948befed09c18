using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Xunit;

namespace Revit.Tests
{
    /// <summary>
    /// The New Issue button's job once the service GUI has answered the switchback link (OnButtonNewIssue's callback,
    /// which runs on Revit's thread): the issue request made from the active view and the selection.
    /// </summary>
    [Collection("Revit")]
    public class RevitNewIssueTests
    {
        readonly RevitHost host;
        public RevitNewIssueTests(RevitHost host) { this.host = host; }

        [Fact]
        public void NewIssueFromThe3dViewCarriesTheCameraOnTheSelectionAndTheSelectionAsLiils()
        {
            var wall = host.Doc.Elements.Single(e => e.Name == "Wall A");
            var link = new vim.SwitchbackLink { Type = vim.SwitchbackLink.LinkType.Model, LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 7 } };
            var plugin = Evvirel.MarkersApp.Instance;
            var create = typeof(Evvirel.RevitToEvvirel).GetMethod("TryCreateNewIssueRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            object[] args = { link, null };
            bool created = false;
            host.OnRevitThread(() =>
            {
                host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id });
                try { created = (bool)create.Invoke(plugin, args); }
                finally { host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>()); }
            });
            Assert.True(created);
            var request = (vim.Switchback.ToIssue_Request)args[1];
            Assert.Equal((int)vim.HostApp.Id.Revit, request.CadHostAppId);
            Assert.Same(link, request.SwitchbackLink);
            // the camera looks at the selected wall's centre (5, 0.25, 5) ft, in the viewer's axes (-X, Z, -Y)
            Assert.True(request.Camera.HasTarget);
            Assert.Equal(new[] { -5.0, 5.0, -0.25 }, new[] { request.Camera.Target.x, request.Camera.Target.y, request.Camera.Target.z });
            Assert.NotEmpty(request.Snapshot.buffer_small);
            // the selection: one item, stored as LIILS in the link's CAD
            var slot = Assert.Single(request.VisualOperations).selection.items.Single().selection_cond.storage_slot;
            Assert.Equal(1, slot.count);
            var items = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(new MemoryStream(slot.storage)).items;
            Assert.Single(items);
        }

        [Fact]
        public void NoIssueIsMadeFromAViewThatCannotBePrinted()
        {
            var plugin = Evvirel.MarkersApp.Instance;
            var create = typeof(Evvirel.RevitToEvvirel).GetMethod("TryCreateNewIssueRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            object[] args = { new vim.SwitchbackLink(), null };
            bool created = true;
            host.OnRevitThread(() =>
            {
                var view3d = host.Doc.ActiveView;
                // a schedule, say
                host.Doc.ActiveView = host.Doc.AddElement(new ViewPlan { Name = "Door Schedule", CanBePrinted = false });
                try { created = (bool)create.Invoke(plugin, args); }
                finally { host.Doc.Delete(host.Doc.ActiveView.Id); host.Doc.ActiveView = view3d; }
            });
            Assert.False(created);
            Assert.Null(args[1]);
        }
    }
}

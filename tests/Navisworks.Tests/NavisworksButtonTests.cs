extern alias navis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using navis::Evvirel;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>
    /// What the ribbon's New Issue button makes once the service GUI has answered the switchback link (the callback of
    /// OnButtonNewIssue), and the model-node dump that OnDumpModelNodes writes into the file its dialog picks.
    /// </summary>
    [Collection("Navisworks")]
    public class NavisworksButtonTests
    {
        readonly NavisworksHost host;
        public NavisworksButtonTests(NavisworksHost host) { this.host = host; }

        static object Plugin => typeof(NavisToEvvirel).GetField("InternalInstance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>Navisworks saves the document, so that the plug-in names it to the service as its active one.</summary>
        void Saved()
        {
            host.OnUiThread(() => host.Doc.Save(host.Doc.FileName));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => host.Master.documentActive == host.Doc.FileName, 10000));
        }

        [Fact]
        public void NewIssueAsksTheSwitchbackLinkAndAViewerForTheIssueOfTheViewAndSelection()
        {
            Saved();
            host.OnUiThread(() => host.Doc.CurrentSelection.CopyFrom(new[] { host.Column }));
            System.Collections.Generic.List<System.Tuple<string, byte[]>> got;
            try { got = Press("ID_Tab_1_Panel_1_Button_3", 2); }
            finally { host.OnUiThread(() => host.Doc.CurrentSelection.Clear()); }
            Assert.Equal(new[] { "rpcRequestGetSwitchbackLink", "rpcRequestLinkViewer" }, got.Select(r => r.Item1));
            // a viewer that opens the waiting issue rather than the current one
            Assert.False(DorviLin.MsgArg.Deserialize(got[1].Item2).asBool.val);

            // the issue waits for the viewer: made in the link the GUI answered, from the view and the selected column
            var cached = typeof(DorviLin.AppCadMasterClient).GetField("cachedRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            var request = (vim.Switchback.ToIssue_Request)cached.GetValue(host.Master);
            cached.SetValue(host.Master, null);
            Assert.Equal((int)vim.HostApp.Id.Navisworks_i, request.CadHostAppId);
            Assert.Equal(7, request.SwitchbackLink.LIIL.cad_id);
            Assert.NotNull(request.Camera);
            Assert.NotEmpty(request.Snapshot.buffer_original);
            Assert.NotEmpty(request.Snapshot.buffer_small);
            var slot = Assert.Single(request.VisualOperations).selection.items.Single().selection_cond.storage_slot;
            Assert.Equal(1, slot.count);
            Assert.Single(vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(new MemoryStream(slot.storage)).items);

            // no issue from a document that was never saved under a name
            var create = typeof(NavisToEvvirel).GetMethod("TryCreateNewIssueRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            object[] args = { request.SwitchbackLink, null };
            bool created = true;
            string name = host.Doc.FileName;
            host.OnUiThread(() =>
            {
                host.Doc.FileName = "";
                try { created = (bool)create.Invoke(Plugin, args); }
                finally { host.Doc.FileName = name; }
            });
            Assert.False(created);
            Assert.Null(args[1]);
        }

        [Fact]
        public void IssueTrackerAsksAViewerShowingTheCurrentIssue()
        {
            Saved();
            var request = Assert.Single(Press("ID_Tab_1_Panel_1_Button_2"));
            Assert.Equal("rpcRequestLinkViewer", request.Item1);
            var arg = DorviLin.MsgArg.Deserialize(request.Item2);
            Assert.True(arg.asBool.val);
            Assert.Equal(host.Master.PeerID, arg.asInt.val);
        }

        /// <summary>Presses a ribbon button as Navisworks does, on its UI thread, and answers what the service GUI got.</summary>
        System.Collections.Generic.List<System.Tuple<string, byte[]>> Press(string button, int requests = 1)
        {
            host.ClearGuiRequests();
            host.OnUiThread(() => new EvvirelRibbonHandler().ExecuteCommand(button));
            var got = host.GuiRequests(requests);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !host.Master.isCmdBusy, 10000), "the command was not answered");
            return got;
        }

        [Fact]
        public void ExportClashSchedulerAndLinkButtonsAskTheServiceGui()
        {
            int peer = host.Master.PeerID;
            // Export 3D: the export request, with the wizard's buttons
            var request = Assert.Single(Press("ID_Tab_1_Panel_1_Button_1"));
            Assert.Equal("rpcRequestExport", request.Item1);
            Assert.False(DorviLin.MsgArg.Deserialize(request.Item2).asBool.val);

            // Clash Sync: the clash export request of this CAD
            request = Assert.Single(Press("ID_Tab_1_Panel_1_Button_4"));
            Assert.Equal("rpcRequestExportClashes", request.Item1);
            Assert.Equal(peer, DorviLin.MsgArg.Deserialize(request.Item2).asInt.val);

            // Export Scheduler: the export request marked as night export
            request = Assert.Single(Press("ID_Tab_1_Panel_1_Button_6"));
            Assert.Equal("rpcRequestExport", request.Item1);
            var arg = DorviLin.MsgArg.Deserialize(request.Item2);
            Assert.True(arg.asBool.val);
            Assert.Equal(peer, arg.asInt.val);

            // Link to Beldelin: the project link request of this CAD
            request = Assert.Single(Press("ID_Tab_1_Panel_1_Button_7"));
            Assert.Equal("rpcRequestProjectLink", request.Item1);
            Assert.Equal(peer, DorviLin.MsgArg.Deserialize(request.Item2).asInt.val);
        }

        [Fact]
        public void NodeDumpListsEveryItemIndentedByDepthWithItsModel()
        {
            var dump = typeof(NavisToEvvirel).GetMethod("DumpModelNodes", BindingFlags.Instance | BindingFlags.NonPublic);
            var stream = new MemoryStream();
            host.OnUiThread(() => dump.Invoke(Plugin, new object[] { stream }));
            var lines = Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            var model = host.Doc.Models.Single();
            Assert.Equal("ModelItem.DisplayName\tModelItem.InstanceHashCode\tModelItem.InstanceGuid\tModel.Guid\tModel.SourceGuid", lines[0]);
            Assert.Equal(new[] { "Plant.nwc", " Level 1", "  Wall", "  Column" }, lines.Skip(1).Select(l => l.Split('\t')[0]));
            Assert.Equal(string.Join("\t", "  Wall", host.Wall.InstanceHashCode, host.Wall.InstanceGuid, model.Guid, model.SourceGuid), lines[3]);
        }
    }
}

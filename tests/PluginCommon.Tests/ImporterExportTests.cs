using System;
using System.Threading;
using amazon.lib;
using DorviLin;
using Evvirel;
using ralveto;
using vim;
using Xunit;

namespace PluginCommon.Tests
{
    /// <summary>
    /// The service GUI asks an importer for its export as an RPC task ("rpcExport"); the importer's
    /// AppMaster hands it to the importer's OnExport, whose ProgressBar reports progress and answers
    /// the task with the ExportArgs result.
    /// </summary>
    public class ImporterExportTests
    {
        /// <summary>
        /// The GUI's side of the link: frames it posts are kept, to be handed over like the service does.
        /// </summary>
        class Gui : AppCommon
        {
            public readonly System.Collections.Generic.List<Router.Msg> posted = new System.Collections.Generic.List<Router.Msg>();
            public Gui() : base(new AppConfig { type = AppType.ShareGUI }) { }
            public override int PeerID => 2;
            public override bool IsConnected => true;
            public override AppCommon AppMaster => this;
            public override void Post(Router.Msg msg) { msg.peer_id = (byte)PeerID; posted.Add(msg); }
        }

        /// <summary>
        /// The importer program's master with the service's pipe replaced: its frames go straight to the GUI.
        /// </summary>
        class PipedMaster : AppMaster
        {
            readonly Gui gui;
            public PipedMaster(object importer, Gui gui) : base(importer) { this.gui = gui; peer_id = 4; }
            public override void Post(Router.Msg msg) { msg.src_peer_id = (byte)PeerID; gui.OnInputMsg(this, msg); }
        }

        /// <summary>
        /// What every importer's OnExport does (005, 018, 019, 020): read the ExportArgs, make the
        /// ProgressBar, load, and end it with the loader's result.
        /// </summary>
        class Importer : IProgressBarHolder
        {
            public ProgressBar exportProgress { get; set; }
            public bool? exitedOk;
            public Func<ProgressBar, ResultInfo> load;

            public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
            {
                var exportArgs = ExportArgs.Deserialize(data);
                exportProgress = new ProgressBar(this, answer, progress);
                var pb = exportProgress;
                pb.End(load(pb));
            }

            public void ExitApp(bool isOk) { exitedOk = isOk; }
        }

        static void Deliver(Gui gui, AppMaster master)
        {
            var frames = gui.posted.ToArray();
            gui.posted.Clear();
            foreach (var frame in frames)
            {
                var f = frame;
                f.src_peer_id = (byte)gui.PeerID;
                master.OnInputMsg(gui, f);
            }
        }

        static ExportArgs RunExport(Importer importer, Action<RPC.ProgressAsync, Gui, AppMaster> duringExport = null)
        {
            var gui = new Gui();
            var master = new PipedMaster(importer, gui);
            var progress = new RPC.ProgressAsync(null, false);
            var answered = new ManualResetEventSlim();
            RPC.Result result = RPC.Result.NotFound;
            byte[] answer = null;

            gui.rpc.task(new AppCadMirrorClient(master.PeerID, new AppConfig { type = AppType.Import12d }), "rpcExport",
                ExportArgs.SerializeToBytes(new ExportArgs { project_folder_name = "Tower" }),
                (res, data) => { result = res; answer = data; answered.Set(); }, progress);
            if (duringExport != null)
            {
                var load = importer.load;
                importer.load = pb => { duringExport(progress, gui, master); return load(pb); };
            }
            Deliver(gui, master);

            Assert.True(answered.Wait(5000));
            Assert.Equal(RPC.Result.Ok, result);
            return ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void ExportAnswersTheGuiWithTheResultAndReportsProgress()
        {
            float seenByGui = -1;
            string infoSeenByGui = null;
            var importer = new Importer();
            RPC.ProgressAsync guiProgress = null;
            importer.load = pb =>
            {
                pb.Maximum = 4;
                pb.PerformStep("meshes");
                pb.PerformStep("meshes");
                return new ResultInfo(Result.Ok);
            };

            var res = RunExport(importer, (progress, gui, master) => guiProgress = progress);
            seenByGui = guiProgress.Get(out infoSeenByGui);

            Assert.Equal(0, res.res);
            Assert.Equal(0.5f, seenByGui, 3);
            Assert.Equal("meshes", infoSeenByGui);
            Assert.True(importer.exitedOk);
            Assert.Null(importer.exportProgress);
        }

        [Fact]
        public void ExportCancelledByTheGuiAnswersCancelAndTheFailure()
        {
            var importer = new Importer();
            bool canceledBeforeEnd = false;
            importer.load = pb =>
            {
                canceledBeforeEnd = pb.isCanceled;
                return new ResultInfo(Result.ExportFailed, "stopped at mesh 3");
            };

            var res = RunExport(importer, (progress, gui, master) =>
            {
                progress.CancelRequest();   // the GUI's Cancel button: a task_cancel frame to the importer
                Deliver(gui, master);
            });

            Assert.True(canceledBeforeEnd);
            Assert.Equal(4, res.res);
            Assert.Equal("stopped at mesh 3", res.error_message);
            Assert.False(importer.exitedOk);
        }
    }
}

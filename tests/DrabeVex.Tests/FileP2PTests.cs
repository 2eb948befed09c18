/*
 * Joins the desktop handlers and an iPad-side client over an in-memory link pair, then drives real
 * transfers and requests through them. Each test creates source files in its own temporary folder.
 * It then either runs a WebRequestWrapFileP2P request synchronously or sends a raw RPC request and
 * waits for the callback. A Tamper hook on one link end lets a test change frames or stop the link
 * as they pass, to reach the hash and disconnect failures. Dispose stops the desktop end and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using DorviLin;
using MsgRPC = QuavoBex.MsgRPC;
using Xunit;
using RPC = QuavoBex.RPC;

namespace DrabeVex.Tests
{
    /// <summary>
    /// The desktop end (DrabeVex's FileP2P and LogP2P handlers on their channels, as App.Device joins
    /// them) and the iPad end (WebRequestWrapFileP2P over the "FileP2P" channel) over one link pair.
    /// </summary>
    public class FileP2PTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, holding both the sources and the targets.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "drabevex-" + Guid.NewGuid().ToString("N"));
        private readonly MemoryLink desktop, ipad;
        private readonly FileP2P fileP2P;
        private readonly RPC ipadRpc;

        public FileP2PTests()
        {
            Directory.CreateDirectory(dir);
            // The folder, the link pair and the placeholder are in place before the desktop
            // handlers are joined and before the iPad RPC opens the same "FileP2P" channel.
            MemoryLink.Pair(out desktop, out ipad);
            WpfPlaceholder.Install();
            fileP2P = joinDesktop(desktop);
            ipadRpc = new RPC("FileP2P", null, ipad);
        }

        /// <summary>
        /// The desktop's handlers on their channels, as App.Device joins them to a device link.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static FileP2P joinDesktop(MemoryLink link)
        {
            var fileP2P = new FileP2P(null);
            // Both handlers share one link. The channel name decides which handler a message
            // reaches, as the iPad's "FileP2P" and "LogP2P" RPCs show.
            new RPC("FileP2P", fileP2P, link);
            new RPC("LogP2P", new LogP2P("iPad 1"), link);
            return fileP2P;
        }

        public void Dispose()
        {
            desktop.Stop();
            Directory.Delete(dir, true);
        }

        private string makeFile(string name, int size)
        {
            var path = Path.Combine(dir, name);
            var data = new byte[size];
            // Seeding with the size makes the content repeatable for a given file size.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        private IWebRequestWrap transfer(string url, string upload, string download)
        {
            var request = new WebRequestWrapFileP2P(ipadRpc)
            {
                Url = url,
                ContentFilePath = upload,
                ResponseFilePath = download,
                Progress = new ralveto.ProgressAsync(null, false),
            };
            // Blocks until the transfer ends. The result carries the error, its message and the
            // progress.
            return request.RequestSync();
        }

        private MsgArg call(RPC rpc, string method, MsgArg arg)
        {
            MsgArg answer = null;
            var done = new ManualResetEventSlim();
            // answer is read only after done has been set by this callback.
            rpc.request(method, MsgArg.SerializeToBytes(arg), (res, data) =>
            {
                Assert.Equal(RPC.Result.OK, res);
                answer = MsgArg.Deserialize(data);
                done.Set();
            });
            // Waits at most five seconds, so a reply that never comes fails the test instead of
            // hanging it.
            Assert.True(done.Wait(5000));
            return answer;
        }

        [Fact]
        public void UploadArrivesWholeAtTheDesktop()
        {
            var source = makeFile("model.vim", 10000);
            var target = Path.Combine(dir, "in", "model.vim");

            var res = transfer("file://" + target, source, null);

            Assert.Equal(WebRequestWrapErrorEnum.None, res.Error);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.Equal(1f, res.Progress.Get());
            // No transfer task stays registered on the desktop after a completed upload.
            Assert.Equal(0, fileP2P.CountTasks);
        }

        [Fact]
        public void DownloadArrivesWholeOnTheIpad()
        {
            // The size is not a multiple of 4096, so the last piece is shorter. Downloaded must
            // count all 8209 bytes.
            var source = makeFile("scene.bin", 4096 * 2 + 17);
            var target = Path.Combine(dir, "out", "scene.bin");

            var res = transfer("file://" + source, null, target);

            Assert.Equal(WebRequestWrapErrorEnum.None, res.Error);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.Equal(4096 * 2 + 17, fileP2P.Downloaded);
        }

        /// <summary>
        /// One data frame is changed on the link: the receiving file's hash no longer matches the
        /// sender's, the desktop answers IO_ERR, and the partial file is removed.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CorruptedFrameFailsTheHashCheck(bool upload)
        {
            var source = makeFile("a.bin", 9000);
            var target = Path.Combine(dir, "b.bin");
            var dataCode = upload ? MsgRPC.Code.task_data_pipe_to_host : MsgRPC.Code.task_data_pipe_from_host;
            int frames = 0;
            (upload ? ipad : desktop).Tamper = (id, frame) =>
            {
                var msg = MsgRPC.Deserialize(frame);
                // Only the second data frame in the transfer direction is changed. Every other
                // frame passes unchanged.
                if (msg.code != dataCode || ++frames != 2)
                    return frame;
                // Inverting one byte keeps the frame's length, so the transfer runs to the end and
                // only the fingerprint check catches the change.
                msg.data[100] ^= 0xFF;
                return MsgRPC.SerializeToBytes(msg);
            };

            var res = upload ? transfer("file://" + target, source, null) : transfer("file://" + source, null, target);

            Assert.Equal(WebRequestWrapErrorEnum.IOException, res.Error);
            Assert.Equal("Fingerprint mismatch", res.ErrorMessage);
            // The partial-file removal is checked only for a download, where the iPad side writes
            // the target.
            if (!upload)
                Assert.False(File.Exists(target));
        }

        [Fact]
        public void MissingSourceIsReported()
        {
            var res = transfer("file://" + Path.Combine(dir, "none.bin"), null, Path.Combine(dir, "x.bin"));

            Assert.Equal(WebRequestWrapErrorEnum.IOException, res.Error);
            // The failed request leaves no task behind.
            Assert.Equal(0, fileP2P.CountTasks);
        }

        [Fact]
        public void LinkLostDuringTransferEndsAsServerDown()
        {
            // Fifty times 4096 bytes keeps the transfer running when the tenth frame passes.
            var source = makeFile("big.bin", 4096 * 50);
            var target = Path.Combine(dir, "big.out");
            int frames = 0;
            desktop.Tamper = (id, frame) =>
            {
                // Stopping the desktop end from inside its own frame hook cuts the link during the
                // transfer. The frame is still returned.
                if (++frames == 10)
                    desktop.Stop();
                return frame;
            };

            var res = transfer("file://" + source, null, target);

            Assert.Equal(WebRequestWrapErrorEnum.ServerDown, res.Error);
            // The incomplete download is deleted, not left behind as a truncated file.
            Assert.False(File.Exists(target));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FolderRequestsAnswer(bool exists)
        {
            var folder = Path.Combine(dir, exists ? "Projects" : "Gone");
            if (exists)
                Directory.CreateDirectory(folder);

            var check = call(ipadRpc, "rpcRequestCheckFolder", new MsgArg { asString = folder });
            var unc = call(ipadRpc, "rpcRequestValidateUNC", new MsgArg { asString = folder });

            // rpcRequestCheckFolder answers 1 when the folder exists and 0 when it does not.
            Assert.Equal(exists ? 1 : 0, check.asInt.val);
            // a local folder is on no network drive: its own full path comes back, not a \\server path
            Assert.Equal(folder, unc.asString);
        }

        [Fact]
        public void UnknownRequestIsAnsweredNotFound()
        {
            RPC.Result result = RPC.Result.OK;
            var done = new ManualResetEventSlim();
            // An unknown method name with no payload is answered NotFound, not left unanswered.
            ipadRpc.request("rpcRequestNothing", null, (res, data) => { result = res; done.Set(); });

            Assert.True(done.Wait(5000));
            Assert.Equal(RPC.Result.NotFound, result);
        }

        [Fact]
        public void LogMessagesReachTheLog()
        {
            // A second RPC on the iPad end opens the "LogP2P" channel that joinDesktop set up.
            var ipadLog = new RPC("LogP2P", null, ipad);

            // action sends a message without waiting for any reply, so the test polls the log
            // afterwards.
            ipadLog.action("rpcActionLogMessage", MsgArg.SerializeToBytes(new MsgArg { asString = "sync started " + dir }));

            var expected = "iPad 1: sync started " + dir;
            // The desktop prefixes the line with the name given to LogP2P. dir makes the line
            // unique to this run. On failure the message shows the last 30 log lines.
            Assert.True(SpinWait.SpinUntil(() => Log.GetLog().Any(l => l.Contains(expected)), 5000), string.Join("\n", Log.GetLog().Skip(Log.GetLog().Count - 30)));
        }
    }
}

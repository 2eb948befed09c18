using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using amazon.lib;
using amazon.lib.Notifier;
using amazon.lib.WebSocketWrap;
using UnityEngine;
using Xunit;
using Host = UnityEngine.StandIn.Player;
using UserInfo = vim.UserInfo;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's output: a video track exported to a movie file and a screenshot, through the viewer's
    /// own classes in-process on the Unity stand-in's player loop; and camera sharing in the live session. The
    /// stand-in's camera renders nothing, so the pixels are blank; the files are the viewer's. On the viewer started in
    /// this process (StartedViewer: one Unity stand-in per process).
    /// </summary>
    [Collection("StartedViewer")]
    public class OutputTests
    {
        // The started viewer's 3D camera (AdvancedCamera's, UnityHelpers.Camera3d: the host example's camera rig) and
        // the tracking presenter, whose framerate the exporter takes in its Awake.
        static Camera SceneCamera(double framerate)
        {
            aux.Singleton<TrackingPresenter>.Instance.framerate = framerate;
            var camera = aux.Singleton<AdvancedCamera>.Instance.controlledCamera ?? aux.UnityHelpers.Camera3d;
            Assert.NotNull(camera);
            return camera;
        }

        static int ReadInt(byte[] data, int at) => BitConverter.ToInt32(data, at);

        static int CountChunks(byte[] data, string tag)
        {
            int count = 0;
            var bytes = Encoding.ASCII.GetBytes(tag);
            for (int i = 0; i + 4 <= data.Length; i++)
                if (data[i] == bytes[0] && data[i + 1] == bytes[1] && data[i + 2] == bytes[2] && data[i + 3] == bytes[3])
                    count++;
            return count;
        }

        [Fact]
        public void VideoTrackExportsAMovieWithAFramePerTrackStep()
        {
            // a track recorded as TrackingPresenter records it: a camera frame each 0.25 s, the camera moving
            var camera = SceneCamera(0.25);
            var model = new TrackingModelImplementation("walk");
            for (int i = 0; i < 5; i++)
            {
                camera.transform.position = new Vector3(i, 1, 0);
                camera.fieldOfView = 40 + 10 * i;
                model.AddFrame(0.25);
            }
            camera.fieldOfView = 60;
            Assert.Equal(1.0, model.Timer);

            var exporter = new GameObject("VideoTrackExporter").AddComponent<VideoTrackExporter>();
            // the user's video resolution (the settings' choice the exporter listens to)
            aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = settings.Paramerters.VideoResolutionEnum.P480;
            var dir = ViewerProcess.NewHome();
            var path = Path.Combine(dir, "walk.avi");
            bool? hadErrors = null;
            exporter.OnEndExportMovie += (errors, exported, failed) => hadErrors = errors;

            exporter.AddMovie2Export(path, model);
            Assert.True(Host.RunUntil(() => hadErrors.HasValue, 30), "the export did not end");
            Assert.False(hadErrors.Value);
            Assert.Equal(VideoTrackExporter.State.IDLE, exporter.state);
            // the camera was set to each frame of the track, the last one's field of view last
            Assert.Equal(80f, camera.fieldOfView);

            // an AVI of 854x480 with one frame per 0.25 s of the track, 0 to 1 s: 5 frames (and 5 index entries)
            var avi = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(avi, 0, 4));
            Assert.Equal("AVI ", Encoding.ASCII.GetString(avi, 8, 4));
            Assert.Equal(avi.Length - 8, ReadInt(avi, 4));
            Assert.Equal(5, ReadInt(avi, 48));
            Assert.Equal(854, ReadInt(avi, 64));
            Assert.Equal(480, ReadInt(avi, 68));
            Assert.Equal(10, CountChunks(avi, "00db"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void VideoExportToAPathThatCannotBeWrittenEndsWithAnError()
        {
            var camera = SceneCamera(0.25);
            var model = new TrackingModelImplementation("short");
            model.AddFrame(0.25);
            model.AddFrame(0.25);
            var exporter = new GameObject("VideoTrackExporter").AddComponent<VideoTrackExporter>();
            var path = Path.Combine(ViewerProcess.NewHome(), "no-such-folder", "short.avi");
            int? exported = null, failed = null;
            bool hadErrors = false;
            exporter.OnEndExportMovie += (errors, count, errorCount) => { hadErrors = errors; exported = count; failed = errorCount; };

            exporter.AddMovie2Export(path, model);
            Assert.True(Host.RunUntil(() => exported.HasValue, 30), "the export did not end");
            // the codec can't open the file: the export ends, counted as failed, and writes nothing
            Assert.True(hadErrors);
            Assert.Equal(1, exported);
            Assert.Equal(1, failed);
            Assert.False(File.Exists(path));
            Assert.Equal(VideoTrackExporter.State.IDLE, exporter.state);
        }

        [Fact]
        public void StoppingAVideoExportEndsItOnceAndExportsNoQueuedTrack()
        {
            var camera = SceneCamera(0.25);
            var first = new TrackingModelImplementation("first");
            var second = new TrackingModelImplementation("second");
            for (int i = 0; i < 8; i++)
            {
                first.AddFrame(0.25);
                second.AddFrame(0.25);
            }
            var exporter = new GameObject("VideoTrackExporter").AddComponent<VideoTrackExporter>();
            var dir = ViewerProcess.NewHome();
            var firstPath = Path.Combine(dir, "first.avi");
            var secondPath = Path.Combine(dir, "second.avi");
            int ended = 0;
            exporter.OnEndExportMovie += (errors, count, errorCount) => ended++;
            // the user stops the export as soon as the track being exported reports progress
            exporter.OnExportProgressChange += (model, progress) => { if (exporter.state == VideoTrackExporter.State.Exporting) exporter.StopExport(); };

            exporter.AddMovie2Export(firstPath, first);
            exporter.AddMovie2Export(secondPath, second);
            Assert.True(Host.RunUntil(() => ended > 0, 30), "the export did not end");
            // the export stays stopped: the end is reported once and the queued track is not exported
            Assert.False(Host.RunUntil(() => ended > 1, 3));
            Assert.Equal(1, ended);
            Assert.Equal(VideoTrackExporter.State.IDLE, exporter.state);
            Assert.False(File.Exists(firstPath));
            Assert.False(File.Exists(secondPath));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ScreenshotIsTheCameraAreaOfTheScreen()
        {
            var camera = SceneCamera(0.04);
            var maker = camera.GetComponent<ScreenshotMaker>() ?? camera.gameObject.AddComponent<ScreenshotMaker>();
            Texture2D shot = null;
            bool done = false;
            maker.ReadPixelsAsync(false, texture => { shot = texture; done = true; });
            Assert.True(Host.RunUntil(() => done, 10), "no screenshot");

            // no panel takes screen room here: the camera area is the whole screen
            Assert.NotNull(shot);
            Assert.Equal(Screen.width, shot.width);
            Assert.Equal(Screen.height, shot.height);
            // what the issue and thumbnail code stores: the picture encoded, of that size
            var png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(shot.EncodeToPNG()));
            Assert.Equal(shot.height, png.height);
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A signed-in user as the sign-in leaves it: the ticket (name&token&avatar&id&expires&expiration&uuid) and the
        // servers of the user's info, the notifier among them.
        static UserInfo User(string id, string name, int notifierPort)
        {
            var user = new UserInfo(amazon.lib.Utils.CreateTicket(name + "&token-" + id + "&&" + id + "&0&0&" + id, false), id + "@example.com", null);
            user.UpdateCaps_v4(LitJson.JsonMapper.ToObject("{\"notifier\":{\"host\":\"ws://127.0.0.1\",\"port\":" + notifierPort + "}}"));
            return user;
        }

        static bool Pump(Func<bool> until, params NetworkClient[] clients) => Pump(until, true, clients);

        // Runs the clients' frame work (and the player's frames, unless told not to) until the condition holds.
        static bool Pump(Func<bool> until, bool frames, params NetworkClient[] clients)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!until())
            {
                if (DateTime.UtcNow > end)
                    return false;
                foreach (var client in clients)
                {
                    client.Update();
                    client.LateUpdate();
                }
                if (frames)
                    Host.Frame();
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void TwoClientsShareACameraInTheProjectsLiveSession()
        {
            var camera = SceneCamera(0.04);
            var dir = ViewerProcess.NewHome();
            using (var notifier = new NotifierStandIn.Server(FreePort()))
            using (var cloud = new CloudServer.Server(FreePort(), dir))
            {
                notifier.Start();
                cloud.Start();
                var (domain, user, sockets) = (Web.EvvirelDomain, UserInfo.CurrentUser, WebSocketWrapFactory.External);
                try
                {
                    Web.EvvirelDomain = cloud.Url;
                    // the live session's socket, as the local service's uploader opens it for the viewer (WebSocketWrapUploader
                    // relays it there; the service, a WPF program, does not run here)
                    WebSocketWrapFactory.External = url => new WebSocketWrapSharp(url);
                    Assert.True(Web.CheckConnectSync());

                    // the live session's client of a viewer started in this process stays out (it would join as the user last signed in)
                    NetworkBaseClient.Instance?.OnApplicationQuit();
                    // two viewers, each signed in as its user: the client takes the user when it connects
                    UserInfo.CurrentUser = User("ann", "Ann Lee", int.Parse(notifier.Url.Split(':')[2]));
                    var ann = new NetworkClient(null);
                    Assert.True(Pump(() => ann.State == ClientState.JoinedLobby, ann), "Ann did not reach the lobby");
                    UserInfo.CurrentUser = User("bob", "Bob Ray", int.Parse(notifier.Url.Split(':')[2]));
                    var bob = new NetworkClient(null);
                    Assert.True(Pump(() => bob.State == ClientState.JoinedLobby, ann, bob), "Bob did not reach the lobby");

                    // the cloud project opened: its bucket is the session's room
                    UserInfo.ProjectOpen(ralveto.Project.OpenOrCreate(Path.Combine(dir, "shared.vimproj"), "bucket-shared"));
                    Assert.True(Pump(() => ann.IsReady && bob.IsReady && ann.CurrentEvvirelRoom.GetUser("bob") != null && bob.CurrentEvvirelRoom.GetUser("ann") != null, ann, bob), "no shared room");
                    Assert.Equal(new[] { "bucket-shared" }, notifier.Rooms.Keys.ToArray());

                    // Ann invites Bob to follow her camera; Bob accepts (what CollaborationManager does on his confirmation)
                    NetworkUser invitedBy = null;
                    bob.CameraShare_RequestJoin += master => invitedBy = master;
                    ann.OpCameraShare_Request_Join(ann.CurrentEvvirelRoom.GetUser("bob"));
                    Assert.True(Pump(() => invitedBy != null, ann, bob), "Bob got no invitation");
                    Assert.Equal("Ann", invitedBy.FirstName);
                    bob.OpCameraShare_JoinToMaster(invitedBy);
                    Assert.True(Pump(() => ann.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master && bob.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave, ann, bob), "no camera sharing");
                    Assert.Equal(ann.CurrentEvvirelRoom.GetUser("ann"), ann.LocalUser);
                    Assert.Equal("ann", bob.LocalUser.CameraShare_Master.UserId);
                    // an invitation to a user who already follows someone is refused at once, nothing is sent
                    NetworkUser refused = null;
                    ann.CameraShare_AnswerJoin_Cancel += user => refused = user;
                    ann.OpCameraShare_Request_Join(ann.CurrentEvvirelRoom.GetUser("bob"));
                    Assert.Equal("bob", refused?.UserId);

                    // Ann's view goes to Bob's: Ann's viewer posts its camera pose; Bob's, whose view is elsewhere, places
                    // its camera rig (the CameraCursorController that UnityHelpers.SetCameraTransformation moves) so that its
                    // camera is at Ann's pose. (One scene camera serves both here; only the two clients run meanwhile.)
                    var rig = CameraCursorController.Instance.transform;
                    rig.position = new Vector3(5, 2, -3);
                    var annView = camera.transform.position;
                    Thread.Sleep(150);
                    ann.Update();
                    rig.position = Vector3.zero;
                    Assert.True(Vector3.Distance(camera.transform.position, annView) > 1, "the camera is not in the rig");
                    Assert.True(Pump(() => Vector3.Distance(camera.transform.position, annView) < 1e-3f, false, bob), "Bob's view did not follow Ann's");

                    // Ann ends the sharing: both are free again (their own views come back from the scene, which is not
                    // loaded here)
                    ann.OpCameraShare_BreakMaster();
                    Assert.True(Pump(() => ann.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Free && bob.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Free, ann, bob), "the sharing did not end");
                    UserInfo.ProjectClose();
                    ann.OnApplicationQuit();
                    bob.OnApplicationQuit();
                    Pump(() => ann.State == ClientState.Disconnected && bob.State == ClientState.Disconnected, ann, bob);
                }
                finally
                {
                    // the started viewer's settings, as the other tests on it find them
                    (Web.EvvirelDomain, UserInfo.CurrentUser, WebSocketWrapFactory.External) = (domain, user, sockets);
                }
            }
        }
    }
}

using System.IO;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Output from the start: the video recorder panel on the opened project (the bottom toolbar's video button,
    /// TrackingViewRecorderScreenLogic showing TrackingViewRecorderImpl2), its record button pressed twice: TrackingPresenter
    /// takes a camera frame each framerate step while recording, and at the stop a preview of the screen, and adds the
    /// track to the project (its frames' file and its PNG preview in the project's .tracks folder); the panel's preview
    /// button then opens the track in the full view.
    /// </summary>
    public class RecorderTests
    {
        [Fact]
        public void TrackRecordedFromTheRecorderPanelIsInTheProject()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, processed: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 30; click video; wait 30; click recordElement; wait 60; click recordElement; wait 30; click preview; wait 30; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Logic changes state: SCENE_SCREEN => TRACK_RECORDER_SCREEN",
                "Player: click recordElement",
                "Player: click recordElement",
                // the panel's preview of the last track opens it in the full view
                "Player: click preview",
                "Logic changes state: TRACK_RECORDER_SCREEN => TRACK_FULLVIEW_SCREEN",
                "ApplicationQuit: Platform");
            Assert.DoesNotContain("Can't add video track", output);
            using (var project = ralveto.Project.Open(file))
                Assert.Single(project.GetTracks());
            var tracks = Path.Combine(Path.GetDirectoryName(file), "walls", ".tracks");
            var track = Directory.GetFiles(tracks).Single();
            // a frame each 0.04 s of the recording (60 frames of the player between the clicks)
            var frames = LitJson.JsonMapper.ToObject(File.ReadAllText(track))["cameraStream"];
            Assert.True(frames.Count > 1, "frames: " + frames.Count);
            // the preview: the screen (1024x768 here) as a PNG, under the track's name
            var preview = File.ReadAllBytes(Path.Combine(tracks, ".thumbnails", Path.GetFileName(track)));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, preview.Take(4));
            Assert.Equal(1024, ReadBigEndian(preview, 16));
            Assert.Equal(768, ReadBigEndian(preview, 20));
            Directory.Delete(home, true);
        }

        static int ReadBigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
    }
}

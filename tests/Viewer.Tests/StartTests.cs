using System;
using System.IO;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's start on the Unity stand-in, as the README starts it: the host example (stubs/Unity/Player) loads
    /// Viewer.dll, makes the scene's root objects and runs the viewer's own classes; the viewer quits through
    /// Application.Quit (its ApplicationQuitter ends the process). Each start has its own HOME, so PlayerPrefs hold
    /// no ticket.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartWithNoTicketNeedsSignInAndQuits()
        {
            var home = ViewerProcess.NewHome();
            var output = ViewerProcess.Run("wait 60; quit", home);

            // in this order: Platform.Initialize through its submodules, Platform.Run, LastLoginSaver finding no
            // ticket, the start action showing the projects gallery, whose lack of a ticket brings up the sign-in
            // screen (LoginScreen, on blank controls), the quit through ApplicationQuitter into Platform.OnAppQuit
            ViewerProcess.AssertInOrder(output,
                "_____ VectorDocumentProcessor is going to initializing...",
                "Run! StartupSettings:",
                "failed ticket restoration, stored ticket is null",
                "Logic changes state: INITIALIZATiON => PROJECTS_GALLERY_SCREEN",
                "instantiate ui.screens.LoginScreen",
                "Player: quit",
                "ApplicationQuit: Platform");
            Assert.DoesNotContain("Viewer.dll not found", output);
            Assert.DoesNotContain("at ui.screens.LoginScreen.Awake ()", output);
            Assert.DoesNotContain("at ui.screens.LoginScreen.Start ()", output);
            Directory.Delete(home, true);
        }

        // The stand-in runs as a Linux player on this machine: the viewer takes the Linux host runtime.
        [Fact]
        public void StartOnLinuxPlayerSetsTheLinuxRuntime()
        {
            var home = ViewerProcess.NewHome();
            var output = ViewerProcess.Run("wait 5; quit", home);
            Assert.Contains("Runtime:" + vim.HostApp.Runtime.Linux + ", Id:Viewer", output);
            Directory.Delete(home, true);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            var home = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Player.exe")}\" \"--viewer={Path.Combine(dir, "Viewer.dll")}\" \"--do=wait 60; quit\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = home,
            };
            start.EnvironmentVariables["HOME"] = home;
            string output;
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the viewer did not quit");
                output += error.Result;
            }

            // in this order: Platform.Initialize through its submodules, Platform.Run, LastLoginSaver finding no
            // ticket, the start action showing the projects gallery, whose lack of a ticket brings up the sign-in
            // screen (LoginScreen, on blank controls), the quit through ApplicationQuitter into Platform.OnAppQuit
            var steps = new[]
            {
                "_____ VectorDocumentProcessor is going to initializing...",
                "Run! StartupSettings:",
                "failed ticket restoration, stored ticket is null",
                "Logic changes state: INITIALIZATiON => PROJECTS_GALLERY_SCREEN",
                "instantiate ui.screens.LoginScreen",
                "Player: quit",
                "ApplicationQuit: Platform",
            };
            var at = steps.Select(s => output.IndexOf(s, StringComparison.Ordinal)).ToArray();
            for (int i = 0; i < steps.Length; i++)
                Assert.True(at[i] >= 0 && (i == 0 || at[i] > at[i - 1]), "missing or out of order: " + steps[i]);
            Assert.DoesNotContain("Viewer.dll not found", output);
            Assert.DoesNotContain("at ui.screens.LoginScreen.Awake ()", output);
            Assert.DoesNotContain("at ui.screens.LoginScreen.Start ()", output);
            Directory.Delete(home, true);
        }
    }
}

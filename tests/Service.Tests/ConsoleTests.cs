using System;
using System.Diagnostics;
using System.IO;
using amazon.lib;
using DorviLin;
using vim;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The console program (003, BelteRel.exe) run as its users run it, against the service: its
    /// commands start once the share app is logged in, with the share app's session.
    /// </summary>
    [Collection("service")]
    public class ConsoleTests
    {
        readonly ServiceFixture service;

        public ConsoleTests(ServiceFixture service)
        {
            this.service = service;
        }

        int console(out string output, string args)
        {
            // Its working folder goes under the test's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(service.Dir, "console"));
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelteRel.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void CommandsRunOnceTheShareAppIsLoggedIn()
        {
            var gui = Client.Start("console-login", AppType.Viewer, service.Dir);
            Assert.Equal(6, console(out var output, "projects"));
            Assert.Contains("No login", output);

            Assert.Equal(Result.Ok, gui.LogIn("bob@example.com", "secret", service.CloudPort));
            try
            {
                // A project on the server with one committed revision (the share app's session).
                ResultInfo res;
                var bucket = (string)Web.Request(Web.Methods.projectCreate, out res, "title", "Tower")["id"];
                Web.Request(Web.Methods.projectAddRevision, out res, Web.PROJECT_ID_TAG, bucket, "uuid", "r-1", "notes", "", "description", "", "project_version", ralveto.ProjectParams.ClassVersion);
                Web.Request(Web.Methods.projectCommitRevision, out res, Web.PROJECT_ID_TAG, bucket, "uuid", "r-1", "home_viewpoint_uuid", "");
                Assert.True(res.IsOk, res.ToString());

                Assert.Equal(0, console(out output, "projects"));
                Assert.Contains("'Tower'", output);
                // A command's --help is printed once the service has answered.
                Assert.Equal(0, console(out output, "issues --help"));
                Assert.Contains("issues --project Id|Folder --export xlsx --outfile filepath", output);
            }
            finally
            {
                gui.LogOut();
                gui.Disconnect();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Signing in from the viewer's sign-in screen against the cloud server stand-in (stubs/CloudServer), started here
    /// on a free port; the viewer finds it through BELDELIN_API_URL. The stand-in refuses every licence request.
    /// </summary>
    public class SignInTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-cloud-" + Guid.NewGuid().ToString("N"));
        readonly CloudServer.Server server;
        readonly Dictionary<string, string> environment;

        public SignInTests()
        {
            server = StartCloud(dir);
            environment = new Dictionary<string, string> { ["BELDELIN_API_URL"] = server.Url };
        }

        // The cloud stand-in on a free port of this machine, its data in dir.
        internal static CloudServer.Server StartCloud(string dir)
        {
            var server = new CloudServer.Server(OutputTests.FreePort(), dir);
            server.Start();
            return server;
        }

        public void Dispose()
        {
            server.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        internal static string SignIn(string email, string password) =>
            $"wait 40; type login {email}; type password {password}; click signUp; wait 60";

        [Fact]
        public void SignInSetsTheTicketAndNoLicenceIsGranted()
        {
            var output = ViewerProcess.Run(SignIn("ann@example.com", "secret1") + "; quit", ViewerProcess.NewHome(), environment);
            ViewerProcess.AssertInOrder(output,
                "Logic changes state: PROJECTS_GALLERY_SCREEN => MODAL_SCREEN",
                "Player: click signUp",
                "RevisionControl operation result: res=r_Ok",
                "last ticket was saved...",
                "Logic changes state: MODAL_SCREEN => PROJECTS_GALLERY_SCREEN",
                "RequestLicenses FAILED, result: res=PermissionDenied",
                "license was changed: Uninitialized => Invalid");
            Assert.Equal(new[] { "ann@example.com" }, server.Store.Tickets.Values.Select(u => u.Email).ToArray());

            // the same e-mail with another password: the screen's error path, no ticket, the screen stays
            output = ViewerProcess.Run(SignIn("ann@example.com", "wrong1") + "; quit", ViewerProcess.NewHome(), environment);
            ViewerProcess.AssertInOrder(output, "Player: click signUp", "RevisionControl operation result: res=ERR_WRONG_PASSW");
            Assert.DoesNotContain("last ticket was saved", output);
            Assert.DoesNotContain("MODAL_SCREEN => PROJECTS_GALLERY_SCREEN", output);
            Assert.Single(server.Store.Tickets);
        }
    }
}

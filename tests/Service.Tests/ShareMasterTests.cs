using System;
using System.IO;
using System.Threading;
using amazon.lib;
using DorviLin;
using vim;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The share app of the service (AppShareMasterServer): online state and the session against
    /// the cloud server stand-in, host locks, UNC paths and the programs it launches.
    /// </summary>
    [Collection("service")]
    public class ShareMasterTests
    {
        readonly ServiceFixture service;

        public ShareMasterTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void LogInAndOutGoThroughTheService()
        {
            var gui = Client.Start("login", AppType.Viewer, service.Dir);
            // The service reached the cloud, and the client follows its state.
            Assert.True(gui.Online());

            // The first log-in of an e-mail registers it; the session is the service's.
            Assert.Equal(Result.Ok, gui.LogIn("ann@example.com", "secret", service.CloudPort));
            Assert.True(UserInfo.IsLogin);
            Assert.Equal(Result.Ok, gui.LogOut());
            Assert.False(UserInfo.IsLogin);

            Assert.NotEqual(Result.Ok, gui.LogIn("ann@example.com", "wrong", service.CloudPort));
            Assert.False(UserInfo.IsLogin);
            gui.Disconnect();
        }

        [Fact]
        public void ASecondLockerWaitsUntilTheFirstReleases()
        {
            var a = Client.Start("lock-a", AppType.Viewer, service.Dir);
            var b = Client.Start("lock-b", AppType.Viewer, service.Dir);

            int first = a.Lock("rpcLockHostProject", "Site");
            ServiceFixture.WaitFor(() => a.IsLocked(first));
            // Every app is told who holds it (names are lower-cased).
            ServiceFixture.WaitFor(() => b.LockHolder("LockHostProject", "site") == a.PeerID);

            int second = b.Lock("rpcLockHostProject", "SITE");
            // The database lock of the same name is another lock.
            int db = b.Lock("rpcLockHostDB", "site");
            ServiceFixture.WaitFor(() => b.IsLocked(db));
            Thread.Sleep(200);
            Assert.False(b.IsLocked(second));

            a.Release(first);
            ServiceFixture.WaitFor(() => b.IsLocked(second));
            ServiceFixture.WaitFor(() => a.LockHolder("LockHostProject", "site") == b.PeerID);
            b.Release(second);
            b.Release(db);
            ServiceFixture.WaitFor(() => a.LockHolder("LockHostProject", "site") == -1);

            // While an app holds the connection lock, the periodic connection check pauses.
            int connection = a.Lock("rpcLockHostConnection", null);
            ServiceFixture.WaitFor(() => a.IsLocked(connection));
            Assert.False(Web.checkConnectUpdateDelegate());
            a.Release(connection);
            ServiceFixture.WaitFor(() => Web.checkConnectUpdateDelegate());
            a.Disconnect();
            b.Disconnect();
        }

        [Fact]
        public void APathIsAnsweredInItsFullForm()
        {
            var c = Client.Start("unc", AppType.Viewer, service.Dir);
            Assert.Equal(Path.GetFullPath(Path.Combine("projects", "site")), c.ValidateUNC(Path.Combine("projects", "site")));
            c.Disconnect();
        }

        [Fact]
        public void ALaunchIsAnsweredWithThePeerOfTheProgramStarted()
        {
            var gui = Client.Start("launcher", AppType.ShareGUI, service.Dir);
            // The console program (003) started from the location given joins with the launch's
            // counter; its data goes under the test's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(service.Dir, "console"));
            int peer = gui.LaunchCad(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelteRel.exe"), "projects", 60);
            Assert.True(peer > 0, peer.ToString());

            // A program that ends without joining, or none at that location: -1.
            Assert.Equal(-1, gui.LaunchCad("/bin/true", "x", 30));
            Assert.Equal(-1, gui.LaunchCad(Path.Combine(service.Dir, "missing.exe"), "x", 30));
            gui.Disconnect();
        }

        [Fact]
        public void APreviewWaitIsAnsweredWhenNoPreviewGeneratorCanBeStarted()
        {
            // No service GUI is registered here, so the service answers the request for a preview
            // generator with no peer; the CAD's wait for its previews still ends.
            var cad = Client.Start("preview-cad", AppType.Bentley, service.Dir);
            Assert.True(cad.WaitPreview(Path.Combine(service.Dir, "plan.dgn"), 20));
            cad.Disconnect();
        }
    }
}

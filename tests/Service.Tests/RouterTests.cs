using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The router: clients join the running service over its pipes, learn of each other, call
    /// each other and part.
    /// </summary>
    [Collection("service")]
    public class RouterTests
    {
        readonly ServiceFixture service;

        public RouterTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void TwoClientsMeetCallEachOtherAndPart()
        {
            var a = Client.Start("viewer-a", AppType.Viewer, service.Dir, 111);
            var b = Client.Start("viewer-b", AppType.Viewer, service.Dir, 222);

            // Each has its own slot and a mirror of its kind in the service; slot 0 is the share app.
            Assert.True(a.PeerID > 0 && b.PeerID > 0 && a.PeerID != b.PeerID);
            Assert.IsType<AppViewerMirrorServer>(ServiceServer.Singleton.router.peers[b.PeerID].app);
            Assert.Equal(AppType.Share, a.Peers()[0]);
            // The connect notices went both ways.
            ServiceFixture.WaitFor(() => a.Peers().ContainsKey(b.PeerID) && b.Peers().ContainsKey(a.PeerID));
            Assert.Equal(AppType.Viewer, a.Peers()[b.PeerID]);
            Assert.Equal(AppType.Viewer, b.Peers()[a.PeerID]);
            // b's broadcast of its window on joining reached a.
            ServiceFixture.WaitFor(() => a.ViewerHwnd(b.PeerID) == 222);

            // A request from a reaches b's master, and b's answer (its log) comes back.
            Assert.Contains("client viewer-b", a.RequestLog(b.PeerID));
            Assert.Contains("client viewer-a", b.RequestLog(a.PeerID));

            // b leaves: a gets the disconnect notice, and the slot is free again.
            b.Disconnect();
            ServiceFixture.WaitFor(() => !a.Peers().ContainsKey(b.PeerID));
            ServiceFixture.WaitFor(() => ServiceServer.Singleton.router.peers[b.PeerID] == null);
            a.Disconnect();
        }
    }
}

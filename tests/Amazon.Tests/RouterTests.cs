using System.Collections.Generic;
using DorviLin;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// Frame header rules: the type's low six bits say what the body is, MSG_MIRROR_ALL asks the
    /// service to send the frame to every other peer, dest_peer_id names one peer.
    /// </summary>
    public class RouterTests
    {
        /// <summary>
        /// An app of this process whose posted frames are kept instead of written to a pipe.
        /// </summary>
        class TestApp : AppCommon
        {
            public readonly List<Router.Msg> posted = new List<Router.Msg>();
            readonly int id;
            public TestApp(int id) : base(new AppConfig { type = AppType.Viewer }) { this.id = id; }
            public override int PeerID => id;
            public override bool IsConnected => true;
            public override AppCommon AppMaster => this;
            public override void Post(Router.Msg msg) { msg.peer_id = (byte)PeerID; posted.Add(msg); }

            public string lastAction;
            public void rpcOnGuiReady(AppCommon from, byte[] data) { lastAction = MsgArg.Deserialize(data).asString; }
        }

        [Fact]
        public void PostToOneAppOrToAll()
        {
            var app = new TestApp(5);
            var other = new TestApp(9);

            app.Post(new byte[] { 1 }, (int)Router.Address.Type.RPC, other);
            app.Post(new byte[] { 2 }, (int)Router.Address.Type.RPC);
            app.PostBroadcast(new byte[] { 3 });

            Assert.Equal(1, app.posted[0].type);
            Assert.Equal(9, app.posted[0].dest_peer_id);
            Assert.Equal(5, app.posted[0].peer_id);
            Assert.Equal(1 | Router.MSG_MIRROR_ALL, app.posted[1].type);
            Assert.Equal(byte.MaxValue, app.posted[1].dest_peer_id);      // not for the service's own app
            Assert.Equal(Router.MSG_MIRROR_ALL, app.posted[2].type);        // data frame (MsgViewer, SMarkerApi)
            Assert.Equal(0, app.posted[2].dest_peer_id);                    // the service's app gets it too
        }

        [Fact]
        public void RpcActionIsDispatchedByMethodName()
        {
            var sender = new TestApp(2);
            var receiver = new TestApp(4);
            sender.rpc.action("rpcOnGuiReady", MsgArg.SerializeToBytes(new MsgArg { asString = "ready" }), receiver);
            var frame = sender.posted[0];
            frame.src_peer_id = 2;   // the service stamps the sender

            receiver.OnInputMsg(sender, frame);

            Assert.Equal("ready", receiver.lastAction);
        }

        [Fact]
        public void FramesForAnotherProcessAreNotHandled()
        {
            var sender = new TestApp(2);
            var receiver = new TestApp(4);
            sender.rpc.action("rpcOnGuiReady", MsgArg.SerializeToBytes(new MsgArg { asString = "x" }), new TestApp(6));
            receiver.OnInputMsg(sender, sender.posted[0]);
            Assert.Null(receiver.lastAction);
        }
    }
}

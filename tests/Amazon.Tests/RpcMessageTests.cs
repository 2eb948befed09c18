/*
 * Checks two layers of the messaging stack. RPC messages must survive serialization with their
 * arguments nested as bytes in data, and the TCP link must rebuild a frame whose header arrives in
 * two separate writes.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorviLin;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// An RPC call travels as MsgRPC{code, marker, method, data}, its arguments as MsgArg in data.
    /// </summary>
    public class RpcMessageTests
    {
        [Fact]
        public void RpcRequestWithArgumentsRoundTrips()
        {
            // The 64-bit value is wider than 32 bits, so a truncating round trip would show; asInt
            // is left unset to check that an unset field comes back null.
            var arg = new MsgArg
            {
                asUInt64 = new MsgArgUInt64 { val = 0x123456789AUL },
                asBool = new MsgArgBool { val = true },
                asString = "C:\\Projects\\Tower.vimproj",
            };
            var rpc = new MsgRPC
            {
                code = MsgRPC.Code.request,
                marker = 42,
                method = "rpcRequestLinkViewer",
                data = MsgArg.SerializeToBytes(arg),
            };

            // The outer message and the argument are serialized separately, so the argument is
            // read back from back.data with its own Deserialize.
            var bytes = MsgRPC.SerializeToBytes(rpc);
            var back = MsgRPC.Deserialize(bytes);

            Assert.Equal(MsgRPC.Code.request, back.code);
            Assert.Equal(42, back.marker);
            Assert.Equal("rpcRequestLinkViewer", back.method);
            var backArg = MsgArg.Deserialize(back.data);
            Assert.Equal(0x123456789AUL, backArg.asUInt64.val);
            Assert.True(backArg.asBool.val);
            Assert.Equal("C:\\Projects\\Tower.vimproj", backArg.asString);
            Assert.Null(backArg.asInt);
        }

        /// <summary>
        /// Records the body of the last message and sets the event, so the test thread can wait
        /// with a timeout instead of polling.
        /// </summary>
        class LinkCatcher : QuavoBex.Link.Listener
        {
            public byte[] message;
            public readonly ManualResetEventSlim got = new ManualResetEventSlim();
            public void OnLinkMessage(byte[] msg) { message = msg; got.Set(); }
            public void OnLinkConnected() { }
            public void OnLinkDisconnected() { }
        }

        /// <summary>
        /// A link frame is an 8-byte header (listener id, body length) and the body; TCP may hand
        /// the header over in two pieces.
        /// </summary>
        [Fact]
        public void LinkFrameWhoseHeaderArrivesInTwoPiecesIsDelivered()
        {
            // Same free-port probe as in CloudTests: port 0 gives a free port, and the probe is
            // stopped so the link's server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var link = new QuavoBex.LinkTcp();
            var catcher = new LinkCatcher();
            // Listener id 7 is the value the client writes as the first header word below.
            link.AddListener(7, catcher);
            link.StartServer(new IPEndPoint(IPAddress.Loopback, port));
            try
            {
                // NoDelay keeps the client from holding back small writes, so each of the two
                // writes below is sent when it's made.
                using (var client = new TcpClient { NoDelay = true })
                {
                    client.Connect(IPAddress.Loopback, port);
                    var stream = client.GetStream();
                    // The first write is only the listener id 7, little-endian; the 300 ms pause
                    // makes the server likely to read it alone before the second write brings the
                    // length 2 and the two body bytes.
                    stream.Write(new byte[] { 7, 0, 0, 0 }, 0, 4);
                    Thread.Sleep(300);
                    stream.Write(new byte[] { 2, 0, 0, 0, 0xAB, 0xCD }, 0, 6);

                    Assert.True(catcher.got.Wait(5000), "the frame never arrived");
                    // The delivered message is the 2-byte body only, with the 8-byte header
                    // stripped.
                    Assert.Equal(new byte[] { 0xAB, 0xCD }, catcher.message);
                    Assert.True(link.IsConnected);
                }
            }
            finally
            {
                // The server is stopped in finally, even when an assert fails.
                link.Stop();
            }
        }
    }
}

/*
 * Starts a local websocket-sharp server whose Echo service answers each binary frame with its
 * bytes reversed. Both IWebSocketWrap implementations then go through one shared scenario:
 * connect, see the open event, send three bytes, get them back reversed, close, see the close
 * event and no further message. Callbacks arrive on other threads, so they are pushed into
 * blocking collections that the test thread drains with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using amazon.lib.WebSocketWrap;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace BribeRo.Tests
{
    /// <summary>
    /// The uploader's WebSocket proxy for the viewer (rpcTaskUploaderWebSocket): the GUI opens the
    /// socket with WebSocketWrapNet45 (ClientWebSocket), or WebSocketWrapSharp (websocket-sharp),
    /// and relays binary frames both ways.
    /// </summary>
    public class WebSocketWrapTests : IDisposable
    {
        public class Echo : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                // Reversing the bytes shows the reply was made by the server and is not the sent
                // buffer handed back.
                if (e.IsBinary)
                    Send(Enumerable.Reverse(e.RawData).ToArray());
                else
                    Send("text frames are not relayed");
            }
        }

        readonly WebSocketServer server;
        readonly string url;

        public WebSocketWrapTests()
        {
            // Binding port 0 lets the OS choose a free loopback port. The listener reads that port
            // and releases it so the server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.AddWebSocketService<Echo>("/echo");
            server.Start();
            url = $"ws://127.0.0.1:{port}/echo";
        }

        public void Dispose()
        {
            server.Stop();
        }

        void RelaysBinaryFramesBothWays(IWebSocketWrap socket)
        {
            var events = new BlockingCollection<string>();
            var received = new BlockingCollection<byte[]>();
            socket.OnOpen += () => events.Add("open");
            socket.OnMessage += data => received.Add(data);
            socket.OnClose += () => events.Add("close");

            // ConnectAsync is not awaited. The open event is the signal that the connection is up,
            // and it is waited for up to 5000 ms.
            socket.ConnectAsync();
            Assert.True(events.TryTake(out var e, 5000));
            Assert.Equal("open", e);
            Assert.Equal(WebSocketWrapState.Open, socket.ReadyState);

            socket.Send(new byte[] { 1, 2, 3 });
            Assert.True(received.TryTake(out var answer, 5000));
            Assert.Equal(new byte[] { 3, 2, 1 }, answer);

            socket.Close();
            Assert.True(events.TryTake(out e, 5000));
            Assert.Equal("close", e);
            // Once closed, no frame may arrive. The test waits 200 ms to see none.
            Assert.False(received.TryTake(out answer, 200));
        }

        [Fact]
        public void SharpSocketRelaysBinaryFrames()
        {
            RelaysBinaryFramesBothWays(new WebSocketWrapSharp(url));
        }

        [Fact]
        public void Net45SocketRelaysBinaryFrames()
        {
            RelaysBinaryFramesBothWays(new WebSocketWrapNet45(url));
        }
    }
}

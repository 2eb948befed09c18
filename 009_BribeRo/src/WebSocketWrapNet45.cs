/*
 * Wraps a ClientWebSocket behind an event-based interface. ConnectAsync starts a background task
 * that blocks until the connection attempt ends. On success it raises OnOpen and starts the listen
 * loop, which reassembles fragments into whole messages and passes a byte copy to OnMessage. Send
 * splits each payload into binary frames of at most FragmentLength bytes and sends them
 * synchronously under lock(this). The closed flag, set only in tryClose under the same lock, makes
 * the socket get disposed and OnClose raised at most once. This holds whether the close comes from
 * a peer Close frame, a receive or send error, a failed connect or a call to Close.
 */
using amazon.lib.WebSocketWrap;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRo
{
    public class WebSocketWrapNet45 : IWebSocketWrap
    {
        /// <summary>
        /// Serves as both the receive buffer size and the largest outgoing frame payload: Send
        /// splits 2500 bytes into frames of 1016, 1016 and 468 bytes.
        /// </summary>
        internal const int FragmentLength = 1016;
        private Uri uri;
        private ClientWebSocket socket;
        private bool closed = false;

        public WebSocketWrapState ReadyState
        {
            get
            {
                // After tryClose the socket is disposed, so the flag is checked before
                // socket.State is read.
                if (closed)
                {
                    return WebSocketWrapState.Closed;
                }
                else
                {
                    switch (socket.State)
                    {
                        case WebSocketState.None:
                        case WebSocketState.Connecting:
                            return WebSocketWrapState.Connecting;
                        case WebSocketState.Open:
                            return WebSocketWrapState.Open;
                        case WebSocketState.CloseSent:
                        case WebSocketState.CloseReceived:
                            return WebSocketWrapState.Closing;
                        case WebSocketState.Aborted:
                        default:
                            return WebSocketWrapState.Closed;
                    }
                }
            }
        }

        public WebSocketWrapLogLevel LogLevel { get; set; }

        private void log(WebSocketWrapLogLevel logLevel, string message)
        {
            if (LogOutput == null) return;

            // Levels compare by their enum values; a message whose level is below LogLevel is
            // dropped.
            if (logLevel < LogLevel)
                return;

            LogOutput.Invoke("WebSocketWrapNet45: " + message);
        }

        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action OnClose;
        public event Action<string> LogOutput;

        public TimeSpan WaitTime { get; set; }

        private void tryClose()
        {
            log(WebSocketWrapLogLevel.Trace, "tryClose");

            // The lock makes the test and set of closed atomic, so concurrent calls from the
            // listen loop, Send and Close dispose once; OnClose handlers run while the lock is
            // held.
            lock (this)
            {
                if (!closed)
                {
                    log(WebSocketWrapLogLevel.Trace, "Close");
                    closed = true;
                    socket.Dispose();
                    if (OnClose != null)
                    {
                        OnClose();
                    }
                }
            }
        }

        /// <summary>
        /// Because the method is async void, the caller resumes at the first await, and every
        /// exception has to be caught here since none can reach a caller.
        /// </summary>
        private async void listen()
        {
            log(WebSocketWrapLogLevel.Trace, $"listen");

            try
            {
                byte[] buffer = new byte[FragmentLength];
                while (socket.State == WebSocketState.Open)
                {
                    // A fresh stream per message collects its fragments.
                    MemoryStream buf = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        log(WebSocketWrapLogLevel.Trace, $"listen Receive {result.Count}");

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            log(WebSocketWrapLogLevel.Trace, $"listen -> close");

                            // Answers the peer's Close frame, then marks the wrapper closed and
                            // leaves without raising OnMessage.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                            tryClose();
                            return;
                        }

                        // Fragments are appended until EndOfMessage; the loop also stops when a
                        // read leaves the stream empty, so such a message is delivered as zero
                        // bytes.
                        if (result.Count > 0)
                        {
                            buf.Write(buffer, 0, result.Count);
                        }

                    } while (!result.EndOfMessage && buf.Length > 0);

                    if (OnMessage != null)
                    {
                        byte[] buf_ = null;
                        if (buf.Length > 0)
                        {
                            buf_ = new byte[buf.Length];
                            // GetBuffer returns the whole backing array, which can be longer than
                            // Length, so only Length bytes are copied.
                            Array.Copy(buf.GetBuffer(), buf_, buf.Length);
                        }
                        else
                        {
                            // An empty message reaches OnMessage as a zero-length array, not null.
                            buf_ = new byte[0];
                        }

                        log(WebSocketWrapLogLevel.Trace, $"listen OnMessage {buf_.Length}");

                        OnMessage(buf_);
                    }
                }
            }
            catch (Exception e)
            {
                log(WebSocketWrapLogLevel.Error, $"listen error: {e.ToString()}");
                // Close sends a close frame if it can, then runs tryClose.
                Close();
            }
        }

        public void ConnectAsync()
        {
            log(WebSocketWrapLogLevel.Trace, "ConnectAsync");

            // Runs on a pool thread because the connect is waited on synchronously; the caller
            // returns at once and learns the outcome only through OnOpen, OnClose and LogOutput.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    socket.ConnectAsync(uri, CancellationToken.None).Wait();
                    log(WebSocketWrapLogLevel.Trace, "ConnectAsync 1");

                    // Close may have run while the connect was pending; in that case neither
                    // OnOpen nor the listen loop starts.
                    if (!closed)
                    {
                        if (socket.State == WebSocketState.Open)
                        {
                            log(WebSocketWrapLogLevel.Trace, "Connected");
                            if (OnOpen != null) OnOpen();

                            // listen returns at its first await, so this task ends while receiving
                            // goes on.
                            listen();
                        }
                        else
                        {
                            log(WebSocketWrapLogLevel.Warn, $"Connection error: {socket.CloseStatusDescription}");
                            tryClose();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Wait wraps failures in AggregateException, so the message chain is
                    // flattened: an outer "A" with inner "B" logs "A --> B".
                    StringBuilder sb = new StringBuilder();

                    var ex = e;
                    bool first = true;
                    while (ex != null)
                    {
                        if (!first)
                            sb.Append(" --> ");
                        first = false;
                        sb.Append(ex.Message);
                        ex = ex.InnerException;
                    }

                    log(WebSocketWrapLogLevel.Warn, $"Connection to {uri.ToString()}, error: {sb.ToString()}");

                    tryClose();
                }
            });
        }

        public void Send(byte[] data)
        {
            log(WebSocketWrapLogLevel.Trace, $"Send {(data == null ? 0 : data.Length)}");

            // Holding the lock keeps fragments of two messages from interleaving and stops Close
            // from running mid-message; the lock is reentrant, so the Close in the catch block
            // does not deadlock.
            lock (this)
            {
                try
                {
                    if (data == null)
                    {
                        data = new byte[0];
                    }

                    var n = (int)Math.Ceiling(data.Length * 1.0 / FragmentLength);
                    // An empty payload gives n = 0; forcing 1 sends one zero-length frame marked
                    // as the end of the message.
                    if (n == 0) n = 1; //zero size message exists!

                    for (int i = 0; i < n; i++)
                    {
                        var offset = FragmentLength * i;
                        var len = FragmentLength;
                        bool last = i + 1 == n;
                        if (len * (i + 1) > data.Length)
                            len = data.Length - offset;
                        // If the socket has left Open, the remaining fragments are dropped without
                        // an error.
                        if (socket.State != WebSocketState.Open)
                            break;

                        log(WebSocketWrapLogLevel.Trace, $"Send Chunk {len} {last}");

                        // Each frame is awaited before the next, since ClientWebSocket allows only
                        // one send in progress.
                        socket.SendAsync(new ArraySegment<byte>(data, offset, len), WebSocketMessageType.Binary, last, CancellationToken.None).Wait();
                    }
                }
                catch (Exception e)
                {
                    log(WebSocketWrapLogLevel.Warn, $"Send error: {e.ToString()}");
                    Close();
                }
            }
        }

        public void Close()
        {
            log(WebSocketWrapLogLevel.Trace, "Do Close");

            // The flag is checked outside the lock to skip locking once closed, and again inside
            // because another thread may close in between.
            if (!closed)
            {
                lock (this)
                {
                    if (!closed)
                    {
                        log(WebSocketWrapLogLevel.Trace, "Do Closing");

                        try
                        {
                            // A failed close handshake is only logged; the wrapper is still marked
                            // closed below.
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                        }
                        catch (Exception e)
                        {
                            log(WebSocketWrapLogLevel.Warn, $"Close error: {e.ToString()}");
                        }

                        tryClose();
                    }
                }
            }
        }

        public object InternalImpl { get; private set; }

        public WebSocketWrapNet45(string url)
        {
            // One ClientWebSocket serves the whole lifetime of the object; an invalid url makes
            // the Uri constructor throw here.
            socket = new ClientWebSocket();
            uri = new Uri(url);
        }
    }
}

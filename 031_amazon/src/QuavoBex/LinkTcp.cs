/*
 * Carries framed binary messages over a single TCP connection and hands each one to a listener
 * chosen by its integer id. Link keeps the listener registry and fans out connect, disconnect and
 * message events, logging any listener exception instead of letting it escape. LinkTcp owns the
 * socket. StartServer or StartClient creates it, and when the asynchronous accept or connect
 * completes, start() raises isConnected and launches a background reader that loops read() and
 * onMessage() until a frame fails. Every failure path goes through opDisconnected, which closes
 * the socket once and notifies listeners; a server then listens again on the same endpoint unless
 * Stop cleared isServer first.
 */
using amazon.lib;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuavoBex
{
    public abstract class Link
    {
        /// <summary>
        /// Callbacks arrive on worker threads. OnLinkConnected comes from the accept or connect
        /// completion, OnLinkMessage from the reader thread, and OnLinkDisconnected from whichever
        /// thread first sees the loss or calls Stop.
        /// </summary>
        public interface Listener
        {
            void OnLinkMessage(byte[] msg);
            void OnLinkConnected();
            void OnLinkDisconnected();
        }

        public virtual bool IsConnected => false;

        /// <summary>
        /// lMap routes incoming messages by id, and lList keeps every listener in registration
        /// order for the connect and disconnect broadcasts; neither collection is synchronized.
        /// </summary>
        protected System.Collections.Generic.Dictionary<int, Listener> lMap = new System.Collections.Generic.Dictionary<int, Listener>();
        protected System.Collections.Generic.List<Listener> lList = new System.Collections.Generic.List<Listener>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate id before the list is touched, so a rejected
        /// listener receives no broadcasts either.
        /// </summary>
        public void AddListener(int id, Listener listener)
        {
            lMap.Add(id, listener);
            lList.Add(listener);
        }

        /// <summary>
        /// Each listener gets its own try, so one throwing listener is logged and the others still
        /// hear the event.
        /// </summary>
        protected void onConnected()
        {
            foreach (var x in lList)
            {
                try
                {
                    x.OnLinkConnected();
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            }
        }

        protected void onDisconnected()
        {
            foreach (var x in lList)
            {
                try
                {
                    x.OnLinkDisconnected();
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// A message whose id has no registered listener is dropped silently, and a listener
        /// exception is logged without ending the reader loop.
        /// </summary>
        protected void onMessage(int id, byte[] msg)
        {
            try
            {
                if (lMap.TryGetValue(id, out var listener))
                {
                    listener.OnLinkMessage(msg);
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        public virtual void Post(int id, byte[] msg)
        {
        }

        public virtual void Stop()
        {
        }
    }

    public class LinkTcp : Link
    {
        /// <summary>
        /// Keeps the header and body of one frame contiguous against concurrent Post calls; it is
        /// separate from the lock on this, which guards socket and isConnected.
        /// </summary>
        private object lockPost = new object();

        /// <summary>
        /// Holds the listening socket while a server waits, then the accepted or connecting socket;
        /// null means not started.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// While true, close() re-listens on ipEndPointServer after every disconnect.
        /// </summary>
        private bool isServer;
        private IPEndPoint ipEndPointServer;

        private bool isConnected;
        public override bool IsConnected => isConnected;
        public bool IsStarted => socket != null;

        /// <summary>
        /// The isConnected check under the lock makes this idempotent: Post, the reader and Stop
        /// may all report the same loss, but only the first closes the socket and raises
        /// OnLinkDisconnected.
        /// </summary>
        private void opDisconnected()
        {
            lock (this)
            {
                if (!isConnected)
                    return;

                close();
            }
            onDisconnected();
        }

        public override void Post(int id, byte[] msg)
        {
            try
            {
                // The socket is copied under the lock and then used outside it; if the link closes
                // in between, Send throws and the catch reports a disconnect.
                Socket s=null;
                lock (this)
                {
                    s = socket;
                    if (!isConnected)
                        return;
                }

                lock (lockPost)
                {
                    // A null msg goes out as a zero-length frame, which the receiver delivers as
                    // an empty array.
                    int length = 0;
                    if (msg != null)
                    {
                        length = msg.Length;
                    }

                    // The header is the id, then the length, each as 4 little-endian bytes with
                    // the length's top bit masked. For example, id 258 with length 300 gives 02 01
                    // 00 00 2C 01 00 00.
                    byte[] headerBytes = new byte[8];

                    headerBytes[0] = (byte)id;
                    headerBytes[1] = (byte)(id >> 8);
                    headerBytes[2] = (byte)(id >> 16);
                    headerBytes[3] = (byte)(id >> 24);

                    headerBytes[4] = (byte)(length & 0xFF);
                    headerBytes[5] = (byte)((length >> 8) & 0xFF);
                    headerBytes[6] = (byte)((length >> 16) & 0xFF);
                    headerBytes[7] = (byte)((length >> 24) & 0x7F);

                    s.Send(headerBytes, headerBytes.Length, SocketFlags.None);

                    if (length != 0)
                    {
                        s.Send(msg, msg.Length, SocketFlags.None);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any send failure tears down the whole link.
                opDisconnected();

                Log.Write("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Returns the next frame body, which is an empty array for zero length. It returns null
        /// after calling opDisconnected if the peer closed mid-frame or a receive threw, and that
        /// null is what ends run().
        /// </summary>
        private byte[] read(Socket _socket, out int id)
        {
            id = 0;

            if (!isConnected)
                return null;

            try
            {
                byte[] headerBytes = new byte[8];

                // Receive may return fewer bytes than asked for, so the header is accumulated
                // until all 8 arrive; 0 means the peer closed the connection.
                int read = 0;
                while (read < headerBytes.Length)
                {
                    int n = _socket.Receive(headerBytes, read, headerBytes.Length - read, SocketFlags.None);
                    if (n == 0)
                        break;
                    read += n;
                }
                if (read != headerBytes.Length)
                {
                    opDisconnected();
                    return null;
                }
                int tmpId = headerBytes[0];
                tmpId |= (headerBytes[1] << 8);
                tmpId |= (headerBytes[2] << 16);
                tmpId |= (headerBytes[3] << 24);
                id = tmpId;

                // Mirrors Post's encoding, and the 0x7F mask keeps the length non-negative, at
                // most 2^31-1.
                int length = headerBytes[4];
                length |= (headerBytes[5] << 8);
                length |= (headerBytes[6] << 16);
                length |= ((headerBytes[7] << 24) & 0x7F000000);

                byte[] msg;

                if (length > 0)
                {
                    using (var ms = new MemoryStream())
                    {
                        // The body is read in pieces of at most 64 KiB. A length of 100000 asks
                        // for 65536 bytes and then 34464, and each Receive may return less.
                        var chunk = new byte[Math.Min(length, 65536)];
                        while (length > 0)
                        {
                            int toread = _socket.Receive(chunk, 0, Math.Min(chunk.Length, length), SocketFlags.None);

                            if (toread == 0)
                                break;

                            ms.Write(chunk, 0, toread);
                            length -= toread;
                        }

                        // A leftover count means the stream ended inside the body.
                        if (length != 0)
                        {
                            opDisconnected();
                            return null;
                        }

                        msg = ms.ToArray();
                    }
                }
                else
                {
                    msg = new byte[0];
                }

                return msg;
            }
            catch (Exception ex)
            {
                opDisconnected();

                Log.Write("{0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Drops the connection state. For a server it immediately listens again on the same
        /// endpoint, so the link stays reachable after each peer leaves.
        /// </summary>
        private void close()
        {
            isConnected = false;
            try
            {
                // Errors from Close are ignored because the socket is discarded either way.
                socket.Close();
            }
            catch
            {
            }
            socket = null;

            if (isServer)
            {
                StartServer(this.ipEndPointServer);
            }
        }

        private void run()
        {
            // Captured once, so the loop keeps reading the connection it started on even after
            // close() clears or replaces the field.
            var _socket = socket;
            try
            {
                while (true)
                {
                    var msg = read(_socket,out var id);
                    if (msg == null)
                        break;

                    onMessage(id, msg);
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
            finally
            {
                // Runs on every exit; opDisconnected's isConnected check makes it a no-op when
                // read() already disconnected.
                opDisconnected();
            }
        }

        /// <summary>
        /// isConnected is set before the reader starts so its first read() does not bail out; the
        /// reader then runs alongside the listeners' OnLinkConnected.
        /// </summary>
        private void start()
        {
            lock (this)
            {
                isConnected = true;
                var thread = new Thread(run);
                // A background thread does not keep the process alive.
                thread.IsBackground = true;
                thread.Start();
            }
            Log.Write("LinkTcp: Started.");
            onConnected();
        }

        /// <summary>
        /// isServer is cleared first so that close() does not re-listen. A live connection goes
        /// through opDisconnected and notifies listeners. A socket still listening or connecting is
        /// just closed, since no connect was ever reported.
        /// </summary>
        public override void Stop()
        {
            lock (this)
            {
                if (isConnected)
                {
                    isServer = false;
                    opDisconnected();
                }
                else if (socket != null)
                {
                    isServer = false;
                    close();
                }
            }
        }

        public void StartServer(IPEndPoint ipEndPoint)
        {
            // Ignored while any socket exists, whether it is listening, connecting or connected.
            if (socket!=null)
                return;

            try
            {
                isServer = true;
                this.ipEndPointServer = ipEndPoint;

                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                socket.Bind(ipEndPoint);
                // Only one connection is accepted per listen.
                socket.Listen(1);

                socket.BeginAccept(ar =>
                {
                    try
                    {
                        var listener = (Socket)ar.AsyncState;

                        var tmp = listener.EndAccept(ar);

                        // The listener is closed and replaced by the accepted socket, so further
                        // peers are refused until close() re-listens.
                        socket.Close();
                        socket = tmp;

                        start();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("{0}", ex.ToString());
                        lock (this)
                        {
                            // After Stop a new server may already listen; leave it open.
                            if (socket != ar.AsyncState)
                                return;
                            isServer = false;
                            close();
                        }
                    }
                }, socket);
            }
            catch (Exception ex)
            {
                // Reached when socket creation, Bind or Listen fails; the server flag is cleared
                // so close() does not retry the same endpoint.
                Log.Write("{0}", ex.ToString());
                isServer = false;
                close();
            }
        }

        public void StartClient(IPEndPoint ipEndPoint)
        {
            // Ignored while a socket exists. The connect completes asynchronously, and start()
            // runs from its callback.
            if (socket != null)
                return;

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            socket.BeginConnect(ipEndPoint, ar =>
            {
                try
                {
                    var listener = (Socket)ar.AsyncState;

                    listener.EndConnect(ar);

                    start();
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                    lock (this)
                    {
                        // Closes only if the field still holds this attempt's socket, so a late
                        // failure cannot tear down a newer start made after Stop.
                        if (socket == ar.AsyncState)
                            close();
                    }
                }
            }, socket);
        }
    }
}

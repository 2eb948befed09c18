using System;
using System.Collections.Concurrent;
using System.Threading;
using QuavoBex;

namespace DrabeVex.Tests
{
    /// <summary>
    /// One end of an in-memory link pair: what one end posts, the other end reads on its own thread,
    /// in order, as a device link reads its socket. Tamper may change a frame on its way.
    /// </summary>
    public class MemoryLink : Link
    {
        private MemoryLink peer;
        private object pairLock;
        private bool connected = true;
        private readonly BlockingCollection<Tuple<int, byte[]>> inbox = new BlockingCollection<Tuple<int, byte[]>>();
        public Func<int, byte[], byte[]> Tamper;

        public static void Pair(out MemoryLink a, out MemoryLink b)
        {
            a = new MemoryLink();
            b = new MemoryLink();
            a.peer = b;
            b.peer = a;
            a.pairLock = b.pairLock = new object();
        }

        private MemoryLink()
        {
            new Thread(() =>
            {
                foreach (var frame in inbox.GetConsumingEnumerable())
                {
                    onMessage(frame.Item1, frame.Item2);
                }
                onDisconnected();
            }) { IsBackground = true }.Start();
        }

        public override bool IsConnected => connected;

        public override void Post(int id, byte[] msg)
        {
            var frame = Tamper != null ? Tamper(id, msg) : msg;
            lock (pairLock)
            {
                if (connected)
                    peer.inbox.Add(Tuple.Create(id, frame));
            }
        }

        public override void Stop()
        {
            lock (pairLock)
            {
                connected = peer.connected = false;
                inbox.CompleteAdding();
                peer.inbox.CompleteAdding();
            }
        }
    }
}

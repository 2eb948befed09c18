/*
 * Builds an SNTP request, sends it over UDP and reads the reply's timestamps to work out how far
 * the local clock is from the server's. QueryServer gets a 48-byte message from
 * SNTPData.ClientRequest, sends it and wraps the answer in a new SNTPData. It stamps
 * DestinationDateTime with the arrival time so that LocalClockOffset can combine all four
 * timestamps. A thrown exception, or a reply whose mode is neither Server nor SymmetricPassive,
 * comes back as ErrorData in the result instead of being thrown.
 */
using System;
using System.Net.Sockets;

namespace amazon.lib.SNTP
{
    /// <summary>
    /// One SNTP message (RFC 2030): 48 bytes, big-endian, timestamps as seconds since 1900 with a
    /// 32-bit fraction. Destination is the local time the answer arrived.
    /// </summary>
    public class SNTPData
    {
        public const int Length = 48;
        static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        readonly byte[] data;

        public SNTPData(byte[] data)
        {
            // Longer arrays are accepted and only the first 48 bytes are read. The array is kept,
            // not copied, so later changes made by the caller show in this message.
            if (data == null || data.Length < Length)
                throw new ArgumentException("SNTP message is " + Length + " bytes");
            this.data = data;
        }

        /// <summary>
        /// A client request: version 3 (or 4), mode Client, the transmit time set.
        /// </summary>
        public static SNTPData ClientRequest(VersionNumber version = VersionNumber.Version3)
        {
            var request = new SNTPData(new byte[Length]);
            // The first byte holds the version in bits 3 to 5 and the mode in the low three bits;
            // the top two bits are left zero.
            request.data[0] = (byte)(((int)version << 3) | (int)Mode.Client);
            // The server echoes this stamp back as the reply's originate time, which
            // LocalClockOffset uses as T1.
            request.TransmitDateTime = DateTime.UtcNow;
            return request;
        }

        /// <summary>
        /// Hands out a copy so the caller cannot alter the message's own bytes.
        /// </summary>
        public byte[] ToArray() { return (byte[])data.Clone(); }

        public Mode Mode { get { return (Mode)(data[0] & 7); } }
        public DateTime OriginateDateTime { get { return readTime(24); } }
        public DateTime ReceiveDateTime { get { return readTime(32); } }
        /// <summary>
        /// Offsets 24, 32 and 40 hold the originate, receive and transmit timestamps, each 8 bytes:
        /// 4 for seconds and 4 for the fraction.
        /// </summary>
        public DateTime TransmitDateTime { get { return readTime(40); } set { writeTime(40, value); } }
        /// <summary>
        /// This is not part of the 48 bytes; QueryServer sets it right after the datagram arrives.
        /// </summary>
        public DateTime DestinationDateTime { get; internal set; }

        /// <summary>
        /// ((T2 - T1) + (T3 - T4)) / 2: add it to the local clock to get the server's.
        /// </summary>
        public TimeSpan LocalClockOffset
        {
            // Example: T1 10.000 s, T2 10.600, T3 10.610, T4 10.020 gives (0.600 + 0.590) / 2 =
            // 0.595 s, so the server is about 0.6 s ahead.
            get { return TimeSpan.FromTicks(((ReceiveDateTime - OriginateDateTime) + (TransmitDateTime - DestinationDateTime)).Ticks / 2); }
        }

        uint readUInt32(int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        void writeUInt32(int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        DateTime readTime(int offset)
        {
            ulong seconds = readUInt32(offset);
            ulong fraction = readUInt32(offset + 4);
            // The fraction counts 1/2^32 of a second, so multiplying it by ticks per second and
            // shifting right by 32 gives 100 ns ticks; 0x80000000 becomes 5,000,000 ticks (0.5 s).
            // The product stays below 2^56, so it cannot overflow.
            long ticks = (long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32));
            return Epoch.AddTicks(ticks);
        }

        void writeTime(int offset, DateTime time)
        {
            long ticks = (time.ToUniversalTime() - Epoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            // This is the reverse scaling: a remainder of 5,000,000 ticks becomes 2^31. The
            // remainder is below 10^7, so shifting it left by 32 stays within a ulong.
            ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            writeUInt32(offset, (uint)seconds);
            writeUInt32(offset + 4, (uint)fraction);
        }
    }

    /// <summary>
    /// Asks an SNTP server for the time over UDP.
    /// </summary>
    public class SNTPClient
    {
        public const int DefaultPort = 123;

        public string Host { get; set; }
        public int Port { get; set; } = DefaultPort;
        public int Timeout { get; set; } = 5000;

        public SNTPClient(string host, int port = DefaultPort)
        {
            Host = host;
            // A zero or negative port falls back to 123.
            Port = port > 0 ? port : DefaultPort;
        }

        public QueryServerCompletedEventArgs QueryServer()
        {
            var args = new QueryServerCompletedEventArgs();
            try
            {
                using (var udp = new UdpClient())
                {
                    // Receive waits at most Timeout milliseconds and then throws; the catch below
                    // turns that into ErrorData.
                    udp.Client.ReceiveTimeout = Timeout;
                    udp.Connect(Host, Port);
                    var request = SNTPData.ClientRequest().ToArray();
                    udp.Send(request, request.Length);
                    System.Net.IPEndPoint remote = null;
                    var answer = udp.Receive(ref remote);
                    // The arrival time is taken right after Receive so that later work does not
                    // enter the offset. A reply shorter than 48 bytes makes the constructor throw,
                    // and the catch handles it.
                    var data = new SNTPData(answer) { DestinationDateTime = DateTime.UtcNow };
                    if (data.Mode != Mode.Server && data.Mode != Mode.SymmetricPassive)
                    {
                        args.ErrorData = new ErrorData("SNTP answer is not from a server: " + data.Mode);
                        return args;
                    }
                    args.Data = data;
                    args.Succeeded = true;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a name lookup, send or timeout, leaves Succeeded false and
                // carries the exception.
                args.ErrorData = new ErrorData(e);
            }
            return args;
        }
    }
}

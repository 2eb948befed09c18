/*
 * Converts proxy settings to and from Protocol Buffers wire format with SilentOrbit's
 * ProtocolParser: an on/off flag, host, port, a local-bypass flag and credentials. MsgOnline
 * embeds it as a field with a length prefix. The readers share one field table. They stop at the
 * end of the stream, at a varint length prefix's limit, or after a byte count the caller gives,
 * and they merge into an existing instance when one is passed. Serialize writes both flags and the
 * port on every call, and the strings only when non-null.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;

namespace DorviLin
{
    public class MsgProxySetting
    {

        /// <summary>
        /// This is field 1, a varint boolean, written even when false.
        /// </summary>
        public bool IsOn { get; set; }

        public string host { get; set; }

        /// <summary>
        /// This is field 3, a varint. The int cast on read keeps the low 32 bits, so any value
        /// written by Serialize comes back unchanged.
        /// </summary>
        public int port { get; set; }

        public bool BypassOnLocal { get; set; }

        /// <summary>
        /// This is field 5, a UTF-8 string written only when non-null. Field 6, UserName, follows
        /// the same rule.
        /// </summary>
        public string Password { get; set; }

        public string UserName { get; set; }

        public static MsgProxySetting Deserialize(Stream stream)
        {
            var instance = new MsgProxySetting();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgProxySetting DeserializeLengthDelimited(Stream stream)
        {
            MsgProxySetting instance = new MsgProxySetting();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgProxySetting DeserializeLength(Stream stream, int length)
        {
            MsgProxySetting instance = new MsgProxySetting();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole array is one message without a length prefix. An empty array gives all
        /// defaults.
        /// </summary>
        public static MsgProxySetting Deserialize(byte[] buffer)
        {
            MsgProxySetting instance = new MsgProxySetting();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgProxySetting Deserialize(byte[] buffer, MsgProxySetting instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading runs to the end of the stream. A field that repeats takes its last value, and
        /// fields that are absent keep what the instance already held. Keys are field*8 + wire
        /// type: 8, 24 and 32 are varints for fields 1, 3 and 4, while 18, 42 and 50 are
        /// length-delimited strings for fields 2, 5 and 6.
        /// </summary>
        public static MsgProxySetting Deserialize(Stream stream, MsgProxySetting instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        // Multi-byte keys and unknown field numbers arrive here. Every field
                        // except the invalid field 0 is skipped by its wire type.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            return instance;
        }

        public static MsgProxySetting DeserializeLengthDelimited(Stream stream, MsgProxySetting instance)
        {
            // MsgOnline calls this for its field 2, with the stream at the nested length prefix.
            // For example, a one-byte prefix of 12 at offset 20 leaves Position at 21, and reading
            // stops at 33, handing control back to the outer loop.
            long pos = ProtocolParser.ReadUInt32(stream);
            pos += stream.Position;
            while (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            // This catches a field that ran past the nested boundary, which would otherwise throw
            // the outer message's reading out of step.
            if (stream.Position != pos)
            {
                throw new global::System.InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        public static MsgProxySetting DeserializeLength(Stream stream, int length, MsgProxySetting instance)
        {
            // The limit is measured from the current Position, so the stream must be at the first
            // key and able to report Position.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            if (stream.Position != limit)
            {
                throw new global::System.InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Field order follows field numbers, matching the readers' table. Because IsOn, port and
        /// BypassOnLocal are always written, a default instance still serializes to six bytes:
        /// three keys, each followed by a one-byte zero varint.
        /// </summary>
        public static void Serialize(Stream stream, MsgProxySetting instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.IsOn);

            if (instance.host != null)
            {
                stream.WriteByte(18);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.host);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            stream.WriteByte(24);
            // A negative port is sign-extended to 64 bits and takes ten bytes. The reader's int
            // cast restores it.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.port);

            stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.BypassOnLocal);

            if (instance.Password != null)
            {
                stream.WriteByte(42);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.Password);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            if (instance.UserName != null)
            {
                stream.WriteByte(50);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.UserName);
                ProtocolParser.WriteBytes(stream, bytes);
            }
        }

        /// <summary>
        /// Returns only the message bytes without a length prefix. The result suits
        /// Deserialize(byte[]), not DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(MsgProxySetting instance)
        {
            using (var ms = new MemoryStream())
            {
                global::DorviLin.MsgProxySetting.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

/*
 * Maps a message of seventeen fields, including a nested proxy setting, to and from Protocol
 * Buffers wire format using SilentOrbit's ProtocolParser. The three readers share one field table
 * and differ only in where the message ends: at the end of the stream, after a varint length
 * prefix, or after a byte count the caller gives. Reading into an existing instance merges: fields
 * absent from the input keep their old values, and a nested proxy setting is filled in place.
 * Serialize writes the numeric and boolean fields on every call, but each string and the proxy
 * setting only when non-null, so null and empty strings stay distinct across a round trip.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;

namespace DorviLin
{
    public class MsgOnline
    {

        /// <summary>
        /// This is field 1, a varint. A negative value is written as its 64-bit sign extension (ten
        /// bytes for -1), and the int cast on reading truncates it back, so -1 round-trips as -1.
        /// </summary>
        public int connected { get; set; }

        /// <summary>
        /// This is field 2, a nested message with a length prefix. When it is null it is left out
        /// on write, and reading then leaves it null on a new instance.
        /// </summary>
        public DorviLin.MsgProxySetting proxy_setting { get; set; }

        /// <summary>
        /// This is field 3. Like the other strings, it is UTF-8 with a varint byte-length prefix
        /// and is written only when non-null.
        /// </summary>
        public string ticket { get; set; }

        public bool doesErrorHappenLogout { get; set; }

        public string email { get; set; }

        public string region { get; set; }

        public string avatar { get; set; }

        public string caps { get; set; }

        public string pwd { get; set; }

        public bool remember_me { get; set; }

        public int res { get; set; }

        public string res_info { get; set; }

        /// <summary>
        /// This is field 16, which needs a two-byte key because field numbers above 15 do not fit
        /// in one key byte. It is therefore matched after ReadKey rather than among the single-byte
        /// cases.
        /// </summary>
        public string source { get; set; }

        /// <summary>
        /// This is field 17, a varint boolean with a two-byte key. It is written on every Serialize
        /// call.
        /// </summary>
        public bool ticket_temporary { get; set; }

        public string key { get; set; }

        public string code { get; set; }

        public string method { get; set; }

        public static MsgOnline Deserialize(Stream stream)
        {
            var instance = new MsgOnline();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgOnline DeserializeLengthDelimited(Stream stream)
        {
            MsgOnline instance = new MsgOnline();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgOnline DeserializeLength(Stream stream, int length)
        {
            MsgOnline instance = new MsgOnline();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The array is read as exactly one message, with no length prefix. An empty array yields
        /// all defaults.
        /// </summary>
        public static MsgOnline Deserialize(byte[] buffer)
        {
            MsgOnline instance = new MsgOnline();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgOnline Deserialize(byte[] buffer, MsgOnline instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading runs until the end of the stream, so use the length-limited readers when more
        /// data follows the message. A single-byte key is field*8 + wire type: 8 is field 1 varint,
        /// 18 is field 2 length-delimited, and 122 is field 15 length-delimited. A field that
        /// repeats takes its last value.
        /// </summary>
        public static MsgOnline Deserialize(Stream stream, MsgOnline instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and cast, which keeps only the low 32
                        // bits.
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // When proxy_setting already holds an object, the new bytes are merged
                        // into it, so values present only in the earlier data survive. Otherwise a
                        // new object is created.
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        // ReadKey finishes decoding the key's varint from this first byte. Only
                        // fields 16 and 17 are recognized here. Field 0 is invalid, and any other
                        // field number is skipped according to its wire type.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            case 16:
                                // Field 16 is read as a string only when its key carries the
                                // length-delimited wire type.
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.source = ProtocolParser.ReadString(stream);

                                continue;
                            case 17:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.ticket_temporary = ProtocolParser.ReadBool(stream);

                                continue;
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            return instance;
        }

        public static MsgOnline DeserializeLengthDelimited(Stream stream, MsgOnline instance)
        {
            // The length prefix becomes an absolute end offset, so the stream must report
            // Position. For example, a one-byte prefix of 40 at offset 0 leaves Position at 1, and
            // the loop stops at 41.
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
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // The nested message carries its own length prefix, so it stops at its own
                        // end, inside this message's limit.
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            case 16:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.source = ProtocolParser.ReadString(stream);

                                continue;
                            case 17:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.ticket_temporary = ProtocolParser.ReadBool(stream);

                                continue;
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            // Equal means the last field ended exactly on the boundary. Greater means a field ran
            // past it, and the instance may already hold the fields read so far when this throws.
            if (stream.Position != pos)
            {
                throw new global::System.InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        public static MsgOnline DeserializeLength(Stream stream, int length, MsgOnline instance)
        {
            // The caller supplies the byte count instead of a prefix, so the stream must already
            // sit at the first key.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;

                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            case 16:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.source = ProtocolParser.ReadString(stream);

                                continue;
                            case 17:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.ticket_temporary = ProtocolParser.ReadBool(stream);

                                continue;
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
        /// Fields are written in field-number order, ending with the two-byte-key fields 16 and 17.
        /// Booleans and numbers are written even when false or zero, so a reader merging into an
        /// existing instance always overwrites them.
        /// </summary>
        public static void Serialize(Stream stream, MsgOnline instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.connected);

            if (instance.proxy_setting != null)
            {
                stream.WriteByte(18);
                // The nested message is serialized into a buffer first, because its length prefix
                // must be known before its bytes are written.
                using (var ms = new MemoryStream())
                {
                    MsgProxySetting.Serialize(ms, instance.proxy_setting);

                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // only length bytes are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            if (instance.ticket != null)
            {
                stream.WriteByte(26);

                // WriteBytes prefixes the UTF-8 byte count, not the character count. For example,
                // "é" is one character but is prefixed with 2.
                byte[] bytes = Encoding.UTF8.GetBytes(instance.ticket);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.doesErrorHappenLogout);

            if (instance.email != null)
            {
                stream.WriteByte(42);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.email);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            if (instance.region != null)
            {
                stream.WriteByte(50);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.region);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.avatar != null)
            {
                stream.WriteByte(58);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.avatar);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.caps != null)
            {
                stream.WriteByte(66);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.caps);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            if (instance.pwd != null)
            {
                stream.WriteByte(74);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.pwd);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            stream.WriteByte(80);
            ProtocolParser.WriteBool(stream, instance.remember_me);

            stream.WriteByte(88);
            // A negative res is sign-extended to 64 bits and takes ten bytes, which the reader's
            // int cast restores.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.res);

            if (instance.res_info != null)
            {
                stream.WriteByte(98);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.res_info);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.key != null)
            {
                stream.WriteByte(106);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.key);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.code != null)
            {
                stream.WriteByte(114);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.code);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            if (instance.method != null)
            {
                stream.WriteByte(122);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.method);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            if (instance.source != null)
            {
                // The bytes 130, 1 are the varint for 130 = 16*8 + 2, the key of field 16 with the
                // length-delimited wire type.
                stream.Write(new byte[] { 130, 1 }, 0, 2);

                byte[] bytes = Encoding.UTF8.GetBytes(instance.source);
                ProtocolParser.WriteBytes(stream, bytes);
            }

            // The bytes 136, 1 are the varint for 136 = 17*8 + 0, the key of field 17 as a varint.
            stream.Write(new byte[] { 136, 1 }, 0, 2);
            ProtocolParser.WriteBool(stream, instance.ticket_temporary);
        }

        public static byte[] SerializeToBytes(MsgOnline instance)
        {
            // ToArray copies only the bytes written, so the result is the bare message with no
            // length prefix. It matches what Deserialize(byte[]) expects.
            using (var ms = new MemoryStream())
            {
                global::DorviLin.MsgOnline.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

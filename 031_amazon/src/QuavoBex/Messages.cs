/*
 * Encodes and decodes four small message types by hand in the protocol buffer wire format, using
 * one-byte keys that pack a field number with a wire type. ProtocolParser supplies the varint,
 * string and length-prefixed byte primitives. Each type has three readers built on the same
 * switch. Deserialize reads until the stream ends. DeserializeLengthDelimited first reads a varint
 * byte count, and DeserializeLength takes the count from the caller; these two throw when a field
 * overruns the count. The byte-array overloads wrap a MemoryStream, and SerializeToBytes collects
 * Serialize output into a new array.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Collections.Generic;

namespace QuavoBex
{
    /// <summary>
    /// Fields on the wire: code is 1, marker 2, method 3, data 4 and result 5.
    /// </summary>
    public class MsgRPC
    {
        public Code code { get; set; }

        public int marker { get; set; }

        public string method { get; set; }

        public byte[] data { get; set; }

        public int result { get; set; }


        /// <summary>
        /// Travels as a varint in field 1. An unlisted number still casts to Code without error.
        /// </summary>
        public enum Code
        {
            action = 0,
            request = 1,
            answer = 2,
            task_request = 3,
            task_answer = 4,
            task_cancel = 5,
            task_progress = 6,
            task_request_pipe = 7,
            task_control_pipe_to_host = 8,
            task_control_pipe_from_host = 9,
            task_data_pipe_to_host = 10,
            task_data_pipe_from_host = 11,
        }

        public static MsgRPC Deserialize(Stream stream)
        {
            MsgRPC instance = new MsgRPC();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgRPC DeserializeLengthDelimited(Stream stream)
        {
            MsgRPC instance = new MsgRPC();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgRPC DeserializeLength(Stream stream, int length)
        {
            MsgRPC instance = new MsgRPC();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Reads the whole buffer with the unbounded reader, so trailing bytes are parsed as
        /// further fields.
        /// </summary>
        public static MsgRPC Deserialize(byte[] buffer)
        {
            MsgRPC instance = new MsgRPC();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills a caller's instance: fields missing from the buffer keep their earlier values,
        /// except code, which is reset.
        /// </summary>
        public static MsgRPC Deserialize(byte[] buffer, MsgRPC instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Key byte = (field &lt;&lt; 3) | wire type. So 8 is field 1 varint, 16 is field 2 varint,
        /// 26 and 34 are fields 3 and 4 length-prefixed, and 40 is field 5 varint.
        /// </summary>
        public static MsgRPC Deserialize(Stream stream, MsgRPC instance)
        {
            // An absent field 1 means 0, that is action. The other properties are not reset, so a
            // reused instance keeps stale values for fields the stream omits.
            instance.code = Code.action;
            while (true)
            {
                // End of stream (-1) is the only normal exit from this loop.
                int key = stream.ReadByte();
                if (key == -1)
                    break;
                switch (key)
                {
                    case 8:
                        instance.code = (Code)(ProtocolParser.ReadUInt64(stream));
                        break;
                    case 16:
                        // The varint is truncated to 32 bits, so a negative value written
                        // sign-extended comes back intact: -1 travels as 0xFFFFFFFFFFFFFFFF and
                        // casts back to -1.
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // For any other key, ReadKey completes it from this first byte and SkipKey
                        // discards its value, so unknown fields are tolerated. Field 0 cannot
                        // appear in valid input.
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads a varint byte count and then fields up to that many bytes; the stream must support
        /// Position.
        /// </summary>
        public static MsgRPC DeserializeLengthDelimited(Stream stream, MsgRPC instance)
        {
            instance.code = Code.action;
            // The prefix is read before Position is evaluated, so the limit counts from the first
            // byte after it: a prefix 0x05 at position 0 gives 1 + 5 = 6.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                // Running out before the declared count is an error here, unlike in the unbounded
                // reader.
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 8:
                        instance.code = (Code)(ProtocolParser.ReadUInt64(stream));
                        break;
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            // A value that crosses the limit leaves Position past it. This throws rather than
            // returning an instance built partly from the next message's bytes.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, but the caller supplies the count. Position is
        /// taken before anything is read, so the limit is start + length, and a length of 0 reads
        /// nothing and returns with only code reset.
        /// </summary>
        public static MsgRPC DeserializeLength(Stream stream, int length, MsgRPC instance)
        {
            instance.code = Code.action;
            long limit = stream.Position + length;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 8:
                        instance.code = (Code)(ProtocolParser.ReadUInt64(stream));
                        break;
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// code, marker and result are written even when zero, and method and data only when
        /// non-null. For example, code request, marker 7, no method or data, and result 0 gives 08
        /// 01 10 07 28 00.
        /// </summary>
        public static void Serialize(Stream stream, MsgRPC instance)
        {
            stream.WriteByte((byte)8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            stream.WriteByte((byte)16);
            // Casting a negative int to ulong sign-extends it, giving a 10-byte varint that the
            // reader's int cast undoes.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.marker);
            if (instance.method != null)
            {
                stream.WriteByte((byte)26);
                // Strings go out as UTF-8 bytes with a length prefix, which ReadString reverses.
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.method));
            }
            if (instance.data != null)
            {
                stream.WriteByte((byte)34);
                ProtocolParser.WriteBytes(stream, instance.data);
            }
            stream.WriteByte((byte)40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
        }

        /// <summary>
        /// Returns a new array holding exactly the serialized bytes.
        /// </summary>
        public static byte[] SerializeToBytes(MsgRPC instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

    /// <summary>
    /// Fields on the wire: progress is 1 (a fixed 32-bit float), info 2, operation 3, complete 4
    /// and total 5.
    /// </summary>
    public class MsgProgress
    {
        public float progress { get; set; }

        public string info { get; set; }

        public int operation { get; set; }

        public long complete { get; set; }

        public long total { get; set; }

        public static MsgProgress Deserialize(Stream stream)
        {
            MsgProgress instance = new MsgProgress();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgProgress DeserializeLengthDelimited(Stream stream)
        {
            MsgProgress instance = new MsgProgress();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgProgress DeserializeLength(Stream stream, int length)
        {
            MsgProgress instance = new MsgProgress();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgProgress Deserialize(byte[] buffer)
        {
            MsgProgress instance = new MsgProgress();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgProgress Deserialize(byte[] buffer, MsgProgress instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Key 13 is field 1 with wire type 5, four raw bytes read as a little-endian float. Key 18
        /// is field 2 length-prefixed, and 24, 32 and 40 are varints for fields 3 to 5. No property
        /// is reset first, so absent fields keep prior values.
        /// </summary>
        public static MsgProgress Deserialize(Stream stream, MsgProgress instance)
        {
            // Wraps the same stream so that ReadSingle and ReadByte consume one shared position.
            // It is never disposed, so the caller's stream stays open.
            BinaryReader br = new BinaryReader(stream);
            while (true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    break;
                switch (key)
                {
                    case 13:
                        instance.progress = br.ReadSingle();
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        // The cast from ulong to long reverses the writer's sign extension, so
                        // negative counts survive a round trip.
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }

            return instance;
        }

        public static MsgProgress DeserializeLengthDelimited(Stream stream, MsgProgress instance)
        {
            // Created before the length prefix is read, but it only consumes bytes when a float
            // field is met.
            BinaryReader br = new BinaryReader(stream);
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            // The limit covers the prefix plus the declared count, exactly as in MsgRPC's bounded
            // reader.
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 13:
                        instance.progress = br.ReadSingle();
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            // Throws when the last field ran past the declared end.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static MsgProgress DeserializeLength(Stream stream, int length, MsgProgress instance)
        {
            BinaryReader br = new BinaryReader(stream);
            // Taken before any read, so a length of 0 leaves the instance untouched.
            long limit = stream.Position + length;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 13:
                        instance.progress = br.ReadSingle();
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Every field except a null info is written, so zeros are explicit on the wire.
        /// </summary>
        public static void Serialize(Stream stream, MsgProgress instance)
        {
            // Left undisposed so the caller's stream is not closed, since disposing a BinaryWriter
            // closes its stream.
            BinaryWriter bw = new BinaryWriter(stream);
            stream.WriteByte((byte)13);
            // Key 13 plus four little-endian bytes: 0.5f becomes 0D 00 00 00 3F.
            bw.Write((float)instance.progress);
            if (instance.info != null)
            {
                stream.WriteByte((byte)18);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.info));
            }
            stream.WriteByte((byte)24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.operation);
            stream.WriteByte((byte)32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.complete);
            stream.WriteByte((byte)40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.total);
        }

        public static byte[] SerializeToBytes(MsgProgress instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }


    /// <summary>
    /// A single repeated string field, number 1, with one key 10 entry per element.
    /// </summary>
    public class MsgStrings
    {
        public List<string> list { get; set; }

        public static MsgStrings Deserialize(Stream stream)
        {
            MsgStrings instance = new MsgStrings();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgStrings DeserializeLengthDelimited(Stream stream)
        {
            MsgStrings instance = new MsgStrings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgStrings DeserializeLength(Stream stream, int length)
        {
            MsgStrings instance = new MsgStrings();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgStrings Deserialize(byte[] buffer)
        {
            MsgStrings instance = new MsgStrings();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgStrings Deserialize(byte[] buffer, MsgStrings instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The list is created only when missing, and each key 10 appends to it. Reading into an
        /// instance that already has items therefore adds to them. An empty stream yields an empty
        /// list, not null.
        /// </summary>
        public static MsgStrings Deserialize(Stream stream, MsgStrings instance)
        {
            if(instance.list == null)
                instance.list = new List<string>();
            while (true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    break;
                switch (key)
                {
                    case 10:
                        // Each occurrence adds one element, so order and duplicates are kept.
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }

            return instance;
        }

        public static MsgStrings DeserializeLengthDelimited(Stream stream, MsgStrings instance)
        {
            if (instance.list == null)
                instance.list = new List<string>();
            // Same prefix-then-limit rule as the other bounded readers; the list is still created
            // even when the count is 0.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 10:
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static MsgStrings DeserializeLength(Stream stream, int length, MsgStrings instance)
        {
            if (instance.list == null)
                instance.list = new List<string>();
            // The limit is fixed from the current Position before any element is read.
            long limit = stream.Position + length;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 10:
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(Stream stream, MsgStrings instance)
        {
            if (instance.list != null)
            {
                // Each element gets its own key and length, so a list of "a" and "bc" becomes 0A
                // 01 61 0A 02 62 63. A null or empty list writes nothing and reads back as an
                // empty list.
                foreach (var pp in instance.list)
                {
                    stream.WriteByte((byte)10);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(pp));
                }
            }
        }

        public static byte[] SerializeToBytes(MsgStrings instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

    /// <summary>
    /// A single int in field 1, sent as a varint.
    /// </summary>
    public class MsgArgInt
    {
        public int val { get; set; }

        public static MsgArgInt Deserialize(Stream stream)
        {
            MsgArgInt instance = new MsgArgInt();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgArgInt DeserializeLengthDelimited(Stream stream)
        {
            MsgArgInt instance = new MsgArgInt();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgInt DeserializeLength(Stream stream, int length)
        {
            MsgArgInt instance = new MsgArgInt();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgInt Deserialize(byte[] buffer)
        {
            MsgArgInt instance = new MsgArgInt();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgInt Deserialize(byte[] buffer, MsgArgInt instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// val is not reset, so a stream without field 1 leaves the earlier value in place.
        /// </summary>
        public static MsgArgInt Deserialize(Stream stream, MsgArgInt instance)
        {
            while (true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    break;
                switch (key)
                {
                    case 8:
                        // Truncated back to 32 bits, which restores negative values written
                        // sign-extended.
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }

            return instance;
        }

        public static MsgArgInt DeserializeLengthDelimited(Stream stream, MsgArgInt instance)
        {
            // The prefix is consumed before Position is read, so the limit starts after it.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 8:
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            // Throws if the value ran past the declared count.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static MsgArgInt DeserializeLength(Stream stream, int length, MsgArgInt instance)
        {
            // The caller's count bounds the read; a count of 0 returns the instance unchanged.
            long limit = stream.Position + length;
            while (limit > stream.Position)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new System.IO.EndOfStreamException();
                switch (key)
                {
                    case 8:
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key k = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = k.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, k);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(Stream stream, MsgArgInt instance)
        {
            // Always written, even when zero: 0 gives 08 00 and 150 gives 08 96 01.
            stream.WriteByte((byte)8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.val);
        }

        public static byte[] SerializeToBytes(MsgArgInt instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}

/*
 * Reads and writes a grid record, made of an optional name string and two Vector3 values named
 * start and end, in the protocol buffer wire format. The public Deserialize overloads that build
 * or take an instance pass it to one of three read loops. The loops differ only in where they
 * stop: at the end of the stream, at a length read from a varint prefix, or at a length the caller
 * gives. Each loop dispatches on a single key byte and fills fields as they arrive, so field order
 * in the input does not matter. Serialize writes fields 1, 2 and 3 in order, and SerializeToBytes
 * collects that output into an array.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class GridDef
    {
        /// <summary>
        /// Field 1 stays null when it is absent from the input, and Serialize then leaves it out as
        /// well.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Field 2 is written by Serialize unconditionally, unlike name.
        /// </summary>
        public Vector3 start;

        /// <summary>
        /// Field 3 is also written unconditionally.
        /// </summary>
        public Vector3 end;

        /// <summary>
        /// This overload consumes the rest of the stream. When the record is embedded in a larger
        /// stream, the bounded DeserializeLength or DeserializeLengthDelimited is needed instead.
        /// </summary>
        public static GridDef Deserialize(Stream stream)
        {
            var instance = new GridDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static GridDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new GridDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static GridDef DeserializeLength(Stream stream, int length)
        {
            var instance = new GridDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static GridDef Deserialize(byte[] buffer)
        {
            var instance = new GridDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields present in the buffer overwrite the instance, and absent fields keep their old
        /// values.
        /// </summary>
        public static GridDef Deserialize(byte[] buffer, GridDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The loop reads until ReadByte returns -1, so reaching the end of the stream is the
        /// normal finish here rather than an error.
        /// </summary>
        public static GridDef Deserialize(Stream stream, GridDef instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Each case is a whole protobuf key byte: the field number shifted left three
                // bits, plus the wire type. So 10 = (1<<3)|2, 18 = (2<<3)|2 and 26 = (3<<3)|2, all
                // with wire type 2 (length-delimited).
                switch (keyByte)
                {
                    case 10:
                    {
                        // A repeated field 1 overwrites the earlier name, so the last occurrence
                        // wins.
                        instance.name = ProtocolParser.ReadString(stream);
                        break;
                    }
                    case 18:
                    {
                        // The Vector3 reader consumes its own length prefix and writes into the
                        // field through ref.
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        break;
                    }
                    case 26:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        break;
                    }
                    default:
                    {
                        // A byte that matches no case is either an unknown field or the first byte
                        // of a multi-byte varint key. ReadKey finishes decoding the key starting
                        // from that byte.
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is invalid in protobuf, so a zero here means the reader
                        // has lost its place in the data.
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // The value is skipped according to its wire type, which leaves the stream
                        // at the next key.
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }

            return instance;
        }

        public static GridDef DeserializeLengthDelimited(Stream stream, GridDef instance)
        {
            // C# evaluates operands left to right, so the length prefix is read first and Position
            // already points past it. For example, prefix 12 read ending at position 5 gives limit
            // 17.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                // Landing exactly on limit is a clean end. Being past it means the last field ran
                // across the record boundary.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
#pragma warning disable RCS1077
                int keyByte = stream.ReadByte();
#pragma warning restore RCS1077
                // Inside a bounded record, end of stream before limit means truncated input,
                // unlike in the unbounded loop.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                    {
                        instance.name = ProtocolParser.ReadString(stream);
                        break;
                    }
                    case 18:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        break;
                    }
                    case 26:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        break;
                    }
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }

            return instance;
        }

        public static GridDef DeserializeLength(Stream stream, int length, GridDef instance)
        {
            // No prefix is read here because the caller supplies the byte count. For example,
            // Position 40 and length 20 give limit 60.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
#pragma warning disable RCS1077
                int keyByte = stream.ReadByte();
#pragma warning restore RCS1077
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                    {
                        instance.name = ProtocolParser.ReadString(stream);
                        break;
                    }
                    case 18:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        break;
                    }
                    case 26:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        break;
                    }
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }

            return instance;
        }

        public static void Serialize(Stream stream, GridDef instance)
        {
            // A null name is omitted entirely, and Deserialize then reads it back as null.
            if (instance.name != null)
            {
                stream.WriteByte((byte) 10);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
            }

            stream.WriteByte((byte) 18);
            // The Vector3 is first written to a scratch stream so that its byte length is known
            // before the length prefix that must precede it.
            using (var ms = new MemoryStream())
            {
                Vector3.Serialize(ms, instance.start);
                uint msLen = (uint) ms.Length;
                ProtocolParser.WriteUInt32(stream, msLen);
                // GetBuffer returns the whole internal array, which can be longer than the data,
                // so only msLen bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int) msLen);
            }

            stream.WriteByte((byte) 26);
            using (var ms = new MemoryStream())
            {
                Vector3.Serialize(ms, instance.end);
                uint msLen = (uint) ms.Length;
                ProtocolParser.WriteUInt32(stream, msLen);
                stream.Write(ms.GetBuffer(), 0, (int) msLen);
            }
        }

        /// <summary>
        /// ToArray trims to Length, so the result holds exactly the serialized bytes.
        /// </summary>
        public static byte[] SerializeToBytes(GridDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Holds a list of grid records and converts it to and from the protocol buffer wire format, where
 * each grid is one occurrence of repeated field 1. Every deserialize path first makes sure the
 * list exists. It then appends one GridDef per field-1 entry by delegating to
 * GridDef.DeserializeLengthDelimited, which reads that entry's length prefix and stops at its end.
 * The three loops differ only in their stop condition: end of stream, a varint length prefix, or a
 * length the caller gives. Serialize emits each grid with its own length prefix.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class GridDefCollection
    {
        /// <summary>
        /// The list is null until a deserializer runs or the caller sets it. Serialize treats null
        /// the same as an empty list.
        /// </summary>
        public List<GridDef> grids { get; set; }

        public static GridDefCollection Deserialize(Stream stream)
        {
            var instance = new GridDefCollection();
            Deserialize(stream, instance);
            return instance;
        }

        public static GridDefCollection DeserializeLengthDelimited(Stream stream)
        {
            var instance = new GridDefCollection();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static GridDefCollection DeserializeLength(Stream stream, int length)
        {
            var instance = new GridDefCollection();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static GridDefCollection Deserialize(byte[] buffer)
        {
            var instance = new GridDefCollection();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Entries from the buffer are appended after any grids the instance already holds, and the
        /// list is never cleared.
        /// </summary>
        public static GridDefCollection Deserialize(byte[] buffer, GridDefCollection instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GridDefCollection Deserialize(Stream stream, GridDefCollection instance)
        {
            // The list is created here so that a stream with no grids yields an empty list rather
            // than null.
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Key 10 is field 1 with wire type 2 (length-delimited). Each occurrence adds one
                // more list entry, in stream order.
                switch (keyByte)
                {
                    case 10:
                    {
                        // GridDef.DeserializeLengthDelimited reads the entry's varint length and
                        // throws if the entry's fields run past it.
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default:
                    {
                        // Unknown or multi-byte keys are decoded in full and their values skipped,
                        // so unrecognized fields are passed over.
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }

            return instance;
        }

        public static GridDefCollection DeserializeLengthDelimited(Stream stream, GridDefCollection instance)
        {
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            // The left operand runs first, so Position is taken after the prefix. For example,
            // prefix 30 read ending at position 2 gives limit 32.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                // Stopping exactly at limit is the only clean exit. Overshooting means a nested
                // grid's data crossed the collection's boundary.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
#pragma warning disable RCS1077
                int keyByte = stream.ReadByte();
#pragma warning restore RCS1077
                // End of stream before limit is an error here, because the prefix promised more
                // bytes.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                    {
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }

            return instance;
        }

        public static GridDefCollection DeserializeLength(Stream stream, int length, GridDefCollection instance)
        {
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            // The caller supplies the length, and the stream holds no prefix.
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
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }

            return instance;
        }

        public static void Serialize(Stream stream, GridDefCollection instance)
        {
            // Null or empty grids write nothing, giving zero bytes, and Deserialize reads that
            // back as an empty list.
            if (instance.grids != null)
            {
                foreach (var i in instance.grids)
                {
                    stream.WriteByte((byte) 10);
                    // Each grid goes to a scratch stream first so its length can be written ahead
                    // of it.
                    using (var ms = new MemoryStream())
                    {
                        GridDef.Serialize(ms, i);
                        uint msLen = (uint) ms.Length;
                        ProtocolParser.WriteUInt32(stream, msLen);
                        // Only the first msLen bytes of GetBuffer's array are data; the rest is
                        // spare capacity.
                        stream.Write(ms.GetBuffer(), 0, (int) msLen);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(GridDefCollection instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

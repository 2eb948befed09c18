/*
 * Reads and writes three nested message types in the Protocol Buffers wire format, using the
 * SilentOrbit ProtocolParser helpers for varints and keys. A MeshDef holds a list of LodDef
 * entries, and each LodDef holds a StorageDef and a list of SurfaceDef entries. Each type has the
 * same three kinds of reader, and all of them fill an instance by dispatching on each key byte:
 * Deserialize reads until the stream ends, DeserializeLengthDelimited first reads a varint byte
 * count, and DeserializeLength takes that count as an argument. Serialize writes fields as a key
 * byte followed by a value. A nested message is first serialized into a scratch MemoryStream so
 * that its length can be written ahead of its bytes. The length-bounded readers compare against
 * Stream.Position, so they need a stream that reports its position.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    /// <summary>
    /// One surface entry of a LodDef. It has four integer fields numbered 1 to 4, all varints, so
    /// their key bytes are 8, 16, 24 and 32, computed as (field &lt;&lt; 3) | wire type 0.
    /// </summary>
    public class SurfaceDef
    {
        /// <summary>
        /// Values for field 1. Only 0 is named, and any number read from the stream is cast to this
        /// enum without a range check.
        /// </summary>
        public enum Format
        {
            UNCOMPRESSED16 = 0,
        }

        /// <summary>
        /// Field 1. Serialize omits it when it is UNCOMPRESSED16, and every reader presets that
        /// value, so an omitted field and an explicit 0 read back the same.
        /// </summary>
        public Format format { get; set; }
        /// <summary>
        /// Field 2. The readers preset it to -1, so a message without field 2 yields -1. Serialize
        /// always writes it: -1 goes out as (ulong)-1, a ten-byte varint, and the int cast on
        /// reading keeps the low 32 bits, which gives -1 again.
        /// </summary>
        public int material_index { get; set; }
        /// <summary>
        /// Field 3. The readers do not reset it, so reading into a reused instance keeps the old
        /// count when the message lacks field 3.
        /// </summary>
        public int indicesCount { get; set; }
        /// <summary>
        /// Field 4. Like indicesCount, it is always written and never reset before reading.
        /// </summary>
        public int lightmap_index { get; set; }

        /// <summary>
        /// Reads fields until the stream reports end of data. The stream should therefore hold only
        /// this one message, or any bytes after it are parsed as further fields.
        /// </summary>
        public static SurfaceDef Deserialize(Stream stream)
        {
            var instance = new SurfaceDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the fields, which is the form LodDef.Serialize writes
        /// for each surface.
        /// </summary>
        public static SurfaceDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SurfaceDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes of fields from the current position, with the caller
        /// supplying the size instead of a prefix.
        /// </summary>
        public static SurfaceDef DeserializeLength(Stream stream, int length)
        {
            var instance = new SurfaceDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream, so the end of the array ends the message. This pairs
        /// with SerializeToBytes.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer)
        {
            var instance = new SurfaceDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills a caller-supplied instance. Fields missing from the buffer keep the instance's
        /// existing values, except format and material_index, which the reader resets.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader. Each pass reads one key byte and matches it against the single-byte keys of
        /// the four known fields, and any other byte goes to the generic key path.
        /// </summary>
        public static SurfaceDef Deserialize(Stream stream, SurfaceDef instance)
        {
            // The defaults are set before the loop so that fields absent from the stream end up at
            // these values rather than at leftovers.
            instance.format = Format.UNCOMPRESSED16;
            instance.material_index = -1;

            while (true)
            {
                // ReadByte returns -1 only at end of stream. Here that is the normal exit and is
                // accepted even between fields.
                int key = stream.ReadByte();
                if (key == -1)
                    break;

                switch (key)
                {
                    // Key 8 is field 1 with wire type 0 (varint).
                    case 8:
                        {
                            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 16:
                        {
                            // The cast truncates the 64-bit varint to 32 bits, which is how a
                            // negative int written as a sign-extended varint comes back negative.
                            instance.material_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 24:
                        {
                            instance.indicesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 32:
                        {
                            instance.lightmap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        // The first byte matched no known key. ReadKey may consume further bytes
                        // of a multi-byte key and splits the result into a field number and a wire
                        // type. A known field sent with another wire type, such as key 9 for field
                        // 1, also lands here and is skipped.
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                // Field number 0 is never valid in the wire format, so it points
                                // to a misaligned or corrupt stream rather than an unknown field.
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                // Skips the value according to its wire type so that later keys
                                // stay aligned. Unknown fields are dropped and are not kept for
                                // writing back.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Same field handling as the unbounded reader, but it stops at a boundary given by a
        /// varint length prefix.
        /// </summary>
        public static SurfaceDef DeserializeLengthDelimited(Stream stream, SurfaceDef instance)
        {
            instance.format = Format.UNCOMPRESSED16;
            instance.material_index = -1;
            // The prefix is read first and then added to the position after it. For example, a
            // prefix of 6 that ends at position 10 gives a limit of 16, and the loop stops once
            // the position reaches 16.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;

            while (true)
            {
                // A position beyond the limit means the last value ran across the message
                // boundary, so the byte count and the content disagree.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                // Inside the bounds, end of stream is an error, because the prefix promised more
                // bytes than the stream holds.
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 8:
                        {
                            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 16:
                        {
                            instance.material_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 24:
                        {
                            instance.indicesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 32:
                        {
                            instance.lightmap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Same as DeserializeLengthDelimited but with the byte count passed in. A length of 0
        /// returns at once with only the defaults applied.
        /// </summary>
        public static SurfaceDef DeserializeLength(Stream stream, int length, SurfaceDef instance)
        {
            instance.format = Format.UNCOMPRESSED16;
            instance.material_index = -1;
            // A negative length puts the limit before the current position, so the first check
            // throws as if the reader had passed the limit.
            long limit = stream.Position + length;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 8:
                        {
                            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 16:
                        {
                            instance.material_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 24:
                        {
                            instance.indicesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 32:
                        {
                            instance.lightmap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes the fields in field-number order with no length prefix of its own. An enclosing
        /// writer adds the prefix when nesting.
        /// </summary>
        public static void Serialize(Stream stream, SurfaceDef instance)
        {
            // The default format is left out, and the readers restore it from their preset.
            if (instance.format != Format.UNCOMPRESSED16)
            {
                stream.WriteByte(8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            }

            // The remaining three fields are written even when they are zero or -1.
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.material_index);
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.indicesCount);
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lightmap_index);
        }

        /// <summary>
        /// Serializes into a MemoryStream and returns its bytes, which Deserialize(byte[]) reads
        /// back.
        /// </summary>
        public static byte[] SerializeToBytes(SurfaceDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// One level of detail: a nested StorageDef, a format, repeated SurfaceDef entries, a float and
    /// three integers, carried as fields 1 to 7.
    /// </summary>
    public class LodDef
    {
        /// <summary>
        /// Values for field 2. Serialize omits UNCOMPRESSED, which is also the value the readers
        /// preset.
        /// </summary>
        public enum Format
        {
            UNCOMPRESSED = 0,
            MD3 = 1,
        }

        /// <summary>
        /// Bit values that match the masks used by the exist_* properties below. The exist field
        /// stores them combined as a plain int.
        /// </summary>
        public enum Exist

        {
            COLORS = 1,
            UV1 = 2,
            UV2 = 4,
            NORMALS = 8,
            TANGENTS = 16,
            LIGHTS = 32,
        }

        /// <summary>
        /// Named values for the topology field. That field is stored as an int, so values outside
        /// this list pass through unchanged.
        /// </summary>
        public enum Topology

        {
            Triangles = 0,
            Points = 1,
            Quads = 2,
            Lines = 3,
            LineStrip = 4,
        }

        /// <summary>
        /// Field 1, length-delimited, key 10. The readers create the object the first time the
        /// field appears and, on later occurrences, pass the existing object to be filled again.
        /// </summary>
        public StorageDef storage { get; set; }
        public LodDef.Format format { get; set; }
        /// <summary>
        /// Field 3, repeated, key 26. Each occurrence adds one SurfaceDef, appended in stream
        /// order.
        /// </summary>
        public List<SurfaceDef> surfaces { get; set; }
        /// <summary>
        /// Field 4, key 37 = (4 &lt;&lt; 3) | 5. It is a fixed 32-bit value, read and written as a
        /// float through BinaryReader and BinaryWriter rather than as a varint.
        /// </summary>
        public float square { get; set; }
        public int verticesCount { get; set; }
        /// <summary>
        /// Bit set of Exist values, for example 9 means COLORS and NORMALS. It is written as field
        /// 6 whatever its value.
        /// </summary>
        public int exist { get; set; }
        /// <summary>
        /// Field 7, whose named values are listed in Topology.
        /// </summary>
        public int topology { get; set; }

        /// <summary>
        /// Each exist_* property tests or changes one bit of exist and leaves the others alone. For
        /// example, with exist at 9, setting exist_uv1 to true gives 11, and then setting
        /// exist_colors to false gives 10.
        /// </summary>
        public bool exist_colors
        {
            get { return (exist & 1) != 0; }
            set { if (value) exist |= 1; else exist &= ~1; }
        }

        public bool exist_uv1
        {
            get { return (exist & 2) != 0; }
            set { if (value) exist |= 2; else exist &= ~2; }
        }

        public bool exist_uv2
        {
            get { return (exist & 4) != 0; }
            set { if (value) exist |= 4; else exist &= ~4; }
        }

        public bool exist_normals
        {
            get { return (exist & 8) != 0; }
            set { if (value) exist |= 8; else exist &= ~8; }
        }

        public bool exist_tangents
        {
            get { return (exist & 16) != 0; }
            set { if (value) exist |= 16; else exist &= ~16; }
        }

        public bool exist_lights
        {
            get { return (exist & 32) != 0; }
            set { if (value) exist |= 32; else exist &= ~32; }
        }

        /// <summary>
        /// Top-level reader that consumes the stream to its end. The nested storage and surfaces
        /// are bounded by their own length prefixes.
        /// </summary>
        public static LodDef Deserialize(Stream stream)
        {
            var instance = new LodDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static LodDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new LodDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LodDef DeserializeLength(Stream stream, int length)
        {
            var instance = new LodDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Array form of the unbounded reader, and the reader for SerializeToBytes output.
        /// </summary>
        public static LodDef Deserialize(byte[] buffer)
        {
            var instance = new LodDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the given instance: surfaces already in its list stay, and new ones are appended
        /// after them.
        /// </summary>
        public static LodDef Deserialize(byte[] buffer, LodDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LodDef Deserialize(Stream stream, LodDef instance)
        {
            // The BinaryReader is used only for the float field. It reads four bytes from the same
            // stream, which advances the position the other reads rely on.
            BinaryReader br = new BinaryReader(stream);
            // Only format is preset. The other scalar fields keep their old values when absent
            // from the stream.
            instance.format = Format.UNCOMPRESSED;

            // An existing list is kept, and only a null list is replaced.
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();

            while (true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    break;

                switch (key)
                {
                    case 10:
                        {
                            // A repeated storage field does not replace the object but is read
                            // into the existing one.
                            if (instance.storage == null)
                                instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                            else
                                StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                            continue;
                        }

                    case 16:
                        {
                            instance.format = (LodDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 26:
                        {
                            // Each occurrence is a separate length-prefixed SurfaceDef, and its
                            // own limit keeps it from reading into the next LodDef field.
                            instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 37:
                        {
                            // Wire type 5 is exactly four bytes with no varint length, which
                            // BinaryReader reads as a float.
                            instance.square = br.ReadSingle();
                            continue;
                        }

                    case 40:
                        {
                            instance.verticesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 48:
                        {
                            // Bits beyond those named in Exist are kept as read.
                            instance.exist = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 56:
                        {
                            instance.topology = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        // Unknown keys are handled as in SurfaceDef: multi-byte keys are parsed,
                        // field 0 is rejected and other fields are skipped by wire type.
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Reader bounded by a varint length prefix. MeshDef uses this form for each lod.
        /// </summary>
        public static LodDef DeserializeLengthDelimited(Stream stream, LodDef instance)
        {
            BinaryReader br = new BinaryReader(stream);
            instance.format = Format.UNCOMPRESSED;
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();

            // The limit is the prefix plus the position just after it. Nested StorageDef and
            // SurfaceDef reads must end inside it, or the check below throws.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                // Reaching the end of the stream before the limit means the prefix overstated the
                // data.
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        {
                            if (instance.storage == null)
                                instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                            else
                                StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                            continue;
                        }

                    case 16:
                        {
                            instance.format = (LodDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 26:
                        {
                            instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 37:
                        {
                            instance.square = br.ReadSingle();
                            continue;
                        }

                    case 40:
                        {
                            instance.verticesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 48:
                        {
                            instance.exist = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 56:
                        {
                            instance.topology = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// The caller supplies the length, and the loop is otherwise the same as in the prefixed
        /// form.
        /// </summary>
        public static LodDef DeserializeLength(Stream stream, int length, LodDef instance)
        {
            BinaryReader br = new BinaryReader(stream);
            instance.format = Format.UNCOMPRESSED;
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();

            // The limit is counted from the current position, so the stream must already sit at
            // the first key byte.
            long limit = stream.Position + length;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        {
                            if (instance.storage == null)
                                instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                            else
                                StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                            continue;
                        }

                    case 16:
                        {
                            instance.format = (LodDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 26:
                        {
                            instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 37:
                        {
                            instance.square = br.ReadSingle();
                            continue;
                        }

                    case 40:
                        {
                            instance.verticesCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 48:
                        {
                            instance.exist = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    case 56:
                        {
                            instance.topology = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes fields 1 to 7 in order with no outer length prefix.
        /// </summary>
        public static void Serialize(Stream stream, LodDef instance)
        {
            // This BinaryWriter shares the stream and is used only for the float field.
            BinaryWriter bw = new BinaryWriter(stream);
            // A null storage is simply left out.
            if (instance.storage != null)
            {
                stream.WriteByte(10);
                // The storage is serialized into a scratch stream first, because its byte count
                // must be written before its bytes.
                using (var ms = new MemoryStream())
                {
                    StorageDef.Serialize(ms, instance.storage);
                    var data = ms.ToArray();
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
                    stream.Write(data, 0, data.Length);
                }
            }

            if (instance.format != Format.UNCOMPRESSED)
            {
                stream.WriteByte(16);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            }

            // A null list writes nothing and reads back as an empty list, not as null.
            if (instance.surfaces != null)
            {
                foreach (var element in instance.surfaces)
                {
                    // The key byte goes out before the scratch serialization, and the length and
                    // body follow it.
                    stream.WriteByte(26);
                    using (var ms = new MemoryStream())
                    {
                        SurfaceDef.Serialize(ms, element);
                        var data = ms.ToArray();
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
                        stream.Write(data, 0, data.Length);
                    }
                }
            }

            // Field 4 is written as key 37 followed by the four float bytes from BinaryWriter.
            stream.WriteByte(37);
            bw.Write(instance.square);
            // The remaining integer fields are always written, even when they are zero.
            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.exist);
            stream.WriteByte(56);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.topology);
        }

        public static byte[] SerializeToBytes(LodDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Root message: repeated LodDef entries as field 1 (key 10) and an integer as field 2 (key
    /// 16).
    /// </summary>
    public class MeshDef
    {
        /// <summary>
        /// Filled in stream order. A reused instance keeps its earlier lods and appends new ones.
        /// </summary>
        public List<LodDef> lods { get; set; }
        /// <summary>
        /// The readers do not reset it, so a reused instance keeps the old value when field 2 is
        /// absent.
        /// </summary>
        public int lightmapsCount { get; set; }

        /// <summary>
        /// Entry point for a whole mesh stream, read until the stream ends.
        /// </summary>
        public static MeshDef Deserialize(Stream stream)
        {
            var instance = new MeshDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static MeshDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MeshDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MeshDef DeserializeLength(Stream stream, int length)
        {
            var instance = new MeshDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Reads a whole mesh from an array, such as the output of SerializeToBytes.
        /// </summary>
        public static MeshDef Deserialize(byte[] buffer)
        {
            var instance = new MeshDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MeshDef Deserialize(byte[] buffer, MeshDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unlike the other two types, this reader presets no scalar fields and only ensures the
        /// list exists.
        /// </summary>
        public static MeshDef Deserialize(Stream stream, MeshDef instance)
        {
            if (instance.lods == null)
                instance.lods = new List<LodDef>();

            while (true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    break;

                switch (key)
                {
                    case 10:
                        {
                            // Each lod is read through its own length prefix, which bounds all of
                            // its nested storage and surfaces.
                            instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 16:
                        {
                            instance.lightmapsCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                // Field 0 is rejected as corruption, and any other unknown field
                                // is skipped.
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        public static MeshDef DeserializeLengthDelimited(Stream stream, MeshDef instance)
        {
            if (instance.lods == null)
                instance.lods = new List<LodDef>();
            // For example, a prefix of 200 that ends at position 5 sets the limit at 205.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                // The prefix promised more bytes than the stream holds.
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        {
                            instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 16:
                        {
                            instance.lightmapsCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        public static MeshDef DeserializeLength(Stream stream, int length, MeshDef instance)
        {
            if (instance.lods == null)
                instance.lods = new List<LodDef>();
            // Length supplied by the caller. The nested lods still carry their own prefixes.
            long limit = stream.Position + length;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int key = stream.ReadByte();
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        {
                            instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 16:
                        {
                            instance.lightmapsCount = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }

                    default:
                        SilentOrbit.ProtocolBuffers.Key keyValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        uint field = keyValue.Field;
                        switch (field)
                        {
                            default:
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
                                continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Each lod is buffered in a scratch stream to learn its length and then written as key 10,
        /// a varint length and the body. Field 2 is always written last.
        /// </summary>
        public static void Serialize(Stream stream, MeshDef instance)
        {
            if (instance.lods != null)
            {
                foreach (var element in instance.lods)
                {
                    stream.WriteByte(10);
                    using (var ms = new MemoryStream())
                    {
                        // The body is written without a prefix, so the length written next is the
                        // whole message size that the reader will read as its limit.
                        LodDef.Serialize(ms, element);
                        var data = ms.ToArray();
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
                        stream.Write(data, 0, data.Length);
                    }
                }
            }

            stream.WriteByte(16);
            // A negative count would be written as a ten-byte varint and would come back negative
            // after the int cast.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lightmapsCount);
        }

        /// <summary>
        /// Serializes the whole mesh into an array that Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(MeshDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Reads and writes a mesh description in the protocol buffer wire format. It holds an id, repeated
 * surface definitions, an optional storage block, enum and integer settings, a source file name
 * and repeated cylindric surfaces. Each public reader calls PrepareForRead, then either loops to
 * the end of the stream or computes an absolute end offset for ReadToLimit. Both loops pass key
 * bytes to ReadField, which delegates nested messages to their own length-delimited readers and
 * leaves unmatched keys to SkipUnknownField. Serialize emits fields in field-number order,
 * buffering each nested message to learn its length first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace vimexp
{

    public class MeshDesc
    {
        /// <summary>
        /// Members are numbered by position, so Triangles is 0 and LineStrip is 4, and NumTopos is
        /// 5, one past the last topology. The aliases reuse those numbers (Trilist 0, PointCloud 1,
        /// OpenSpace 3), and only the number crosses the wire.
        /// </summary>
        public enum TopologyType
        {
            Triangles,
            Points,
            Quads,
            Lines,
            LineStrip,
            NumTopos,
            // the Revit plug-in's names
            Trilist = Triangles,
            PointCloud = Points,
            OpenSpace = Lines,
        }

        /// <summary>
        /// Stored as its position, from Recap 0 to Ext 4. Recap is the default applied before
        /// reading.
        /// </summary>
        public enum PointCloudSource
        {
            Recap,
            Faro,
            Las,
            UseSourceAndVoxels,
            Ext
        }

        public Guid id;

        public List<SurfaceDef> surfaces { get; set; }

        public StorageDef storage { get; set; }

        public TopologyType topology { get; set; }

        public string sourceFile { get; set; }

        //The part it came from
        public int partIndex { get; set; }

        // What point cloud source this mesh came from
        public PointCloudSource pointCloudSource { get; set; }

        // What the starting material index is for all rendering
        public int start_material_index { get; set; }

        // For mesh walls curved (right now structural)
        public List<CylindricSurface> cylindricSurfaces { get; set;  }

        // This is the max vertices a mesh can have before it's broken up
        public enum Settings
        {
            MaxPoints = 64000
        }

        public static MeshDesc Deserialize(Stream stream)
        {
            var result = new MeshDesc();
            Deserialize(stream, result);
            return result;
        }

        public static MeshDesc DeserializeLengthDelimited(Stream stream)
        {
            var result = new MeshDesc();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        public static MeshDesc DeserializeLength(Stream stream, int length)
        {
            var result = new MeshDesc();
            DeserializeLength(stream, length, result);
            return result;
        }

        public static MeshDesc Deserialize(byte[] buffer)
        {
            var result = new MeshDesc();
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, result);
            }
            return result;
        }

        public static MeshDesc Deserialize(byte[] buffer, MeshDesc instance)
        {
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, instance);
            }
            return instance;
        }

        public static MeshDesc Deserialize(Stream stream, MeshDesc instance)
        {
            // Reading into an existing instance appends rather than replaces: lists that are
            // already present are kept, so repeated fields 2 and 9 add to their earlier entries.
            // Topology and pointCloudSource are reset.
            PrepareForRead(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        public static MeshDesc DeserializeLengthDelimited(Stream stream, MeshDesc instance)
        {
            PrepareForRead(instance);
            // The limit is the varint byte count plus the position after the prefix. For example,
            // a count of 120 with Position 3 ends at 123.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadToLimit(stream, limit, instance);
        }

        public static MeshDesc DeserializeLength(Stream stream, int length, MeshDesc instance)
        {
            PrepareForRead(instance);
            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, instance);
        }

        /// <summary>
        /// Creates the repeated-field lists only when they are null, so ReadField can Add without
        /// checks. It sets both enums to 0, so a record lacking field 4 or 7 reads as Triangles and
        /// Recap.
        /// </summary>
        private static void PrepareForRead(MeshDesc instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();
            instance.topology = TopologyType.Triangles;
            instance.pointCloudSource = PointCloudSource.Recap;
            if (instance.cylindricSurfaces == null)
                instance.cylindricSurfaces = new List<CylindricSurface>();
        }

        private static MeshDesc ReadToLimit(Stream stream, long limit, MeshDesc instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        /// <summary>
        /// Keys are (field &lt;&lt; 3) | wire type. 10, 18, 26, 42 and 74 are fields 1, 2, 3, 5 and
        /// 9 as length-delimited data, and 32, 48, 56 and 64 are fields 4, 6, 7 and 8 as varints;
        /// for example, (6 &lt;&lt; 3) | 0 = 48.
        /// </summary>
        private static bool ReadField(Stream stream, int keyByte, MeshDesc instance)
        {
            switch (keyByte)
            {
                case 10:
                    Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    return true;
                case 18:
                    instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                    return true;
                case 26:
                    // A second field 3 does not replace the storage: it is read into the existing
                    // object, so its values are merged over the first.
                    if (instance.storage == null)
                        instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                    else
                        StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    return true;
                case 32:
                    // The varint is truncated to int and cast without a range check, so an
                    // out-of-range number still becomes a TopologyType value with no named member.
                    instance.topology = (TopologyType)(int)ProtocolParser.ReadUInt64(stream);
                    return true;
                case 42:
                    instance.sourceFile = ProtocolParser.ReadString(stream);
                    return true;
                case 48:
                    // Truncating to int undoes the sign extension applied by Serialize. For
                    // example, partIndex -1 is written as the ten-byte varint of
                    // 0xFFFFFFFFFFFFFFFF and reads back as -1.
                    instance.partIndex = (int)ProtocolParser.ReadUInt64(stream);
                    return true;
                case 56:
                    instance.pointCloudSource = (PointCloudSource)(int)ProtocolParser.ReadUInt64(stream);
                    return true;
                case 64:
                    instance.start_material_index = (int)ProtocolParser.ReadUInt64(stream);
                    return true;
                case 74:
                    instance.cylindricSurfaces.Add(CylindricSurface.DeserializeLengthDelimited(stream));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Consumes an unrecognized field, including any remaining key bytes and its value, and
        /// throws IOException on field number 0.
        /// </summary>
        private static void SkipUnknownField(Stream stream, int keyByte)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0u)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        /// <summary>
        /// Writes no outer length prefix, so data meant for DeserializeLengthDelimited needs the
        /// prefix added around it.
        /// </summary>
        public static void Serialize(Stream stream, MeshDesc instance)
        {
            stream.WriteByte(10);
            using (var idBuffer = new MemoryStream())
            {
                Guid.Serialize(idBuffer, instance.id);
                uint idLength = (uint)idBuffer.Length;
                ProtocolParser.WriteUInt32(stream, idLength);
                stream.Write(idBuffer.GetBuffer(), 0, (int)idLength);
            }
            // Each surface is buffered on its own because its length must precede it. A null list
            // writes nothing and reads back as an empty list.
            if (instance.surfaces != null)
            {
                foreach (SurfaceDef surface in instance.surfaces)
                {
                    stream.WriteByte(18);
                    using (var surfaceBuffer = new MemoryStream())
                    {
                        SurfaceDef.Serialize(surfaceBuffer, surface);
                        uint surfaceLength = (uint)surfaceBuffer.Length;
                        ProtocolParser.WriteUInt32(stream, surfaceLength);
                        stream.Write(surfaceBuffer.GetBuffer(), 0, (int)surfaceLength);
                    }
                }
            }
            if (instance.storage != null)
            {
                stream.WriteByte(26);
                using (var storageBuffer = new MemoryStream())
                {
                    StorageDef.Serialize(storageBuffer, instance.storage);
                    uint storageLength = (uint)storageBuffer.Length;
                    ProtocolParser.WriteUInt32(stream, storageLength);
                    stream.Write(storageBuffer.GetBuffer(), 0, (int)storageLength);
                }
            }
            // Topology, partIndex, pointCloudSource and start_material_index are always written,
            // even when 0.
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.topology);
            if (instance.sourceFile != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sourceFile));
            }
            stream.WriteByte(48);
            // Casting a negative int to ulong sign-extends it, which is why ReadField casts back
            // through int.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.partIndex);
            stream.WriteByte(56);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.pointCloudSource);
            stream.WriteByte(64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.start_material_index);
            // Written after the scalar fields as field 9. Reading appends these in stream order.
            if (instance.cylindricSurfaces != null)
            {
                foreach (CylindricSurface cylinder in instance.cylindricSurfaces)
                {
                    stream.WriteByte(74);
                    using (var cylinderBuffer = new MemoryStream())
                    {
                        CylindricSurface.Serialize(cylinderBuffer, cylinder);
                        uint cylinderLength = (uint)cylinderBuffer.Length;
                        ProtocolParser.WriteUInt32(stream, cylinderLength);
                        stream.Write(cylinderBuffer.GetBuffer(), 0, (int)cylinderLength);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(MeshDesc instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

    }


}

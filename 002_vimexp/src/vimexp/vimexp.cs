/*
 * Defines protocol-buffer message types for a 3D double vector, a location built from rotation,
 * position and scale, a surface face range and a 128-bit identifier, each with its own readers and
 * writers over a Stream. Every type follows the same pattern: the convenience Deserialize
 * overloads create an instance and hand it to a stream reader. That reader loops over key bytes,
 * fills known fields and skips unknown ones through ProtocolParser, and Serialize writes tags and
 * values in field order. The three reading modes differ only in where they stop: at end of stream,
 * at a length prefix read from the stream, or at a length the caller gives. Location embeds
 * SVector3d and other messages as length-delimited fields, so its readers call the LengthDelimited
 * readers of those types on the same stream.
 */
using System;
using System.Linq;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    /// <summary>
    /// Holds three doubles that travel on the wire as protobuf fields 1, 2 and 3 with wire type 1
    /// (fixed 64-bit), which is why their tag bytes are 9, 17 and 25.
    /// </summary>
    public class SVector3d
        {
        public double[] ToArray() {
            // Returns a new array in x, y, z order, so index 0 is x; changing the array does not
            // change the vector.
            return new double[] {x,y,z};
        }

        /// <summary>
        /// Treats a null operand as absent rather than as zero. Null plus null gives null, and a
        /// single null operand yields a fresh copy of the other, so the result never aliases an
        /// input. Example: (1,2,3) + (4,5,6) gives (5,7,9).
        /// </summary>
        public static SVector3d operator+(SVector3d a, SVector3d b) {
            if(a == null) {
                if(b != null)
                    return new SVector3d {x=b.x, y=b.y, z=b.z};
                return null;
            }
            if(b == null)
                return new SVector3d { x = a.x, y = a.y, z = a.z };
            return new SVector3d{x=a.x + b.x, y=a.y + b.y, z=a.z + b.z};
        }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        /// <summary>
        /// Reads fields until the stream reports end of data, so the stream must hold exactly this
        /// one message; any bytes after it would be read as more fields of this vector.
        /// </summary>
        public static SVector3d Deserialize(Stream stream)
        {
            SVector3d instance = new SVector3d();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a length prefix before the fields; this is the form Location uses for its
        /// embedded position.
        /// </summary>
        public static SVector3d DeserializeLengthDelimited(Stream stream)
        {
            SVector3d instance = new SVector3d();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position, with the caller supplying the
        /// length instead of a prefix.
        /// </summary>
        public static SVector3d DeserializeLength(Stream stream, int length)
        {
            SVector3d instance = new SVector3d();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SVector3d Deserialize(byte[] buffer)
        {
            SVector3d instance = new SVector3d();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills a caller-given instance, so fields absent from the buffer keep their previous
        /// values.
        /// </summary>
        public static SVector3d Deserialize(byte[] buffer, SVector3d instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads one key byte at a time and dispatches on it. The known keys each fit in one byte,
        /// while longer or unknown keys fall to the default branch, where ProtocolParser finishes
        /// decoding the key and skips its value.
        /// </summary>
        public static SVector3d Deserialize(Stream stream, SVector3d instance)
        {
            // The reader is not disposed, since disposing a BinaryReader also closes the stream it
            // wraps, and that stream belongs to the caller.
            var binaryReader = new BinaryReader(stream);
            while(true)
            {
                int keyByte = stream.ReadByte();
                // End of stream here is the normal end of the message, not an error.
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 never occurs in protobuf, so it signals a corrupt or
                        // misaligned stream rather than an unknown field to skip.
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    // Key 9 is field 1 with wire type 1; BinaryReader reads the 8-byte
                    // little-endian double that this wire type carries.
                    case 9:
                        instance.x = binaryReader.ReadDouble();
                        continue;
                    case 17:
                        instance.y = binaryReader.ReadDouble();
                        continue;
                    case 25:
                        instance.z = binaryReader.ReadDouble();
                        continue;
                }
            }

            return instance;
        }
        
        public static SVector3d DeserializeLengthDelimited(Stream stream, SVector3d instance)
        {
            var binaryReader = new BinaryReader(stream);
            // The prefix counts only the bytes after itself, so adding Position after reading it
            // gives the absolute end offset. For example, a one-byte prefix of 27 at offset 100
            // leaves Position at 101, giving a limit of 128. This needs a stream whose Position
            // can be read.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Landing exactly on the limit ends the message. Passing it means a field ran
                // across the boundary, and that is reported instead of silently consuming the next
                // message.
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                // Unlike the unbounded reader, running out of data before the limit is an error,
                // because the prefix promised more bytes.
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 9:
                        instance.x = binaryReader.ReadDouble();
                        continue;
                    case 17:
                        instance.y = binaryReader.ReadDouble();
                        continue;
                    case 25:
                        instance.z = binaryReader.ReadDouble();
                        continue;
                }
            }

            return instance;
        }
        
        public static SVector3d DeserializeLength(Stream stream, int length, SVector3d instance)
        {
            var binaryReader = new BinaryReader(stream);
            // Uses the same bounded loop as the length-delimited reader; with a length of 0 the
            // loop stops at once and leaves the instance unchanged.
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 9:
                        instance.x = binaryReader.ReadDouble();
                        continue;
                    case 17:
                        instance.y = binaryReader.ReadDouble();
                        continue;
                    case 25:
                        instance.z = binaryReader.ReadDouble();
                        continue;
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Always writes all three fields, zeros included, each as a tag byte plus 8 little-endian
        /// bytes, so the output is always 27 bytes. The tags match the keys the readers switch on.
        /// A null instance throws NullReferenceException.
        /// </summary>
        public static void Serialize(Stream stream, SVector3d instance)
        {
            var binaryWriter = new BinaryWriter(stream);
            stream.WriteByte(0x9);
            binaryWriter.Write(instance.x);
            stream.WriteByte(0x11);
            binaryWriter.Write(instance.y);
            stream.WriteByte(0x19);
            binaryWriter.Write(instance.z);
        }
        
        public static byte[] SerializeToBytes(SVector3d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }

    /// <summary>
    /// Combines an optional older rotation, a position, a scale and a rotation, carried as embedded
    /// messages in fields 1 to 4 with wire type 2, hence tags 10, 18, 26 and 34. A null member
    /// means the field is absent.
    /// </summary>
    public class Location
        {
        public Location(){}
        /// <summary>
        /// Copies through a serialize and deserialize round trip. Because the new object's members
        /// start null, the readers allocate fresh nested objects, so the copy shares no nested
        /// object with the source. other must not be null, because Serialize reads its members.
        /// </summary>
        public Location(Location other)
        {
            // Deep copy!
            var b = Location.SerializeToBytes(other);
            Location.Deserialize(b, this);
        }
        public SMatrix3x3 rotationDeprecated { get; set; }
        public SVector3d position { get; set; }
        public SVector3 scale { get; set; }
        public Matrix3x3d rotation { get; set; }
        public static Location Deserialize(Stream stream)
        {
            Location instance = new Location();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static Location DeserializeLengthDelimited(Stream stream)
        {
            Location instance = new Location();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static Location DeserializeLength(Stream stream, int length)
        {
            Location instance = new Location();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static Location Deserialize(byte[] buffer)
        {
            Location instance = new Location();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
            return instance;
        }
        
        public static Location Deserialize(byte[] buffer, Location instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Sends each tag to the nested type's length-delimited reader; an embedded message carries
        /// its own length prefix, which the nested reader consumes before reading its fields.
        /// </summary>
        public static Location Deserialize(Stream stream, Location instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 10:
                        // If the member already exists, the new bytes are merged into it: fields
                        // present in the stream overwrite, and the others keep their values. A
                        // repeated field in the stream therefore updates one object instead of
                        // replacing it.
                        if(instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if(instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    case 26:
                        if(instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if(instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                }
            }

            return instance;
        }
        
        public static Location DeserializeLengthDelimited(Stream stream, Location instance)
        {
            // Nested readers advance this same stream, so after each embedded message Position
            // must still be at or before this limit; an embedded length that runs past the outer
            // limit trips the check below.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 10:
                        if(instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if(instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    case 26:
                        if(instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if(instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                }
            }

            return instance;
        }
        
        public static Location DeserializeLength(Stream stream, int length, Location instance)
        {
            // Serves an outer reader that already knows the byte count of this Location.
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 10:
                        if(instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if(instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    case 26:
                        if(instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if(instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Writes only non-null members, in field order 1 to 4, each as tag, length, then body.
        /// Each body is first written to a scratch MemoryStream, because its length must be known
        /// before the prefix can be written.
        /// </summary>
        public static void Serialize(Stream stream, Location instance)
        {
            if(instance.rotationDeprecated != null)
            {
                stream.WriteByte(0xa);
                using (var ms = new MemoryStream())
                {
                    SMatrix3x3.Serialize(ms, instance.rotationDeprecated);
                    // Length is taken from ms.Length because GetBuffer returns the whole internal
                    // buffer, which is usually larger than the bytes written; copying only length
                    // bytes leaves out that unused tail.
                    var length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.position != null)
            {
                stream.WriteByte(0x12);
                using (var ms = new MemoryStream())
                {
                    SVector3d.Serialize(ms, instance.position);
                    var length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.scale != null)
            {
                stream.WriteByte(0x1a);
                using (var ms = new MemoryStream())
                {
                    SVector3.Serialize(ms, instance.scale);
                    var length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.rotation != null)
            {
                stream.WriteByte(0x22);
                using (var ms = new MemoryStream())
                {
                    Matrix3x3d.Serialize(ms, instance.rotation);
                    var length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
        }
        
        /// <summary>
        /// An instance whose members are all null serializes to an empty array, and reading that
        /// array back gives a Location whose members are all null.
        /// </summary>
        public static byte[] SerializeToBytes(Location instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }

    /// <summary>
    /// Describes a run of faces by first index and count plus a surface kind, as varint fields 1, 2
    /// and 3 (tags 8, 16 and 24). The public fields declared after type are never read or written
    /// by these serializers, so a round trip into a new object loses them.
    /// </summary>
    public class SurfaceDef
        {
        public int first_face { get; set; }
        public int face_count { get; set; }
        public SurfaceDef.SurfaceType type { get; set; }
        public int meshType;
        public MeshDesc.TopologyType topology;
        public int startPointIndex;
        public int numPoints;
        public int numColors;

        /// <summary>
        /// Cylindric is a second name for value 1, so both names compare equal and put the same
        /// number on the wire.
        /// </summary>
        public enum SurfaceType
        {
            ST_Regular = 0,
            ST_Cylindic = 1,
            Cylindric = ST_Cylindic
        }

        public static SurfaceDef Deserialize(Stream stream)
        {
            SurfaceDef instance = new SurfaceDef();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SurfaceDef DeserializeLengthDelimited(Stream stream)
        {
            SurfaceDef instance = new SurfaceDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SurfaceDef DeserializeLength(Stream stream, int length)
        {
            SurfaceDef instance = new SurfaceDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SurfaceDef Deserialize(byte[] buffer)
        {
            SurfaceDef instance = new SurfaceDef();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
            return instance;
        }
        
        public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SurfaceDef Deserialize(Stream stream, SurfaceDef instance)
        {
            // type is reset before reading, so a missing field 3 means ST_Regular even when an
            // existing instance is reused. first_face and face_count are not reset and keep their
            // old values if absent; the other two readers behave the same way.
            instance.type = SurfaceType.ST_Regular;
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 8:
                        // The varint is read as 64 bits and cast to int. In an unchecked context
                        // this keeps the low 32 bits, so a value written from -1 comes back as -1.
                        instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        // The number is not checked against the defined members, so an unknown
                        // value such as 5 is stored as is.
                        instance.type = (SurfaceType) ProtocolParser.ReadUInt64(stream);
                        continue;
                }
            }

            return instance;
        }
        
        public static SurfaceDef DeserializeLengthDelimited(Stream stream, SurfaceDef instance)
        {
            instance.type = SurfaceType.ST_Regular;
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 8:
                        instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.type = (SurfaceType) ProtocolParser.ReadUInt64(stream);
                        continue;
                }
            }

            return instance;
        }
        
        public static SurfaceDef DeserializeLength(Stream stream, int length, SurfaceDef instance)
        {
            instance.type = SurfaceType.ST_Regular;
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 8:
                        instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.type = (SurfaceType) ProtocolParser.ReadUInt64(stream);
                        continue;
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Writes all three fields every time, zeros included. Negative ints are cast to ulong
        /// first, so -1 becomes 0xFFFFFFFFFFFFFFFF and takes ten varint bytes.
        /// </summary>
        public static void Serialize(Stream stream, SurfaceDef instance)
        {
            stream.WriteByte(0x8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.first_face);
            stream.WriteByte(0x10);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.face_count);
            stream.WriteByte(0x18);
            ProtocolParser.WriteUInt64(stream, (ulong) instance.type);
        }
        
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
    /// Stores a 128-bit identifier as two 64-bit halves: lo holds bytes 0 to 7 and hi holds bytes 8
    /// to 15 of the System.Guid byte layout, with equality decided by both halves. Being a struct,
    /// it is copied on assignment, which is why the stream readers take it by ref.
    /// </summary>
    public struct Guid : IEquatable<Guid>
    {
        /// <summary>
        /// Both halves are zero, the state IsEmpty tests for and the state any default value of
        /// this struct has.
        /// </summary>
        public static readonly Guid Empty = new Guid();
        static Random rand = new Random();
        
        
        public ulong lo { get; set; }
        public ulong hi { get; set; }

        /// <summary>
        /// Count conversions from System.Guid through the implicit operator and to System.Guid
        /// through ToGuid, and are shared by all values. NewGuid builds from bytes directly, so it
        /// does not add to num_converts.
        /// </summary>
        public static int num_converts = 0;
        public static int num_converts_to = 0;

        /// <summary>
        /// hi defaults to 0, so new Guid(5) has lo 5 and hi 0.
        /// </summary>
        public Guid(ulong lo, ulong hi=0) : this()
        {
            this.hi = hi;
            this.lo = lo;
        }

        /// <summary>
        /// BitConverter reads in the platform's byte order, while ToByteArray always writes the
        /// least significant byte first, so bytes and halves round-trip on little-endian platforms.
        /// The array needs at least 16 bytes or BitConverter throws; bytes past the sixteenth are
        /// ignored.
        /// </summary>
        public Guid(byte[] bytes) : this()
        {
            hi = BitConverter.ToUInt64(bytes, 8);
            lo =  BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// Writes each half least significant byte first, lo into bytes 0 to 7 and hi into bytes 8
        /// to 15. For example, a lo of 0x0102 puts 0x02 at index 0 and 0x01 at index 1.
        /// </summary>
        public byte[] ToByteArray()
        {
            var buf = new byte[16];
            var v = hi;
            for (int i = 8; i < 16; ++i)
            {
                buf[i] = (byte)v;
                v >>= 8;
            }
            v = lo;
            for (int i = 0; i < 8; ++i)
            {
                buf[i] = (byte)v;
                v >>= 8;
            }

            return buf;
        }

        /// <summary>
        /// Takes 16 random bytes from System.Guid and splits them into halves without going through
        /// the counted conversion operator.
        /// </summary>
        public static Guid NewGuid()
        {
            return new Guid(System.Guid.NewGuid().ToByteArray());
        }
        
        /// <summary>
        /// Converting back with ToGuid yields an equal System.Guid, because both directions use
        /// System.Guid's own byte layout.
        /// </summary>
        public static implicit operator Guid(System.Guid data)
        {
            // One day we will get rid of the need for this conversion operator...
            num_converts++;
            return new Guid(data.ToByteArray());
        }

        public static bool operator ==(Guid a, Guid b)
        {
            return a.lo == b.lo && a.hi == b.hi;
        }

        public static bool operator !=(Guid a, Guid b)
        {
            return a.lo != b.lo || a.hi != b.hi;
        }

        /// <summary>
        /// Returns the System.Guid text form, so the string matches the System.Guid this value came
        /// from; each call also counts as a ToGuid conversion.
        /// </summary>
        public override string ToString()
        {
            return ToGuid().ToString();
        }

        public bool IsEmpty()
        {
            return lo == 0 && hi == 0;
        }

        public bool Equals(Guid other)
        {
            return other == this;
        }


        /// <summary>
        /// Only a boxed value of this struct matches. A boxed System.Guid with the same bytes
        /// returns false, because the implicit conversion does not apply to an object argument.
        /// </summary>
        public override bool Equals(Object other)
        {

            if(other is Guid)
            {
                var g = (Guid) other;
                return Equals(g);
            }

            return false;
        }

        /// <summary>
        /// Combines both halves by multiplying by 31 at each step. unchecked lets the
        /// multiplications wrap instead of throwing, and equal values always hash equally because
        /// == compares the same two halves.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked {
                int hash = 23;
                hash = hash * 31 + hi.GetHashCode();
                hash = hash * 31 + lo.GetHashCode();
                return hash;
            }
        }

        public System.Guid ToGuid()
        {
            num_converts_to++;
            return new System.Guid(ToByteArray());
        }

        /// <summary>
        /// Starts from an all-zero value, so a half absent from the stream stays 0.
        /// </summary>
        public static Guid Deserialize(Stream stream)
        {
            Guid instance = new Guid();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static Guid DeserializeLengthDelimited(Stream stream)
        {
            Guid instance = new Guid();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static Guid DeserializeLength(Stream stream, int length)
        {
            Guid instance = new Guid();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static Guid Deserialize(byte[] buffer)
        {
            Guid instance = new Guid();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Also returns the filled value, which equals what was written into instance.
        /// </summary>
        public static Guid Deserialize(byte[] buffer, ref Guid instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// The instance is passed by ref so that the fields set here land in the caller's variable
        /// and not in a copy. Keys 9 and 17 are fields 1 and 2 with wire type 1, read as 8-byte
        /// little-endian unsigned values.
        /// </summary>
        public static Guid Deserialize(Stream stream, ref Guid instance)
        {
            var binaryReader = new BinaryReader(stream);
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 9:
                        instance.lo = binaryReader.ReadUInt64();
                        continue;
                    case 17:
                        instance.hi = binaryReader.ReadUInt64();
                        continue;
                }
            }

            return instance;
        }
        
        public static Guid DeserializeLengthDelimited(Stream stream, ref Guid instance)
        {
            var binaryReader = new BinaryReader(stream);
            // Bounded reading works as in the other types: the prefix is added to the position
            // after it to get the end offset.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 9:
                        instance.lo = binaryReader.ReadUInt64();
                        continue;
                    case 17:
                        instance.hi = binaryReader.ReadUInt64();
                        continue;
                }
            }

            return instance;
        }
        
        public static Guid DeserializeLength(Stream stream, int length, ref Guid instance)
        {
            var binaryReader = new BinaryReader(stream);
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                else if(stream.Position == limit)
                    break;
                
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    case 9:
                        instance.lo = binaryReader.ReadUInt64();
                        continue;
                    case 17:
                        instance.hi = binaryReader.ReadUInt64();
                        continue;
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Always writes both halves, so the output is 18 bytes; an Empty value still writes two
        /// zero halves.
        /// </summary>
        public static void Serialize(Stream stream, Guid instance)
        {
            var binaryWriter = new BinaryWriter(stream);
            stream.WriteByte(0x9);
            binaryWriter.Write(instance.lo);
            stream.WriteByte(0x11);
            binaryWriter.Write(instance.hi);
        }
        
        public static byte[] SerializeToBytes(Guid instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
}

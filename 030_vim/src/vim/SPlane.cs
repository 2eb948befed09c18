/*
 * Reads and writes a plane record in the protocol buffer wire format. The record holds a normal
 * vector (field 1) and a float distance (field 2), plus a second normal (field 3) and a double
 * distance (field 4) under the Bind names. Every deserialize entry point creates or takes an
 * instance and ends in one of three loops that differ only in where they stop: at the end of the
 * stream, at a varint length prefix, or at a caller-given length. Vector fields go through
 * Vector3Serializer, and Serialize writes all four fields back in field order.
 */
using System;

namespace vim
{
    public class SPlane
    {
        public System.Single dist {get;set;}

        /// <summary>
        /// normal and normalBind are plain fields rather than properties because the deserializers
        /// pass them by ref to Vector3Serializer, which C# allows for fields but not for
        /// properties.
        /// </summary>
        public Vector3 normal;
        public Vector3 normalBind;

        /// <summary>
        /// Carried on the wire as a fixed 64-bit value under key 33, unlike dist, which is fixed
        /// 32-bit under key 21.
        /// </summary>
        public System.Double distBind { get; set; }

        /// <summary>
        /// Reads until the stream reports its end, so the stream must hold nothing after this
        /// message.
        /// </summary>
        public static SPlane Deserialize(System.IO.Stream stream)
        {
            var instance = new SPlane();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message, as a nested field is written, and leaves
        /// the stream positioned just after it.
        /// </summary>
        public static SPlane DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SPlane();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited form, but the byte count comes from the caller instead of
        /// the stream.
        /// </summary>
        public static SPlane DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SPlane();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SPlane Deserialize(byte[] buffer)
        {
            var instance = new SPlane();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields missing from the buffer keep whatever values the given instance already had.
        /// </summary>
        public static SPlane Deserialize(byte[] buffer, SPlane instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Each turn reads one key byte, (field &lt;&lt; 3) | wire type. Keys for fields 1 to 4 fit
        /// in one byte and are matched directly. For example, 21 is field 2 with wire type 5, four
        /// little-endian bytes, which BinaryReader.ReadSingle reads.
        /// </summary>
        public static SPlane Deserialize(System.IO.Stream stream, SPlane instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            while (true)
            {
                int rb = stream.ReadByte();
                // In this unbounded form, running out of bytes is the normal way the message ends.
                if (rb == -1)
                    break;
                switch (rb)
                {
                    case 10:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
                        continue;
                    case 21:
                        instance.dist = br.ReadSingle();
                        continue;
                    case 26:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normalBind);
                        continue;
                    // 33 is field 4 with wire type 1, eight little-endian bytes read as a double.
                    case 33:
                        instance.distBind = br.ReadDouble();
                        continue;
                    default:
                        // Any other byte starts a key that ReadKey decodes fully, which may take
                        // more bytes for larger field numbers. SkipKey then skips its value by
                        // wire type, so unknown fields are passed over instead of failing.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        // Field number 0 never occurs in valid protobuf data, so it is taken as a
                        // sign that reading has lost alignment with the stream.
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SPlane DeserializeLengthDelimited(System.IO.Stream stream, SPlane instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // The prefix gives the body length, and adding the current position turns it into an
            // absolute end offset, so the stream must support Position. Example: a prefix of 10
            // with Position then at 5 gives limit 15.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Going past it means a value
                // overran the declared length, which is reported rather than reading on into the
                // next message.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int rb = stream.ReadByte();
                // Ending before the limit is an error here, since the prefix promised more bytes.
                if (rb == -1)
                    throw new System.IO.EndOfStreamException();

                switch (rb)
                {
                    case 10:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
                        continue;
                    case 21:
                        instance.dist = br.ReadSingle();
                        continue;
                    case 26:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normalBind);
                        continue;
                    case 33:
                        instance.distBind = br.ReadDouble();
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SPlane DeserializeLength(System.IO.Stream stream, int length, SPlane instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // The caller's length is relative to where the stream is now.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int rb = stream.ReadByte();
                if (rb == -1)
                    throw new System.IO.EndOfStreamException();

                switch (rb)
                {
                    case 10:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
                        continue;
                    case 21:
                        instance.dist = br.ReadSingle();
                        continue;
                    case 26:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normalBind);
                        continue;
                    case 33:
                        instance.distBind = br.ReadDouble();
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        /// <summary>
        /// Writes all four fields every time, with no omission of default values. A nested vector
        /// must be preceded by its byte length, which is only known after it is written, so each
        /// one is first serialized into a temporary MemoryStream.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, vim.SPlane instance)
        {
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
            stream.WriteByte(10);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3Serializer.Serialize(ms, instance.normal);
                uint normal_size = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, normal_size);
                // GetBuffer returns the backing array, which can be longer than the data written,
                // so only normal_size bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int)normal_size);
            }
            stream.WriteByte(21);
            // BinaryWriter writes the float as four little-endian bytes, matching wire type 5 of
            // key 21.
            bw.Write(instance.dist);
            stream.WriteByte(26);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3Serializer.Serialize(ms, instance.normalBind);
                uint normalBind_size = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, normalBind_size);
                stream.Write(ms.GetBuffer(), 0, (int)normalBind_size);
            }
            stream.WriteByte(33);
            bw.Write(instance.distBind);
        }

        /// <summary>
        /// Returns a new array holding exactly the serialized bytes.
        /// </summary>
        public static byte[] SerializeToBytes(vim.SPlane instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads and writes the same storage as dist.
        /// </summary>
        public float Dist
        {
            get { return dist; }
            set { dist = value; }
        }

        /// <summary>
        /// Exposes the normal field, which stays a field so it can be passed by ref during
        /// deserialization.
        /// </summary>
        public Vector3 Normal
        {
            get { return normal; }
            set { normal = value; }
        }
    }
}

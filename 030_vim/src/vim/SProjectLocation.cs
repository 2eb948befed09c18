/*
 * Reads and writes four double values (EastWest, NorthSouth, Angle and Elevation) as protobuf
 * fixed 64-bit fields 1 to 4. A BinaryReader or BinaryWriter over the same stream handles the
 * eight-byte values, while key bytes go through the stream directly, so both share one position.
 * Each deserialize path dispatches on a single key byte and skips unknown fields. The three read
 * loops differ only in whether they stop at end of stream, at a varint length prefix, or at a
 * length the caller gives. Serialize always writes all four fields.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class SProjectLocation
    {
        /// <summary>
        /// All four doubles default to 0 and stay 0 when their field is absent from the input.
        /// </summary>
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Angle { get; set; }
        public double Elevation { get; set; }
        public static SProjectLocation Deserialize(Stream stream)
        {
            var instance = new SProjectLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectLocation Deserialize(byte[] buffer)
        {
            var instance = new SProjectLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields present in the buffer overwrite the instance, and missing fields keep their
        /// values.
        /// </summary>
        public static SProjectLocation Deserialize(byte[] buffer, SProjectLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SProjectLocation Deserialize(Stream stream, SProjectLocation instance)
        {
            // ReadDouble takes eight bytes from the same stream that ReadByte reads keys from, so
            // keys and values are consumed in order. br is not disposed; disposing a BinaryReader
            // closes its stream, which the caller still holds.
            var br = new BinaryReader(stream);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Keys 9, 17, 25 and 33 are fields 1 to 4 with wire type 1, a fixed 64-bit value.
                // For example, 17 = (2<<3)|1.
                switch (keyByte)
                {
                    case 9:
                    {
                        // BinaryReader reads the eight bytes little-endian, matching protobuf's
                        // byte order for fixed 64-bit values.
                        instance.EastWest = br.ReadDouble();
                        break;
                    }
                    case 17:
                    {
                        instance.NorthSouth = br.ReadDouble();
                        break;
                    }
                    case 25:
                    {
                        instance.Angle = br.ReadDouble();
                        break;
                    }
                    case 33:
                    {
                        instance.Elevation = br.ReadDouble();
                        break;
                    }
                    default:
                    {
                        // Any other key, including one of these fields sent with a different wire
                        // type, is decoded and its value skipped.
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

        public static SProjectLocation DeserializeLengthDelimited(Stream stream, SProjectLocation instance)
        {
            var br = new BinaryReader(stream);
            // The prefix is read before Position is taken, so limit counts from the first field
            // byte. A full record is 36 bytes, so prefix 36 read ending at position 1 gives limit
            // 37.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                // Each field is nine bytes, so a short length lets a double cross limit. For
                // example, with length 30 the fourth field starts at byte 27 and ends at 36, past
                // limit, and the next pass throws here.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
#pragma warning disable RCS1077
                int keyByte = stream.ReadByte();
#pragma warning restore RCS1077
                // End of stream before limit is truncation and is reported as
                // EndOfStreamException.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 9:
                    {
                        instance.EastWest = br.ReadDouble();
                        break;
                    }
                    case 17:
                    {
                        instance.NorthSouth = br.ReadDouble();
                        break;
                    }
                    case 25:
                    {
                        instance.Angle = br.ReadDouble();
                        break;
                    }
                    case 33:
                    {
                        instance.Elevation = br.ReadDouble();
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

        public static SProjectLocation DeserializeLength(Stream stream, int length, SProjectLocation instance)
        {
            var br = new BinaryReader(stream);
            // The length comes from the caller, and no prefix is consumed.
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
                    case 9:
                    {
                        instance.EastWest = br.ReadDouble();
                        break;
                    }
                    case 17:
                    {
                        instance.NorthSouth = br.ReadDouble();
                        break;
                    }
                    case 25:
                    {
                        instance.Angle = br.ReadDouble();
                        break;
                    }
                    case 33:
                    {
                        instance.Elevation = br.ReadDouble();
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

        /// <summary>
        /// Every field is written even when it is zero, nine bytes each (a key byte plus an
        /// eight-byte double). A Serialize call therefore writes 36 bytes.
        /// </summary>
        public static void Serialize(Stream stream, SProjectLocation instance)
        {
            // bw is not disposed, because disposing a BinaryWriter closes its stream. Its writes
            // and the WriteByte calls go to one stream, each key followed by its value.
            var bw = new BinaryWriter(stream);
            stream.WriteByte((byte) 9);
            bw.Write(instance.EastWest);
            stream.WriteByte((byte) 17);
            bw.Write(instance.NorthSouth);
            stream.WriteByte((byte) 25);
            bw.Write(instance.Angle);
            stream.WriteByte((byte) 33);
            bw.Write(instance.Elevation);
        }

        /// <summary>
        /// Returns the 36 bytes that Serialize writes.
        /// </summary>
        public static byte[] SerializeToBytes(SProjectLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

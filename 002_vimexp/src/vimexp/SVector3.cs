// New in the build: written from its callers (Location.scale in vimexp.cs), in the style of SVector3d.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    /// <summary>
    /// Three-component vector of floats. Each component is a fixed 32-bit field (keys 13, 21, 29).
    /// </summary>
    public class SVector3
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public static SVector3 DeserializeLengthDelimited(Stream stream)
        {
            SVector3 instance = new SVector3();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Unlike Matrix3x3, the instance is not reset first, so a component absent from the
        /// message keeps its earlier value, which is zero for a new SVector3.
        /// </summary>
        public static SVector3 DeserializeLengthDelimited(Stream stream, SVector3 instance)
        {
            var binaryReader = new BinaryReader(stream);
            // The end is the varint prefix plus the position just after it. For example, a prefix
            // of 15 read at position 0 puts the end at 16, which leaves room for three 5-byte
            // fields.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Checked before each key, so a field that runs past the end is caught on the next
                // pass and throws rather than being accepted.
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
                    case 13:
                        instance.x = binaryReader.ReadSingle();
                        continue;
                    case 21:
                        instance.y = binaryReader.ReadSingle();
                        continue;
                    case 29:
                        instance.z = binaryReader.ReadSingle();
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes no length prefix; a caller embedding the vector has to write one first, because
        /// DeserializeLengthDelimited reads a prefix before the fields.
        /// </summary>
        public static void Serialize(Stream stream, SVector3 instance)
        {
            var binaryWriter = new BinaryWriter(stream);
            stream.WriteByte(13);
            binaryWriter.Write(instance.x);
            stream.WriteByte(21);
            binaryWriter.Write(instance.y);
            stream.WriteByte(29);
            binaryWriter.Write(instance.z);
        }
    }
}

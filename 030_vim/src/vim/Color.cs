// New in the build: written from its callers (MaterialDef, TextureDef, EnvironmentDef, ObjectDef (SilentOrbit style)).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// RGBA colour in floats; the tags are fixed32 fields 1 to 4 (13, 21, 29, 37), as in Vector3.
    /// </summary>
    public struct Color
    {
        public float r { get; set; }
        public float g { get; set; }
        public float b { get; set; }
        public float a { get; set; }

        public override string ToString()
        {
            // Each channel is shown with two decimals in the current culture's format, e.g. 0.5 as
            // 0.50.
            return string.Format("(r={0}; g={1}; b={2}; a={3})", r.ToString("f2"), g.ToString("f2"), b.ToString("f2"), a.ToString("f2"));
        }

        public static Color DeserializeLengthDelimited(Stream stream)
        {
            // Starts from all-zero fields, so a channel absent from the stream, alpha included,
            // reads as 0.
            Color result = new Color();
            DeserializeLengthDelimited(stream, ref result);
            return result;
        }

        /// <summary>
        /// Updates the caller's struct through ref and also returns it; fields not in the stream
        /// keep their earlier values.
        /// </summary>
        public static Color DeserializeLengthDelimited(Stream stream, ref Color instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // limit is the absolute position just past the body, e.g. a prefix of 20 that leaves
            // the stream at position 11 gives limit 31.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        /// <summary>
        /// All four channels are always written, zeros included, as 20 bytes: four one-byte keys,
        /// each followed by a four-byte little-endian float. No length prefix is written here.
        /// </summary>
        public static void Serialize(Stream stream, Color instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            stream.WriteByte(13);
            writer.Write(instance.r);
            stream.WriteByte(21);
            writer.Write(instance.g);
            stream.WriteByte(29);
            writer.Write(instance.b);
            stream.WriteByte(37);
            writer.Write(instance.a);
        }

        private static Color ReadUntil(Stream stream, BinaryReader reader, long limit, ref Color instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Known keys are matched on the raw first byte because fields 1 to 4 with wire
                // type 5 fit in one key byte. Anything else goes to SkipField, which parses the
                // full key.
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            // Throws when a read or skipped field ran past the declared length.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static bool ReadField(int keyByte, BinaryReader reader, ref Color instance)
        {
            switch (keyByte)
            {
                case 13: instance.r = reader.ReadSingle(); return true;
                case 21: instance.g = reader.ReadSingle(); return true;
                case 29: instance.b = reader.ReadSingle(); return true;
                case 37: instance.a = reader.ReadSingle(); return true;
                default: return false;
            }
        }

        private static void SkipField(int keyByte, Stream stream)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }
    }
}

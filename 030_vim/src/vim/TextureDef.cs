/*
 * Describes one texture and converts it to and from the protocol buffer wire format: where its
 * image bytes are stored, its raw size, its encoding and a tint colour. Every parsing entry point
 * ends in one of three loops that stop at the end of the stream, after a varint length prefix, or
 * after a length given by the caller. Each loop resets only the format to UNKNOWN and then decodes
 * fields 1 to 5, skipping any others. The storage location is delegated to vim.StorageDef and the
 * colour to vim.Color, both as length-prefixed nested messages. Serialize omits the storage when
 * it is null and the format when it is UNKNOWN.
 */
namespace vim
{
    using global::System;

    public class TextureDef
    {
        /// <summary>
        /// UNKNOWN is 0, which is both the C# default and the value Serialize leaves off the wire,
        /// so readers restore it when the field is absent.
        /// </summary>
        public enum ImageFormat
        {
            UNKNOWN = 0,
            PNG = 1,
            JPEG = 2,
            DXT1 = 3,
            DXT5 = 4,
            PVRTC_RGB2 = 5,
            PVRTC_RGBA2 = 6,
            PVRTC_RGB4 = 7,
            PVRTC_RGBA4 = 8
        }


        // @brief offset within the dataset to find the actual image data, and the overall length from offset
        public StorageDef storage { get; set; }

        // @brief if the texture were to be uncompressed, dimensions of the raw texture
        public int width { get; set; }

        // @brief if the texture were to be uncompressed, dimensions of the raw texture
        public int height { get; set; }

        // @brief format of the image
        /// <summary>
        /// format of the image
        /// </summary>
        public TextureDef.ImageFormat format { get; set; }

        // @brief if the max pixel value is not white, use color to multiple each pixel value by color
        // (alpha channel not applied)
        public Color color;

        /// <summary>
        /// Reads until the stream ends, so the stream must contain only this texture.
        /// </summary>
        public static TextureDef Deserialize(System.IO.Stream stream)
        {
            var instance = new TextureDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the fields and stops exactly there.
        /// </summary>
        public static TextureDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new TextureDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static TextureDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new TextureDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static TextureDef Deserialize(byte[] buffer)
        {
            var instance = new TextureDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance. Fields not present keep their earlier
        /// values, apart from the format, which is reset first.
        /// </summary>
        public static TextureDef Deserialize(byte[] buffer, TextureDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static TextureDef Deserialize(System.IO.Stream stream, TextureDef instance)
        {
            // Only the format is reset here; width, height, colour and storage keep whatever the
            // instance already held.
            instance.format = TextureDef.ImageFormat.UNKNOWN;
            while (true)
            {
                // Key 10 is field 1 length-delimited, keys 16, 24 and 32 are fields 2 to 4 as
                // varints, and key 42 is field 5 length-delimited.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // The first storage field allocates a StorageDef. A repeated one is merged
                        // into the existing object instead of replacing it.
                        if (instance.storage == null)
                            instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                        else
                            vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    case 16:
                        // Width and height are varints truncated to int.
                        instance.width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.format = (TextureDef.ImageFormat)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        vim.Color.DeserializeLengthDelimited(stream, ref instance.color);
                        continue;
                    default:
                        // Keys not listed above are decoded in full and their values skipped. A
                        // field number of 0 cannot occur in valid data and stops parsing.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static TextureDef DeserializeLengthDelimited(System.IO.Stream stream, TextureDef instance)
        {
            instance.format = TextureDef.ImageFormat.UNKNOWN;
            // limit is the absolute end of this message. For example, a prefix of 20 that ends at
            // position 40 gives a limit of 60.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            if (instance.storage == null)
                                instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                            else
                                vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                            continue;
                        case 16:
                            instance.width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.format = (TextureDef.ImageFormat)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.color);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    // Stopping exactly on limit ends the message. Going past it means a nested
                    // field overran the declared length.
                    if (stream.Position == limit)
                        break;

                    throw new System.InvalidOperationException("Read past max limit");
                }
            }

            return instance;
        }

        public static TextureDef DeserializeLength(System.IO.Stream stream, int length, TextureDef instance)
        {
            instance.format = TextureDef.ImageFormat.UNKNOWN;
            // The caller's length sets the end position. A length of 0 returns at once with only
            // the format reset.
            long position = stream.Position + length;
            while (true)
            {
                if (stream.Position < position)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            if (instance.storage == null)
                                instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                            else
                                vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                            continue;
                        case 16:
                            instance.width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.format = (TextureDef.ImageFormat)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.color);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    if (stream.Position == position)
                        break;

                    throw new System.InvalidOperationException("Read past max limit");
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, TextureDef instance)
        {
            // Storage is written only when it is set, so readers leave it null when it is absent.
            StorageDef instance1 = instance.storage;
            if (instance1 != null)
            {
                stream.WriteByte((byte)10);
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    vim.StorageDef.Serialize(memoryStream, instance1);
                    uint length = (uint)memoryStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)length);
                }
            }

            // Width and height are always written, even when zero. A negative value would be
            // sign-extended into a ten-byte varint.
            stream.WriteByte((byte)16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.width);
            stream.WriteByte((byte)24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.height);
            // This compares the format's number with 0, that is UNKNOWN, which readers restore on
            // their own.
            if ((uint)(int)instance.format != 0U)
            {
                stream.WriteByte((byte)32);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.format);
            }

            stream.WriteByte((byte)42);
            // The colour is serialized into a scratch stream to learn its length before the prefix
            // is written. GetBuffer may be longer than the data, hence the explicit byte count.
            using (var memoryStream = new System.IO.MemoryStream())
            {
                vim.Color.Serialize(memoryStream, instance.color);
                uint length = (uint)memoryStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int)length);
            }
        }

        /// <summary>
        /// Returns a copy of exactly the serialized bytes.
        /// </summary>
        public static byte[] SerializeToBytes(TextureDef instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Holds one material's rendering settings and converts them to and from the protocol buffer wire
 * format. Every parsing entry point ends in one of three loops that differ only in where they
 * stop: at the end of the stream, after a byte count read as a varint prefix, or after a byte
 * count given by the caller. Each loop first resets the material type to UNKNOWN and both texture
 * indices to -1, then dispatches on single-byte keys and skips fields it does not recognise.
 * Serialize writes fields in ascending field-number order and leaves out only an UNKNOWN material
 * type. Nested colours and vectors are passed to the vim.Color and vim.Vector2 serializers as
 * length-prefixed messages.
 */
namespace vim
{
    using global::System;

    public class MaterialDef
    {
        public enum NormalMapType
        {
            Unknown = 0,
            Heightmap = 1,
            Normalmap = 2
        }

        /// <summary>
        /// The values 1, 2 and 4 are powers of two, so they can be OR-ed together into one int;
        /// Opaque is 0, the value with no bit set.
        /// </summary>
        public enum MaterialFlags
        {
            Opaque = 0,
            AlphaTest = 1,
            AlphaBlend = 2,
            Additive = 4
        }

        /// <summary>
        /// UNKNOWN is 14, not 0, so a MaterialDef made with new holds GENERIC until a deserializer
        /// replaces it with UNKNOWN. Serialize writes field 1 for GENERIC but leaves it out for
        /// UNKNOWN.
        /// </summary>
        public enum MaterialType
        {
            GENERIC = 0,
            CERAMIC = 1,
            CONCRETE = 2,
            DECAL = 3,
            GLAZING = 4,
            HARDWOOD = 5,
            MASONRYCMU = 6,
            METAL = 7,
            MIRROR = 8,
            PLASTICVINYL = 9,
            SOLIDGLASS = 10,
            STONE = 11,
            WALLPAINT = 12,
            WATER = 13,
            UNKNOWN = 14,
            GRASS_LOW = 15,
            GRASS_MID = 16,
            GRASS_HIGH = 17,
            VERT_SPRITE = 18,
            VERT_SPRITE16 = 19
        }


        // @brief Material type
        /// <summary>
        /// Material type
        /// </summary>
        public MaterialDef.MaterialType materialType { get; set; }

        // @brief Flags detailing how the material should be rendered
        /// <summary>
        /// Flags detailing how the material should be rendered
        /// </summary>
        public int flags { get; set; }

        // @brief Diffuse color
        public Color diffuse;

        // @brief Specular color
        public Color specular;

        // @brief Blinn specular exponent ranging from [0,1] with 1 being the most glossy, and 0 being the most rough.
        /// <summary>
        /// Blinn specular exponent ranging from [0,1] with 1 being the most glossy, and 0 being the most
        /// rough.
        /// </summary>
        public float glossness { get; set; }

        // @brief How transparent the material is from [0,1] with 1 being completely transparent, and 0 being
        // opaque.
        /// <summary>
        /// How transparent the material is from [0,1] with 1 being completely transparent, and 0 being
        /// opaque.
        /// </summary>
        public float transparency { get; set; }

        /// <summary>
        /// Carried as field 7, a fixed 4-byte float with key byte 61. It is read and written like
        /// the other float settings and is not reset before parsing.
        /// </summary>
        public float alphaTestValue { get; set; }

        // @brief Bumpyness of the material, ranging from [0,1] with 1 being the most bumpy, and 0 being the
        // flattest.
        /// <summary>
        /// Bumpyness of the material, ranging from [0,1] with 1 being the most bumpy, and 0
        /// being the flattest.
        /// </summary>
        public float bumpAmount { get; set; }

        // @brief Diffuse texture index or -1 if not present.
        /// <summary>
        /// Diffuse texture index or -1 if not present.
        /// </summary>
        public int diffuseMap_index { get; set; }

        // @brief Normal map texture index or -1 if not present.
        /// <summary>
        /// Normal map texture index or -1 if not present.
        /// </summary>
        public int normalMap_index { get; set; }

        // @brief offset of the texture
        public Vector2 offset;

        // @brief scaling of the texture
        public Vector2 scale;

        /// <summary>
        /// rotation angle of the resulting UV coordinates
        /// </summary>
        public float angle { get; set; }

        /// <summary>
        /// Ranges from [0,1] how bright the emission is, so that the model appears lighter than it is.
        /// </summary>
        public float emission { get; set; }

        /// <summary>
        /// Builds a fresh instance from data that runs to the end of the stream, so the stream must
        /// hold nothing after this message.
        /// </summary>
        public static MaterialDef Deserialize(System.IO.Stream stream)
        {
            var instance = new MaterialDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count first and stops after exactly that many bytes, which lets a
        /// material be embedded in a larger stream.
        /// </summary>
        public static MaterialDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new MaterialDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Works like the length-delimited form, but the byte count comes from the caller instead
        /// of from a prefix in the stream.
        /// </summary>
        public static MaterialDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new MaterialDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole array as one message, so any trailing bytes are parsed as more fields.
        /// </summary>
        public static MaterialDef Deserialize(byte[] buffer)
        {
            var instance = new MaterialDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance. Fields absent from the buffer keep their
        /// earlier values, except the material type and the two texture indices, which are reset
        /// before reading.
        /// </summary>
        public static MaterialDef Deserialize(byte[] buffer, MaterialDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The BinaryReader reads the fixed32 fields as 4-byte little-endian floats. It is never
        /// disposed, so the caller's stream stays open.
        /// </summary>
        public static MaterialDef Deserialize(System.IO.Stream stream, MaterialDef instance)
        {
            var binaryReader = new System.IO.BinaryReader(stream);
            // These defaults fill fields the data may omit: Serialize leaves out an UNKNOWN type,
            // and -1 marks a missing texture.
            instance.materialType = MaterialDef.MaterialType.UNKNOWN;
            instance.diffuseMap_index = -1;
            instance.normalMap_index = -1;

            while (true)
            {
                // A key byte is (field number << 3) | wire type, so a case here matches only when
                // both the number and the type agree. For example, 8 is field 1 as a varint, 26 is
                // field 3 length-delimited, and 45 is field 5 as a fixed 32-bit value.
                int keyByte = stream.ReadByte();
                // Reaching the end of the stream between fields is the normal end of an unbounded
                // message.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The varint is truncated to int before the enum cast. A number with no
                        // named member is kept as it is.
                        instance.materialType = (MaterialDef.MaterialType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // The nested colour carries its own varint length, and the callee decodes
                        // it in place through ref.
                        vim.Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                        continue;
                    case 34:
                        vim.Color.DeserializeLengthDelimited(stream, ref instance.specular);
                        continue;
                    case 45:
                        instance.glossness = binaryReader.ReadSingle();
                        continue;
                    case 53:
                        instance.transparency = binaryReader.ReadSingle();
                        continue;
                    case 61:
                        instance.alphaTestValue = binaryReader.ReadSingle();
                        continue;
                    case 69:
                        instance.bumpAmount = binaryReader.ReadSingle();
                        continue;
                    case 72:
                        // A stored -1 arrives as the ten-byte varint 0xFFFFFFFFFFFFFFFF. The int
                        // cast keeps its low 32 bits, all ones, which gives -1 back.
                        instance.diffuseMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.normalMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 93:
                        instance.angle = binaryReader.ReadSingle();
                        continue;
                    case 98:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                        continue;
                    case 106:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 117:
                        instance.emission = binaryReader.ReadSingle();
                        continue;
                    default:
                        // Any other byte begins the key of a field not handled above, or a known
                        // number with a different wire type. ReadKey decodes the whole key so that
                        // SkipKey can step over its value.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is not valid in the protocol buffer format, so a zero
                        // here means the reader has lost its place in the data.
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static MaterialDef DeserializeLengthDelimited(System.IO.Stream stream, MaterialDef instance)
        {
            var binaryReader = new System.IO.BinaryReader(stream);
            instance.materialType = MaterialDef.MaterialType.UNKNOWN;
            instance.diffuseMap_index = -1;
            instance.normalMap_index = -1;

            // limit becomes the absolute position where this message ends. For example, a length
            // of 12 whose prefix ends at position 101 gives a limit of 113. The stream must
            // therefore report Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Parsing goes on while the position is before limit. A field whose value
                // overshoots the limit is caught in the else branch.
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Inside a bounded message, reaching the end of the stream before limit is an
                    // error, unlike in the unbounded loop.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.materialType = (MaterialDef.MaterialType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                            continue;
                        case 34:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.specular);
                            continue;
                        case 45:
                            instance.glossness = binaryReader.ReadSingle();
                            continue;
                        case 53:
                            instance.transparency = binaryReader.ReadSingle();
                            continue;
                        case 61:
                            instance.alphaTestValue = binaryReader.ReadSingle();
                            continue;
                        case 69:
                            instance.bumpAmount = binaryReader.ReadSingle();
                            continue;
                        case 72:
                            instance.diffuseMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 80:
                            instance.normalMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 93:
                            instance.angle = binaryReader.ReadSingle();
                            continue;
                        case 98:
                            vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                            continue;
                        case 106:
                            vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                            continue;
                        case 117:
                            instance.emission = binaryReader.ReadSingle();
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
                    // Landing exactly on limit ends the message. Any position beyond it means a
                    // field's value ran past the declared length.
                    if (stream.Position == limit)
                        break;

                    throw new System.InvalidOperationException("Read past max limit");
                }
            }

            return instance;
        }

        public static MaterialDef DeserializeLength(System.IO.Stream stream, int length, MaterialDef instance)
        {
            var binaryReader = new System.IO.BinaryReader(stream);
            instance.materialType = MaterialDef.MaterialType.UNKNOWN;
            instance.diffuseMap_index = -1;
            instance.normalMap_index = -1;

            // position is where the caller says the message ends. A length of 0 stops at once and
            // leaves only the reset defaults.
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
                        case 8:
                            instance.materialType = (MaterialDef.MaterialType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                            continue;
                        case 34:
                            vim.Color.DeserializeLengthDelimited(stream, ref instance.specular);
                            continue;
                        case 45:
                            instance.glossness = binaryReader.ReadSingle();
                            continue;
                        case 53:
                            instance.transparency = binaryReader.ReadSingle();
                            continue;
                        case 61:
                            instance.alphaTestValue = binaryReader.ReadSingle();
                            continue;
                        case 69:
                            instance.bumpAmount = binaryReader.ReadSingle();
                            continue;
                        case 72:
                            instance.diffuseMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 80:
                            instance.normalMap_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 93:
                            instance.angle = binaryReader.ReadSingle();
                            continue;
                        case 98:
                            vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                            continue;
                        case 106:
                            vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                            continue;
                        case 117:
                            instance.emission = binaryReader.ReadSingle();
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

        /// <summary>
        /// Writes the fields with no length prefix of their own. Callers that embed the message
        /// must add one, as this method does for nested colours and vectors.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, MaterialDef instance)
        {
            var instance1 = instance.materialType;
            // UNKNOWN is left out because every reader starts from UNKNOWN, so the omission reads
            // back unchanged.
            if (instance1 != MaterialDef.MaterialType.UNKNOWN)
            {
                stream.WriteByte((byte)8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance1);
            }

            // Flags and every field after it are written even when zero, unlike the material type.
            stream.WriteByte((byte)16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
            stream.WriteByte((byte)26);
            // The nested message goes to a scratch buffer first, because its length prefix must
            // precede it in the output.
            using (var memoryStream = new System.IO.MemoryStream())
            {
                vim.Color.Serialize(memoryStream, instance.diffuse);
                uint length = (uint)memoryStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                // GetBuffer returns the internal array, which can be longer than the data, so only
                // the first length bytes are copied.
                stream.Write(memoryStream.GetBuffer(), 0, (int)length);
            }

            stream.WriteByte((byte)34);
            using (var memoryStream = new System.IO.MemoryStream())
            {
                vim.Color.Serialize(memoryStream, instance.specular);
                uint length = (uint)memoryStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int)length);
            }

            // The BinaryWriter writes each float as 4 little-endian bytes, matching the ReadSingle
            // calls for keys 45, 53, 61, 69, 93 and 117.
            var binaryWriter = new System.IO.BinaryWriter(stream);
            stream.WriteByte((byte)45);
            binaryWriter.Write(instance.glossness);
            stream.WriteByte((byte)53);
            binaryWriter.Write(instance.transparency);
            stream.WriteByte((byte)61);
            binaryWriter.Write(instance.alphaTestValue);
            stream.WriteByte((byte)69);
            binaryWriter.Write(instance.bumpAmount);
            stream.WriteByte((byte)72);
            // A -1 index is sign-extended to 0xFFFFFFFFFFFFFFFF and takes ten varint bytes. The
            // readers truncate it back to -1.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.diffuseMap_index);
            stream.WriteByte((byte)80);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.normalMap_index);
            stream.WriteByte((byte)93);
            binaryWriter.Write(instance.angle);
            stream.WriteByte((byte)98);
            using (var memoryStream = new System.IO.MemoryStream())
            {
                vim.Vector2.Serialize(memoryStream, instance.offset);
                uint length = (uint)memoryStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int)length);
            }

            stream.WriteByte((byte)106);
            using (var memoryStream = new System.IO.MemoryStream())
            {
                vim.Vector2.Serialize(memoryStream, instance.scale);
                uint length = (uint)memoryStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int)length);
            }

            stream.WriteByte((byte)117);
            binaryWriter.Write(instance.emission);
        }

        /// <summary>
        /// ToArray copies only the bytes written, not the spare capacity of the internal buffer.
        /// </summary>
        public static byte[] SerializeToBytes(MaterialDef instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

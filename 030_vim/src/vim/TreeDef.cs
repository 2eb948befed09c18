/*
 * Describes a tree by pairing its format with a StorageDef that holds its data, and converts it to
 * and from the protocol buffer wire format. The three parsing loops differ only in where they
 * stop: at the end of the stream, after a varint length prefix, or after a length given by the
 * caller. Each loop resets the format to QUANTIZED_BVH, then reads key 8 (field 1, varint) and key
 * 18 (field 2, length-delimited). Serialize writes the format only when its number is not 0, so
 * with QUANTIZED_BVH the output holds just the storage, and readers restore the format from the
 * reset.
 */
namespace vim
{
    using global::System;

    public class TreeDef
    {
        /// <summary>
        /// QUANTIZED_BVH is 0, which is both the C# default and the value Serialize omits.
        /// </summary>
        public enum Format
        {
            QUANTIZED_BVH = 0
        }



        public TreeDef.Format format { get; set; }

        // @brief the data that represents this BVH
        public StorageDef storage { get; set; }

        /// <summary>
        /// Reads to the end of the stream, so any trailing bytes are parsed as further fields.
        /// </summary>
        public static TreeDef Deserialize(System.IO.Stream stream)
        {
            var instance = new TreeDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static TreeDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new TreeDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static TreeDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new TreeDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static TreeDef Deserialize(byte[] buffer)
        {
            var instance = new TreeDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance. Storage that is already set is filled in
        /// place rather than replaced.
        /// </summary>
        public static TreeDef Deserialize(byte[] buffer, TreeDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static TreeDef Deserialize(System.IO.Stream stream, TreeDef instance)
        {
            // This reset stands in for a format field that Serialize did not write because it was
            // 0.
            instance.format = TreeDef.Format.QUANTIZED_BVH;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // A format number other than 0 is kept in the enum as it is, even though
                        // no member names it.
                        instance.format = (TreeDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // The first storage field creates a StorageDef, and later ones are merged
                        // into that same object.
                        if (instance.storage == null)
                            instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                        else
                            vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    default:
                        // Unrecognised keys are decoded and their values skipped, and field number
                        // 0 is rejected as invalid data.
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

        public static TreeDef DeserializeLengthDelimited(System.IO.Stream stream, TreeDef instance)
        {
            instance.format = TreeDef.Format.QUANTIZED_BVH;
            // limit is the absolute end of the message. For example, a prefix of 8 that ends at
            // position 3 gives a limit of 11.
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
                        case 8:
                            instance.format = (TreeDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.storage == null)
                                instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                            else
                                vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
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
                    // An exact match ends the message. Overshooting means the storage field ran
                    // past the declared length.
                    if (stream.Position == limit)
                        break;

                    throw new System.InvalidOperationException("Read past max limit");
                }
            }

            return instance;
        }

        public static TreeDef DeserializeLength(System.IO.Stream stream, int length, TreeDef instance)
        {
            instance.format = TreeDef.Format.QUANTIZED_BVH;
            // The end position comes from the caller's length, so no prefix is read from the
            // stream.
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
                            instance.format = (TreeDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.storage == null)
                                instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                            else
                                vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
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

        public static void Serialize(System.IO.Stream stream, TreeDef instance)
        {
            if ((uint)(int)instance.format != 0U)
            {
                stream.WriteByte((byte)8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.format);
            }

            StorageDef instance1 = instance.storage;
            // A null storage writes nothing, so with format 0 the whole message is empty, and
            // reading it back gives QUANTIZED_BVH with null storage.
            if (instance1 != null)
            {
                stream.WriteByte((byte)18);
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    vim.StorageDef.Serialize(memoryStream, instance1);
                    // Only length bytes of the scratch buffer are copied, because GetBuffer can
                    // return extra capacity.
                    uint length = (uint)memoryStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)length);
                }
            }
        }

        /// <summary>
        /// Returns a copy of exactly the bytes Serialize wrote, which is an empty array for the
        /// case described above.
        /// </summary>
        public static byte[] SerializeToBytes(TreeDef instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

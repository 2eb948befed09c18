/*
 * Describes a stored string list by a format code and a nested StorageDef, converting both to and
 * from protobuf wire format as fields 1 and 2. Every deserialize path first resets format to
 * ALIGN4_LEN8_UTF16_ZERO2 (value 0). It then reads keys until its stop condition: end of stream, a
 * varint length prefix, or a length the caller gives. Serialize omits format when it is 0 and
 * storage when it is null. Because reading restores the default, a zero format survives a round
 * trip even though it is never written.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class StringListDef
    {
        /// <summary>
        /// Only value 0 is named, and it is also the default a reader assigns when field 1 is
        /// absent.
        /// </summary>
        public enum Format
        {
            ALIGN4_LEN8_UTF16_ZERO2 = 0,
        }

        public Format format { get; set; }

        /// <summary>
        /// Field 2 is null when it is absent. A repeat occurrence in the input is merged into the
        /// existing object rather than replacing it.
        /// </summary>
        public StorageDef storage { get; set; }

        public static StringListDef Deserialize(Stream stream)
        {
            var instance = new StringListDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static StringListDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new StringListDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static StringListDef DeserializeLength(Stream stream, int length)
        {
            var instance = new StringListDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static StringListDef Deserialize(byte[] buffer)
        {
            var instance = new StringListDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Format is reset to 0 before reading, while an existing storage is kept and read into.
        /// </summary>
        public static StringListDef Deserialize(byte[] buffer, StringListDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static StringListDef Deserialize(Stream stream, StringListDef instance)
        {
            // Format is reset first because Serialize leaves out a zero format, so an absent field
            // must read back as 0.
            instance.format = StringListDef.Format.ALIGN4_LEN8_UTF16_ZERO2;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Key 8 is field 1 with wire type 0 (varint). Key 18 is field 2 with wire type 2
                // (length-delimited).
                switch (keyByte)
                {
                    case 8:
                    {
                        // A later key 8 overwrites an earlier one, so the last format wins.
                        instance.format = (StringListDef.Format) ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 18:
                    {
                        // The first occurrence creates the StorageDef from its length-delimited
                        // bytes. Later occurrences are read into the same object.
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        break;
                    }
                    default:
                    {
                        // Unrecognized or multi-byte keys are decoded starting from this first
                        // byte, and their values are skipped.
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

        public static StringListDef DeserializeLengthDelimited(Stream stream, StringListDef instance)
        {
            instance.format = StringListDef.Format.ALIGN4_LEN8_UTF16_ZERO2;
            // The prefix is read first, so limit counts from after it. For example, prefix 10 read
            // ending at position 4 gives limit 14.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                // Only an exact landing on limit ends cleanly. Passing it means a nested value
                // overran the record.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
#pragma warning disable RCS1077
                int keyByte = stream.ReadByte();
#pragma warning restore RCS1077
                // A stream that ends before limit means the record is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                    {
                        instance.format = (StringListDef.Format) ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 18:
                    {
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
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

        public static StringListDef DeserializeLength(Stream stream, int length, StringListDef instance)
        {
            instance.format = StringListDef.Format.ALIGN4_LEN8_UTF16_ZERO2;
            // The length is given by the caller, and no prefix is read.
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
                    case 8:
                    {
                        instance.format = (StringListDef.Format) ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 18:
                    {
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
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

        public static void Serialize(Stream stream, StringListDef instance)
        {
            // A zero format is skipped, so the enum's only named value produces no bytes for field
            // 1.
            if ((uint) instance.format != 0)
            {

                stream.WriteByte((byte) 8);
                // Writes key 8 and then a varint, matching the reader's case 8.
                ProtocolParser.WriteUInt64(stream, (ulong) instance.format);
            }

            // A null storage writes nothing and reads back as null.
            if (instance.storage != null)
            {
                stream.WriteByte((byte) 18);
                // Storage is serialized to a scratch stream first so its length can precede it.
                // Only msLen bytes of the internal buffer are then copied.
                using (var ms = new MemoryStream())
                {
                    StorageDef.Serialize(ms, instance.storage);
                    uint msLen = (uint) ms.Length;
                    ProtocolParser.WriteUInt32(stream, msLen);
                    stream.Write(ms.GetBuffer(), 0, (int) msLen);
                }
            }
        }

        /// <summary>
        /// With format 0 and no storage, this returns an empty array.
        /// </summary>
        public static byte[] SerializeToBytes(StringListDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Reads and writes one pair of strings in the protocol buffer wire format, with field 1 as key and
 * field 2 as value, both UTF-8. Each stream and byte-array entry point ends in one of three
 * readers, which differ only in where the message ends: at end of stream, after a varint length
 * prefix, or after a byte count the caller gives. Serialize writes the same two fields back, and
 * SerializeToBytes runs it into a MemoryStream. ToString joins group, key and value for display,
 * but neither the readers nor Serialize read or write group.
 */
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class EntryStringString
    {
        public string key0;
        public string group { get; set; }
        public string key { get; set; }
        public string value { get; set; }
        
        public static EntryStringString Deserialize(Stream stream)
        {
            EntryStringString instance = new EntryStringString();
            Deserialize(stream, instance);
            return instance;
        }

        public static EntryStringString DeserializeLengthDelimited(Stream stream)
        {
            EntryStringString instance = new EntryStringString();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static EntryStringString DeserializeLength(Stream stream, int length)
        {
            EntryStringString instance = new EntryStringString();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static EntryStringString Deserialize(byte[] buffer)
        {
            EntryStringString instance = new EntryStringString();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance without clearing it first, so a field missing from the buffer
        /// keeps the value the instance already had.
        /// </summary>
        public static EntryStringString Deserialize(byte[] buffer, EntryStringString instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static EntryStringString Deserialize(Stream stream, EntryStringString instance)
        {
            // Reads until ReadByte returns -1, so the stream must hold exactly this one message;
            // if a field appears twice, the last value wins.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key byte 10 is (1 << 3) | 2, which is field 1 with wire type 2. Every field
                    // up to 15 fits in a single key byte, so these cases match the raw byte
                    // without decoding a varint.
                    case 10:
                        instance.key = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.value = ProtocolParser.ReadString(stream);
                        break;
                    // Any other key is decoded in full and its payload skipped, including
                    // multi-byte keys for field 16 and up; field number 0 is never valid data.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static EntryStringString DeserializeLengthDelimited(Stream stream, EntryStringString instance)
        {
            // The varint prefix plus the Position after it gives the absolute end offset. Example:
            // a prefix of 5 stored in one byte at offset 0 leaves Position at 1, so the message
            // ends at 6.
            long position = ProtocolParser.ReadUInt32(stream);
            position += stream.Position;
            while (stream.Position < position)
            {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.key = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.value = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // If Position is past the end offset, the last field's payload ran across the declared
            // boundary.
            if (stream.Position != position)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static EntryStringString DeserializeLength(Stream stream, int length, EntryStringString instance)
        {
            // The caller supplies the length, so no prefix is read; a length of 0 reads nothing.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.key = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.value = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
      
        public override string ToString()
        {
            // Example: group "a", key "b" and value "c" give "a.b : c"; with a null or empty group
            // the result is "b : c", and a null key or value joins as empty text.
            return (string.IsNullOrEmpty(group) ? "" : group + ".") + key + " : " + value;
        }
        
        public static void Serialize(Stream stream, EntryStringString instance)
        {
            // A null string is left out entirely, while an empty string is still written as a
            // zero-length field.
            if (instance.key != null)
            {
                ProtocolParser.WriteUInt64(stream, 10);
                // The key goes out as a one-byte varint, since 10 is below 128, followed by the
                // UTF-8 bytes through WriteBytes; the readers pair this with ReadString.
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.key));
            }
            if (instance.value != null)
            {
                ProtocolParser.WriteUInt64(stream, 18);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.value));
            }
        }
        /// <summary>
        /// ToArray copies only the written bytes, so the result is the bare message with no prefix,
        /// ready for Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(EntryStringString instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

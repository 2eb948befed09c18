/*
 * Reads and writes a message of two strings in the protocol buffers wire format, with
 * SilentOrbit's ProtocolParser doing the low-level varint and string work. Every Deserialize
 * overload ends in one of three loops: read to the end of the stream, read a varint length prefix
 * and then that many bytes, or read a byte count the caller gives. Each loop maps key byte 10 to
 * ViewUuid (field 1) and key byte 18 to ViewName (field 2), and skips any other field. Serialize
 * writes the same two keys, but only for strings that are not null, so its output reads back
 * through Deserialize.
 */
namespace vim.Rpc
{
    public class LinksUpdateRequest
    {
        public string ViewUuid
        {
            get; set;
        }
        public string ViewName
        {
            get; set;
        }
        
        /// <summary>
        /// Creates an empty instance and fills it from the current position to the end of the
        /// stream, so the stream must hold this message alone.
        /// </summary>
        public static LinksUpdateRequest Deserialize(System.IO.Stream stream)
        {
            var instance = new LinksUpdateRequest();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first, as used when the message is framed or nested. It
        /// stops after exactly that many bytes and leaves the stream on whatever follows.
        /// </summary>
        public static LinksUpdateRequest DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new LinksUpdateRequest();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// For when the caller already knows the message size from its own framing; no prefix is
        /// read.
        /// </summary>
        public static LinksUpdateRequest DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new LinksUpdateRequest();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole buffer in a MemoryStream, so every byte of it is parsed as this one
        /// message.
        /// </summary>
        public static LinksUpdateRequest Deserialize(byte[] buffer)
        {
            var instance = new LinksUpdateRequest();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into an existing instance: fields present in the buffer overwrite, and fields
        /// absent from it keep their current values.
        /// </summary>
        public static LinksUpdateRequest Deserialize(byte[] buffer, LinksUpdateRequest instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LinksUpdateRequest Deserialize(System.IO.Stream stream, LinksUpdateRequest instance)
        {
            // Runs until ReadByte reports end of stream; an empty stream leaves the instance
            // untouched.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // A key byte is the field number shifted left by 3, ORed with the wire type. 10 =
                // (1<<3)|2 is field 1, length-delimited; 18 = (2<<3)|2 is field 2. If a key
                // repeats, the later value overwrites the earlier one, so the last value wins.
                switch (keyByte)
                {
                    case 10:
                        instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other key is decoded in full, starting from the byte already read,
                        // because keys for higher field numbers can span several varint bytes.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        // Field number 0 is not valid in the wire format, so reaching it means the
                        // reader has lost its place in the data.
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        // Unknown fields are skipped according to their wire type, so data that
                        // carries extra fields still parses.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static LinksUpdateRequest DeserializeLengthDelimited(System.IO.Stream stream, LinksUpdateRequest instance)
        {
            // The limit is an absolute position: the prefix value plus the position after the
            // prefix. E.g. a prefix of 5 read from position 10 leaves the position at 11, so the
            // limit is 16. The stream must support Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Unlike the plain loop, reaching the end here means the data is shorter than
                    // its prefix promised.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint fieldId = key.Field;
                            if (fieldId == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }

                    continue;
                }
                // A position beyond the limit means the last field read ran across the declared
                // boundary into the following bytes.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }

        public static LinksUpdateRequest DeserializeLength(System.IO.Stream stream, int length, LinksUpdateRequest instance)
        {
            // Same loop as the length-delimited one, except that the limit comes from the caller
            // instead of a prefix.
            long limit = stream.Position + length;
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
                            instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint fieldId = key.Field;
                            if (fieldId == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }

                    continue;
                }
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
        
        /// <summary>
        /// Writes only the message body with no length prefix; a caller that nests or frames this
        /// message must add its own prefix.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, LinksUpdateRequest instance)
        {
            // A null string is left out entirely; an empty string is still written, as the key
            // followed by a zero length.
            if(instance.ViewUuid != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ViewUuid as string));
            }
            if(instance.ViewName != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ViewName as string));
            }
        }

        public static byte[] SerializeToBytes(LinksUpdateRequest instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies only the bytes written, not the stream's spare capacity.
                return ms.ToArray();
            }
        }
    }

}

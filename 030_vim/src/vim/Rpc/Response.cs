/*
 * Carries a ResultStatus and an optional text message, encoded in the protocol buffers wire format
 * with SilentOrbit's ProtocolParser. Status is field 1 as a varint (key 8), and Message is field 2
 * as a string (key 18). Every deserialize loop first sets Status to Failed, so a message without
 * field 1, an empty one included, reads as a failure. Serialize always writes Status but writes
 * Message only when it is not null. The instance method Serialize() returns the same bytes as
 * SerializeToBytes.
 */
namespace vim.Rpc
{
    public class Response
    {
        /// <summary>
        /// Stored on the wire as an unsigned varint of the enum's numeric value.
        /// </summary>
        public ResultStatus Status
        {
            get; set;
        }
        public string Message
        {
            get; set;
        }
        
        public static Response Deserialize(System.IO.Stream stream)
        {
            var instance = new Response();
            Deserialize(stream, instance);
            return instance;
        }

        public static Response DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Response();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Response DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Response();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Response Deserialize(byte[] buffer)
        {
            var instance = new Response();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance, but Status is still reset to Failed before reading, so only
        /// Message keeps its earlier value when the buffer lacks it.
        /// </summary>
        public static Response Deserialize(byte[] buffer, Response instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Response Deserialize(System.IO.Stream stream, Response instance)
        {
            // A default applied before parsing: if the data has no key 8, the response counts as
            // failed instead of keeping whatever Status held before.
            instance.Status = ResultStatus.Failed;
            // Reads until end of stream; on a fresh instance, an empty stream yields Status Failed
            // and a null Message.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 8 = (1<<3)|0: field 1 with wire type 0, a plain varint with no length
                    // prefix.
                    case 8:
                        // The varint is cast straight to the enum. C# does no range check on such
                        // a cast, so a number with no named member is kept as it is.
                        instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 18 = (2<<3)|2: field 2, a length-prefixed UTF-8 string.
                    case 18:
                        instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other key, which may be several bytes long, is decoded from the byte
                        // already read and then skipped, so extra fields from a newer sender are
                        // ignored.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static Response DeserializeLengthDelimited(System.IO.Stream stream, Response instance)
        {
            instance.Status = ResultStatus.Failed;
            // The absolute end of this message is the prefix value plus the position after the
            // prefix. E.g. a prefix of 7 that ends at position 1 gives a limit of 8.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Reaching the end of the data before the limit is an error here, unlike the
                    // top-level loop, where it simply ends the message.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
                // The loop stops exactly at the limit; any overshoot means a field crossed the
                // message boundary.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }

        public static Response DeserializeLength(System.IO.Stream stream, int length, Response instance)
        {
            instance.Status = ResultStatus.Failed;
            // Uses the caller's length where the length-delimited loop reads a prefix.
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
                        case 8:
                            instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
        
        public static void Serialize(System.IO.Stream stream, Response instance)
        {
            // Status cannot be null, so key 8 is always written, and a value of 0 still takes one
            // byte.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
            // A null Message is left out and reads back as null; an empty one is written with a
            // zero length.
            if(instance.Message != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Message as string));
            }
        }

        /// <summary>This response as bytes (the GUI's answer to the viewer).</summary>
        public byte[] Serialize()
        {
            return SerializeToBytes(this);
        }

        /// <summary>
        /// The result has no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(Response instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

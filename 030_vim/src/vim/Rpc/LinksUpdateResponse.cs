/*
 * Carries a list of LinkState entries as repeated field 1 in the protocol buffers wire format.
 * Each entry is its own nested message: Serialize writes key 10, then a varint length, then the
 * entry's bytes, and every deserialize loop passes key 10 to LinkState.DeserializeLengthDelimited,
 * which reads that length and stops at its end. Entries keep their order in both directions. The
 * three deserialize loops differ only in where they stop: at the end of the stream, at a length
 * read from a varint prefix, or at a length the caller gives.
 */
namespace vim.Rpc
{
    public class LinksUpdateResponse
    {
        /// <summary>
        /// Null until it is set or deserialized. Every deserialize path replaces null with an empty
        /// list, so a parsed response never has a null list, even when it has no entries.
        /// </summary>
        public System.Collections.Generic.List<LinkState> LinkStates
        {
            get; set;
        }
        
        public static LinksUpdateResponse Deserialize(System.IO.Stream stream)
        {
            var instance = new LinksUpdateResponse();
            Deserialize(stream, instance);
            return instance;
        }

        public static LinksUpdateResponse DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new LinksUpdateResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LinksUpdateResponse DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new LinksUpdateResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LinksUpdateResponse Deserialize(byte[] buffer)
        {
            var instance = new LinksUpdateResponse();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Entries in the buffer are appended to whatever the existing list already holds; they do
        /// not replace it.
        /// </summary>
        public static LinksUpdateResponse Deserialize(byte[] buffer, LinksUpdateResponse instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LinksUpdateResponse Deserialize(System.IO.Stream stream, LinksUpdateResponse instance)
        {
            if(instance.LinkStates == null)
                instance.LinkStates = new System.Collections.Generic.List<LinkState>();
            // Reads key bytes until end of stream; zero entries is valid and yields an empty list.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2. Each occurrence adds one more element,
                    // so the list grows by one per key instead of being overwritten.
                    case 10:
                        // The nested read consumes the entry's own varint length and exactly that
                        // many bytes, which leaves the stream on the next key.
                        instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Keys for other fields may take more than one byte. ReadKey continues
                        // from the byte already consumed, and SkipKey then passes over the value
                        // by its wire type, so unknown fields do not break parsing.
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

        public static LinksUpdateResponse DeserializeLengthDelimited(System.IO.Stream stream, LinksUpdateResponse instance)
        {
            if(instance.LinkStates == null)
                instance.LinkStates = new System.Collections.Generic.List<LinkState>();
            // The absolute end of this message is the prefix value plus the position just after
            // the prefix. E.g. a prefix of 40 that ends at position 3 gives a limit of 43. The
            // stream must support Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Reaching the end of the stream before the limit means the data was cut short
                    // of what the prefix declared.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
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
                // Overshooting the limit means an entry's own length reached past this message's
                // boundary.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }

        public static LinksUpdateResponse DeserializeLength(System.IO.Stream stream, int length, LinksUpdateResponse instance)
        {
            if(instance.LinkStates == null)
                instance.LinkStates = new System.Collections.Generic.List<LinkState>();
            // The caller's length replaces the prefix; otherwise this loop is the same as the
            // length-delimited one.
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
                            instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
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
        
        public static void Serialize(System.IO.Stream stream, LinksUpdateResponse instance)
        {
            // A null list and an empty list both produce no bytes, and both read back as an empty
            // list.
            if(instance.LinkStates != null)
            {
                foreach(var element in instance.LinkStates)
                {
                    stream.WriteByte(10);
                    // Each entry is serialized into a scratch stream first, because its byte
                    // length has to be written before its bytes.
                    using (var msElement = new System.IO.MemoryStream())
                    {
                        LinkState.Serialize(msElement, element);
                        uint elementLength = (uint)msElement.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, elementLength);
                        // GetBuffer returns the scratch stream's whole internal array, which can
                        // be larger than what was written, so only elementLength bytes are copied.
                        // E.g. 12 bytes written into a 256-byte buffer copies 12.
                        stream.Write(msElement.GetBuffer(), 0, (int)elementLength);
                    }
                }
            }
        }

        /// <summary>
        /// The output is a top-level message with no outer length prefix; read it back with
        /// Deserialize(byte[]) or DeserializeLength.
        /// </summary>
        public static byte[] SerializeToBytes(LinksUpdateResponse instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

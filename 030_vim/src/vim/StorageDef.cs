/*
 * Holds one storage record (a blob index, an offset, a length and a format) and moves it to and
 * from protocol buffer bytes by hand. Each Deserialize overload that takes no instance creates one
 * and passes it to the overload of the same shape that fills a given instance. The byte-array
 * forms first wrap the buffer in a MemoryStream. The three reading loops differ only in where they
 * stop: at end of stream, at a length prefix read from the stream, or at a length the caller
 * passes. Serialize writes the fields in field-number order and leaves format out when it is
 * UNCOMPRESSED, and every reader resets format first so that a missing field means UNCOMPRESSED.
 */
#pragma warning disable CS1591, CS0612, NV1008, NV1009, NV1010

namespace vim
{

    /// <summary>
    /// The properties do no checking, so any value set here is written out as is by Serialize.
    /// </summary>
    public class StorageDef
    {

        private int _blob_index;

        public int blob_index
        {
            get => _blob_index;
            set => _blob_index = value;
        }

        private long _offset;

        public long offset
        {
            get => _offset;
            set => _offset = value;
        }

        private long _lenght;

        public long lenght
        {
            get => _lenght;
            set => _lenght = value;
        }

        /// <summary>
        /// Starts at UNCOMPRESSED, the only named member of Format and its zero value, so a new
        /// instance and one read from bytes that omit field 4 agree.
        /// </summary>
        private StorageDef.Format _format = default(StorageDef.Format);

        public StorageDef.Format format
        {
            get => _format;
            set => _format = value;
        }

        #region ProtoBuf serialization methods

        /// <summary>
        /// Reads until the stream ends, so the message must be the last thing in the stream; use
        /// DeserializeLengthDelimited or DeserializeLength when more data follows.
        /// </summary>
        public static StorageDef Deserialize(global::System.IO.Stream stream)
        {
            StorageDef instance = new StorageDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static StorageDef DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            StorageDef instance = new StorageDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// length is a byte count the caller already knows from its own framing; nothing is read
        /// from the stream to find it.
        /// </summary>
        public static StorageDef DeserializeLength(global::System.IO.Stream stream, int length)
        {
            StorageDef instance = new StorageDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static StorageDef Deserialize(byte[] buffer)
        {
            StorageDef instance = new StorageDef();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance, so fields missing from buffer keep the values instance already
        /// had, except format, which the reader resets.
        /// </summary>
        public static StorageDef Deserialize(byte[] buffer, StorageDef instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// ReadByte returning -1 at a key position is the normal end of the message here, not an
        /// error.
        /// </summary>
        public static StorageDef Deserialize(global::System.IO.Stream stream, StorageDef instance)
        {

            // Needed because Serialize omits format when it is UNCOMPRESSED; without the reset, a
            // reused instance would keep an older format that the bytes no longer mention.
            // blob_index, offset and lenght are not reset, but Serialize always writes them.
            instance.format = StorageDef.Format.UNCOMPRESSED;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Each case is a one-byte protocol buffer key, the field number shifted left three
                // bits ORed with the wire type: 8, 16, 24 and 32 are fields 1 to 4 with wire type
                // 0 (varint), e.g. 24 = 3 << 3 | 0.
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and narrowed; in the default unchecked
                        // context a negative int that Serialize wrote as a ten-byte varint comes
                        // back unchanged, e.g. -1 reads as 0xFFFFFFFFFFFFFFFF and casts back to
                        // -1.
                        instance.blob_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.lenght = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        // No range check is made: any number in field 4 becomes a Format value,
                        // named or not, and Serialize writes it back unchanged.
                        instance.format = (StorageDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // Any other first byte is decoded as a full key, which may span more
                        // bytes; a known field sent with an unexpected wire type also lands here
                        // and is skipped rather than read.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                // Field number 0 is not allowed in protocol buffers, so it signals
                                // corrupt or misaligned input rather than an unknown field.
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                // Unknown fields are consumed and dropped, so they do not survive
                                // a read followed by Serialize.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }


            return instance;
        }

        public static StorageDef DeserializeLengthDelimited(global::System.IO.Stream stream, StorageDef instance)
        {
            instance.format = StorageDef.Format.UNCOMPRESSED;

            // The prefix gives the body size, so adding the position after the prefix yields the
            // absolute end; e.g. a prefix of 6 that leaves Position at 10 gives an end of 16. This
            // needs a stream whose Position can be read.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position < length)
                {
                    // Hitting end of stream inside the declared body means the data is cut short,
                    // so unlike Deserialize this throws.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.blob_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 24:
                            instance.lenght = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 32:
                            instance.format = (StorageDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }

                            break;
                    }

                    continue;
                }

                // Stops only when the last field ends exactly at the computed end; a value that
                // ran across it, e.g. ending at 17 when the end is 16, throws instead.
                if (stream.Position == length)
                {
                    break;
                }
                else
                {
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
            }


            return instance;
        }

        public static StorageDef DeserializeLength(global::System.IO.Stream stream, int length, StorageDef instance)
        {
            instance.format = StorageDef.Format.UNCOMPRESSED;
            // Same bounds rule as DeserializeLengthDelimited, but measured from where the body
            // starts, since no prefix is read.
            long startPosition = stream.Position;
            while ((stream.Position - startPosition) < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.blob_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.lenght = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.format = (StorageDef.Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }

            // The loop exits once the count of bytes read reaches length, so a last field that
            // overshot is caught here: with length 6 starting at 0, ending at 7 throws.
            if (stream.Position != startPosition + length)
                throw new global::System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Writes the three numeric fields even when they are zero, which is why the readers need
        /// not reset them. Negative values cast to ulong become ten-byte varints.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, StorageDef instance)
        {


            // Key field -> .vim5.StorageDef.blob_index type: int32 wire-type 0
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.blob_index);
            // Key field -> .vim5.StorageDef.offset type: int64 wire-type 0
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
            // Key field -> .vim5.StorageDef.lenght type: int64 wire-type 0
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lenght);
            // Zero is the protocol buffer default and every reader sets it before parsing, so
            // leaving it out loses nothing.
            if (instance.format != StorageDef.Format.UNCOMPRESSED)
            {
                // Key field -> .vim5.StorageDef.format type: .Format wire-type 0
                stream.WriteByte(32);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            }
        }

        /// <summary>
        /// ToArray copies exactly the written bytes, without the spare capacity of the stream's
        /// buffer.
        /// </summary>
        public static byte[] SerializeToBytes(StorageDef instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                StorageDef.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
        /// <summary>
        /// Values travel as varints in field 4 (key byte 32).
        /// </summary>
        public enum Format
        {
            UNCOMPRESSED = 0,
        }

    }

}

#pragma warning restore CS1591, CS0612, NV1008, NV1009, NV1010

/*
 * Reads and writes a two-field Protocol Buffers message with SilentOrbit's ProtocolParser: field 1
 * is a varint Result and field 2 a UTF-8 ErrorMessage. Three readers share one field loop and
 * differ only in where they stop: at the end of the stream, after a varint length prefix, or after
 * a length given by the caller. The convenience overloads create a default instance or wrap a byte
 * array in a MemoryStream and delegate to those readers, and Serialize and SerializeToBytes
 * produce the matching bytes.
 */
using System.IO;

namespace amazon.lib
{
    /// <summary>
    /// A value type, so the ref overloads fill the caller's variable in place while the others
    /// return a copy.
    /// </summary>
    public struct SimpleResponse
    {
        public Result Result { get; set; }

        public string ErrorMessage { get; set; }

        public static SimpleResponse Deserialize(Stream stream)
        {
            var instance = new SimpleResponse();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SimpleResponse DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SimpleResponse();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SimpleResponse DeserializeLength(Stream stream, int length)
        {
            var instance = new SimpleResponse();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SimpleResponse Deserialize(byte[] buffer)
        {
            var instance = new SimpleResponse();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance through ref and also returns a copy of it.
        /// </summary>
        public static SimpleResponse Deserialize(byte[] buffer, ref SimpleResponse instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads fields until ReadByte reports the end of the stream, so the stream must hold
        /// nothing but this message. Result is first set to LoginTemporaryByLimit and keeps that
        /// value if field 1 is absent, while ErrorMessage keeps its earlier value when field 2 is
        /// absent. A field that appears twice overwrites the first value.
        /// </summary>
        public static SimpleResponse Deserialize(Stream stream, ref SimpleResponse instance)
        {
            instance.Result = Result.LoginTemporaryByLimit;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key 8 is field 1 with wire type 0, a varint: (1 << 3) | 0.
                    case 8:
                        instance.Result = ((Result)(int)(ulong)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        break;
                    // Key 18 is field 2 with wire type 2, length-delimited: (2 << 3) | 2.
                    case 18:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    // Any other key, including multi-byte keys for larger field numbers, is
                    // decoded by ReadKey and skipped, so unknown fields are tolerated; field
                    // number 0 is not valid in Protocol Buffers and aborts the read.
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0u)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads a varint byte count first and stops exactly there. For example, a one-byte prefix
        /// of 5 read at position 10 leaves Position at 11, so the limit is 16. Running out of data
        /// before the limit throws EndOfStreamException, and a field that ends past it throws
        /// InvalidOperationException. The stream must support Position.
        /// </summary>
        public static SimpleResponse DeserializeLengthDelimited(Stream stream, ref SimpleResponse instance)
        {
            instance.Result = Result.LoginTemporaryByLimit;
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
                            instance.Result = ((Result)(int)(ulong)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            break;
                        case 18:
                            instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0u)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

                            break;
                    }
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Works like the length-delimited reader, except that the caller supplies the byte count,
        /// measured from the current Position.
        /// </summary>
        public static SimpleResponse DeserializeLength(Stream stream, int length, ref SimpleResponse instance)
        {
            instance.Result = Result.LoginTemporaryByLimit;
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
                            instance.Result = ((Result)(int)(ulong)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            break;
                        case 18:
                            instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0u)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

                            break;
                    }
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Always writes field 1, even for the default value, and writes field 2 only when it is
        /// not null, so an empty string is still sent. A negative Result sign-extends through the
        /// ulong cast into a large varint.
        /// </summary>
        public static void Serialize(Stream stream, SimpleResponse instance)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Result);
            if (instance.ErrorMessage != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ErrorMessage));
            }

        }

        /// <summary>
        /// Returns the raw message with no length prefix, the form that Deserialize(byte[]) reads.
        /// </summary>
        public static byte[] SerializeToBytes(SimpleResponse instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}

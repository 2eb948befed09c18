/*
 * Handles a Protocol Buffers message with no fields: every reader consumes and discards whatever
 * fields are present, and Serialize writes nothing. The readers follow SimpleResponse's three
 * stopping rules, which are end of stream, a varint length prefix, or a length given by the
 * caller. The helper overloads create an instance or wrap a byte array in a MemoryStream before
 * delegating.
 */
using System.IO;

namespace amazon.lib
{
    /// <summary>
    /// A reference type, so each reader returns the same object it was given.
    /// </summary>
    public class Void
    {
        #region Helper methods

        public static Void Deserialize(Stream stream)
        {
            var instance = new Void();
            Deserialize(stream, instance);
            return instance;
        }

        public static Void DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Void();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Void DeserializeLength(Stream stream, int length)
        {
            var instance = new Void();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Void Deserialize(byte[] buffer)
        {
            var instance = new Void();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Void Deserialize(byte[] buffer, Void instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        #endregion
        #region Protocol Buffers serialization

        /// <summary>
        /// Every key is skipped through ReadKey and SkipKey, so any well-formed input is accepted
        /// and an empty stream returns the instance at once. Field number 0 throws IOException.
        /// </summary>
        public static Void Deserialize(Stream stream, Void instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0u)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        /// <summary>
        /// Reads a varint count of bytes to skip; a prefix of 3 means three bytes of fields.
        /// Reaching the end of the stream first throws EndOfStreamException, and skipping past the
        /// limit throws InvalidOperationException.
        /// </summary>
        public static Void DeserializeLengthDelimited(Stream stream, Void instance)
        {
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// The limit is measured from the current Position; a length of 0 returns at once without
        /// reading.
        /// </summary>
        public static Void DeserializeLength(Stream stream, int length, Void instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Writes no bytes, so the serialized form is empty and carries no length prefix for
        /// DeserializeLengthDelimited.
        /// </summary>
        public static void Serialize(Stream stream, Void instance)
        {
        }

        /// <summary>
        /// Always returns an empty array, since Serialize writes nothing.
        /// </summary>
        public static byte[] SerializeToBytes(Void instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }
}

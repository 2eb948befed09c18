/*
 * Encodes and decodes a pair of strings in protocol buffers wire format, with bucketName at field
 * 1 and filePath at field 2. MsgViewer embeds it as its field 2 and relies on the length-delimited
 * decoder to stop at the end of the embedded body. Decoding can run to end of stream, to a length
 * prefix, or to a length the caller gives, and all three skip unknown fields and reject field
 * number 0. Nothing is reset before decoding, so reusing an instance lays new values over old
 * ones.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Neither string is checked, and either may be null.
    /// </summary>
    public class ProjectRef
    {
        public string bucketName { get; set; }
        public string filePath { get; set; }

        public ProjectRef()
        {
        }

        /// <summary>
        /// Reads until the stream ends, so it cannot be used for an embedded copy that other fields
        /// follow.
        /// </summary>
        public static ProjectRef Deserialize(Stream stream)
        {
            var instance = new ProjectRef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// MsgViewer uses this overload for its field 2; the stream must support Position.
        /// </summary>
        public static ProjectRef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ProjectRef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ProjectRef DeserializeLength(Stream stream, int length)
        {
            var instance = new ProjectRef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ProjectRef Deserialize(byte[] buffer)
        {
            var instance = new ProjectRef();
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance; a string that is missing from the buffer keeps its previous
        /// value.
        /// </summary>
        public static ProjectRef Deserialize(byte[] buffer, ProjectRef instance)
        {
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        public static ProjectRef Deserialize(Stream stream, ProjectRef instance)
        {
            for (;;)
            {
                // End of stream ends the message normally in this unbounded form.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 10 is (1 << 3) | 2 and 18 is (2 << 3) | 2, so both fields are
                    // length-delimited UTF-8 strings; a repeated field keeps its last value.
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    // Any other key has its value skipped, and field number 0 means the data is
                    // misaligned.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ProjectRef DeserializeLengthDelimited(Stream stream, ProjectRef instance)
        {
            // Example: a prefix of 8 with Position at 5 afterwards gives a limit of 13; an
            // embedded prefix of 0 ends the loop at once, leaving both strings as they were.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            for (;;)
            {
                // Passing the limit means a string's length ran beyond the declared body, so this
                // throws instead of reading the enclosing message's next field.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // End of stream before the limit means the body was truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ProjectRef DeserializeLength(Stream stream, int length, ProjectRef instance)
        {
            // A length of 0 makes the limit equal to the current position, so nothing is read.
            long limit = stream.Position + length;
            for (;;)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// A null string is left out, while an empty one is written as a key and a zero length.
        /// With both strings null nothing is written, yet MsgViewer still emits key 18 and a length
        /// of 0, so the decoded MsgViewer has a non-null projectRef with both strings null.
        /// </summary>
        public static void Serialize(Stream stream, ProjectRef instance)
        {
            string bucketValue = instance.bucketName;
            if (bucketValue != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(bucketValue));
            }

            string pathValue = instance.filePath;
            if (pathValue != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(pathValue));
            }
        }

        /// <summary>
        /// The bytes carry no length prefix and pair with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ProjectRef instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }
    }
}

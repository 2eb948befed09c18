/*
 * Holds a string Path (field 1) and a nested Transform_d ParentTransform (field 2), and reads and
 * writes them in the protocol buffers wire format through SilentOrbit's ProtocolParser.
 * Deserializing runs through one of three loops, which stop at the end of the stream, at a length
 * read from a varint prefix, or at a length the caller gives. The public overloads only choose a
 * loop and supply an instance. The nested transform is read by
 * Transform_d.DeserializeLengthDelimited and written by Serialize with its own length prefix, so
 * both sides use the same framing. Absent fields are not written, and on read they are left
 * untouched.
 */
namespace vim.Rpc
{
    public class Model
    {
        public string Path
        {
            get; set;
        }
        /// <summary>
        /// Null means no transform was sent; Serialize then leaves out field 2.
        /// </summary>
        public Transform_d ParentTransform
        {
            get; set;
        }
        
        public static Model Deserialize(System.IO.Stream stream)
        {
            var instance = new Model();
            Deserialize(stream, instance);
            return instance;
        }

        public static Model DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Model();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Model DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Model();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Model Deserialize(byte[] buffer)
        {
            var instance = new Model();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: Path is replaced if the buffer has one, and an existing
        /// ParentTransform is updated in place instead of being replaced.
        /// </summary>
        public static Model Deserialize(byte[] buffer, Model instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Model Deserialize(System.IO.Stream stream, Model instance)
        {
            // Stops only when ReadByte returns -1, so any bytes after this message in the stream
            // are read as part of it.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 = field 1, wire type 2: a varint length followed by UTF-8 bytes. A second
                    // Path key overwrites the first.
                    case 10:
                        instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // 18 = field 2, wire type 2: an embedded message with its own length prefix.
                    case 18:
                        // The first occurrence of field 2 creates the transform. A repeated field
                        // 2 merges into the transform already read instead of replacing it, which
                        // is the wire format's rule for embedded messages.
                        if (instance.ParentTransform == null)
                            instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
                        continue;
                    default:
                        // Other keys may span several varint bytes. ReadKey finishes decoding from
                        // the byte already read, and the value is then skipped by its wire type.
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

        public static Model DeserializeLengthDelimited(System.IO.Stream stream, Model instance)
        {
            // ReadUInt32 returns the count of bytes that follow the prefix. Adding the position
            // after the prefix turns it into an absolute end. E.g. a count of 9 with the position
            // at 2 after the prefix gives a limit of 11.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit means the input is shorter than its
                    // prefix said.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            if (instance.ParentTransform == null)
                                instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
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
                // A position past the limit means the last field read, which may be the nested
                // transform, ran past this message's end.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }

        public static Model DeserializeLength(System.IO.Stream stream, int length, Model instance)
        {
            // The caller's length takes the place of the prefix; nothing is read before the first
            // key.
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
                            instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            if (instance.ParentTransform == null)
                                instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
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
        /// Writes only the message body, with no outer length prefix.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Model instance)
        {
            if(instance.Path != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Path as string));
            }
            if(instance.ParentTransform != null)
            {
                stream.WriteByte(18);
                // The transform's bytes go into a scratch stream first, because their length must
                // be written ahead of them.
                using (var msInstanceParentTransform = new System.IO.MemoryStream())
                {
                    Transform_d.Serialize(msInstanceParentTransform, instance.ParentTransform);
                    uint instanceParentTransformLength = (uint)msInstanceParentTransform.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceParentTransformLength);
                    // GetBuffer exposes the full internal array, which may be longer than the data
                    // written, so only the first instanceParentTransformLength bytes are sent.
                    stream.Write(msInstanceParentTransform.GetBuffer(), 0, (int)instanceParentTransformLength);
                }
            }
        }

        /// <summary>
        /// ToArray copies exactly the bytes written, and Deserialize(byte[]) can read them back.
        /// </summary>
        public static byte[] SerializeToBytes(Model instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

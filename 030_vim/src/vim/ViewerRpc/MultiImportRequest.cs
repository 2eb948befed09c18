/*
 * Carries a list of path strings (repeated field 1) and an optional nested SProjectReference
 * (field 2) in the protocol buffers wire format, using SilentOrbit's ProtocolParser. On the wire,
 * each path is its own key 10 entry, and the deserialize loops append one string per key, so order
 * is kept. The project is read through SProjectReference.DeserializeLengthDelimited and written by
 * Serialize with a matching length prefix. The public overloads pick one of three loops, which end
 * at the end of the stream, at a varint-prefixed length, or at a length the caller gives. They
 * fill either a new instance or one the caller supplies.
 */
namespace vim.ViewerRpc
{
    public class MultiImportRequest
    {
        /// <summary>
        /// Every deserialize path replaces null with an empty list before reading, so a parsed
        /// request never has null Paths.
        /// </summary>
        public System.Collections.Generic.List<string> Paths
        {
            get; set;
        }
        /// <summary>
        /// Null when no project was sent; Serialize then leaves out field 2.
        /// </summary>
        public SProjectReference Project
        {
            get; set;
        }
        
        public static MultiImportRequest Deserialize(System.IO.Stream stream)
        {
            var instance = new MultiImportRequest();
            Deserialize(stream, instance);
            return instance;
        }

        public static MultiImportRequest DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new MultiImportRequest();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MultiImportRequest DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new MultiImportRequest();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MultiImportRequest Deserialize(byte[] buffer)
        {
            var instance = new MultiImportRequest();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: paths in the buffer are appended to any existing list,
        /// and an existing Project is updated in place.
        /// </summary>
        public static MultiImportRequest Deserialize(byte[] buffer, MultiImportRequest instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MultiImportRequest Deserialize(System.IO.Stream stream, MultiImportRequest instance)
        {
            if(instance.Paths == null)
                instance.Paths = new System.Collections.Generic.List<string>();
            // Reads until ReadByte returns -1; data with no paths leaves an empty list.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 = field 1, wire type 2. Because the field is repeated, each occurrence
                    // adds one string. E.g. the bytes 10,1,'a',10,1,'b' produce Paths ["a","b"].
                    case 10:
                        instance.Paths.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    // 18 = field 2, wire type 2: an embedded message with its own length prefix.
                    case 18:
                        // The first occurrence creates the project; a later one merges its fields
                        // into the same object instead of replacing it.
                        if (instance.Project == null)
                            instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
                        else
                            SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
                        continue;
                    default:
                        // Keys of other fields can be multi-byte varints. Decoding resumes from
                        // the byte already read, and the value is then skipped by its wire type,
                        // so unknown fields are tolerated.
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

        public static MultiImportRequest DeserializeLengthDelimited(System.IO.Stream stream, MultiImportRequest instance)
        {
            if(instance.Paths == null)
                instance.Paths = new System.Collections.Generic.List<string>();
            // The prefix counts the bytes after itself, so adding the position reached after
            // reading it gives the absolute end. E.g. a prefix of 20 that ends at position 4 gives
            // a limit of 24.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit is an error, because the prefix
                    // promised more bytes.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.Paths.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 18:
                            if (instance.Project == null)
                                instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
                            else
                                SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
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
                // An overshoot means a path string or the nested project ran past this message's
                // declared end.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }

        public static MultiImportRequest DeserializeLength(System.IO.Stream stream, int length, MultiImportRequest instance)
        {
            if(instance.Paths == null)
                instance.Paths = new System.Collections.Generic.List<string>();
            // The caller's length stands in for the prefix; the loop is otherwise the same.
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
                            instance.Paths.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 18:
                            if (instance.Project == null)
                                instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
                            else
                                SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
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
        
        public static void Serialize(System.IO.Stream stream, MultiImportRequest instance)
        {
            // A null list writes nothing, and so does an empty one; both read back as an empty
            // list.
            if(instance.Paths != null)
            {
                foreach(var element in instance.Paths)
                {
                    // Each path gets its own key instead of one packed block, which is how
                    // repeated strings are laid out in the wire format.
                    stream.WriteByte(10);
                    // Strings are encoded as UTF-8 and written with their byte length, which can
                    // exceed the character count for non-ASCII paths.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(element as string));
                }
            }
            if(instance.Project != null)
            {
                stream.WriteByte(18);
                // The project is serialized into a scratch stream first, so its byte length is
                // known before it is written.
                using (var msInstanceProject = new System.IO.MemoryStream())
                {
                    SProjectReference.Serialize(msInstanceProject, instance.Project);
                    uint instanceProjectLength = (uint)msInstanceProject.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceProjectLength);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // the write is limited to instanceProjectLength bytes.
                    stream.Write(msInstanceProject.GetBuffer(), 0, (int)instanceProjectLength);
                }
            }
        }

        /// <summary>
        /// The output has no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(MultiImportRequest instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

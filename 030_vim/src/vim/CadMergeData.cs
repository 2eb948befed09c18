/*
 * Reads and writes a protocol-buffer message that holds two repeated embedded messages: field 1
 * collects CadModelMergeData entries and field 2 collects ModelPersistentData entries. Each entry
 * is written as its key byte, then a varint length, then the entry's own serialized bytes. Each
 * entry is read back through that type's DeserializeLengthDelimited, so its length prefix bounds
 * it. The three Deserialize variants differ only in where the message stops: at end of stream, at
 * a varint length prefix read first, or at a length the caller passes. Reading appends to the
 * instance's lists, so reusing an instance accumulates entries.
 */
namespace vim
{
    public class CadMergeData
    {
        public System.Collections.Generic.List<vim.CadModelMergeData> models { get; set; }

        public System.Collections.Generic.List<vim.ModelPersistentData> modelPersistentData { get; set; }

        /// <summary>
        /// Reads until the stream reports end of data, so the whole remaining stream is taken as
        /// one message; use DeserializeLengthDelimited when other data follows it.
        /// </summary>
        public static CadMergeData Deserialize(System.IO.Stream stream)
        {
            var instance = new CadMergeData();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the message, the form in which embedded messages
        /// are written.
        /// </summary>
        public static CadMergeData DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new CadMergeData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CadMergeData DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new CadMergeData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CadMergeData Deserialize(byte[] buffer)
        {
            var instance = new CadMergeData();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance rather than a new one: entries already in its lists are kept,
        /// and the decoded ones are appended after them.
        /// </summary>
        public static CadMergeData Deserialize(byte[] buffer, CadMergeData instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The lists are created only when null, so an empty input still yields two empty lists
        /// rather than null, and existing entries are never cleared.
        /// </summary>
        public static CadMergeData Deserialize(System.IO.Stream stream, CadMergeData instance)
        {
            if (instance.models == null)
                instance.models = new System.Collections.Generic.List<vim.CadModelMergeData>();
            if (instance.modelPersistentData == null)
                instance.modelPersistentData = new System.Collections.Generic.List<vim.ModelPersistentData>();
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each key byte is the protocol-buffer key (field << 3) | wire type. 10 is field 1
                // and 18 is field 2, both with wire type 2 (length-delimited), so each entry
                // carries its own length prefix. Entries may arrive interleaved in any order, and
                // each is appended to its list in arrival order.
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.models.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 18:
                        {
                            instance.modelPersistentData.Add(vim.ModelPersistentData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    // Any other key, including a multi-byte key whose first byte lands here, is
                    // completed by ReadKey and its value is skipped according to its wire type.
                    // Fields this type does not list are therefore passed over, not rejected.
                    // Field numbers start at 1, so field 0 means the bytes are not a valid
                    // message.
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        public static CadMergeData DeserializeLengthDelimited(System.IO.Stream stream, CadMergeData instance)
        {
            if (instance.models == null)
                instance.models = new System.Collections.Generic.List<vim.CadModelMergeData>();
            if (instance.modelPersistentData == null)
                instance.modelPersistentData = new System.Collections.Generic.List<vim.ModelPersistentData>();
            // The prefix counts the bytes after itself. If a prefix of 27 ends at position 1, the
            // loop stops at position 28. Reading Position needs a stream that supports it.
            var length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // A nested entry whose bytes cross the stated end leaves Position beyond the
                // limit, and that throws here rather than reading on into whatever follows.
                if (stream.Position > length)
                    throw new System.InvalidOperationException("Read past max limit");
                else if (stream.Position == length)
                    break;
                var keyByte = stream.ReadByte();
                // Running out of data before the stated length is an error here. This differs from
                // the plain Deserialize, where end of stream is the normal stop.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.models.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 18:
                        {
                            instance.modelPersistentData.Add(vim.ModelPersistentData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        public static CadMergeData DeserializeLength(System.IO.Stream stream, int length, CadMergeData instance)
        {
            if (instance.models == null)
                instance.models = new System.Collections.Generic.List<vim.CadModelMergeData>();
            if (instance.modelPersistentData == null)
                instance.modelPersistentData = new System.Collections.Generic.List<vim.ModelPersistentData>();
            // Same bounded loop as DeserializeLengthDelimited, but the caller supplies the byte
            // count, so no prefix is read. A length of 0 returns at once with two empty lists.
            var endPosition = (stream.Position + length);
            while (true)
            {
                if (stream.Position > endPosition)
                    throw new System.InvalidOperationException("Read past max limit");
                else if (stream.Position == endPosition)
                    break;
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.models.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    case 18:
                        {
                            instance.modelPersistentData.Add(vim.ModelPersistentData.DeserializeLengthDelimited(stream));
                            continue;
                        }

                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        /// <summary>
        /// Writes every model entry before any persistent-data entry. A null list writes nothing,
        /// so both null and empty lists read back as empty lists.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, CadMergeData instance)
        {
            if (instance.models != null)
                foreach (var instanceItem in instance.models)
                {
                    stream.WriteByte(10);
                    // Each entry is first serialized into a scratch stream because its length has
                    // to be written before its bytes.
                    using (var msInstanceItem = new System.IO.MemoryStream())
                    {
                        vim.CadModelMergeData.Serialize(msInstanceItem, instanceItem);
                        var instanceItemLength = (uint)msInstanceItem.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceItemLength);
                        // GetBuffer returns the backing array, which can be longer than the data,
                        // so only the first Length bytes are copied out.
                        stream.Write(msInstanceItem.GetBuffer(), 0, (int)instanceItemLength);
                    }

                }

            if (instance.modelPersistentData != null)
                foreach (var instanceItem in instance.modelPersistentData)
                {
                    stream.WriteByte(18);
                    using (var msInstanceItem = new System.IO.MemoryStream())
                    {
                        vim.ModelPersistentData.Serialize(msInstanceItem, instanceItem);
                        var instanceItemLength = (uint)msInstanceItem.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceItemLength);
                        stream.Write(msInstanceItem.GetBuffer(), 0, (int)instanceItemLength);
                    }

                }

        }

        /// <summary>
        /// ToArray returns a new array sized to the written data, suitable for Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(CadMergeData instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }

        }

    }

}

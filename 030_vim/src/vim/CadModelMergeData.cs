/*
 * Reads and writes one model entry as a protocol-buffer message. Text fields are length-prefixed
 * UTF-8 strings, path is a repeated string, hidden is a varint bool, and uniqueId and evvirelId
 * are fixed 8-byte values. The fixed values go through a BinaryReader or BinaryWriter on the same
 * stream, whose little-endian ulong layout matches the protocol-buffer fixed64 encoding. Key bytes
 * and all other values go through ProtocolParser directly on the stream. The three readers share
 * one field switch and differ only in how the end of the message is found. CadMergeData reads each
 * entry through DeserializeLengthDelimited and writes it through Serialize.
 */
namespace vim
{
    public class CadModelMergeData
    {
        public string userName { get; set; }

        public string cadModelId { get; set; }

        /// <summary>
        /// Field 4 on the wire, a fixed 8-byte value rather than a varint.
        /// </summary>
        public ulong uniqueId { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Repeated field 7. Each element is its own keyed string, so element order is kept and
        /// reading appends.
        /// </summary>
        public System.Collections.Generic.List<string > path { get; set; }

        public string sourceFileName { get; set; }

        public bool hidden { get; set; }

        /// <summary>
        /// Field 10 on the wire, also a fixed 8-byte value.
        /// </summary>
        public ulong evvirelId { get; set; }

        /// <summary>
        /// Reads to end of stream, so the whole remaining stream is treated as one entry.
        /// </summary>
        public static CadModelMergeData Deserialize(System.IO.Stream stream)
        {
            var instance = new CadModelMergeData();
            Deserialize(stream, instance);
            return instance;
        }

        public static CadModelMergeData DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new CadModelMergeData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CadModelMergeData DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new CadModelMergeData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CadModelMergeData Deserialize(byte[] buffer)
        {
            var instance = new CadModelMergeData();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Scalar fields present in the buffer are overwritten, absent ones keep the instance's
        /// current values, and path elements are appended to the existing list.
        /// </summary>
        public static CadModelMergeData Deserialize(byte[] buffer, CadModelMergeData instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CadModelMergeData Deserialize(System.IO.Stream stream, CadModelMergeData instance)
        {
            // The reader is left undisposed. Disposing a BinaryReader closes the stream it wraps
            // by default, which would end the caller's stream.
            var reader = new System.IO.BinaryReader(stream);
            // path is the only list. It is created when null, so a message with no path elements
            // reads back as an empty list, not null.
            if (instance.path == null)
                instance.path = new System.Collections.Generic.List<string>();
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // 10, 18, 50, 58 and 66 are fields 1, 2, 6, 7 and 8 with wire type 2
                // (length-prefixed). 33 and 81 are fields 4 and 10 with wire type 1 (8 bytes). 72
                // is field 9 with wire type 0 (varint). Fields 3 and 5 have no case, so they fall
                // to the default branch and are skipped. A field repeated in the input replaces
                // the earlier value, except path, which adds.
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.userName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 18:
                        {
                            instance.cadModelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 33:
                        {
                            // ReadUInt64 consumes exactly the 8 bytes that wire type 1 carries, so
                            // the next key byte lines up.
                            instance.uniqueId = reader.ReadUInt64();
                            continue;
                        }

                    case 50:
                        {
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 58:
                        {
                            // Each occurrence of key 58 adds one element, so a path of "A", "B"
                            // arrives as two separately keyed strings.
                            instance.path.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        }

                    case 66:
                        {
                            instance.sourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 72:
                        {
                            instance.hidden = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            continue;
                        }

                    case 81:
                        {
                            instance.evvirelId = reader.ReadUInt64();
                            continue;
                        }

                    // A key not listed above, or one longer than one byte, is completed by ReadKey
                    // and its value is skipped by wire type. Field 0 never belongs to a valid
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

        public static CadModelMergeData DeserializeLengthDelimited(System.IO.Stream stream, CadModelMergeData instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            if (instance.path == null)
                instance.path = new System.Collections.Generic.List<string>();
            // The varint prefix counts the bytes after itself, so the end is that count plus the
            // position right after the prefix. Reading Position requires a stream that supports
            // it.
            var length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // A value that crosses the stated end, such as a string whose length runs past it,
                // leaves Position beyond the limit, and the next pass throws.
                if (stream.Position > length)
                    throw new System.InvalidOperationException("Read past max limit");
                else if (stream.Position == length)
                    break;
                var keyByte = stream.ReadByte();
                // End of stream before the stated length is an error here, not a normal stop.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.userName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 18:
                        {
                            instance.cadModelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 33:
                        {
                            instance.uniqueId = reader.ReadUInt64();
                            continue;
                        }

                    case 50:
                        {
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 58:
                        {
                            instance.path.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        }

                    case 66:
                        {
                            instance.sourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 72:
                        {
                            instance.hidden = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            continue;
                        }

                    case 81:
                        {
                            instance.evvirelId = reader.ReadUInt64();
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

        public static CadModelMergeData DeserializeLength(System.IO.Stream stream, int length, CadModelMergeData instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            if (instance.path == null)
                instance.path = new System.Collections.Generic.List<string>();
            // The caller gives the byte count, so no prefix is read. A length of 0 returns at
            // once, with only path set to an empty list.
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
                            instance.userName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 18:
                        {
                            instance.cadModelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 33:
                        {
                            instance.uniqueId = reader.ReadUInt64();
                            continue;
                        }

                    case 50:
                        {
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 58:
                        {
                            instance.path.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        }

                    case 66:
                        {
                            instance.sourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }

                    case 72:
                        {
                            instance.hidden = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            continue;
                        }

                    case 81:
                        {
                            instance.evvirelId = reader.ReadUInt64();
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
        /// Null strings are omitted, so they read back as null. uniqueId, hidden and evvirelId are
        /// always written, so a reader always sees them, even at their defaults.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, CadModelMergeData instance)
        {
            // Fields go out in field-number order: 1, 2, 4, 6, 7, 8, 9, 10. An entry with every
            // string null and path empty is 20 bytes: 9 for uniqueId (key plus 8), 2 for hidden
            // (key plus one varint byte) and 9 for evvirelId.
            var writer = new System.IO.BinaryWriter(stream);
            {
                var __value = instance.userName;
                if (__value != null)
                {
                    stream.WriteByte(10);
                    // WriteBytes writes the UTF-8 byte count as a varint, then the bytes, so "ab"
                    // becomes 10, 2 and its two bytes. The count is of bytes, not characters, so
                    // non-ASCII text takes more than one byte per character.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__value));
                }

            }

            {
                var __value = instance.cadModelId;
                if (__value != null)
                {
                    stream.WriteByte(18);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__value));
                }

            }

            stream.WriteByte(33);
            // BinaryWriter writes the ulong as 8 little-endian bytes, the same layout ReadUInt64
            // reads back after key 33.
            writer.Write(instance.uniqueId);
            {
                var __value = instance.name;
                if (__value != null)
                {
                    stream.WriteByte(50);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__value));
                }

            }

            // Both a null list and an empty list write nothing here, so either one reads back as
            // an empty list.
            if (instance.path != null)
                foreach (var __item in instance.path)
                {
                    stream.WriteByte(58);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__item));
                }

            {
                var __value = instance.sourceFileName;
                if (__value != null)
                {
                    stream.WriteByte(66);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__value));
                }

            }

            stream.WriteByte(72);
            // Because this key is present in every entry, deserializing into a reused instance
            // always resets hidden. An omitted string, by contrast, keeps the instance's old
            // value.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.hidden);
            stream.WriteByte(81);
            writer.Write(instance.evvirelId);
        }

        /// <summary>
        /// The returned array round-trips through Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(CadModelMergeData instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }

        }

    }

}

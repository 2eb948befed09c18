/*
 * Reads and writes a preference set in the Protocol Buffers wire format, using the SilentOrbit
 * ProtocolParser helpers for varints, strings and bytes. A ProjectPrefsBlob holds a list of Slot
 * records; each Slot pairs a string key with an Item that carries typed value fields. On read, the
 * top-level parser passes each field-1 record to Slot.DeserializeLengthDelimited, which passes its
 * field-2 record to Item.DeserializeLengthDelimited, so control moves down the nesting while one
 * shared stream position advances. Serialize mirrors this, buffering each nested message in a
 * MemoryStream so its length prefix can be written before its bytes.
 */
namespace vim
{
    /// <summary>
    /// Root message whose only field is the repeated Slot list (field 1); every static method on it
    /// returns or fills an instance rather than using instance state.
    /// </summary>
    public class ProjectPrefsBlob
    {
        /// <summary>
        /// Filled in stream order, one Slot per field-1 record; the Deserialize overloads create it
        /// when null but never clear it, so reading into a reused instance appends.
        /// </summary>
        public global::System.Collections.Generic.List<global::vim.ProjectPrefsBlob.Slot> slots { get; set; }

        /// <summary>
        /// Reads until the stream reports end of data, so the whole remaining stream must be this
        /// one message.
        /// </summary>
        public static global::vim.ProjectPrefsBlob Deserialize(global::System.IO.Stream stream)
        {
            global::vim.ProjectPrefsBlob instance = new global::vim.ProjectPrefsBlob();
            global::vim.ProjectPrefsBlob.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first and reads exactly that many bytes, leaving the stream
        /// positioned after the message.
        /// </summary>
        public static global::vim.ProjectPrefsBlob DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            global::vim.ProjectPrefsBlob instance = new global::vim.ProjectPrefsBlob();
            global::vim.ProjectPrefsBlob.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count instead of a prefix; the stream must report Position,
        /// since the limit is computed from it.
        /// </summary>
        public static global::vim.ProjectPrefsBlob DeserializeLength(global::System.IO.Stream stream, int length)
        {
            global::vim.ProjectPrefsBlob instance = new global::vim.ProjectPrefsBlob();
            global::vim.ProjectPrefsBlob.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream, so the whole array is treated as one message with no
        /// length prefix.
        /// </summary>
        public static global::vim.ProjectPrefsBlob Deserialize(byte[] buffer)
        {
            global::vim.ProjectPrefsBlob instance = new global::vim.ProjectPrefsBlob();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                global::vim.ProjectPrefsBlob.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: slots already in its list are kept and the parsed ones
        /// are appended after them.
        /// </summary>
        public static global::vim.ProjectPrefsBlob Deserialize(byte[] buffer, global::vim.ProjectPrefsBlob instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                global::vim.ProjectPrefsBlob.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core unbounded reader; it loops until ReadByte returns -1, so unlike the bounded readers
        /// an empty stream simply yields an instance with an empty list.
        /// </summary>
        public static global::vim.ProjectPrefsBlob Deserialize(global::System.IO.Stream stream, global::vim.ProjectPrefsBlob instance)
        {
            if (instance.slots == null)
                instance.slots = new global::System.Collections.Generic.List<global::vim.ProjectPrefsBlob.Slot>();
            while (true)
            {
                // Protobuf keys are varints; most keys fit in one byte, so that byte is first
                // compared with the known key values and only unmatched bytes go through the full
                // key parse.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // A key byte is field number shifted left by three plus the wire type: 10 is (1 <<
                // 3) | 2, field 1 as a length-delimited record.
                switch (keyByte)
                {
                    case 10:
                        // The Slot reader consumes its own varint length and stops at that limit,
                        // so the loop resumes at the next key.
                        instance.slots.Add(global::vim.ProjectPrefsBlob.Slot.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // ReadKey treats this byte as the start of a key varint, reading more
                        // bytes if needed, and splits it into field number and wire type.
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not allowed in the wire format, so reading it means
                        // the stream is misaligned or corrupt.
                        if (key.Field == 0U)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields, and known field numbers arriving with another wire type,
                        // are skipped by wire type and are not kept in the instance.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded reader used for nested messages: it reads a varint length, then stops once
        /// Position reaches start plus that length.
        /// </summary>
        public static global::vim.ProjectPrefsBlob DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.ProjectPrefsBlob instance)
        {
            if (instance.slots == null)
                instance.slots = new global::System.Collections.Generic.List<global::vim.ProjectPrefsBlob.Slot>();
            // Example: if the length varint is the single byte 5 and ends at Position 4, the limit
            // becomes 9 and bytes 4 to 8 are parsed.
            long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // The check is made before each key, so a field whose value extends past the limit
                // is read whole and caught only by the check after the loop.
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit means the declared length was larger
                    // than what the stream holds.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.slots.Add(global::vim.ProjectPrefsBlob.Slot.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                    break;
            }
            // Position beyond the limit means the last field crossed the message boundary;
            // equality is the only accepted end state.
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same bounded loop as the length-delimited reader, but with a caller-given length; a
        /// length of 0 or less reads nothing, and because the check below requires an exact match,
        /// a negative length throws.
        /// </summary>
        public static global::vim.ProjectPrefsBlob DeserializeLength(global::System.IO.Stream stream, int length, global::vim.ProjectPrefsBlob instance)
        {
            if (instance.slots == null)
                instance.slots = new global::System.Collections.Generic.List<global::vim.ProjectPrefsBlob.Slot>();
            // Relies on Stream.Position, so non-seekable streams that cannot report it do not work
            // with this overload.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.slots.Add(global::vim.ProjectPrefsBlob.Slot.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes each slot as key byte 10, a varint byte count, then the slot's bytes; a null list
        /// writes nothing, which reads back as an empty list.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::vim.ProjectPrefsBlob instance)
        {
            if (instance.slots != null)
            {
                foreach (global::vim.ProjectPrefsBlob.Slot slot in instance.slots)
                {
                    stream.WriteByte((byte)10);
                    // The slot is serialized to a scratch buffer first, because its length must be
                    // written before its content and is not known in advance.
                    using (var ms = new global::System.IO.MemoryStream())
                    {
                        global::vim.ProjectPrefsBlob.Slot.Serialize(ms, slot);
                        // ms.Length counts only bytes written; the cast to uint assumes a slot
                        // smaller than 4 GiB.
                        uint length = (uint)ms.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the internal array, which may be larger than the data,
                        // so only the first length bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new array holding exactly the serialized bytes, suitable for the
        /// Deserialize(byte[]) overloads.
        /// </summary>
        public static byte[] SerializeToBytes(global::vim.ProjectPrefsBlob instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                global::vim.ProjectPrefsBlob.Serialize(ms, instance);
                // ToArray copies only up to Length, unlike GetBuffer, so the result has no
                // trailing unused capacity.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Value holder with eight fields, numbered 1 to 8 in declaration order; nothing in the
        /// code restricts an instance to one filled field.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Field 1; written only when non-null, so null and absent are the same on the wire.
            /// </summary>
            public string as_string { get; set; }

            /// <summary>
            /// Field 2, a varint; negative values are sign-extended to 64 bits, so -1 takes ten
            /// bytes on the wire.
            /// </summary>
            public int as_int { get; set; }

            /// <summary>
            /// Field 3, written as four raw bytes via BinaryWriter and read back with
            /// BinaryReader.ReadSingle.
            /// </summary>
            public float as_float { get; set; }

            /// <summary>
            /// Field 4, a varint holding the bit pattern of the long, so negative values round-trip
            /// through the ulong casts.
            /// </summary>
            public long as_int64 { get; set; }

            /// <summary>
            /// Field 5, written as eight raw bytes.
            /// </summary>
            public double as_double { get; set; }

            /// <summary>
            /// Field 6; written only when non-null, with a varint byte count.
            /// </summary>
            public byte[] as_bytes { get; set; }

            /// <summary>
            /// Field 7, one length-delimited entry per string, each under its own key.
            /// </summary>
            public global::System.Collections.Generic.List<string> as_list_strings { get; set; }

            /// <summary>
            /// Field 8, one varint entry per integer, each under its own key rather than one packed
            /// block.
            /// </summary>
            public global::System.Collections.Generic.List<int> as_list_ints { get; set; }

            /// <summary>
            /// Reads until end of stream; see the root class for how the overloads differ in
            /// bounding.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item Deserialize(global::System.IO.Stream stream)
            {
                global::vim.ProjectPrefsBlob.Item instance = new global::vim.ProjectPrefsBlob.Item();
                global::vim.ProjectPrefsBlob.Item.Deserialize(stream, instance);
                return instance;
            }

            public static global::vim.ProjectPrefsBlob.Item DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                global::vim.ProjectPrefsBlob.Item instance = new global::vim.ProjectPrefsBlob.Item();
                global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads exactly length bytes at the current Position, with no prefix expected.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item DeserializeLength(
              global::System.IO.Stream stream,
              int length)
            {
                global::vim.ProjectPrefsBlob.Item instance = new global::vim.ProjectPrefsBlob.Item();
                global::vim.ProjectPrefsBlob.Item.DeserializeLength(stream, length, instance);
                return instance;
            }

            public static global::vim.ProjectPrefsBlob.Item Deserialize(byte[] buffer)
            {
                global::vim.ProjectPrefsBlob.Item instance = new global::vim.ProjectPrefsBlob.Item();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    global::vim.ProjectPrefsBlob.Item.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Merges into an existing Item: scalar fields are overwritten only when present in the
            /// data, and both lists keep their old entries and gain the new ones.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item Deserialize(
              byte[] buffer,
              global::vim.ProjectPrefsBlob.Item instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    global::vim.ProjectPrefsBlob.Item.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Unbounded reader; for repeated scalar keys the last value read wins, while list keys
            /// append.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item Deserialize(
              global::System.IO.Stream stream,
              global::vim.ProjectPrefsBlob.Item instance)
            {
                // BinaryReader is used only for the fixed-width float and double and reads from
                // the same stream, so its reads advance the shared Position.
                global::System.IO.BinaryReader reader = new global::System.IO.BinaryReader(stream);
                // Lists are created before parsing, so after any Deserialize call both lists are
                // non-null even if the data had none.
                if (instance.as_list_strings == null)
                    instance.as_list_strings = new global::System.Collections.Generic.List<string>();
                if (instance.as_list_ints == null)
                    instance.as_list_ints = new global::System.Collections.Generic.List<int>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte != -1)
                    {
                        switch (keyByte)
                        {
                            // Key 10 is field 1, wire type 2: a varint byte count followed by
                            // UTF-8 text.
                            case 10:
                                instance.as_string = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            // Key 16 is field 2, wire type 0 (varint); the 64-bit value is cut to
                            // its low 32 bits, so the ten-byte form of -1 reads back as -1.
                            case 16:
                                instance.as_int = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            // Key 29 is field 3, wire type 5, a fixed 32-bit value in
                            // little-endian order, which is the byte order BinaryReader uses.
                            case 29:
                                instance.as_float = reader.ReadSingle();
                                continue;
                            // Key 32 is field 4, a varint reinterpreted as a signed long.
                            case 32:
                                instance.as_int64 = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            // Key 41 is field 5, wire type 1, a fixed 64-bit value.
                            case 41:
                                instance.as_double = reader.ReadDouble();
                                continue;
                            // Key 50 is field 6, length-delimited raw bytes.
                            case 50:
                                instance.as_bytes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            // Key 58 is field 7, length-delimited; each occurrence adds one
                            // string.
                            case 58:
                                instance.as_list_strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            // Key 64 is field 8, a varint; each occurrence adds one integer,
                            // truncated to 32 bits like as_int, and a packed block under key 66
                            // would be skipped instead.
                            case 64:
                                instance.as_list_ints.Add((int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            // Unmatched bytes, including known fields sent with a different wire
                            // type, are parsed as a full key and skipped.
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                return instance;
            }

            /// <summary>
            /// Bounded form used by Slot for its field 2: it reads a varint length and stops at
            /// that limit, so the rest of the enclosing Slot stays unread.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item DeserializeLengthDelimited(
              global::System.IO.Stream stream,
              global::vim.ProjectPrefsBlob.Item instance)
            {
                global::System.IO.BinaryReader reader = new global::System.IO.BinaryReader(stream);
                if (instance.as_list_strings == null)
                    instance.as_list_strings = new global::System.Collections.Generic.List<string>();
                if (instance.as_list_ints == null)
                    instance.as_list_ints = new global::System.Collections.Generic.List<int>();
                // The limit is absolute: the byte count plus the Position just after the length
                // varint.
                long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.as_string = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.as_int = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 29:
                                instance.as_float = reader.ReadSingle();
                                continue;
                            case 32:
                                instance.as_int64 = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 41:
                                instance.as_double = reader.ReadDouble();
                                continue;
                            case 50:
                                instance.as_bytes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 58:
                                instance.as_list_strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 64:
                                instance.as_list_ints.Add((int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // Catches a value that ran past the declared end, for example a fixed64 whose last
                // bytes lie outside the message.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Caller-given length instead of a prefix; otherwise identical to the length-delimited
            /// reader, including the exact-end check.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Item DeserializeLength(
              global::System.IO.Stream stream,
              int length,
              global::vim.ProjectPrefsBlob.Item instance)
            {
                global::System.IO.BinaryReader reader = new global::System.IO.BinaryReader(stream);
                if (instance.as_list_strings == null)
                    instance.as_list_strings = new global::System.Collections.Generic.List<string>();
                if (instance.as_list_ints == null)
                    instance.as_list_ints = new global::System.Collections.Generic.List<int>();
                // A negative length makes the limit lower than Position, so the loop does not run
                // and the end check throws.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.as_string = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.as_int = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 29:
                                instance.as_float = reader.ReadSingle();
                                continue;
                            case 32:
                                instance.as_int64 = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 41:
                                instance.as_double = reader.ReadDouble();
                                continue;
                            case 50:
                                instance.as_bytes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 58:
                                instance.as_list_strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 64:
                                instance.as_list_ints.Add((int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes fields in number order; fields 2 to 5 are always written, even when zero,
            /// while null string, bytes and list fields are omitted.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, global::vim.ProjectPrefsBlob.Item instance)
            {
                // The writer wraps the same stream; its raw float and double bytes are placed
                // between the key bytes written directly to the stream.
                global::System.IO.BinaryWriter writer = new global::System.IO.BinaryWriter(stream);
                // UTF-8 bytes are written with a varint length by WriteBytes; an empty string is
                // still written, as key 10 and length 0.
                if (instance.as_string != null)
                {
                    stream.WriteByte((byte)10);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.as_string));
                }
                stream.WriteByte((byte)16);
                // Casting int to ulong sign-extends: -1 becomes 0xFFFFFFFFFFFFFFFF, which the
                // reader's int cast turns back into -1.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.as_int);
                stream.WriteByte((byte)29);
                // The float overload writes four bytes, matching the fixed32 wire type in key 29.
                writer.Write(instance.as_float);
                stream.WriteByte((byte)32);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.as_int64);
                stream.WriteByte((byte)41);
                // The double overload writes eight bytes, matching the fixed64 wire type in key
                // 41.
                writer.Write(instance.as_double);
                if (instance.as_bytes != null)
                {
                    stream.WriteByte((byte)50);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.as_bytes);
                }
                if (instance.as_list_strings != null)
                {
                    // Each string gets its own key 58 record, so list order is kept and the
                    // reader's appends rebuild the same order.
                    foreach (string asListString in instance.as_list_strings)
                    {
                        stream.WriteByte((byte)58);
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(asListString));
                    }
                }
                if (instance.as_list_ints != null)
                {
                    // Each integer gets its own key 64 varint record; negative entries take ten
                    // bytes each.
                    foreach (int asListInt in instance.as_list_ints)
                    {
                        stream.WriteByte((byte)64);
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)asListInt);
                    }
                }
            }

            /// <summary>
            /// Serializes into a fresh MemoryStream and returns a copy of exactly the written
            /// bytes.
            /// </summary>
            public static byte[] SerializeToBytes(global::vim.ProjectPrefsBlob.Item instance)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Pairs a string key (field 1) with an Item (field 2); both may be null, in which case the
        /// field is not written.
        /// </summary>
        public class Slot
        {
            /// <summary>
            /// Field 1; when it appears more than once, the last value read wins.
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// Field 2, a nested message with its own length prefix.
            /// </summary>
            public global::vim.ProjectPrefsBlob.Item item { get; set; }

            /// <summary>
            /// Reads until end of stream, so this overload suits a standalone Slot, not one
            /// embedded in a ProjectPrefsBlob.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot Deserialize(global::System.IO.Stream stream)
            {
                global::vim.ProjectPrefsBlob.Slot instance = new global::vim.ProjectPrefsBlob.Slot();
                global::vim.ProjectPrefsBlob.Slot.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Used by the root readers for each field-1 record; it consumes the prefix and exactly
            /// the bytes it declares.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                global::vim.ProjectPrefsBlob.Slot instance = new global::vim.ProjectPrefsBlob.Slot();
                global::vim.ProjectPrefsBlob.Slot.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static global::vim.ProjectPrefsBlob.Slot DeserializeLength(
              global::System.IO.Stream stream,
              int length)
            {
                global::vim.ProjectPrefsBlob.Slot instance = new global::vim.ProjectPrefsBlob.Slot();
                global::vim.ProjectPrefsBlob.Slot.DeserializeLength(stream, length, instance);
                return instance;
            }

            public static global::vim.ProjectPrefsBlob.Slot Deserialize(byte[] buffer)
            {
                global::vim.ProjectPrefsBlob.Slot instance = new global::vim.ProjectPrefsBlob.Slot();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    global::vim.ProjectPrefsBlob.Slot.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Merges into an existing Slot; a present item is parsed into the existing Item
            /// instead of being replaced.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot Deserialize(
              byte[] buffer,
              global::vim.ProjectPrefsBlob.Slot instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    global::vim.ProjectPrefsBlob.Slot.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Unbounded reader; no list setup is needed because Slot has only single-value fields.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot Deserialize(
              global::System.IO.Stream stream,
              global::vim.ProjectPrefsBlob.Slot instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte != -1)
                    {
                        switch (keyByte)
                        {
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                // A repeated field 2 merges into the first Item instead of
                                // replacing it, so a later record overwrites only the values it
                                // carries and appends to its lists.
                                if (instance.item == null)
                                {
                                    // Item.DeserializeLengthDelimited reads its own length prefix
                                    // and stops at its limit, leaving the stream at the next Slot
                                    // key.
                                    instance.item = global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                else
                                {
                                    global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream, instance.item);
                                    continue;
                                }
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                return instance;
            }

            /// <summary>
            /// Bounded Slot reader; the limit is the Position after the length varint plus the
            /// declared length.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot DeserializeLengthDelimited(
              global::System.IO.Stream stream,
              global::vim.ProjectPrefsBlob.Slot instance)
            {
                // The prefix is read as a 32-bit varint and widened to long before Position is
                // added, so the sum does not overflow int.
                long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                if (instance.item == null)
                                {
                                    instance.item = global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                else
                                {
                                    global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream, instance.item);
                                    continue;
                                }
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // Equality is required: a nested Item that read past the Slot's limit leaves
                // Position beyond it and raises this error.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Caller-given length and no prefix; the same exact-end rule applies.
            /// </summary>
            public static global::vim.ProjectPrefsBlob.Slot DeserializeLength(
              global::System.IO.Stream stream,
              int length,
              global::vim.ProjectPrefsBlob.Slot instance)
            {
                // Because the limit comes from Position, only streams that report Position can use
                // this overload.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                if (instance.item == null)
                                {
                                    instance.item = global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                else
                                {
                                    global::vim.ProjectPrefsBlob.Item.DeserializeLengthDelimited(stream, instance.item);
                                    continue;
                                }
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes key 10 with the UTF-8 key, then key 18 with the length-prefixed Item; this is
            /// the byte order the readers expect, though they accept either order.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, global::vim.ProjectPrefsBlob.Slot instance)
            {
                // A null key is omitted, so it reads back as null.
                if (instance.key != null)
                {
                    stream.WriteByte((byte)10);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.key));
                }
                if (instance.item != null)
                {
                    stream.WriteByte((byte)18);
                    // The Item is serialized to a scratch buffer to learn its length, because the
                    // varint prefix must come before the content.
                    using (var ms = new global::System.IO.MemoryStream())
                    {
                        global::vim.ProjectPrefsBlob.Item.Serialize(ms, instance.item);
                        // The length uses only the written bytes; the Item includes at least its
                        // four always-written numeric fields, so it is never empty.
                        uint length = (uint)ms.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        // Only length bytes of GetBuffer are copied, since the internal array can
                        // hold extra unused capacity.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            /// <summary>
            /// Returns a standalone copy of the Slot bytes with no outer key or length prefix,
            /// matching Slot.Deserialize(byte[]) rather than the length-delimited reader.
            /// </summary>
            public static byte[] SerializeToBytes(global::vim.ProjectPrefsBlob.Slot instance)
            {
                using (var ms = new global::System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
}

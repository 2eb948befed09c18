/*
 * Reads and writes two record types in the protocol buffers wire format, using
 * SilentOrbit.ProtocolBuffers.ProtocolParser for keys, varints, strings and skipping.
 * FavoriteAttribFile is the outer record: an identifier string, two version integers, a list of
 * FavoriteAttrib entries and an optional FavoriteAttribOrder. FavoriteAttribOrder holds a list of
 * Item entries, and each Item pairs a guid string with an integer Order. Writing goes outer to
 * inner: each nested record is first serialized into a temporary MemoryStream so that its byte
 * length can be written before its body. Reading reverses this, with the length-delimited readers
 * stopping at that length. Each Item keeps its string guid and its typed GUID in step through
 * BeforeSerialize and AfterDeserialize.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{

    /// <summary>
    /// A record whose only field is the repeated field 1, and each occurrence of that field carries
    /// one Item.
    /// </summary>
    public class FavoriteAttribOrder
    {
        /// <summary>
        /// Null until a Deserialize overload creates it; Serialize writes nothing for null or for
        /// an empty list, so both encode as zero bytes.
        /// </summary>
        public System.Collections.Generic.List<global::vim.FavoriteAttribOrder.Item> Items { get; set; }

        /// <summary>
        /// Treats everything up to the end of the stream as one record, with no length prefix.
        /// </summary>
        public static FavoriteAttribOrder Deserialize(System.IO.Stream stream)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// For a record that is embedded in a larger stream: a varint length comes first, and
        /// exactly that many bytes are consumed after it.
        /// </summary>
        public static FavoriteAttribOrder DeserializeLengthDelimited(System.IO.Stream stream)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Same bounded read as the length-delimited form, but the caller supplies the byte count,
        /// so no prefix is read.
        /// </summary>
        public static FavoriteAttribOrder DeserializeLength(System.IO.Stream stream, int length)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is one unprefixed record, which matches the output of SerializeToBytes.
        /// </summary>
        public static FavoriteAttribOrder Deserialize(byte[] buffer)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing instance appends to its Items rather than replacing them.
        /// </summary>
        public static FavoriteAttribOrder Deserialize(byte[] buffer, FavoriteAttribOrder instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static FavoriteAttribOrder Deserialize(System.IO.Stream stream, FavoriteAttribOrder instance)
        {
            // The list must exist before the loop, because case 10 adds to it.
            if (instance.Items == null)
                instance.Items = new System.Collections.Generic.List<global::vim.FavoriteAttribOrder.Item>();
            while (true)
            {
                // ReadByte returns -1 at end of stream, and that is the only normal way out of
                // this loop.
                int nextByte = stream.ReadByte();
                if (nextByte == -1)
                    break;

                switch (nextByte)
                {
                    // A key byte is (field << 3) | wire type, so 10 = (1 << 3) | 2 means field 1,
                    // length-delimited; each occurrence appends one Item in stream order.
                    case 10:
                        instance.Items.Add(global::vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                }

                // Any other byte starts a full varint key; field 0 can't occur in valid data, and
                // other unknown fields are skipped by wire type so that parsing continues.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLengthDelimited(System.IO.Stream stream, FavoriteAttribOrder instance)
        {
            if (instance.Items == null)
                instance.Items = new System.Collections.Generic.List<global::vim.FavoriteAttribOrder.Item>();
            // The limit is the prefix plus the position after the prefix; for example, a prefix of
            // 7 read at position 20 leaves the position at 21, so reading stops at 28.
            long Item_init_pos = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            Item_init_pos += stream.Position;
            while (true)
            {
                // Reaching the limit exactly ends the record, and being past it means a nested
                // field overran, so an exception is thrown; the stream must support Position.
                if (!(stream.Position < Item_init_pos))
                {
                    if (stream.Position == Item_init_pos)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int nextByte = stream.ReadByte();
                // Unlike the unprefixed reader, hitting end of stream before the limit is an error
                // here.
                if (nextByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (nextByte)
                {
                    case 10:
                        instance.Items.Add(global::vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLength(System.IO.Stream stream, int length, FavoriteAttribOrder instance)
        {
            if (instance.Items == null)
                instance.Items = new System.Collections.Generic.List<global::vim.FavoriteAttribOrder.Item>();
            // The limit comes straight from the caller's length, and nothing is read first.
            long Item_init_pos = stream.Position + length;
            while (true)
            {
                if (!(stream.Position < Item_init_pos))
                {
                    if (stream.Position == Item_init_pos)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int nextByte = stream.ReadByte();
                if (nextByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (nextByte)
                {
                    case 10:
                        instance.Items.Add(global::vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Writes each Item as key byte 10, a varint length, then the Item's bytes; no length is
        /// written for the record itself.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, FavoriteAttribOrder instance)
        {
            if (instance.Items != null)
            {
                foreach (var instanceItems in instance.Items)
                {
                    stream.WriteByte(10);
                    // The length goes before the body and is a varint whose size depends on it, so
                    // the body is built in a separate stream first.
                    using (var msItem = new global::System.IO.MemoryStream())
                    {
                        global::vim.FavoriteAttribOrder.Item.Serialize(msItem, instanceItems);
                        uint Itemsize = (uint)msItem.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Itemsize);
                        // GetBuffer returns the stream's internal array, which can be longer than
                        // its content, so the count limits the write to the real length.
                        stream.Write(msItem.GetBuffer(), 0, (int)Itemsize);
                    }
                }
            }
        }

        /// <summary>
        /// The output has no length prefix, so Deserialize(byte[]) or Deserialize(Stream) read it
        /// back, and the length-delimited readers do not.
        /// </summary>
        public static byte[] SerializeToBytes(FavoriteAttribOrder instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Base64 string representing current instance
        /// </summary>
        public string ToBase64String()
        {
            // Round-trips with FromBase64String.
            return System.Convert.ToBase64String(SerializeToBytes(this));
        }

        /// <summary>
        /// Parses base64 representation of <see cref="FavoriteAttribOrder"/>, can return null on failure
        /// </summary>
        public static FavoriteAttribOrder FromBase64String(string base64String)
        {
            try
            {
                // Null or empty input returns null without logging anything.
                if (string.IsNullOrEmpty(base64String))
                    return null;

                return Deserialize(System.Convert.FromBase64String(base64String));
            }
            catch (global::System.Exception ex)
            {
                // Bad base64 and malformed record bytes both end here: the message is logged and
                // null is returned instead of an exception.
                amazon.lib.Log.Write("Error parsing FavoriteAttribOrder : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Field 1 is the guid string and field 2 is Order as a varint; GUID is a typed copy of
        /// guid that the two hooks below keep in step.
        /// </summary>
        public class Item 
        {
            /// <summary>
            /// The text that appears on the wire, replaced from GUID on every Serialize call.
            /// </summary>
            public string guid { get; set; }

            public int Order { get; set; }

            public static FavoriteAttribOrder.Item Deserialize(System.IO.Stream stream)
            {
                FavoriteAttribOrder.Item instance = new FavoriteAttribOrder.Item();
                Deserialize(stream, instance);
                return instance;
            }

            public static FavoriteAttribOrder.Item DeserializeLengthDelimited(System.IO.Stream stream)
            {
                FavoriteAttribOrder.Item instance = new FavoriteAttribOrder.Item();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static FavoriteAttribOrder.Item DeserializeLength(System.IO.Stream stream, int length)
            {
                FavoriteAttribOrder.Item instance = new FavoriteAttribOrder.Item();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static FavoriteAttribOrder.Item Deserialize(byte[] buffer)
            {
                FavoriteAttribOrder.Item instance = new FavoriteAttribOrder.Item();
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static FavoriteAttribOrder.Item Deserialize(byte[] buffer, FavoriteAttribOrder.Item instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads until end of stream, then runs AfterDeserialize so that GUID matches the guid
            /// string just read.
            /// </summary>
            public static FavoriteAttribOrder.Item Deserialize(System.IO.Stream stream, FavoriteAttribOrder.Item instance)
            {
                while (true)
                {
                    int nextByte = stream.ReadByte();
                    if (nextByte == -1)
                        break;

                    switch (nextByte)
                    {
                        case 10:
                            // 10 is field 1, length-delimited; ReadString reads a varint length
                            // and then the text, and if the field repeats, the last value wins.
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            // 16 = (2 << 3) | 0, which is field 2 as a varint; the cast keeps the
                            // low 32 bits, so a value written from -1 as 0xFFFFFFFFFFFFFFFF reads
                            // back as -1.
                            instance.Order = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                }
                // Only runs on a normal loop exit; if an exception is thrown, GUID stays as it
                // was.
                instance.AfterDeserialize();
                return instance;
            }

            public static FavoriteAttribOrder.Item DeserializeLengthDelimited(System.IO.Stream stream, FavoriteAttribOrder.Item instance)
            {
                // Same bounded-read rule as the record reader: stop exactly at the limit, throw if
                // past it.
                long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (!(stream.Position < limit))
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new global::System.InvalidOperationException("Read past max limit");
                    }
                    int nextByte = stream.ReadByte();
                    if (nextByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (nextByte)
                    {
                        case 10:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                }
                // The bounded form also refreshes GUID once the limit is reached.
                instance.AfterDeserialize();
                return instance;
            }

            public static FavoriteAttribOrder.Item DeserializeLength(System.IO.Stream stream, int length, FavoriteAttribOrder.Item instance)
            {
                // The caller gives the byte count directly.
                long limit = stream.Position + length;
                while (true)
                {
                    if (!(stream.Position < limit))
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new global::System.InvalidOperationException("Read past max limit");
                    }
                    int nextByte = stream.ReadByte();
                    if (nextByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (nextByte)
                    {
                        case 10:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                }
                instance.AfterDeserialize();
                return instance;
            }

            public static void Serialize(System.IO.Stream stream, FavoriteAttribOrder.Item instance)
            {
                // This runs first and replaces guid from GUID, so a guid string set without a
                // matching GUID is dropped, and an empty GUID makes guid null so that field 1 is
                // left out.
                instance.BeforeSerialize();

                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
                }
                // Order is always written, even at 0, which takes the two bytes 16 and 0.
                stream.WriteByte(16);
                // A negative Order is widened to 64 bits, so -1 becomes 0xFFFFFFFFFFFFFFFF, which
                // takes ten varint bytes.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
            }

            public static byte[] SerializeToBytes(FavoriteAttribOrder.Item instance)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            /// <summary>
            /// The setter is internal, so code outside the assembly can only change GUID by setting
            /// guid and deserializing.
            /// </summary>
            public System.Guid GUID { get; internal set; }

            public void update_guid()
            {
                // Guid.Empty maps to null, which keeps the field off the wire; any other value is
                // formatted in the default hyphenated form of 36 characters.
                if (GUID != System.Guid.Empty)
                    guid = GUID.ToString();
                else
                    guid = null;
            }

            public void update_GUID()
            {
                // A missing or empty string maps back to Guid.Empty, which matches how update_guid
                // writes Empty.
                if (string.IsNullOrEmpty(guid))
                {
                    GUID = System.Guid.Empty;
                    return;
                }
                try
                {
                    // If the text can't be parsed, GUID becomes Empty while guid keeps the text
                    // that was read, so the two differ until the next Serialize.
                    GUID = new System.Guid(guid);
                }
                catch
                {
                    GUID = System.Guid.Empty;
                }
            }

            public void BeforeSerialize()
            {
                update_guid();
            }

            public void AfterDeserialize()
            {
                update_GUID();
            }

        }

    }

    /// <summary>
    /// The outer record: Ident is field 1, VersionMajor and VersionMinor are fields 2 and 3, each
    /// FavoriteAttrib is field 4, and Order is field 5.
    /// </summary>
    public class FavoriteAttribFile 
    {
        public string Ident { get; set; }

        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        /// <summary>
        /// Created by the Deserialize overloads if null; each field 4 in the stream appends one
        /// entry.
        /// </summary>
        public System.Collections.Generic.List<FavoriteAttrib> Favorites { get; set; }

        /// <summary>
        /// Left null when the stream has no field 5, and Serialize leaves it out when null.
        /// </summary>
        public global::vim.FavoriteAttribOrder Order { get; set; }

        public static FavoriteAttribFile Deserialize(System.IO.Stream stream)
        {
            FavoriteAttribFile instance = new FavoriteAttribFile();
            Deserialize(stream, instance);
            return instance;
        }

        public static FavoriteAttribFile DeserializeLengthDelimited(System.IO.Stream stream)
        {
            FavoriteAttribFile instance = new FavoriteAttribFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static FavoriteAttribFile DeserializeLength(System.IO.Stream stream, int length)
        {
            FavoriteAttribFile instance = new FavoriteAttribFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static FavoriteAttribFile Deserialize(byte[] buffer)
        {
            FavoriteAttribFile instance = new FavoriteAttribFile();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static FavoriteAttribFile Deserialize(byte[] buffer, FavoriteAttribFile instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static FavoriteAttribFile Deserialize(System.IO.Stream stream, FavoriteAttribFile instance)
        {
            // Created before the loop, because case 34 adds to it.
            if (instance.Favorites == null)
                instance.Favorites = new System.Collections.Generic.List<global::vim.FavoriteAttrib>();
            while (true)
            {
                int nextByte = stream.ReadByte();
                if (nextByte == -1)
                    break;

                switch (nextByte)
                {
                    // If Ident repeats, the last value wins, which also holds for the two version
                    // fields.
                    case 10:
                        instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // 16 and 24 are fields 2 and 3 as varints, and each is cast down to int.
                    case 16:
                        instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 34 = (4 << 3) | 2; each occurrence is read as a length-delimited
                    // FavoriteAttrib and appended.
                    case 34:
                        instance.Favorites.Add(global::vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
                        continue;
                    // 42 = (5 << 3) | 2; the first occurrence creates Order, and later ones read
                    // into the same instance, so their Items are added to it.
                    case 42:
                        if (instance.Order == null)
                            instance.Order = global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream);
                        else
                            global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static FavoriteAttribFile DeserializeLengthDelimited(System.IO.Stream stream, FavoriteAttribFile instance)
        {
            if (instance.Favorites == null)
                instance.Favorites = new System.Collections.Generic.List<global::vim.FavoriteAttrib>();
            // The limit is the prefix plus the position after the prefix, as in the nested
            // readers.
            long FavoriteAttribFile_init_pos = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            FavoriteAttribFile_init_pos += stream.Position;
            while (true)
            {
                if (!(stream.Position < FavoriteAttribFile_init_pos))
                {
                    if (stream.Position == FavoriteAttribFile_init_pos)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int nextByte = stream.ReadByte();
                if (nextByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (nextByte)
                {
                    case 10:
                        instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.Favorites.Add(global::vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        if (instance.Order == null)
                            instance.Order = global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream);
                        else
                            global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static FavoriteAttribFile DeserializeLength(System.IO.Stream stream, int length, FavoriteAttribFile instance)
        {
            if (instance.Favorites == null)
                instance.Favorites = new System.Collections.Generic.List<global::vim.FavoriteAttrib>();
            // The caller's length sets the limit directly.
            long FavoriteAttribFile_init_pos = stream.Position + length;
            while (true)
            {
                if (!(stream.Position < FavoriteAttribFile_init_pos))
                {
                    if (stream.Position == FavoriteAttribFile_init_pos)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int nextByte = stream.ReadByte();
                if (nextByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (nextByte)
                {
                    case 10:
                        instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.Favorites.Add(global::vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        if (instance.Order == null)
                            instance.Order = global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream);
                        else
                            global::vim.FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, FavoriteAttribFile instance)
        {
            // Only null is left out; an empty Ident is still written as key 10 followed by a zero
            // length.
            if (instance.Ident != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Ident));
            }
            // Both version numbers are always written, even when they are zero.
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            if (instance.Favorites != null)
            {
                foreach (var instanceFavorites in instance.Favorites)
                {
                    // Each FavoriteAttrib is serialized into its own temporary stream so that its
                    // length can go first.
                    stream.WriteByte(34);
                    using (var msFavorites = new global::System.IO.MemoryStream())
                    {
                        global::vim.FavoriteAttrib.Serialize(msFavorites, instanceFavorites);
                        uint Favoritessize = (uint)msFavorites.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Favoritessize);
                        stream.Write(msFavorites.GetBuffer(), 0, (int)Favoritessize);
                    }
                }
            }
            // Order is written only when present, so it takes the same length-first shape as each
            // Item inside it.
            if (instance.Order != null)
            {
                stream.WriteByte(42);
                using (var msOrder = new global::System.IO.MemoryStream())
                {
                    global::vim.FavoriteAttribOrder.Serialize(msOrder, instance.Order);
                    uint Ordersize = (uint)msOrder.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Ordersize);
                    stream.Write(msOrder.GetBuffer(), 0, (int)Ordersize);
                }
            }
        }

        /// <summary>
        /// Returns the unprefixed bytes of the whole record, which Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(FavoriteAttribFile instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006

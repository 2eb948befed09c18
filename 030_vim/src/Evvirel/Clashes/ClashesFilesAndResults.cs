/*
 * Holds three record types and reads and writes each one in protocol buffers wire format through
 * SilentOrbit.ProtocolBuffers.ProtocolParser. The first is a file location: a relative path with
 * local and cloud hash, size and flags. The second is a result: a GUID, one file location and
 * optional error text. The third is a pair of oriented boxes. Every type has the same readers: one
 * reads to end of stream, one takes a length prefix, one takes a length from the caller, and two
 * wrap a byte array. Nested messages are written to a temporary MemoryStream so their length can
 * go first, and are read back through the nested type's length-prefixed reader.
 */
using System;
using vim;

namespace Evvirel.Clashes {
    #region Clashes Files


    /// <summary>
    /// Value type, so copies are independent: a change made through a copy (for example one
    /// returned by a property) does not reach the stored record. Its six fields map to wire fields
    /// 1 to 6 in declaration order.
    /// </summary>
    public struct SFileLocation
    {
        /// <summary>
        /// Folder part of every name MakeNew builds; FullLocalPath joins it under the project
        /// folder.
        /// </summary>
        public const string SUB_FOLDER = ".clashes";

        /// <summary>
        /// Relative path with "/" separators, wire field 1; null until MakeNew or a reader sets it,
        /// and Serialize then leaves it out.
        /// </summary>
        public string file_name { get; set; }
        /// <summary>
        /// Wire field 2, stored as a fixed 8-byte little-endian value rather than a varint, like
        /// cloud_hash in field 5.
        /// </summary>
        public ulong hash { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Combination of Flags bits, wire field 4; compression is read by masking with
        /// COMPRESS_MASK and upload state by testing CLOUD_EXIST.
        /// </summary>
        public int cloud_flags { get; set; }
        public ulong cloud_hash { get; set; }
        public long cloud_size { get; set; }

        /// <summary>
        /// Only cloud_flags and file_name are changed; hash, size, cloud_hash and cloud_size keep
        /// their current values. Because it writes to this on a struct, it must be called on a
        /// variable and not on a temporary copy.
        /// </summary>
        public void MakeNew(Guid GUID) {
            // Replaces the whole flags value with 6, so any CLOUD_EXIST bit set earlier is cleared
            // and the record starts as not uploaded with LZMA2 compression.
            this.cloud_flags = (int)Flags.LZMA2;
            // The name is SUB_FOLDER, a slash, the decimal text of vim.Hash.Long over the GUID
            // string with seed 0, and ".db". The same GUID therefore always yields the same name.
            this.file_name = SUB_FOLDER + "/" + vim.Hash.Long(GUID.ToString(), 0ul).ToString() + ".db";
        }

        /// <summary>
        /// Path.Combine throws ArgumentNullException when file_name is still null, which is the
        /// case before MakeNew or a reader has set it. If file_name were rooted, Combine would
        /// return it unchanged and ignore the project folder.
        /// </summary>
        public string FullLocalPath(ralveto.Project prj) => System.IO.Path.Combine(prj.Prj4_FolderPath(), this.file_name);

        #region SilentOrbit Code


        /// <summary>
        /// Bit values stored in cloud_flags. Bit 0 marks the cloud copy; bits 1 and 2 select the
        /// compression.
        /// </summary>
        public enum Flags
        {
            NONE = 0,
            CLOUD_EXIST = 1,
            DEFLATE = 2,
            /// <summary>
            /// 6 contains the DEFLATE bit, so a test like (flags &amp; DEFLATE) != 0 is also true
            /// for LZMA2. Compression must be found by comparing (flags &amp; COMPRESS_MASK) for
            /// equality with 0, 2 or 6.
            /// </summary>
            LZMA2 = 6,
            /// <summary>
            /// Example: cloud_flags 7 (uploaded, LZMA2) gives 7 &amp; 6 = 6, which is LZMA2;
            /// cloud_flags 3 gives 2, which is DEFLATE.
            /// </summary>
            COMPRESS_MASK = 6
        }

        /// <summary>cloud_flags values of the stored copy's compression (the Flags bits, as the viewer's upload reads them).</summary>
        public static class CloudCompress
        {
            /// <summary>
            /// These equal the masked compression values, so (cloud_flags &amp; COMPRESS_MASK)
            /// compares directly against them.
            /// </summary>
            public const int None = (int)Flags.NONE;
            public const int Gzip = (int)Flags.DEFLATE;
            public const int LzmaPack = (int)Flags.LZMA2;
        }

        /// <summary>cloud_flags bit set once the file is in the cloud.</summary>
        public static class CloudFlags
        {
            /// <summary>
            /// Lies outside COMPRESS_MASK, so OR-ing it in keeps the compression: 6 | 1 = 7, and 7
            /// &amp; 6 is still 6.
            /// </summary>
            public const int Uploaded = (int)Flags.CLOUD_EXIST;
        }

        /// <summary>
        /// Parses the bytes according to the clashes protocol format
        /// </summary>
        public static SFileLocation Deserialize(System.IO.Stream stream)
        {
            // Starts from a zeroed instance, so any field missing from the input comes back as 0
            // or null.
            var instance = new SFileLocation();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// The stream must report Position, because the bounded readers compare it with the end
        /// they compute.
        /// </summary>
        public static SFileLocation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SFileLocation();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count here instead of a varint prefix being read from the
        /// stream.
        /// </summary>
        public static SFileLocation DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SFileLocation();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads the entire array as one message; a null buffer makes the MemoryStream constructor
        /// throw.
        /// </summary>
        public static SFileLocation Deserialize(byte[] buffer)
        {
            var instance = new SFileLocation();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges into the caller's instance: fields present in the buffer overwrite, the rest keep
        /// their old values. The returned struct is a copy of the result.
        /// </summary>
        public static SFileLocation Deserialize(byte[] buffer, ref SFileLocation instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads keys until ReadByte reports end of stream, so the message must fill the rest of
        /// the stream. This reader does not use Position and works on non-seekable streams. When a
        /// field occurs twice, the later value wins.
        /// </summary>
        public static SFileLocation Deserialize(System.IO.Stream stream, ref SFileLocation instance)
        {
            // BinaryReader reads the two fixed64 fields as 8 little-endian bytes, which is the
            // byte order the wire format uses for fixed64.
            var binaryReader = new System.IO.BinaryReader(stream);
            while (true)
            {
                // Each known key fits in one byte because the field numbers are below 16. The byte
                // is field number times 8 plus wire type.
                int keyByte = stream.ReadByte();
                // End of stream here, between fields, is the normal end of a top-level message,
                // not an error.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 = field 1, wire type 2: a varint length followed by UTF-8 bytes.
                    case 10:
                        instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // 17 = field 2, wire type 1: exactly 8 bytes, read outside ProtocolParser.
                    case 17:
                        instance.hash = binaryReader.ReadUInt64();
                        continue;
                    // 24 = field 3, varint. The cast back to long restores a negative size that
                    // Serialize wrote as its ulong bit pattern.
                    case 24:
                        instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        // The varint is cut to its low 32 bits. A negative int written
                        // sign-extended, such as -1 as 0xFFFFFFFFFFFFFFFF, comes back as -1.
                        instance.cloud_flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = binaryReader.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // An unknown field is decoded in full, and ReadKey reads more bytes if the key
                    // spans several. Its value is then skipped by wire type, so messages carrying
                    // extra fields still load.
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // A key byte such as 0x02 decodes to field 0, which the format never uses.
                        // That points to corrupt data or to reading from the wrong offset.
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Moves the stream past the value according to its wire type: a varint, 8
                        // bytes, 4 bytes, or a length plus that many bytes.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Used for nested messages; SClashesTestResult reads its field 2 through this method. The
        /// bytes that follow the prefix belong to this message alone.
        /// </summary>
        public static SFileLocation DeserializeLengthDelimited(System.IO.Stream stream, ref SFileLocation instance)
        {
            var binaryReader = new System.IO.BinaryReader(stream);
            // The varint prefix gives the message's byte count. It is read before Position is
            // sampled, so the end is counted from after the prefix.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: the prefix is one byte at position 0 with value 24, so Position is 1 and
            // the end is 25.
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                // The stream ended before the declared length was reached, so the message is
                // truncated.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = binaryReader.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.cloud_flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = binaryReader.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field that began before the end can run past it, because the loop only checks
            // between fields. Example: an 8-byte hash starting at 20 with the end at 25 leaves
            // Position at 29, and the method throws.
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// Same loop as DeserializeLengthDelimited, but with no prefix; the caller must know the
        /// message's exact size.
        /// </summary>
        public static SFileLocation DeserializeLength(System.IO.Stream stream, int length, ref SFileLocation instance)
        {
            var binaryReader = new System.IO.BinaryReader(stream);
            // length is an int, so one bounded message is limited to int.MaxValue bytes.
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = binaryReader.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.cloud_flags = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = binaryReader.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Reaching the end exactly is required. Overshooting means the length did not match
            // the field boundaries.
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// Writes fields 1 to 6 in order with no length prefix. Every field except a null file_name
        /// is written even when it is zero. For example, a record with a null name and all values
        /// zero takes 24 bytes: 9 each for the two fixed64 fields and 2 each for the three varints.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SFileLocation instance)
        {
            var binaryWriter = new System.IO.BinaryWriter(stream);
            string s = instance.file_name;
            // A null name is left out and reads back as null; any other string, short or long, is
            // written.
            if (s != null)
            {
                stream.WriteByte((byte)10);
                // WriteBytes puts the varint byte count before the UTF-8 bytes. For example,
                // ".clashes/1.db" becomes 0x0A, 0x0D and then 13 bytes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(s));
            }
            // Key byte, then 8 raw bytes from BinaryWriter, the layout the reader's case 17
            // expects.
            stream.WriteByte((byte)17);
            binaryWriter.Write(instance.hash);
            stream.WriteByte((byte)24);
            // A negative size becomes a large ulong and takes 10 varint bytes; the reader's cast
            // to long undoes it.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
            stream.WriteByte((byte)32);
            // Converting int to ulong sign-extends, so negative flag values also take 10 bytes and
            // read back unchanged.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
            stream.WriteByte((byte)41);
            binaryWriter.Write(instance.cloud_hash);
            stream.WriteByte((byte)48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
        }

        /// <summary>
        /// Produces exactly the bytes that Deserialize(byte[]) accepts, without a length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(SFileLocation instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        #endregion
    } // SFileLocation


    #endregion


    #region Clashes Results

    /// <summary>
    /// Only GUID (through guid), FileLocation and LastError go on the wire, as fields 1, 2 and 3.
    /// db_id and IsRO are kept in memory only.
    /// </summary>
    public struct SClashesTestResult
    {
        /// <summary>
        /// Wire field 2, stored as a length-prefixed nested SFileLocation message; it is always
        /// written.
        /// </summary>
        public SFileLocation FileLocation;
        /// <summary>
        /// Not serialized: a result read from bytes has 0 here unless the caller sets it
        /// afterwards.
        /// </summary>
        public long db_id;
        /// <summary>
        /// Not serialized either; it reads back as false.
        /// </summary>
        public bool IsRO;
        /// <summary>
        /// Held as a Guid and reaches the wire only through the guid property's byte conversion.
        /// </summary>
        public Guid GUID;
        /// <summary>Field 3 (the next free number), written only when set: the error of the result's last run; a regroup clears it.</summary>
        public string LastError;

        #region SilentOrbit Code


        /// <summary>
        /// Gets or sets the guid value.
        /// </summary>
        /// <value>The guid value.</value>
        public byte[] guid
        {
            // Each read builds a new array through Utils.toBytes. Serialize calls it once and
            // writes it as field 1 when the result is not null.
            get { return Utils.toBytes(this.GUID); }
            // Assigning converts straight back into GUID; the reader uses this setter for field 1.
            set { this.GUID = Utils.fromBytes(value); }
        }
        
        /// <summary>
        /// Parses the bytes according to the clashes protocol format
        /// </summary>
        public static SClashesTestResult Deserialize(System.IO.Stream stream)
        {
            // All three stream wrappers start from a default result, so FileLocation begins zeroed
            // and LastError null before any fields are merged in.
            var instance = new SClashesTestResult();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static SClashesTestResult DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SClashesTestResult();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static SClashesTestResult DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SClashesTestResult();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static SClashesTestResult Deserialize(byte[] buffer)
        {
            var instance = new SClashesTestResult();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Merges the buffer's fields into the caller's result, and db_id and IsRO keep their
        /// values. The return value is a copy.
        /// </summary>
        public static SClashesTestResult Deserialize(byte[] buffer, ref SClashesTestResult instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Reads up to end of stream like the other top-level readers. The nested location is still
        /// bounded by its own prefix inside the stream.
        /// </summary>
        public static SClashesTestResult Deserialize(System.IO.Stream stream, ref SClashesTestResult instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // ReadBytes reads a varint length and then that many bytes, and the setter
                        // converts them into GUID.
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        // Reads the location's own length prefix and fills the field in place
                        // through ref. A second field 2 merges into the first instead of replacing
                        // it.
                        SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                        continue;
                    case 26:
                        // A missing field 3 leaves LastError as it was: null for a fresh result,
                        // or the old text when merging into an existing one.
                        instance.LastError = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static SClashesTestResult DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestResult instance)
        {
            // The prefix covers this result's whole body, including the nested location's own
            // prefix and bytes.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                        continue;
                    case 26:
                        instance.LastError = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // The nested location's reader checks its own end first, so a bad inner length fails
            // there before this outer check.
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        public static SClashesTestResult DeserializeLength(System.IO.Stream stream, int length, ref SClashesTestResult instance)
        {
            // The caller-given length must cover all three fields, nested prefix included.
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                        continue;
                    case 26:
                        instance.LastError = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        /// <summary>
        /// Writes field 1 if guid is not null, always writes field 2, and writes field 3 only when
        /// LastError is not null. No outer length prefix is added.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SClashesTestResult instance)
        {
            // The getter converts GUID on each call; the local keeps this to a single conversion.
            byte[] array = instance.guid;
            if (array != null)
            {
                stream.WriteByte((byte)10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, array);
            }
            // The location is always written, even one with all fields at default, because it is a
            // struct and has no null state.
            stream.WriteByte((byte)18);
            using (var ms = new System.IO.MemoryStream())
            {
                SFileLocation.Serialize(ms, instance.FileLocation);
                // The nested body is measured after it is fully written, since its length has to
                // come before it.
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                // GetBuffer returns the MemoryStream's internal array, which can be larger than
                // the data, so only the first num bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
            // An unset error adds no bytes, so the record stays the size of fields 1 and 2 alone.
            if (instance.LastError != null)
            {
                stream.WriteByte((byte)26);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.LastError);
            }
        }
        
        /// <summary>
        /// Result bytes without a prefix, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestResult instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        #endregion
    } // SClashesTestResult


    #endregion


    #region Shared Messages


    /// <summary>
    /// Four nested vector messages as fields 1 to 4, all length-delimited (key bytes 10, 18, 26,
    /// 34). Every field is written on each Serialize.
    /// </summary>
    public struct SBoxD
    {
        /// <summary>
        /// Center and Ext go through Vector3d's own serializer. Up and Right, of type Vector3, go
        /// through Vector3Serializer.
        /// </summary>
        public Vector3d Center;
        public Vector3d Ext;
        public Vector3 Up;
        public Vector3 Right;

        #region SilentOrbit Code


        /// <summary>
        /// Parses the bytes according to the clashes protocol format
        /// </summary>
        public static SBoxD Deserialize(System.IO.Stream stream)
        {
            // A default box has all four vectors at their default values until fields are read
            // into it.
            var instance = new SBoxD();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static SBoxD DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SBoxD();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static SBoxD DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SBoxD();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static SBoxD Deserialize(byte[] buffer)
        {
            var instance = new SBoxD();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        public static SBoxD Deserialize(byte[] buffer, ref SBoxD instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Each vector field is read through its type's length-prefixed reader, which checks the
        /// vector's own end. Unknown fields are skipped as in the other readers.
        /// </summary>
        public static SBoxD Deserialize(System.IO.Stream stream, ref SBoxD instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Fills Center in place through ref; a repeated field 1 merges into the
                        // vector already read.
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                        continue;
                    case 26:
                        // Field 3 reads through Vector3Serializer, not Vector3d, and must match
                        // the writer that Serialize uses for Up.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
                    case 34:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Right);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static SBoxD DeserializeLengthDelimited(System.IO.Stream stream, ref SBoxD instance)
        {
            // The prefix covers all four nested vectors, each with its own prefix inside.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                        continue;
                    case 26:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
                    case 34:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Right);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Overshooting the end, for example because an inner vector's length was wrong, throws
            // here.
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        public static SBoxD DeserializeLength(System.IO.Stream stream, int length, ref SBoxD instance)
        {
            // The caller's length must match the sum of the four prefixed vector fields exactly.
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                        continue;
                    case 26:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
                    case 34:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Right);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        /// <summary>
        /// Writes each vector into its own temporary MemoryStream so its byte count can go before
        /// it, then copies those bytes out.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SBoxD instance)
        {
            // 10 = field 1, wire type 2; the vector follows with its own length prefix.
            stream.WriteByte((byte)10);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3d.Serialize(ms, instance.Center);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                // Copies only num bytes because GetBuffer can return spare capacity past the
                // written data.
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
            stream.WriteByte((byte)18);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3d.Serialize(ms, instance.Ext);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
            // 26 = field 3. Up and Right use Vector3Serializer, the writer that the reader's cases
            // 26 and 34 match.
            stream.WriteByte((byte)26);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3Serializer.Serialize(ms, instance.Up);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
            stream.WriteByte((byte)34);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3Serializer.Serialize(ms, instance.Right);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
        }
        
        /// <summary>
        /// Bytes for a single box with no outer prefix; Deserialize(byte[]) reads them back.
        /// </summary>
        public static byte[] SerializeToBytes(SBoxD instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        #endregion
    } // SBoxD

    /// <summary>
    /// Reference type holding two SBoxD values as fields 1 and 2. Readers therefore fill the passed
    /// object directly, with no ref, and a null instance throws NullReferenceException once a field
    /// is reached.
    /// </summary>
    public class SBox
    {
        /// <summary>
        /// Abs is field 1 and Bind is field 2. Both are structs inside the class, so the readers
        /// can pass them by ref straight into the object.
        /// </summary>
        public SBoxD Abs;
        public SBoxD Bind;

        #region SilentOrbit Code


        /// <summary>
        /// Parses the bytes according to the clashes protocol format
        /// </summary>
        public static SBox Deserialize(System.IO.Stream stream)
        {
            // A new SBox starts with both boxes at default; fields missing from the input stay
            // that way.
            var instance = new SBox();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SBox DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SBox();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SBox DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SBox();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SBox Deserialize(byte[] buffer)
        {
            var instance = new SBox();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the object the caller passes in and returns that same reference.
        /// </summary>
        public static SBox Deserialize(byte[] buffer, SBox instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads until end of stream; every box inside is bounded by its own length prefix.
        /// </summary>
        public static SBox Deserialize(System.IO.Stream stream, SBox instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // SBoxD checks its own end, so a wrong inner length fails inside this
                        // call.
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static SBox DeserializeLengthDelimited(System.IO.Stream stream, SBox instance)
        {
            // The prefix covers both boxes, each with its own nested prefix.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // The stream must stop exactly at the prefixed end; running past it throws.
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        public static SBox DeserializeLength(System.IO.Stream stream, int length, SBox instance)
        {
            // The given length must match the byte size of both prefixed boxes exactly.
            long position = stream.Position + length;
            while (stream.Position < position)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (stream.Position == position)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
        
        /// <summary>
        /// Always writes both boxes, each measured in a temporary stream and length-prefixed. A
        /// null instance throws when Abs is read.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SBox instance)
        {
            // 10 = field 1 (Abs), wire type 2, matching the reader's case 10.
            stream.WriteByte((byte)10);
            using (var ms = new System.IO.MemoryStream())
            {
                SBoxD.Serialize(ms, instance.Abs);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
            stream.WriteByte((byte)18);
            using (var ms = new System.IO.MemoryStream())
            {
                // Bind goes second as field 18; readers accept either order, but this writer
                // always puts Abs first.
                SBoxD.Serialize(ms, instance.Bind);
                uint num = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                stream.Write(ms.GetBuffer(), 0, (int)num);
            }
        }
        
        /// <summary>
        /// Bytes for one box pair with no outer prefix, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SBox instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        #endregion
    } // SBox


    #endregion

} // Evvirel.Clashes

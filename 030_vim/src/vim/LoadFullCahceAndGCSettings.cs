/*
 * Holds settings for loading and releasing closed-issue content, plus a nested CDE block of
 * retention limits, and reads and writes them in the Protocol Buffers wire format through
 * SilentOrbit's ProtocolParser. The outer message has three fields: two bools (keys 8 and 16) and
 * the CDE block as an embedded length-prefixed message (key 26). CDE carries ten varint fields
 * with keys 8 through 80. Every deserializer fills an instance field by field and skips unknown
 * keys, so reading into an existing instance overwrites only the fields present in the data and
 * leaves the others as they were.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// A plain property bag with hand-written protobuf readers and writers; a new instance has both
    /// bools false and cde null until SetDefaults or deserialization fills them.
    /// </summary>
    public class LoadFullCahceAndGCSettings
    {
        /// <summary>
        /// Default for CDE.IssueMaxFileSizeMB, applied in SetDefaults.
        /// </summary>
        public const int CDE_DEFAULT_IssueMaxFileSizeMB = 20;

        /// <summary>
        /// Overwrites every property and replaces any existing cde with a new object; calling it
        /// before deserializing into the same instance keeps these defaults for any field the data
        /// leaves out.
        /// </summary>
        public void SetDefaults()
        {
            LoadClosedIssuesContent = false;
            UnloadClosedIssuesContent = true;
            // CurrentIssues is 1 and Synced is 0 in the enums below; both are stored as ints, so
            // these casts give the values that get serialized.
            cde = new CDE {
                IssueFilter = (int)CDE.IssueFilterEnum.CurrentIssues,
                EnableMaxFileSize = true,
                MaxFileSizeMB = 100,
                EnableMaxTempSize = true,
                MaxTempSizeMB = 500,
                EnableRemoveBySyncOpenDate = true,
                RemoveBySyncOpenDate = (int)CDE.RemoveBySyncOpenDateEnum.Synced,
                RemoveBySyncOpenDateDays = 14,
                existIssueMaxFileSize = true,
                IssueMaxFileSizeMB = CDE_DEFAULT_IssueMaxFileSizeMB
            };
        }

        /// <summary>
        /// Save trimmed closed issues content + comments/devices
        /// </summary>
        public bool LoadClosedIssuesContent { get; set; }
        /// <summary>
        /// Release closed issues content during idle after their saving
        /// </summary>
        public bool UnloadClosedIssuesContent { get; set; }
        /// <summary>
        /// CDE plugin retention settings (displayed via Library Plugins tab -> Cache and Disk Explorer plugin ("More" button))
        /// </summary>
        public CDE cde { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold exactly one message with nothing
        /// after it.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(Stream stream)
        {
            LoadFullCahceAndGCSettings instance = new LoadFullCahceAndGCSettings();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first, as written for an embedded message, and stops after
        /// that many bytes.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLengthDelimited(Stream stream)
        {
            LoadFullCahceAndGCSettings instance = new LoadFullCahceAndGCSettings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count instead of it being read from the stream.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLength(Stream stream, int length)
        {
            LoadFullCahceAndGCSettings instance = new LoadFullCahceAndGCSettings();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole array is read as one message; any bytes after the message would be parsed as
        /// more fields.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(byte[] buffer)
        {
            LoadFullCahceAndGCSettings instance = new LoadFullCahceAndGCSettings();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer contents into the given instance rather than into a fresh one, and
        /// returns that same instance.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(byte[] buffer, LoadFullCahceAndGCSettings instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader for a whole stream: each loop reads one key byte, dispatches on it and reads
        /// the matching value; a ReadByte of -1 at a key boundary is the normal end.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(Stream stream, LoadFullCahceAndGCSettings instance)
        {
            while (true)
            {
                // Each known key fits in one byte as field number * 8 + wire type, so field 1
                // varint is 8, field 2 varint is 16 and field 3 length-delimited is 3*8+2 = 26.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        instance.LoadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    case 16:
                        instance.UnloadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    // Repeated field-3 entries merge into one CDE object instead of replacing it,
                    // as protobuf does for embedded messages.
                    case 26:
                        if (instance.cde == null)
                            instance.cde = CDE.DeserializeLengthDelimited(stream);
                        else
                            CDE.DeserializeLengthDelimited(stream, instance.cde);
                        break;
                    default:
                        // Any other first byte may start a multi-byte key, so ReadKey finishes
                        // decoding it from the stream before the field number is checked.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is never valid in protobuf, so a zero here means the
                        // bytes are not a message of this kind or the read position is off.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped according to their wire type, so data written
                        // with extra fields still loads.
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same per-key handling as Deserialize(Stream, instance), but bounded by a length prefix
        /// instead of the end of the stream.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLengthDelimited(Stream stream, LoadFullCahceAndGCSettings instance)
        {
            // The prefix is relative; adding the current Position (just after the prefix) gives
            // the absolute end, e.g. prefix 6 read up to position 10 gives limit 16. Position is
            // read, so the stream must support it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Inside a bounded message, running out of data before the limit is an error
                // rather than the end.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.LoadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    case 16:
                        instance.UnloadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    case 26:
                        if (instance.cde == null)
                            instance.cde = CDE.DeserializeLengthDelimited(stream);
                        else
                            CDE.DeserializeLengthDelimited(stream, instance.cde);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // A value that runs over the limit leaves Position beyond it, and that is rejected
            // here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Here limit comes from the caller's length, e.g. Position 4 and length 10 give limit 14,
        /// and keys are read only up to that point.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLength(Stream stream, int length, LoadFullCahceAndGCSettings instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.LoadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    case 16:
                        instance.UnloadClosedIssuesContent = ProtocolParser.ReadBool(stream);
                        break;
                    case 26:
                        if (instance.cde == null)
                            instance.cde = CDE.DeserializeLengthDelimited(stream);
                        else
                            CDE.DeserializeLengthDelimited(stream, instance.cde);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes the two bools every time, even when false, and writes the CDE block only when cde
        /// is not null, so a null cde reads back as null in a fresh instance.
        /// </summary>
        public static void Serialize(Stream stream, LoadFullCahceAndGCSettings instance)
        {
            stream.WriteByte((byte)8);
            ProtocolParser.WriteBool(stream, instance.LoadClosedIssuesContent);
            stream.WriteByte((byte)16);
            ProtocolParser.WriteBool(stream, instance.UnloadClosedIssuesContent);
            if (instance.cde != null)
            {
                stream.WriteByte((byte)26);
                // The CDE bytes are built in a scratch stream first because the length prefix must
                // be written before them.
                using (MemoryStream ms1 = new MemoryStream())
                {
                    CDE.Serialize(ms1, instance.cde);
                    // The block holds at most ten one-byte keys and ten varints of up to ten bytes
                    // each, so it is at most 110 bytes and the uint cast cannot truncate.
                    uint num = (uint)ms1.Length;
                    ProtocolParser.WriteUInt32(stream, num);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // only the first num bytes are written.
                    stream.Write(ms1.GetBuffer(), 0, (int)num);
                }
            }
        }

        /// <summary>
        /// ToArray copies only the bytes that were written.
        /// </summary>
        public static byte[] SerializeToBytes(LoadFullCahceAndGCSettings instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Retention settings nested in the outer message; Serialize writes all ten properties
        /// every time, each as a varint.
        /// </summary>
        public class CDE
        {
            /// <summary>
            /// Stored as int but holds an IssueFilterEnum value; SetDefaults sets CurrentIssues
            /// (1).
            /// </summary>
            public int IssueFilter { get; set; }
            public bool EnableMaxFileSize { get; set; }
            public int MaxFileSizeMB { get; set; }
            public bool EnableMaxTempSize { get; set; }
            public int MaxTempSizeMB { get; set; }
            public bool EnableRemoveBySyncOpenDate { get; set; }
            /// <summary>
            /// Holds a RemoveBySyncOpenDateEnum value; SetDefaults uses Synced (0) and sets
            /// RemoveBySyncOpenDateDays to 14.
            /// </summary>
            public int RemoveBySyncOpenDate { get; set; }
            public int RemoveBySyncOpenDateDays { get; set; }
            public bool existIssueMaxFileSize { get; set; }
            public int IssueMaxFileSizeMB { get; set; }

            /// <summary>
            /// The same set of entry points as the outer class; all of them lead into the three
            /// readers below, which differ only in where the message ends.
            /// </summary>
            public static CDE Deserialize(Stream stream)
            {
                CDE instance = new CDE();
                Deserialize(stream, instance);
                return instance;
            }

            public static CDE DeserializeLengthDelimited(Stream stream)
            {
                CDE instance = new CDE();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static CDE DeserializeLength(Stream stream, int length)
            {
                CDE instance = new CDE();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static CDE Deserialize(byte[] buffer)
            {
                CDE instance = new CDE();
                using (MemoryStream ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static CDE Deserialize(byte[] buffer, CDE instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Keys 8, 16, 24 up to 80 are fields 1 to 10, all with wire type 0 (varint), so each
            /// key here is the field number * 8.
            /// </summary>
            public static CDE Deserialize(Stream stream, CDE instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 8:
                            // Varints are read as 64-bit and cast down; a negative int written by
                            // Serialize as a 64-bit value (e.g. -1 as 0xFFFFFFFFFFFFFFFF) casts
                            // back to the same int.
                            instance.IssueFilter = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.EnableMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 24:
                            instance.MaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 32:
                            instance.EnableMaxTempSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 40:
                            instance.MaxTempSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 48:
                            instance.EnableRemoveBySyncOpenDate = ProtocolParser.ReadBool(stream);
                            break;
                        case 56:
                            instance.RemoveBySyncOpenDate = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 64:
                            instance.RemoveBySyncOpenDateDays = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 72:
                            instance.existIssueMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 80:
                            instance.IssueMaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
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
            /// Bounded by the varint length prefix that the outer Serialize writes before this
            /// block; the outer readers call it for key 26.
            /// </summary>
            public static CDE DeserializeLengthDelimited(Stream stream, CDE instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.IssueFilter = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.EnableMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 24:
                            instance.MaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 32:
                            instance.EnableMaxTempSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 40:
                            instance.MaxTempSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 48:
                            instance.EnableRemoveBySyncOpenDate = ProtocolParser.ReadBool(stream);
                            break;
                        case 56:
                            instance.RemoveBySyncOpenDate = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 64:
                            instance.RemoveBySyncOpenDateDays = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 72:
                            instance.existIssueMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 80:
                            instance.IssueMaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                // Checks that the last field ended exactly on the prefix boundary.
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Length-bounded variant in which the caller supplies the length rather than it being
            /// read from the stream.
            /// </summary>
            public static CDE DeserializeLength(Stream stream, int length, CDE instance)
            {
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.IssueFilter = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.EnableMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 24:
                            instance.MaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 32:
                            instance.EnableMaxTempSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 40:
                            instance.MaxTempSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 48:
                            instance.EnableRemoveBySyncOpenDate = ProtocolParser.ReadBool(stream);
                            break;
                        case 56:
                            instance.RemoveBySyncOpenDate = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 64:
                            instance.RemoveBySyncOpenDateDays = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 72:
                            instance.existIssueMaxFileSize = ProtocolParser.ReadBool(stream);
                            break;
                        case 80:
                            instance.IssueMaxFileSizeMB = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes all ten fields in field order with no length prefix; the outer Serialize
            /// measures the output and adds the prefix.
            /// </summary>
            public static void Serialize(Stream stream, CDE instance)
            {
                stream.WriteByte((byte)8);
                // Casting an int to ulong sign-extends, so a negative value takes the full ten
                // varint bytes but still decodes correctly through the int cast on read.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueFilter);
                stream.WriteByte((byte)16);
                ProtocolParser.WriteBool(stream, instance.EnableMaxFileSize);
                stream.WriteByte((byte)24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.MaxFileSizeMB);
                stream.WriteByte((byte)32);
                ProtocolParser.WriteBool(stream, instance.EnableMaxTempSize);
                stream.WriteByte((byte)40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.MaxTempSizeMB);
                stream.WriteByte((byte)48);
                ProtocolParser.WriteBool(stream, instance.EnableRemoveBySyncOpenDate);
                stream.WriteByte((byte)56);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveBySyncOpenDate);
                stream.WriteByte((byte)64);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveBySyncOpenDateDays);
                stream.WriteByte((byte)72);
                ProtocolParser.WriteBool(stream, instance.existIssueMaxFileSize);
                stream.WriteByte((byte)80);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueMaxFileSizeMB);
            }

            /// <summary>
            /// Produces the bare message without a length prefix, which matches Deserialize(byte[])
            /// rather than DeserializeLengthDelimited.
            /// </summary>
            public static byte[] SerializeToBytes(CDE instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            /// <summary>
            /// Values are stored in IssueFilter as plain ints, and 2 has no named member.
            /// </summary>
            public enum IssueFilterEnum
            {
                None = 0,
                CurrentIssues = 1,
                All = 3,
            }
            /// <summary>
            /// Stored as an int in RemoveBySyncOpenDate; SetDefaults picks Synced (0).
            /// </summary>
            public enum RemoveBySyncOpenDateEnum
            {
                Synced = 0,
                Opened = 1,
            }
        }
    }
}

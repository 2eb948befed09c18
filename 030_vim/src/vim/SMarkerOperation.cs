/*
 * Hand-written protocol-buffer encoding for an operation on markers and its Result records, built
 * on the ProtocolParser helpers. Serialize writes fields 1 to 18 in field order: scalars always,
 * and strings, nested messages and repeated items only when non-null. Nested messages go through
 * WriteMessage, which buffers them to learn their length prefix. Every Deserialize entry point
 * creates or reuses an instance, prepares it, then calls ReadField in a loop until end of stream
 * or a length limit, skipping unknown fields. Only the properties and the two sync flags take
 * part; the plain public fields are neither written nor read.
 */
using amazon.lib;
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public partial class SMarkerOperation
    {
        /// <summary>
        /// Neither Serialize nor ReadField touches these public fields, so deserialization leaves
        /// them as they were.
        /// </summary>
        public bool isOnline;
        public Src src = Src.RegularOffline;
        public bool delete_not_available;
        public ralveto.ProjectReference projectReference;
        public int from_last_order_comments;
        public List<SMarker> out_markers;
        public string synchronized;
        public bool sync_full;
        public bool sync_complete;
        public List<SMarker.Comment> out_empty_diffs;
        /// <summary>
        /// The attribute makes attribute-driven serializers skip the project object; the protobuf
        /// code here does not read or write it either way.
        /// </summary>
        [System.NonSerialized]
        public ralveto.Project project;
        public long db_id;

        /// <summary>
        /// The properties map to protobuf field numbers in declaration order: code is field 1
        /// through local_file_hash as field 15, and full_file_path is field 16.
        /// </summary>
        public Code code { get; set; }
        public SMarker in_marker { get; set; }
        public List<SMarker.Comment> in_comments { get; set; }
        public SMarker out_marker { get; set; }
        public List<SMarker.Comment> out_comments { get; set; }
        public int comments_readed { get; set; }
        public List<string> tags { get; set; }
        public bool import { get; set; }
        public string new_tag { get; set; }
        public DateTime created { get; set; }
        public ulong uploading_fields { get; set; }
        public Result result { get; set; }
        public List<Result> results { get; set; }
        public string local_file_path { get; set; }
        public ulong local_file_hash { get; set; }
        public string full_file_path { get; set; }

        public ResultInfo ResInfo
        {
            get
            {
                // With no result received, the operation reports UnexpectedError instead of
                // failing on null.
                if (result == null)
                    return new ResultInfo(amazon.lib.Result.UnexpectedError, null, null);
                return result.ResInfo;
            }
        }

        /// <summary>
        /// The convenience overloads allocate a fresh instance and delegate to the overload that
        /// takes an instance.
        /// </summary>
        public static SMarkerOperation Deserialize(Stream stream)
        {
            var instance = new SMarkerOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static SMarkerOperation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SMarkerOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMarkerOperation DeserializeLength(Stream stream, int length)
        {
            var instance = new SMarkerOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Reads the whole array as one message, stopping at its end rather than at a length
        /// prefix.
        /// </summary>
        public static SMarkerOperation Deserialize(byte[] buffer)
        {
            var instance = new SMarkerOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize((Stream)ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance: scalars that are read overwrite, and
        /// repeated items are appended to the existing lists.
        /// </summary>
        public static SMarkerOperation Deserialize(byte[] buffer, SMarkerOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize((Stream)ms, instance);
            return instance;
        }

        public static SMarkerOperation Deserialize(Stream stream, SMarkerOperation instance)
        {
            // Reads until end of stream, so the stream must hold exactly one message; anything
            // after it would be merged into this one.
            var reader = new BinaryReader(stream);
            PrepareForRead(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, reader, keyByte, instance);
            }
            return instance;
        }

        public static SMarkerOperation DeserializeLengthDelimited(Stream stream, SMarkerOperation instance)
        {
            var reader = new BinaryReader(stream);
            PrepareForRead(instance);
            // The varint prefix counts bytes after itself, so the stream must support Position;
            // for example a prefix of 20 read when Position becomes 5 gives a limit of 25.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, reader, limit, instance);
            return instance;
        }

        public static SMarkerOperation DeserializeLength(Stream stream, int length, SMarkerOperation instance)
        {
            var reader = new BinaryReader(stream);
            PrepareForRead(instance);
            // length counts bytes from the current position, and no prefix is read.
            long limit = stream.Position + length;
            ReadUntil(stream, reader, limit, instance);
            return instance;
        }

        private static void PrepareForRead(SMarkerOperation instance)
        {
            // Only code is reset to its default; other scalars keep their earlier values when
            // absent from the data, and existing lists are kept and appended to, not cleared.
            instance.code = Code.Add;
            if (instance.in_comments == null)
                instance.in_comments = new List<SMarker.Comment>();
            if (instance.out_comments == null)
                instance.out_comments = new List<SMarker.Comment>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            if (instance.results == null)
                instance.results = new List<Result>();
        }

        private static void ReadUntil(Stream stream, BinaryReader reader, long limit, SMarkerOperation instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of bytes before the limit means the message is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, reader, keyByte, instance);
            }
            // A field whose content runs across the limit, such as a nested length that overshoots
            // the parent by two bytes, leaves Position past it and is reported instead of
            // accepted.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
        }

        private static void ReadField(Stream stream, BinaryReader reader, int keyByte, SMarkerOperation instance)
        {
            // This is a fast path on the raw first key byte: for fields 1 to 15 the key fits in
            // one byte as field number times 8 plus wire type, so 18 is field 2 length-delimited
            // and 121 is field 15 fixed 64-bit. Any byte not matched here, including the first
            // byte of a multi-byte key, falls through to full key parsing.
            switch (keyByte)
            {
                case 8:
                    // The number is read as a varint and cast to the enum without a range check,
                    // so an unknown number yields a Code value that matches no named member.
                    instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 18:
                    // A repeated occurrence of an embedded message merges into the existing marker
                    // instead of replacing it, as protobuf does for message fields.
                    if (instance.in_marker == null)
                        instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
                    else
                        SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                    return;
                case 26:
                    // Each occurrence of this repeated field appends one comment; the list exists
                    // because PrepareForRead created it.
                    instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                    return;
                case 34:
                    if (instance.out_marker == null)
                        instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
                    else
                        SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                    return;
                case 42:
                    instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                    return;
                case 48:
                    // The full 64-bit varint is truncated to int, which restores negatives that
                    // Serialize wrote as sign-extended ten-byte varints, for example -1.
                    instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 58:
                    instance.tags.Add(ProtocolParser.ReadString(stream));
                    return;
                case 64:
                    instance.import = ProtocolParser.ReadBool(stream);
                    return;
                case 74:
                    instance.new_tag = ProtocolParser.ReadString(stream);
                    return;
                case 80:
                    // The value is the tick count written by Serialize; Kind is not carried, so
                    // the DateTime comes back with an unspecified kind.
                    instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    return;
                case 88:
                    instance.uploading_fields = ProtocolParser.ReadUInt64(stream);
                    return;
                case 98:
                    if (instance.result == null)
                        instance.result = Result.DeserializeLengthDelimited(stream);
                    else
                        Result.DeserializeLengthDelimited(stream, instance.result);
                    return;
                case 106:
                    instance.results.Add(Result.DeserializeLengthDelimited(stream));
                    return;
                case 114:
                    instance.local_file_path = ProtocolParser.ReadString(stream);
                    return;
                case 121:
                    // Fixed 64-bit field: eight little-endian bytes are read through BinaryReader,
                    // matching writer.Write on the serialize side.
                    instance.local_file_hash = reader.ReadUInt64();
                    return;
            }

            // Multi-byte keys for fields 16 and up, and unmatched single-byte keys, land here;
            // ReadKey decodes the rest of the varint key from the stream.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    if (key.WireType == Wire.LengthDelimited)
                        instance.full_file_path = ProtocolParser.ReadString(stream);
                    break;
                case 17:
                    if (key.WireType == Wire.Varint)
                        instance.clash_sync = ProtocolParser.ReadBool(stream);
                    break;
                case 18:
                    if (key.WireType == Wire.Varint)
                        instance.rclash_sync = ProtocolParser.ReadBool(stream);
                    break;
                default:
                    // Unknown fields are skipped by wire type, so extra fields in the data are
                    // tolerated.
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, SMarkerOperation instance)
        {
            var writer = new BinaryWriter(stream);

            // Key 8 is field 1 as a varint; code is written even when it is Add, the zero value.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);

            SMarker inMarker = instance.in_marker;
            // Null message fields are left out entirely, and ReadField then leaves the target's
            // value untouched.
            if (inMarker != null)
                WriteMessage(stream, 18, s => SMarker.Serialize(s, inMarker));

            if (instance.in_comments != null)
            {
                // A null list writes nothing, so null and empty lists look the same on the wire
                // and both come back as empty lists.
                foreach (SMarker.Comment comment in instance.in_comments)
                    WriteMessage(stream, 26, s => SMarker.Comment.Serialize(s, comment));
            }

            SMarker outMarker = instance.out_marker;
            if (outMarker != null)
                WriteMessage(stream, 34, s => SMarker.Serialize(s, outMarker));

            if (instance.out_comments != null)
            {
                foreach (SMarker.Comment comment in instance.out_comments)
                    WriteMessage(stream, 42, s => SMarker.Comment.Serialize(s, comment));
            }

            // These scalars are written even when they are zero or false, so each of them is
            // present in every message.
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.comments_readed);

            if (instance.tags != null)
            {
                foreach (string tag in instance.tags)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(tag));
                }
            }

            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.import);

            // WriteString skips only null; an empty string is still written with length 0 and
            // reads back as empty, not null.
            WriteString(stream, new byte[] { 74 }, instance.new_tag);

            stream.WriteByte(80);
            // Ticks is never negative for a DateTime, so the ulong cast keeps the value.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);

            stream.WriteByte(88);
            ProtocolParser.WriteUInt64(stream, instance.uploading_fields);

            Result singleResult = instance.result;
            if (singleResult != null)
                WriteMessage(stream, 98, s => Result.Serialize(s, singleResult));

            if (instance.results != null)
            {
                foreach (Result item in instance.results)
                    WriteMessage(stream, 106, s => Result.Serialize(s, item));
            }

            WriteString(stream, new byte[] { 114 }, instance.local_file_path);

            // Key 121 is field 15 with the fixed-64 wire type, so the hash always takes exactly
            // eight bytes.
            stream.WriteByte(121);
            writer.Write(instance.local_file_hash);

            // Field numbers from 16 up need two-byte varint keys: 130,1 encodes 16*8+2 for a
            // string, while 136,1 and 144,1 encode 17*8 and 18*8 for varints.
            WriteString(stream, new byte[] { 130, 1 }, instance.full_file_path);

            stream.Write(new byte[] { 136, 1 }, 0, 2);
            ProtocolParser.WriteBool(stream, instance.clash_sync);

            stream.Write(new byte[] { 144, 1 }, 0, 2);
            ProtocolParser.WriteBool(stream, instance.rclash_sync);
        }

        /// <summary>
        /// The nested message is first serialized into a scratch stream because its varint length
        /// must come before it. GetBuffer returns the backing array, which can be longer than the
        /// data, so only length bytes are copied.
        /// </summary>
        private static void WriteMessage(Stream stream, byte key, Action<Stream> serialize)
        {
            stream.WriteByte(key);
            using (var buffer = new MemoryStream())
            {
                serialize(buffer);
                uint length = (uint)buffer.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }

        /// <summary>
        /// The key is passed as bytes so that two-byte keys for fields 16 and up work too.
        /// </summary>
        private static void WriteString(Stream stream, byte[] key, string value)
        {
            if (value == null)
                return;
            stream.Write(key, 0, key.Length);
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(value));
        }

        public partial class Result
        {
            /// <summary>
            /// On the wire, id is field 1 as a varint, and info and user_info are string fields 2
            /// and 3.
            /// </summary>
            public int id { get; set; }
            public string info { get; set; }
            public string user_info { get; set; }

            /// <summary>
            /// The Deserialize overloads use this parameterless constructor; the other constructor
            /// converts from a ResultInfo.
            /// </summary>
            public Result()
            {
            }

            public static Result Deserialize(Stream stream)
            {
                var instance = new Result();
                Deserialize(stream, instance);
                return instance;
            }

            public static Result DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Result();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static Result DeserializeLength(Stream stream, int length)
            {
                var instance = new Result();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static Result Deserialize(byte[] buffer)
            {
                var instance = new Result();
                using (var ms = new MemoryStream(buffer))
                    Deserialize((Stream)ms, instance);
                return instance;
            }

            public static Result Deserialize(byte[] buffer, Result instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize((Stream)ms, instance);
                return instance;
            }

            /// <summary>
            /// Unlike the outer type there is no preparation step, so a reused instance keeps any
            /// field that is absent from the data.
            /// </summary>
            public static Result Deserialize(Stream stream, Result instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }

            public static Result DeserializeLengthDelimited(Stream stream, Result instance)
            {
                // Same limit arithmetic as the outer DeserializeLengthDelimited: the prefix counts
                // the bytes after itself.
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadUntil(stream, limit, instance);
                return instance;
            }

            public static Result DeserializeLength(Stream stream, int length, Result instance)
            {
                long limit = stream.Position + length;
                ReadUntil(stream, limit, instance);
                return instance;
            }

            private static void ReadUntil(Stream stream, long limit, Result instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    ReadField(stream, keyByte, instance);
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
            }

            private static void ReadField(Stream stream, int keyByte, Result instance)
            {
                switch (keyByte)
                {
                    case 8:
                        // Negative ids written by Serialize come back intact through the
                        // truncation to int.
                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.user_info = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        // Any other key, including multi-byte ones, is decoded and its payload
                        // skipped; field number 0 is invalid in protobuf and aborts the read.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            public static void Serialize(Stream stream, Result instance)
            {
                // id is always written; info and user_info are written only when non-null.
                stream.WriteByte(8);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
                WriteString(stream, new byte[] { 18 }, instance.info);
                WriteString(stream, new byte[] { 26 }, instance.user_info);
            }

            public static byte[] SerializeToBytes(Result instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
}

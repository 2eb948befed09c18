/*
 * Reads and writes three SMarker message types in the protocol buffers wire format, using
 * SilentOrbit's ProtocolParser for varints, strings and keys, and BinaryReader or BinaryWriter for
 * fixed-width numbers. Each reader fills a caller-supplied or new instance and stops in one of
 * three ways: at end of stream, after a varint length prefix's worth of bytes, or after an
 * explicit byte count. Tags below 128 fit in one byte and are matched raw in a switch. Larger tags
 * are decoded with ProtocolParser.ReadKey and matched by field number, and unknown fields are
 * skipped. Writers serialize each nested message into a temporary MemoryStream first, so its
 * length can be written as a prefix before its bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public partial class SMarker
    {
        public partial class CompareSheet
        {
            /// <summary>
            /// Fills the given CompareSheet from exactly length bytes starting at the current
            /// stream position, so the stream must support Position. For example, with position 100
            /// and length 12 the limit is 112, and the loop reads fields until Position reaches it.
            /// Returns the same instance it was given.
            /// </summary>
            public static SMarker.CompareSheet DeserializeLength(Stream stream, int length, SMarker.CompareSheet instance)
            {
                // The limit is an absolute position. A field that runs past it is only detected
                // after it has been read, by the check after the loop.
                long limit = stream.Position + length;
                while(stream.Position < limit)
                {
                    // A one-byte tag is the field number times 8 plus the wire type, so fields 1
                    // to 15 can be matched here without decoding a key.
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit means the message is truncated, so this
                    // throws instead of returning a partly filled instance.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        // 10 is field 1 with wire type 2 (length-delimited). If revision already
                        // exists, the nested bytes are merged into that object rather than
                        // replacing it, so a second field 1 updates the same revision.
                        case 10:
                            if (instance.revision == null)
                                instance.revision = SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                            else
                                SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                            continue;
                        // 16 is field 2 as a varint. The cast keeps the low 32 bits, so a negative
                        // mode written sign-extended survives the round trip: -1 is written as
                        // 0xFFFFFFFFFFFFFFFF and reads back as -1.
                        case 16:
                            instance.mode = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 24 is field 3 as a varint, truncated to int the same way as mode.
                        case 24:
                            instance.mode_param1 = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 42 is field 5, length-delimited. The field is passed by ref so the
                        // Vector2 reader can assign it directly. Field 4 has no case here, so it
                        // reaches the default branch and is skipped.
                        case 42:
                            SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                            continue;
                        default:
                            // ReadKey takes the first key byte, which has already been consumed,
                            // reads any continuation bytes, and splits the result into field
                            // number and wire type. Field 0 never occurs in valid data and means
                            // the reader has lost its place in the stream. Any other unmatched
                            // field is skipped according to its wire type.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                // Equality means the last field ended exactly on the boundary. Being past the
                // limit means a field straddled it.
                if (stream.Position == limit)
                    return instance;
                throw new InvalidOperationException("Read past max limit");
            }

            /// <summary>
            /// Writes field 1 only when revision is non-null. Fields 2, 3 and 5 are written on
            /// every call, even when they are zero. No outer length prefix is written; callers that
            /// embed this message have to add one.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.CompareSheet instance)
            {
                if (instance.revision != null)
                {
                    stream.WriteByte(10);
                    // The nested message goes into a scratch buffer first because the protobuf
                    // length prefix must come before its bytes, and the length is only known after
                    // writing.
                    MemoryStream memoryStream = new MemoryStream();
                    try
                    {
                        SMarker.SheetRevision.Serialize(memoryStream, instance.revision);
                        uint length = (uint)memoryStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the MemoryStream's internal array, which can be longer
                        // than the data written. Only the first length bytes are copied, which
                        // also avoids the extra copy ToArray would make.
                        stream.Write(memoryStream.GetBuffer(), 0, (int)length);
                    }
                    finally
                    {
                        if (memoryStream != null)
                            ((IDisposable)memoryStream).Dispose();
                    }
                }
                // A negative int cast to ulong becomes a full 64-bit value and takes ten varint
                // bytes. For example, mode = -1 costs 1 tag byte plus 10 value bytes.
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.mode);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.mode_param1);
                stream.WriteByte(42);
                // Unlike revision, offset has no null check, so field 5 and its length prefix are
                // written on every call.
                MemoryStream memoryStream1 = new MemoryStream();
                try
                {
                    SMarker.Vector2.Serialize(memoryStream1, instance.offset);
                    uint length = (uint)memoryStream1.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(memoryStream1.GetBuffer(), 0, (int)length);
                }
                finally
                {
                    if (memoryStream1 != null)
                        ((IDisposable)memoryStream1).Dispose();
                }
            }

            /// <summary>
            /// Returns only the message body, with no length prefix. Anything reading it back has
            /// to be given the length, for example DeserializeLength with the array's length.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.CompareSheet instance)
            {
                MemoryStream memoryStream = new MemoryStream();
                try
                {
                    SMarker.CompareSheet.Serialize(memoryStream, instance);
                    // ToArray copies exactly Length bytes, so the result carries none of the
                    // stream's spare capacity.
                    return memoryStream.ToArray();
                }
                finally
                {
                    if (memoryStream != null)
                        ((IDisposable)memoryStream).Dispose();
                }
            }
        }

        /// <summary>
        /// Holds three values: scene_id as field 1 with fixed64 encoding, and cad_id and
        /// instance_cad_part_id as varint fields 2 and 3. Every static entry point creates or takes
        /// an instance and ends in one of three readers. These readers differ only in where they
        /// stop: at end of stream, after a length prefix, or after a given byte count.
        /// </summary>
        public class Bind3d
        {
            /// <summary>
            /// Stored on the wire as 8 little-endian bytes rather than a varint, so every scene_id
            /// costs 8 bytes regardless of its size.
            /// </summary>
            public ulong scene_id { get; set; }

            public int cad_id { get; set; }

            public int instance_cad_part_id { get; set; }

            /// <summary>
            /// Fields absent from the stream keep the property defaults of zero.
            /// </summary>
            public static SMarker.Bind3d Deserialize(Stream stream)
            {
                SMarker.Bind3d instance = new SMarker.Bind3d();
                SMarker.Bind3d.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects the stream to start with a varint byte count, followed by that many bytes of
            /// message body.
            /// </summary>
            public static SMarker.Bind3d DeserializeLengthDelimited(Stream stream)
            {
                SMarker.Bind3d instance = new SMarker.Bind3d();
                SMarker.Bind3d.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// The caller supplies the body length, for a stream with no prefix in front of the
            /// message.
            /// </summary>
            public static SMarker.Bind3d DeserializeLength(Stream stream, int length)
            {
                SMarker.Bind3d instance = new SMarker.Bind3d();
                SMarker.Bind3d.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The whole array is treated as one message, because the underlying reader runs until
            /// the MemoryStream reports end of data.
            /// </summary>
            public static SMarker.Bind3d Deserialize(byte[] buffer)
            {
                SMarker.Bind3d instance = new SMarker.Bind3d();
                using (MemoryStream memoryStream = new MemoryStream(buffer))
                    SMarker.Bind3d.Deserialize((Stream)memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// Fields missing from the buffer keep whatever values the supplied instance already
            /// held.
            /// </summary>
            public static SMarker.Bind3d Deserialize(byte[] buffer, SMarker.Bind3d instance)
            {
                using (MemoryStream memoryStream = new MemoryStream(buffer))
                    SMarker.Bind3d.Deserialize((Stream)memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// Stops only when ReadByte returns -1, so the stream must contain nothing after this
            /// message. Any following bytes would be parsed as more Bind3d fields.
            /// </summary>
            public static SMarker.Bind3d Deserialize(Stream stream, SMarker.Bind3d instance)
            {
                // Used only for the fixed64 scene_id. BinaryReader reads the 8 bytes
                // little-endian, which matches protobuf's fixed64 byte order.
                BinaryReader binaryReader = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // 9 is field 1 with wire type 1 (64-bit fixed).
                        case 9:
                            instance.scene_id = binaryReader.ReadUInt64();
                            continue;
                        // 16 is field 2 as a varint. The cast to int keeps the low 32 bits, so
                        // negative ids written sign-extended read back unchanged.
                        case 16:
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Reads a length prefix, then parses fields until exactly that many bytes of body have
            /// been consumed.
            /// </summary>
            public static SMarker.Bind3d DeserializeLengthDelimited(Stream stream, SMarker.Bind3d instance)
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                // C# evaluates left to right, so the prefix is read before Position is taken. The
                // limit therefore counts from the first body byte. For example, a one-byte prefix
                // 0x0B at position 40 leaves Position at 41, giving a limit of 52.
                long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.scene_id = binaryReader.ReadUInt64();
                            continue;
                        case 16:
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                // Throws when the last field crossed the boundary given by the prefix, rather than
                // silently accepting the overrun.
                if (stream.Position == limit)
                    return instance;
                throw new InvalidOperationException("Read past max limit");
            }

            /// <summary>
            /// Same loop as the length-delimited reader, but the limit comes from the caller
            /// instead of a prefix in the stream.
            /// </summary>
            public static SMarker.Bind3d DeserializeLength(Stream stream, int length, SMarker.Bind3d instance)
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.scene_id = binaryReader.ReadUInt64();
                            continue;
                        case 16:
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                if (stream.Position == limit)
                    return instance;
                throw new InvalidOperationException("Read past max limit");
            }

            /// <summary>
            /// Writes all three fields unconditionally, in field order. For example, cad_id 5 and
            /// instance_cad_part_id 300 give 1+8 bytes for scene_id, 1+1 for cad_id and 1+2 for the
            /// part id (300 exceeds 127), which is 14 bytes in total.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.Bind3d instance)
            {
                // Left undisposed, because disposing a BinaryWriter also closes its stream by
                // default, and that stream belongs to the caller.
                BinaryWriter binaryWriter = new BinaryWriter(stream);
                stream.WriteByte(9);
                binaryWriter.Write(instance.scene_id);
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
            }

            /// <summary>
            /// The result has no length prefix. It round-trips through Deserialize(byte[]), which
            /// reads up to the end of the array.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.Bind3d instance)
            {
                MemoryStream memoryStream = new MemoryStream();
                try
                {
                    SMarker.Bind3d.Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
                finally
                {
                    if (memoryStream != null)
                        ((IDisposable)memoryStream).Dispose();
                }
            }
        }

        public partial class Diff
        {
            /// <summary>
            /// Field 14, repeated. Each Plane in the stream is appended in order.
            /// </summary>
            public List<Plane> sectioncuts;
            /// <summary>
            /// Field 1, length-delimited string.
            /// </summary>
            public string reporter { get; set; }

            /// <summary>
            /// Field 2, repeated. Each occurrence appends one Line.
            /// </summary>
            public List<SMarker.Line> lines { get; set; }

            public string title { get; set; }

            /// <summary>
            /// Field 4. Deserialize resets it to Open before reading, so a stream without field 4
            /// yields Open.
            /// </summary>
            public SMarker.StatusEnum status { get; set; }

            public string assigned { get; set; }

            /// <summary>
            /// Field 6, repeated strings, appended one per occurrence.
            /// </summary>
            public List<string> watchers { get; set; }

            /// <summary>
            /// Field 7. Reset to All at the start of Deserialize.
            /// </summary>
            public SMarker.VisibilityEnum visibility { get; set; }

            /// <summary>
            /// Field 8, repeated strings.
            /// </summary>
            public List<string> tags { get; set; }

            /// <summary>
            /// Field 9, stored as a varint count of DateTime ticks, which are 100-nanosecond units
            /// since the start of year 1.
            /// </summary>
            public DateTime deadline { get; set; }

            /// <summary>
            /// Fields 11, 12, 13 and 15 are the camera, snapshot, selections and sheet below. These
            /// are the last fields whose keys fit in one byte.
            /// </summary>
            public SMarker.CameraTransform camera { get; set; }

            public SMarker.Snapshot snapshot { get; set; }

            public List<SMarker.Selection> selections { get; set; }

            public SMarker.Sheet sheet { get; set; }

            /// <summary>
            /// This property and all the ones after it use field numbers 16 to 39. Their keys need
            /// two varint bytes, so the reader reaches them through ReadKey.
            /// </summary>
            public SMarker.Clash clash { get; set; }

            public SMarker.VisSelect vis_select { get; set; }

            public SMarker.ColorSelect color_select { get; set; }

            public SMarker.PhaseSelect phase_select { get; set; }

            /// <summary>
            /// Field 20, varint.
            /// </summary>
            public int version { get; set; }

            /// <summary>
            /// Field 21. Reset to None at the start of Deserialize.
            /// </summary>
            public SMarker.PriorityEnum priority { get; set; }

            public SMarker.Bind3d bind3d { get; set; }

            public SMarker.SelectionStorage selections_storage { get; set; }

            public SMarker.ClashStorage clash_storage { get; set; }

            public SMarker.InternalProperties internal_properties { get; set; }

            /// <summary>
            /// Field 26, varint truncated to int.
            /// </summary>
            public int stamp_color { get; set; }

            public string stamp_abbr { get; set; }

            /// <summary>
            /// Field 28, read as a 4-byte little-endian float (wire type 5).
            /// </summary>
            public float stamp_scale { get; set; }

            public SMarker.Procore procore { get; set; }

            public SMarker.Pin pin { get; set; }

            public SMarker.CDELinks cde_links { get; set; }

            public SMarker.CompareSheet compare_sheet { get; set; }

            public SMarker.VisualOperations visual_operations { get; set; }

            public List<SMarker.SelectionName> selection_names { get; set; }

            public SMarker.SelectionNameStorage selection_names_storage { get; set; }

            public SMarker.RClash rclash { get; set; }

            public SMarker.RClashStorage rclash_storage { get; set; }

            /// <summary>
            /// Field 38, a varint read as a boolean.
            /// </summary>
            public bool status_auto { get; set; }

            public SMarker.Prop prop { get; set; }

            /// <summary>
            /// Reads into a new instance until end of stream, so the stream must hold this single
            /// message only.
            /// </summary>
            public static SMarker.Diff Deserialize(Stream stream)
            {
                SMarker.Diff instance = new SMarker.Diff();
                SMarker.Diff.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Same as the stream reader above, but bounded by a varint length prefix read from the
            /// stream.
            /// </summary>
            public static SMarker.Diff DeserializeLengthDelimited(Stream stream)
            {
                SMarker.Diff instance = new SMarker.Diff();
                SMarker.Diff.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Bounded by a byte count the caller supplies.
            /// </summary>
            public static SMarker.Diff DeserializeLength(Stream stream, int length)
            {
                SMarker.Diff instance = new SMarker.Diff();
                SMarker.Diff.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Treats the entire array as one Diff message.
            /// </summary>
            public static SMarker.Diff Deserialize(byte[] buffer)
            {
                SMarker.Diff instance = new SMarker.Diff();
                using (MemoryStream memoryStream = new MemoryStream(buffer))
                    SMarker.Diff.Deserialize((Stream)memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// When an instance is reused, its lists are appended to rather than cleared. Status,
            /// visibility and priority are reset to their defaults before any field is read.
            /// </summary>
            public static SMarker.Diff Deserialize(byte[] buffer, SMarker.Diff instance)
            {
                using (MemoryStream memoryStream = new MemoryStream(buffer))
                    SMarker.Diff.Deserialize((Stream)memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// Parses fields until end of stream and fills the instance. Fields 1 to 15 are matched
            /// on their one-byte tag. All other fields are decoded with ReadKey and matched by
            /// field number. Nested messages are read from their own length prefix, and scalar
            /// fields assigned earlier are overwritten by later occurrences.
            /// </summary>
            public static SMarker.Diff Deserialize(Stream stream, SMarker.Diff instance)
            {
                // Needed only for the fixed32 stamp_scale field.
                BinaryReader binaryReader = new BinaryReader(stream);
                // Lists are created only when null, so the Add calls below always have a target.
                // Existing lists are kept as they are, so repeated fields accumulate on top of
                // earlier contents.
                if (instance.lines == null)
                    instance.lines = new List<SMarker.Line>();
                // Unlike the lists and the string fields, these enum defaults are assigned
                // unconditionally. An enum field missing from the stream therefore reads as Open,
                // All or None, not as its previous value.
                instance.status = SMarker.StatusEnum.Open;
                if (instance.watchers == null)
                    instance.watchers = new List<string>();
                instance.visibility = SMarker.VisibilityEnum.All;
                if (instance.tags == null)
                    instance.tags = new List<string>();
                if (instance.selections == null)
                    instance.selections = new List<SMarker.Selection>();
                if (instance.sectioncuts == null)
                    instance.sectioncuts = new List<SMarker.Plane>();
                instance.priority = SMarker.PriorityEnum.None;
                if (instance.selection_names == null)
                    instance.selection_names = new List<SMarker.SelectionName>();
                // The only exit is the end of the stream. Anything after the message would be
                // parsed as further Diff fields.
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    // A key of 128 or more needs a continuation byte. For example, field 16
                    // length-delimited is 16*8+2 = 130, encoded as 0x82 0x01. Its first byte, 130,
                    // matches no case here and goes to the default branch.
                    switch (keyByte)
                    {
                        case 10:
                            instance.reporter = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            // 18 is field 2, length-delimited. Each Line carries its own length
                            // prefix, which bounds its read.
                            instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.title = ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            // 32 is field 4 as a varint. Casting to an enum does no range check,
                            // so values without a named member are stored as-is.
                            instance.status = (SMarker.StatusEnum)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            instance.assigned = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            // 50 is field 6. Every occurrence adds one string, including empty
                            // strings.
                            instance.watchers.Add(ProtocolParser.ReadString(stream));
                            continue;
                        case 56:
                            instance.visibility = (SMarker.VisibilityEnum)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            instance.tags.Add(ProtocolParser.ReadString(stream));
                            continue;
                        case 72:
                            // 72 is field 9. The varint is used directly as ticks; for example, 0
                            // gives DateTime.MinValue. A tick count outside DateTime's range makes
                            // the constructor throw ArgumentOutOfRangeException.
                            instance.deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 90:
                            // 90 is field 11. A second occurrence merges into the existing camera
                            // instead of replacing it. The same pattern applies to snapshot and
                            // sheet.
                            if (instance.camera == null)
                                instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;
                        case 98:
                            if (instance.snapshot == null)
                                instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                            continue;
                        case 106:
                            // 106 is field 13. Each occurrence appends a new Selection; nothing is
                            // merged.
                            instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
                            continue;
                        case 114:
                            // 114 is field 14, appended to sectioncuts.
                            instance.sectioncuts.Add(SMarker.Plane.DeserializeLengthDelimited(stream));
                            continue;
                        case 122:
                            if (instance.sheet == null)
                                instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                            continue;
                        default:
                            // This branch also receives one-byte tags that have no case above,
                            // such as field 10. Field 10 is not matched in the inner switch
                            // either, so it is skipped.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                // For fields from 16 on, the field number and the wire type are
                                // checked separately, because the full key is no longer matched as
                                // a single value.
                                case 16:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.clash == null)
                                        instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
                                    continue;
                                case 17:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.vis_select == null)
                                        instance.vis_select = SMarker.VisSelect.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                                    continue;
                                case 18:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.color_select == null)
                                        instance.color_select = SMarker.ColorSelect.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                                    continue;
                                case 19:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.phase_select == null)
                                        instance.phase_select = SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                                    continue;
                                case 20:
                                    if (key.WireType != Wire.Varint)
                                        continue;
                                    // Field 20, varint truncated to int.
                                    instance.version = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 21:
                                    if (key.WireType != Wire.Varint)
                                        continue;
                                    // Field 21, varint cast to PriorityEnum without a range check.
                                    instance.priority = (SMarker.PriorityEnum)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.bind3d == null)
                                        instance.bind3d = SMarker.Bind3d.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                                    continue;
                                case 23:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.selections_storage == null)
                                        instance.selections_storage = SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
                                    continue;
                                case 24:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.clash_storage == null)
                                        instance.clash_storage = SMarker.ClashStorage.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                                    continue;
                                case 25:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    continue;
                                case 26:
                                    if (key.WireType != Wire.Varint)
                                        continue;
                                    // Field 26, varint truncated to int.
                                    instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 27:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    instance.stamp_abbr = ProtocolParser.ReadString(stream);
                                    continue;
                                case 28:
                                    if (key.WireType != Wire.Fixed32)
                                        continue;
                                    // Field 28 reads 4 bytes as a little-endian float through the
                                    // shared BinaryReader.
                                    instance.stamp_scale = binaryReader.ReadSingle();
                                    continue;
                                case 29:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.procore == null)
                                        instance.procore = SMarker.Procore.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
                                    continue;
                                case 30:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.pin == null)
                                        instance.pin = SMarker.Pin.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
                                    continue;
                                case 31:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.cde_links == null)
                                        instance.cde_links = SMarker.CDELinks.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
                                    continue;
                                case 32:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    // Field 32 is read with CompareSheet's length-delimited reader
                                    // and, like the other nested messages, merges into an existing
                                    // compare_sheet.
                                    if (instance.compare_sheet == null)
                                        instance.compare_sheet = SMarker.CompareSheet.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                                    continue;
                                case 33:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.visual_operations == null)
                                        instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                                    continue;
                                case 34:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    // Field 34, repeated. Each occurrence appends a new
                                    // SelectionName.
                                    instance.selection_names.Add(SMarker.SelectionName.DeserializeLengthDelimited(stream));
                                    continue;
                                case 35:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.selection_names_storage == null)
                                        instance.selection_names_storage = SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
                                    continue;
                                case 36:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.rclash == null)
                                        instance.rclash = SMarker.RClash.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.RClash.DeserializeLengthDelimited(stream, instance.rclash);
                                    continue;
                                case 37:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.rclash_storage == null)
                                        instance.rclash_storage = SMarker.RClashStorage.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
                                    continue;
                                case 38:
                                    if (key.WireType != Wire.Varint)
                                        continue;
                                    // Field 38. ReadBool decodes a varint as a boolean.
                                    instance.status_auto = ProtocolParser.ReadBool(stream);
                                    continue;
                                case 39:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    if (instance.prop == null)
                                        instance.prop = SMarker.Prop.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.Prop.DeserializeLengthDelimited(stream, instance.prop);
                                    continue;
                                default:
                                    // Field numbers with no case, such as 40 and above, are
                                    // skipped by their wire type. This lets streams that carry
                                    // extra fields still be read.
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                // Returns the same instance that was passed in, now filled.
                return instance;
            }
        }
    }
}

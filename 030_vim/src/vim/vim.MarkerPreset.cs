/*
 * Holds a marker template and moves it between three forms: the Protocol Buffers wire format read
 * and written through SilentOrbit's ProtocolParser, LitJson objects, and typed C# properties. Each
 * optional marker attribute is paired with a presence bit in a 64-bit mask split across fields0
 * and fields1. The public properties return a stored value only when its bit is set, and when a
 * value changes they set the bit and restamp updated. Identity is kept twice, as the GUID and
 * ParentGUID values and as the guid and parent_guid strings. BeforeSerialize copies the values
 * into the strings before Serialize and ToJson, and AfterDeserialize parses the strings back after
 * every binary read, so the three binary readers share one field-decoding loop and differ only in
 * where a message stops.
 */
using LitJson;

namespace vim {
    ///
    /// Template settings for creating markers
    ///
    public class MarkerPreset
    {
        /// <summary>
        /// Wire and JSON form of GUID; Serialize and ToJson overwrite it from GUID through
        /// update_guid, and the binary readers parse it back with update_GUID, so a direct
        /// assignment only lasts until one of those calls runs.
        /// </summary>
        public string guid { get; set; }
        public System.DateTime created { get; set; }
        public System.DateTime updated { get; set; }
        public string parent_guid { get; set; }
        /// <summary>
        /// Backing value of ParentGUID; update_GUID writes here directly so that parsing a message
        /// does not go through the setter and restamp updated.
        /// </summary>
        private System.Guid parentGUID;
        public NodeRole node_role { get; set; }
        /// <summary>
        /// Low 32 bits of the presence mask tested by isExist; the private fields property joins it
        /// with fields1 to form one 64-bit Marker.Field.
        /// </summary>
        public SMarker.Field0 fields0 { get; set; }
        public string title { get; set; }
        public SMarker.StatusEnum status { get; set; }
        public string assigned { get; set; }
        public System.Collections.Generic.List<string> watchers { get; set; }
        public SMarker.VisibilityEnum visibility { get; set; }
        public System.Collections.Generic.List<string> tags { get; set; }
        /// <summary>
        /// Stored on the wire as DateTime.Ticks in a varint; DateTime.MinValue, which is 0 ticks,
        /// is what Remove and the Deadline getter use for no deadline.
        /// </summary>
        public System.DateTime deadline { get; set; }
        public SMarker.PriorityEnum priority { get; set; }
        /// <summary>
        /// Written as the varint of its ulong cast, so a negative value travels as its 64-bit
        /// two's-complement form and the (int) cast on reading restores it.
        /// </summary>
        public int stamp_color { get; set; }
        public string stamp_abbr { get; set; }
        public float stamp_scale { get; set; }
        /// <summary>
        /// High 32 bits of the presence mask, written under field 18 after the stamp fields.
        /// </summary>
        public SMarker.Field1 fields1 { get; set; }
        /// <summary>
        /// Nested message under field 19; it shares the Deadline presence bit with deadline, and
        /// Serialize omits it when null.
        /// </summary>
        public SDateOffset deadline_offset { get; set; }
        
        /// <summary>
        /// Parses the bytes into a new instance
        /// </summary>
        public static MarkerPreset Deserialize(System.IO.Stream stream)
        {
            // Reads until the stream ends, so the stream must hold this one message and nothing
            // after it; DeserializeLengthDelimited or DeserializeLength fit when more data
            // follows.
            MarkerPreset instance = new MarkerPreset();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Parses the bytes into a new instance<br/>
        /// Don't forget to verify that all required fields are initialized.
        /// </summary>
        public static MarkerPreset DeserializeLengthDelimited(System.IO.Stream stream)
        {
            // Expects a varint byte count before the message body and stops exactly at that count,
            // leaving the stream at the start of whatever follows.
            MarkerPreset instance = new MarkerPreset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Parses the bytes into a new instance<br/>
        /// Don't forget to verify that all required fields are initialized.
        /// </summary>
        public static MarkerPreset DeserializeLength(System.IO.Stream stream, int length)
        {
            // The caller supplies the byte count instead of a prefix; that many bytes from the
            // current position form the message.
            MarkerPreset instance = new MarkerPreset();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        
        /// <summary>
        /// Wraps the buffer in a MemoryStream and parses the whole buffer as one message into a
        /// fresh instance.
        /// </summary>
        public static MarkerPreset Deserialize(byte[] buffer)
        {
            MarkerPreset instance = new MarkerPreset();
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Parses into an existing instance; the stream overload below determines which members are
        /// reset first and which keep their prior contents when their tags are absent.
        /// </summary>
        public static MarkerPreset Deserialize(byte[] buffer, MarkerPreset instance)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Each binary reader reads a key, decodes the matching field and loops until its stop
        /// condition. Keys are Protocol Buffers tags, (field &lt;&lt; 3) | wire type, so one byte
        /// covers fields 1 to 15. For example, 10 is field 1 with wire type 2 (length-delimited)
        /// and 120 is field 15 with wire type 0 (varint).
        /// </summary>
        public static MarkerPreset Deserialize(System.IO.Stream stream, MarkerPreset instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // Defaults are set before the loop so that a message missing these tags, or a reused
            // instance, ends with known values. guid, parent_guid, title, assigned, the
            // timestamps, the stamp fields and deadline_offset are not reset and keep their prior
            // contents when their tags are absent.
            instance.node_role = MarkerPreset.NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            // Lists are created only when null, and each repeated tag appends, so an instance
            // whose watchers or tags already hold entries gets the decoded strings added after
            // them.
            if(instance.watchers == null)
                instance.watchers = new System.Collections.Generic.List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new System.Collections.Generic.List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;
            while(true)
            {
                // ReadByte returns -1 only at end of stream, which is the normal end of a message
                // for this overload; a key byte of 0 is not -1 and reaches the field-0 check in
                // the default branch.
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 10:
                        // Tag 10 is field 1, length-delimited; ReadString reads a varint byte
                        // count and then that many UTF-8 bytes.
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // Timestamps travel as DateTime.Ticks in a varint; the (long) cast undoes
                        // the (ulong) cast in Serialize, and a tick count outside DateTime's range
                        // makes the DateTime constructor throw.
                        instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        // The varint is cast straight to the enum with no range check, so an
                        // unknown number is kept as an undefined NodeRole value.
                        instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.fields0 = (SMarker.Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        // Tag 82 is field 10, length-delimited; each occurrence adds one string,
                        // which is how a repeated field arrives.
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Bytes with the high bit set, and known field numbers that arrive with a
                        // wire type the first switch does not match, land here. ReadKey combines
                        // this first byte with any continuation bytes into a field number and wire
                        // type. Fields 16 to 19 need two key bytes; for example, 130 then 1
                        // decodes to 2 + 1*128 = 130, which is field 16 with wire type 2.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field 0 is not a valid Protocol Buffers field number, so it is
                            // treated as a broken stream instead of being skipped.
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // If the wire type does not match, the break leaves the inner switch
                            // and this field's payload is skipped before moving on to the next key.
                            case 16: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32) break;
                                // Wire type 5 carries four little-endian bytes, and
                                // BinaryReader.ReadSingle reads those four bytes from the same
                                // stream.
                                instance.stamp_scale = br.ReadSingle();
                                continue;
                            case 18: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
                                instance.fields1 = (SMarker.Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 19: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                // Field 19 is a nested message with its own length prefix, which
                                // SDateOffset.DeserializeLengthDelimited consumes; an existing
                                // offset object is filled in place rather than replaced.
                                if(instance.deadline_offset == null)
                                    instance.deadline_offset = SDateOffset.DeserializeLengthDelimited(stream);
                                else
                                    SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                continue;
                            default:
                                // Unknown field numbers are skipped according to their wire type,
                                // so messages carrying extra fields still parse.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            
            // Runs update_GUID so that GUID and ParentGUID reflect the strings just read; a
            // missing or unparsable string yields Guid.Empty rather than an error.
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// Don't forget to verify that all required fields are initialized.
        /// </summary>
        public static MarkerPreset DeserializeLengthDelimited(System.IO.Stream stream, MarkerPreset instance)
        {
            // Field decoding is the same as in Deserialize; only the stop rule differs.
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            instance.node_role = MarkerPreset.NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            if(instance.watchers == null)
                instance.watchers = new System.Collections.Generic.List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new System.Collections.Generic.List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;
            // The varint length prefix is read first and then added to the position just after it;
            // for a prefix of 20 read when Position becomes 101, limit is 121. This needs a stream
            // whose Position can be read.
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while(true)
            {
                // Landing exactly on limit ends the message. Going past it means a field's payload
                // crossed the declared boundary, and that is reported instead of silently reading
                // into the next message.
                if (stream.Position >= limit) {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                // Running out of bytes before limit is an error here, unlike the unbounded reader,
                // where end of stream is the normal stop.
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.fields0 = (SMarker.Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32) break;
                                instance.stamp_scale = br.ReadSingle();
                                continue;
                            case 18: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
                                instance.fields1 = (SMarker.Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 19: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                if(instance.deadline_offset == null)
                                    instance.deadline_offset = SDateOffset.DeserializeLengthDelimited(stream);
                                else
                                    SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// Read the given number of bytes from the stream and parse them as a message.<br/>
        /// Don't forget to verify that all required fields are initialized.
        /// </summary>
        public static MarkerPreset DeserializeLength(System.IO.Stream stream, int length, MarkerPreset instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            instance.node_role = MarkerPreset.NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            if(instance.watchers == null)
                instance.watchers = new System.Collections.Generic.List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new System.Collections.Generic.List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;
            // length counts from the current position; with Position 40 and length 12, decoding
            // stops at 52.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit) {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.fields0 = (SMarker.Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32) break;
                                instance.stamp_scale = br.ReadSingle();
                                continue;
                            case 18: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
                                instance.fields1 = (SMarker.Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 19: if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
                                if(instance.deadline_offset == null)
                                    instance.deadline_offset = SDateOffset.DeserializeLengthDelimited(stream);
                                else
                                    SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            
            instance.AfterDeserialize();
            return instance;
        }
        
        
        public static void Serialize(System.IO.Stream stream, MarkerPreset instance)
        {
            // Refreshes guid and parent_guid from GUID and ParentGUID, so the strings written
            // below match the current Guid values.
            instance.BeforeSerialize();
            
            // bw is used only for stamp_scale; BinaryWriter writes a float as four little-endian
            // bytes, matching the Fixed32 read in the readers.
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
            // Strings are omitted when null, so a reader leaves them as they were; an empty string
            // is still written as a zero-length field.
            if(instance.guid != null)
            {
                stream.WriteByte(10);
                // Strings are encoded as UTF-8 and written with WriteBytes, in the form that
                // ReadString in the readers decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)instance.guid));
            }
            
            // Timestamps, enums, stamp_color, stamp_scale and fields1 are written whatever the
            // presence bits say, so a round trip keeps them and the masks alone decide what the
            // properties expose.
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
            if(instance.parent_guid != null)
            {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)instance.parent_guid));
            }
            
            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.node_role);
            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.fields0);
            if(instance.title != null)
            {
                stream.WriteByte(58);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)instance.title));
            }
            
            stream.WriteByte(64);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
            if(instance.assigned != null)
            {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)instance.assigned));
            }
            
            // Each list entry becomes its own tag-82 field, matching the repeated-field append in
            // the readers; a null list writes nothing.
            if (instance.watchers != null)
            foreach(var element in instance.watchers)
            {
                stream.WriteByte(82);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)element));
            }
            
            stream.WriteByte(88);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
            if (instance.tags != null)
            foreach(var element in instance.tags)
            {
                stream.WriteByte(98);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)element));
            }
            
            stream.WriteByte(104);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);
            stream.WriteByte(112);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
            stream.WriteByte(120);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);
            if(instance.stamp_abbr != null)
            {
                // Two-byte key varint for field 16 with wire type 2: 130 has the continuation bit,
                // giving 2 + 1*128 = 130, which is 16 << 3 | 2.
                stream.Write(new byte[]{130, 1}, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)instance.stamp_abbr));
            }
            
            // 141 then 1 gives 13 + 128 = 141, which is 17 << 3 | 5, the Fixed32 key the readers
            // check before ReadSingle; stamp_scale is written even when it is 0.
            stream.Write(new byte[]{141, 1}, 0, 2);
            bw.Write(instance.stamp_scale);
            // 144 then 1 gives 16 + 128 = 144, which is 18 << 3 | 0, a varint key for the high
            // half of the presence mask.
            stream.Write(new byte[]{144, 1}, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.fields1);
            if(instance.deadline_offset != null)
            {
                // 154 then 1 gives 26 + 128 = 154, which is 19 << 3 | 2. The nested message is
                // built in a separate MemoryStream first because its byte count has to be written
                // before it.
                stream.Write(new byte[]{154, 1}, 0, 2);
                using (var ms = new System.IO.MemoryStream())
                {
                    SDateOffset.Serialize(ms, instance.deadline_offset);
                    // ms.Length is the number of bytes written, while GetBuffer can return a
                    // larger internal array, so only size bytes of that array are copied out.
                    uint size = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    stream.Write(ms.GetBuffer(), 0, (int)size);
                }
            }
            
        }
        
        public static byte[] SerializeToBytes(MarkerPreset instance)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns only the bytes written, unlike GetBuffer.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Stored as a varint under tag 40, and the readers reset it to Unknown before decoding.
        /// </summary>
        public enum NodeRole
        {
            Unknown = 0,
            Node = 1,
            Folder = 2,
        }

        /// <summary>Net addressable globally unique ID for this marker</summary>
        public System.Guid GUID {get; internal set;}
        /// <summary>
        /// Assigning an equal value does nothing; a new value restamps updated and refreshes
        /// parent_guid at once.
        /// </summary>
        public System.Guid ParentGUID {
            get { return parentGUID; }
            set { if(parentGUID != value)
            {
                    parentGUID = value;
                    updateTime();
                    update_guid();
            } }
        }
        /// <summary>
        /// The GUID setter does not touch the strings, so update_guid runs here to keep guid in
        /// step; updated is left unchanged.
        /// </summary>
        public void AssignNewGuid()
        {
            GUID = System.Guid.NewGuid();
            update_guid();
        }

        public System.DateTime Created { get { return created; } }
        public System.DateTime Updated { get { return updated; } }
        public NodeRole Role { get { return node_role; } }

        /// <summary>
        /// Presents the presence mask as one 64-bit Marker.Field, with fields0 supplying bits 0 to
        /// 31 and fields1 bits 32 to 63. For example, a value with bits 3 and 33 set stores 8 in
        /// fields0 and 2 in fields1, and the getter rebuilds it as 8 | (2 &lt;&lt; 32).
        /// </summary>
        Marker.Field fields {
            get { return (Marker.Field)(((uint)fields0) | ((ulong)fields1 << 32)); }
            set {
                fields0 = (SMarker.Field0)((uint)value & 0xFFFFFFFF);
                fields1 = (SMarker.Field1)((uint)((ulong)value >> 32) & 0xFFFFFFFF);
            }
        }

        public Marker.Field Fields { get { return fields; } }

        /// <summary>
        /// Tests whether any bit of fieldBit is present, so with a multi-bit argument it returns
        /// true when at least one of those bits is set.
        /// </summary>
        public bool IsExist(Marker.Field fieldBit) { return (fields & fieldBit) != 0; }
        /// <summary>
        /// Same test as IsExist; the properties in this class call this one.
        /// </summary>
        public bool isExist(Marker.Field fieldBit) { return (fields & fieldBit) != 0; }

        public void Remove(Marker.Field fieldBits)
        {
            Marker.Field bits = fieldBits;
            // isRemoved acts on one bit at a time. Only when the caller asked for that bit and it
            // is currently set does it clear the bit, restamp updated and return true. So each
            // removed field restamps once and absent fields are left untouched; for example,
            // Remove(Title | Tags) with only Title present nulls title and leaves tags as it was.
            System.Func<Marker.Field, bool> isRemoved = bit => {
                if ((bits & bit) != 0 && (fields & bit) != 0) {
                    fields &= ~bit;
                    updateTime();
                    return true;
                }
                return false;
            };
            // Each cleared field is also reset to the value its getter reports when absent, so the
            // stored data matches what the properties expose.
            if (isRemoved(Marker.Field.Title)) title = null;
            if (isRemoved(Marker.Field.Status)) status = SMarker.StatusEnum.Open;
            if (isRemoved(Marker.Field.Assigned)) assigned = null;
            if (isRemoved(Marker.Field.Watchers)) watchers = null;
            if (isRemoved(Marker.Field.Visibility)) visibility = SMarker.VisibilityEnum.All;
            if (isRemoved(Marker.Field.Tags)) tags = null;
            // Deadline and deadline_offset share one bit, so removing Deadline clears both.
            if (isRemoved(Marker.Field.Deadline)) { deadline = System.DateTime.MinValue; deadline_offset = null; }
            if (isRemoved(Marker.Field.Priority)) priority = SMarker.PriorityEnum.None;
            if (isRemoved(Marker.Field.StampColor)) stamp_color = 0;
            if (isRemoved(Marker.Field.StampAbbr)) stamp_abbr = null;
            if (isRemoved(Marker.Field.StampScale)) stamp_scale = 0f;
        }

        public string Title {
            get { if (isExist(Marker.Field.Title)) return title;
                  else return null; }
            // Writes when the bit is absent or the value differs, so setting the same value on a
            // present field leaves updated unchanged. Assigning null still marks Title present,
            // holding a null value.
            set { if (!isExist(Marker.Field.Title) || !string.Equals(title, value)) {
                    fields |= Marker.Field.Title;
                    title = value;
                    updateTime();
        } } }

        public Marker.StatusEnum Status {
            get { if (isExist(Marker.Field.Status)) return (Marker.StatusEnum)status;
                  else return Marker.StatusEnum.Open; }
            // The value crosses between Marker.StatusEnum and SMarker.StatusEnum by numeric cast,
            // so the two enums correspond by number; with the bit clear the getter reports Open.
            set { if (!isExist(Marker.Field.Status) || status != (SMarker.StatusEnum)value) {
                    fields |= Marker.Field.Status;
                    status = (SMarker.StatusEnum)value;
                    updateTime();
        } } }

        public string Assigned {
            get { if (isExist(Marker.Field.Assigned)) return assigned;
                  else return null; }
            set { if (!isExist(Marker.Field.Assigned) || !string.Equals(assigned, value)) {
                    fields |= Marker.Field.Assigned;
                    assigned = value;
                    updateTime();
        } } }

        public System.Collections.Generic.List<string> Watchers {
            // Returns the stored list itself, so edits made through it change the preset without
            // restamping updated or setting any bit.
            get { if (isExist(Marker.Field.Watchers)) return watchers;
                  else return null; }
            set { if (!isExist(Marker.Field.Watchers) || !Marker.IsEquals(watchers, value)) {
                    fields |= Marker.Field.Watchers;
                    // Stores a copy of value, so later changes to the caller's list do not reach
                    // the preset; a null value that gets this far makes the List copy constructor
                    // throw ArgumentNullException.
                    watchers = new System.Collections.Generic.List<string>(value);
                    updateTime();
        } } }

        public Marker.VisibilityEnum Visibility {
            get { if (isExist(Marker.Field.Visibility)) return (Marker.VisibilityEnum)visibility;
                  else return Marker.VisibilityEnum.All; }
            set { if (!isExist(Marker.Field.Visibility) || visibility != (SMarker.VisibilityEnum)value) {
                    fields |= Marker.Field.Visibility;
                    visibility = (SMarker.VisibilityEnum)value;
                    updateTime();
        } } }

        /// <summary>tags:
        ///     "Critical Bug"
        /// fields:
        ///     {"tags":["Critical Bug"]}</summary>
        public System.Collections.Generic.List<string> Tags {
            // Same rules as Watchers: the getter shares the stored list and the setter stores a
            // copy.
            get { if (isExist(Marker.Field.Tags)) return tags;
                  else return null; }
            set { if (!isExist(Marker.Field.Tags) || !Marker.IsEquals(tags, value)) {
                    fields |= Marker.Field.Tags;
                    tags = new System.Collections.Generic.List<string>(value);
                    updateTime();
        } } }

        public System.DateTime Deadline {
            get { if (isExist(Marker.Field.Deadline)) return deadline;
                  else return System.DateTime.MinValue; }
            // Deadline and DeadlineOffset set the same bit, so setting either one makes both
            // getters return their stored values.
            set { if (!isExist(Marker.Field.Deadline) || deadline != value) {
                    fields |= Marker.Field.Deadline;
                    deadline = value;
                    updateTime();
        } } }

        public SDateOffset DeadlineOffset {
            get { if (isExist(Marker.Field.Deadline)) return deadline_offset;
                  else return null; }
            set { if (!isExist(Marker.Field.Deadline) || !SDateOffset.IsEquals(deadline_offset, value)) {
                    fields |= Marker.Field.Deadline;
                    // Stores whatever SDateOffset.New returns for value rather than value itself.
                    deadline_offset = SDateOffset.New(value);
                    updateTime();
        } } }

        public Marker.PriorityEnum Priority {
            get { if (isExist(Marker.Field.Priority)) return (Marker.PriorityEnum)priority;
                  else return Marker.PriorityEnum.None; }
            set { if (!isExist(Marker.Field.Priority) || priority != (SMarker.PriorityEnum)value) {
                    fields |= Marker.Field.Priority;
                    priority = (SMarker.PriorityEnum)value;
                    updateTime();
        } } }

        /// <summary>stampColor:
        ///     "#00FF00"
        /// fields:
        ///     {"stampColor":65280}</summary>
        public int StampColor {
            get { if (isExist(Marker.Field.StampColor)) return stamp_color;
                  else return 0; }
            set { if (!isExist(Marker.Field.StampColor) || stamp_color != value) {
                    fields |= Marker.Field.StampColor;
                    stamp_color = value;
                    updateTime();
        } } }

        /// <summary>stampAbbr:
        ///     "AB"
        /// fields:
        ///     {"stampAbbr":"AB"}</summary>
        public string StampAbbr {
            get { if (isExist(Marker.Field.StampAbbr)) return stamp_abbr;
                  else return null; }
            set { if (!isExist(Marker.Field.StampAbbr) || !string.Equals(stamp_abbr, value)) {
                    fields |= Marker.Field.StampAbbr;
                    stamp_abbr = value;
                    updateTime();
        } } }

        /// <summary>stampScale:
        ///     "2f"
        /// fields:
        ///     {"stampScale":2}</summary>
        public float StampScale {
            get { if (isExist(Marker.Field.StampScale)) return stamp_scale;
                  else return 0f; }
            set { if (!isExist(Marker.Field.StampScale) || stamp_scale != value) {
                    fields |= Marker.Field.StampScale;
                    stamp_scale = value;
                    updateTime();
        } } }

        private void updateTime()
        {
            // updated is stamped as UTC plus ralveto.Utils.LocalClockOffset seconds; every
            // property change, every ParentGUID change and every field Remove clears goes through
            // here.
            updated = System.DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }

        /// <summary>
        /// convert guid's to message
        /// </summary>
        public void update_guid()
        {
            // Guid.Empty maps to a null string, so Serialize then omits tag 10 or tag 34 entirely.
            if (GUID != System.Guid.Empty) guid = GUID.ToString();
            else guid = null;
            if (ParentGUID != System.Guid.Empty) parent_guid = ParentGUID.ToString();
            else parent_guid = null;
        }
        /// <summary>
        /// convert guid's from message
        /// </summary>
        public void update_GUID()
        {
            // Missing, empty or malformed strings all become Guid.Empty, because the exception
            // from the Guid constructor is caught.
            if (string.IsNullOrEmpty(guid)) { GUID = System.Guid.Empty; }
            else { try { GUID = new System.Guid(guid); } catch { GUID = System.Guid.Empty; } }
            // parentGUID is assigned directly, bypassing the ParentGUID setter, so parsing does
            // not restamp updated or rewrite parent_guid.
            if (string.IsNullOrEmpty(parent_guid)) { parentGUID = System.Guid.Empty; }
            else { try { parentGUID = new System.Guid(parent_guid); } catch { parentGUID = System.Guid.Empty; } }
        }

        /// <summary>
        /// Called by Serialize and ToJson so that the strings reflect GUID and ParentGUID.
        /// </summary>
        public void BeforeSerialize()
        {
            update_guid();
        }
        /// <summary>
        /// Called at the end of each binary reader; FromJson and set call update_GUID themselves.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }

        /// <summary>
        /// Compares every stored member, including values whose presence bit is clear, and uses the
        /// Guid forms rather than the strings. Both arguments must be non-null, since their members
        /// are read without a check.
        /// </summary>
        public static bool IsEquals(MarkerPreset p0, MarkerPreset p1)
        {
            if (p0.GUID != p1.GUID) return false;
            if (p0.ParentGUID != p1.ParentGUID) return false;
            if (p0.Created != p1.Created) return false;
            if (p0.Updated != p1.Updated) return false;
            if (p0.Role != p1.Role) return false;
            // Compares the full 64-bit mask, so two presets with equal values but different
            // presence bits are unequal.
            if (p0.fields != p1.fields) return false;
            if (!string.Equals(p0.title, p1.title)) return false;
            if (p0.status != p1.status) return false;
            if (!string.Equals(p0.assigned, p1.assigned)) return false;
            if (!Marker.IsEquals(p0.watchers, p1.watchers)) return false;
            if (p0.visibility != p1.visibility) return false;
            if (!Marker.IsEquals(p0.tags, p1.tags)) return false;
            if (p0.deadline != p1.deadline) return false;
            if (p0.priority != p1.priority) return false;
            if (p0.stamp_color != p1.stamp_color) return false;
            if (!string.Equals(p0.stamp_abbr, p1.stamp_abbr)) return false;
            if (!(p0.stamp_scale == p1.stamp_scale)) return false;
            if (!SDateOffset.IsEquals(p0.deadline_offset, p1.deadline_offset)) return false;
            return true;
        }
        
        internal void set(MarkerPreset other)
        {
            // Copies the strings first and then derives GUID and ParentGUID from them, so identity
            // comes from other's strings, not from its GUID properties.
            guid = other.guid;
            parent_guid = other.parent_guid;
            update_GUID();
            created = other.created;
            updated = other.updated;
            node_role = other.node_role;
            // Goes through the private fields property, so both halves of the mask are copied
            // together.
            fields = other.fields;
            title = other.title;
            status = other.status;
            assigned = other.assigned;
            // Lists are copied into new lists so the two presets do not share them; a null list
            // stays null.
            if (other.watchers != null) watchers = new System.Collections.Generic.List<string>(other.watchers);
            else watchers = null;
            visibility = other.visibility;
            if (other.tags != null) tags = new System.Collections.Generic.List<string>(other.tags);
            else tags = null;
            deadline = other.deadline;
            priority = other.priority;
            stamp_color = other.stamp_color;
            stamp_abbr = other.stamp_abbr;
            stamp_scale = other.stamp_scale;
            // Stores what SDateOffset.New returns for other's offset.
            deadline_offset = SDateOffset.New(other.deadline_offset);
        }

        /// <summary>
        /// The copy keeps the same GUID and timestamps; CreateNewBasedOn is the path that gives a
        /// copy a new identity.
        /// </summary>
        internal MarkerPreset(MarkerPreset other)
        {
            set(other);
        }

        /// <summary>
        /// Copies everything from other, then assigns a fresh GUID and stamps created and updated
        /// with the same current time; ParentGUID and the presence bits carry over unchanged.
        /// </summary>
        public static MarkerPreset CreateNewBasedOn(MarkerPreset other)
        {
            MarkerPreset res = new MarkerPreset(other);
            res.AssignNewGuid();
            res.updateTime();
            res.created = res.updated;
            return res;
        }

        /// <summary>
        /// Creates a preset with a new random GUID. Assigning through Title sets the Title bit and
        /// stamps updated, and created is then copied from it so both times match. watchers and
        /// tags stay null.
        /// </summary>
        public MarkerPreset(NodeRole role, string title)
        {
            GUID = System.Guid.NewGuid();
            update_guid();
            node_role = role;
            Title = title;
            created = updated;
        }

        /// <summary>
        /// Leaves every member at its default, including null lists and an empty presence mask, for
        /// the readers and FromJson to fill in.
        /// </summary>
        internal MarkerPreset()
        {
        }

        #region JSON
        public void ToJson(LitJson.JsonWriter w, bool onlyGUID = false)
        {
            // Refreshes guid and parent_guid first so the JSON identifiers match GUID and
            // ParentGUID.
            BeforeSerialize();
            w.WriteObjectStart();
            w.WritePropertyName("uuid");
            w.Write(guid);
            // With onlyGUID set, the object holds only the uuid property.
            if (!onlyGUID)
            {
                // parentUuid is omitted for Guid.Empty, and FromJson turns a missing parentUuid
                // back into Empty through update_GUID.
                if (parentGUID != System.Guid.Empty)
                {
                    w.WritePropertyName("parentUuid");
                    w.Write(parent_guid);
                }
                w.WritePropertyName("created");
                SMarker.toJson(created, w);
                w.WritePropertyName("updated");
                SMarker.toJson(updated, w);
                w.WritePropertyName("nodeRole");
                // nodeRole is written as its integer value, which FromJson casts straight back.
                w.Write((int)node_role);
                //version 1
                if (isExist(Marker.Field.Title))
                {
                    w.WritePropertyName("title");
                    w.Write(title);
                }
                //fields
                w.WritePropertyName("fields");
                // Presence-gated members go into a separate writer f, and only members whose bit
                // is set appear there.
                var f = new LitJson.JsonWriter();
                f.WriteObjectStart();
                if (isExist(Marker.Field.Status)) {
                    f.WritePropertyName("status");
                    SMarker.toJson(status, f);
                }
                if (isExist(Marker.Field.Assigned)) {
                    f.WritePropertyName("assigned");
                    f.Write(assigned);
                }
                if (isExist(Marker.Field.Watchers))
                {
                    f.WritePropertyName("watchers");
                    LitJson.JsonMapper.ToJson(watchers, f);
                }
                if (isExist(Marker.Field.Visibility))
                {
                    f.WritePropertyName("visibility");
                    SMarker.toJson(visibility, f);
                }
                if (isExist(Marker.Field.Tags))
                {
                    f.WritePropertyName("tags");
                    LitJson.JsonMapper.ToJson(tags, f);
                }
                if (isExist(Marker.Field.Deadline))
                {
                    f.WritePropertyName("deadline");
                    SMarker.toJson(deadline, f);
                    // deadline_offset is written only under the Deadline bit and only when it is
                    // non-null, since that one bit covers both.
                    if (deadline_offset != null)
                    {
                        f.WritePropertyName("deadline_offset");
                        LitJson.JsonMapper.ToJson(deadline_offset, f);
                    }
                }
                if (isExist(Marker.Field.Priority))
                {
                    f.WritePropertyName("priority");
                    SMarker.toJson(priority, f);
                }
                if (isExist(Marker.Field.StampColor))
                {
                    f.WritePropertyName("stampColor");
                    f.Write(stamp_color);
                }
                if (isExist(Marker.Field.StampAbbr))
                {
                    f.WritePropertyName("stampAbbr");
                    f.Write(stamp_abbr);
                }
                if (isExist(Marker.Field.StampScale))
                {
                    f.WritePropertyName("stampScale");
                    f.Write(stamp_scale);
                }
                f.WriteObjectEnd();
                // fields is written as a JSON string containing the serialized object, not as a
                // nested object; FromJson parses that string again, so both sides must keep this
                // form.
                w.Write(f.ToString());
            }
            w.WriteObjectEnd();
        }
        public static void ListToJson(System.Collections.Generic.List<MarkerPreset> list, LitJson.JsonWriter w, bool onlyGUID = false)
        {
            w.WriteArrayStart();
            // Null entries are skipped, so the array can be shorter than the list.
            foreach (var m in list) if (m != null) m.ToJson(w, onlyGUID);
            w.WriteArrayEnd();
        }
        public static string ListToJson(System.Collections.Generic.List<MarkerPreset> list, bool onlyGUID = false)
        {
            LitJson.JsonWriter w = new LitJson.JsonWriter();
            ListToJson(list, w, onlyGUID);
            return w.ToString();
        }

        /// <summary>
        /// Builds a preset straight from JSON without the mask-checking property setters, so
        /// updated is not restamped; each member found sets its presence bit directly.
        /// </summary>
        public static MarkerPreset FromJson(LitJson.JsonData json)
        {
            var r = new MarkerPreset();
            string value;
            if (json.TryGetValue("uuid", out value)) r.guid = value;
            if (json.TryGetValue("parentUuid", out value)) r.parent_guid = value;
            // Parses the identifiers right after reading them, so a missing uuid leaves GUID at
            // Guid.Empty.
            r.update_GUID();
            if (json.TryGetValue("created", out value))
            {
                try
                {
                    // Parsing uses the invariant culture; a value that fails to parse is ignored
                    // and created keeps its default.
                    r.created = System.DateTime.Parse(value, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // SMarker.dateZero is mapped to DateTime.MinValue, the default a new instance
                    // already holds.
                    if (r.created == SMarker.dateZero) r.created = System.DateTime.MinValue;
                }
                catch {}
            }
            if (json.TryGetValue("updated", out value))
            {
                try
                {
                    r.updated = System.DateTime.Parse(value, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if (r.updated == SMarker.dateZero) r.updated = System.DateTime.MinValue;
                }
                catch {}
            }
            int i;
            // nodeRole is cast from its integer with no range check; a missing key leaves Unknown,
            // the enum's 0 value.
            if (json.TryGetValue("nodeRole", out i)) r.node_role = (NodeRole)i;
            //version 1
            if (json.TryGetValue("title", out value))//optional
            {
                r.title = value;
                // Reading a title sets its presence bit, mirroring ToJson, which writes title only
                // when that bit is set.
                r.fields |= Marker.Field.Title;
            }
            //fields
            if(json.TryGetValue("fields", out value))
            {
                // fields arrives as a string holding JSON, as ToJson writes it, and is parsed
                // again here; a result that is not an object is ignored.
                var f = LitJson.JsonMapper.ToObject(value);
                if (f.IsObject)
                {
                    if (f.TryGetValue("status", out value))//optional
                    {
                        r.status = SMarker.toStatusEnum(value);
                        r.fields |= Marker.Field.Status;
                    }
                    if (f.TryGetValue("assigned", out value))//optional
                    {
                        r.assigned = value;
                        r.fields |= Marker.Field.Assigned;
                    }
                    LitJson.JsonData jd;
                    if (f.TryGetValue("watchers", out jd))//optional
                    {
                        // jd is turned back into JSON text and mapped to List<string>; the
                        // Watchers bit is set whatever that mapping returns.
                        r.watchers = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(jd));
                        r.fields |= Marker.Field.Watchers;
                    }
                    if (f.TryGetValue("visibility", out i))//optional
                    {
                        // The integer is mapped by value: 0 becomes Watchers and any other number
                        // becomes All.
                        if (i == 0) r.visibility = SMarker.VisibilityEnum.Watchers;
                        else r.visibility = SMarker.VisibilityEnum.All;
                        r.fields |= Marker.Field.Visibility;
                    }
                    if (f.TryGetValue("tags", out jd))//optional
                    {
                        r.tags = (System.Collections.Generic.List<string>)LitJson.JsonMapper.TryToObject<System.Collections.Generic.List<string>>(LitJson.JsonMapper.ToJson(jd));
                        r.fields |= Marker.Field.Tags;
                    }
                    if (f.TryGetValue("deadline", out value))//optional
                    {
                        try {
                            r.deadline = System.DateTime.Parse(value, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                            // A dateZero deadline is kept as MinValue with the bit left clear,
                            // while any other parsed date sets the Deadline bit; a parse failure
                            // leaves both untouched.
                            if (r.deadline == SMarker.dateZero) {
                                r.deadline = System.DateTime.MinValue;
                            } else {
                                r.fields |= Marker.Field.Deadline;
                            }
                        } catch { }
                    }
                    if (f.TryGetValue("deadline_offset", out jd))//optional
                    {
                        try {
                            r.deadline_offset = (SDateOffset)LitJson.JsonMapper.TryToObject<SDateOffset>(LitJson.JsonMapper.ToJson(jd));
                            // A non-null offset also sets the Deadline bit, so the bit can be on
                            // with deadline still at MinValue when only the offset was sent.
                            if(r.deadline_offset != null) r.fields |= Marker.Field.Deadline;
                        }
                        catch { }
                    }
                    if (f.TryGetValue("priority", out value))//optional
                    {
                        r.priority = SMarker.toPriorityEnum(value);
                        r.fields |= Marker.Field.Priority;
                    }
                    if (f.TryGetValue("stampColor", out i))//optional
                    {
                        r.stamp_color = i;
                        r.fields |= Marker.Field.StampColor;
                    }
                    if (f.TryGetValue("stampAbbr", out value))//optional
                    {
                        r.stamp_abbr = value;
                        r.fields |= Marker.Field.StampAbbr;
                    }
                    float f1;
                    if (f.TryGetValue("stampScale", out f1))//optional
                    {
                        r.stamp_scale = f1;
                        r.fields |= Marker.Field.StampScale;
                    }
                }
            }
            return r;
        }
        /// <summary>
        /// Accepts a JSON array whose items are either bare preset objects or wrappers carrying
        /// result and data. It returns null for a non-array or when any item throws, and it sets
        /// exist_errors when a wrapper reports a nonzero result.
        /// </summary>
        public static System.Collections.Generic.List<MarkerPreset> ListFromJson(LitJson.JsonData json, out bool exist_errors)
        {
            exist_errors = false;
            if (!json.IsArray) return null;
            try
            {
                // count sets the list's initial capacity; the result can hold fewer items because
                // some wrappers are left out.
                int count = json.Count;
                var mlist = new System.Collections.Generic.List<MarkerPreset>(count);
                for (int i = 0; i < count; i++)
                {
                    var m = json[i];
                    LitJson.JsonData d;
                    // Wrapper detection needs both an object item and a data key; any other item,
                    // including a non-object, goes to FromJson directly.
                    if (m.IsObject && m.TryGetValue("data", out d))//new format: {"result":0, "data":MarkerPreset}
                    {
                        int result;
                        // A wrapper without a result key is dropped without setting exist_errors.
                        if (m.TryGetValue("result", out result))
                        {
                            // Only result 0 is parsed; other results are left out of the list but
                            // flagged through exist_errors.
                            if(result == 0)
                            {
                                mlist.Add(MarkerPreset.FromJson(d));
                            }
                            else exist_errors = true;
                        }
                    }
                    else mlist.Add(FromJson(m));//old format: {MarkerPreset}
                }
                return mlist;
            }
            catch (System.Exception e) { amazon.lib.Log.Write("Error parsing MarkerPresets : {0}", e.Message); }
            // Reached only after an exception was logged; any items parsed before it are
            // discarded.
            return null;
        }
        #endregion
    }
}

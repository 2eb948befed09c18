/*
 * Reads and writes a view record in the protocol buffer wire format. The record holds a camera, a
 * view kind and discipline, visibility and colour trees, sheet placement, phase settings and a
 * list of visual operations. Three deserializer bodies share one field switch and differ only in
 * where reading stops: at the end of the stream, at a varint length prefix, or at a length the
 * caller passes. The static wrappers create an instance and hand it to one of those bodies. Fields
 * 1 to 14 have one-byte keys that are matched directly, while fields 16 to 29 have two-byte keys
 * that are decoded through ProtocolParser.ReadKey. Serialize writes the fields in ascending field
 * number, buffering each nested message in a temporary stream so that its length can be written
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class SViewPoint
    {
        /// <summary>
        /// Field 6 is read by casting the varint to int, so a number not listed here is kept as an
        /// unnamed enum value rather than rejected. Serialize writes it back unchanged.
        /// </summary>
        public enum ViewType
        {
            Undefined = 0,
            FloorPlan = 1,
            CeilingPlan = 2,
            Elevation = 3,
            ThreeD = 4,
            Schedule = 5,
            DrawingSheet = 6,
            ProjectBrowser = 7,
            Report = 8,
            DraftingView = 10,
            Legend = 11,
            SystemBrowser = 12,
            EngineeringPlan = 115,
            AreaPlan = 116,
            Section = 117,
            Detail = 118,
            CostReport = 119,
            LoadsReport = 120,
            PresureLossReport = 121,
            ColumnSchedule = 122,
            PanelSchedule = 123,
            Walkthrough = 124,
            Rendering = 125,
            Internal = 214
        }

        /// <summary>
        /// The members from Architectural to Plumbing are the single bits 1, 2, 4, 8 and 16, and
        /// Mask is their union: 1+2+4+8+16 = 31. Field 19 stores whatever integer arrives, so
        /// combined values pass through the cast unchanged.
        /// </summary>
        public enum ViewDiscipline
        {
            None = 0,
            Architectural = 1,
            Structural = 2,
            Mechanical = 4,
            Electrical = 8,
            Plumbing = 16,
            Mask = 31,
            Coordination = 4095
        }

        /// <summary>
        /// Field 1, key byte 10 (field 1 shifted left by three, plus wire type 2). It is written
        /// only when not null. On reading, an existing object is passed to CameraTransform to be
        /// filled instead of being replaced by a new one.
        /// </summary>
        public CameraTransform camera
        {
            get;
            set;
        }

        /// <summary>
        /// Field 4, key byte 34, stored as a UTF-8 string and written only when not null. A message
        /// that lacks this field leaves whatever value the instance already held.
        /// </summary>
        public string guid
        {
            get;
            set;
        }

        /// <summary>
        /// Field 5, key byte 42 (5*8+2), a UTF-8 string that is skipped on write when null.
        /// </summary>
        public string name
        {
            get;
            set;
        }

        /// <summary>
        /// Field 6, key byte 48 (6*8+0, a varint). Every deserialize body resets it to Undefined
        /// before reading, and Serialize always emits it, even when it is Undefined.
        /// </summary>
        public ViewType viewType
        {
            get;
            set;
        }

        /// <summary>
        /// Field 8, key byte 66, a nested message that is omitted when null. As with camera,
        /// reading into an instance that already has one passes that object to VisGroup rather than
        /// creating a fresh one.
        /// </summary>
        public VisGroup visibilityRoot
        {
            get;
            set;
        }

        /// <summary>
        /// Field 9, key byte 72, always written. A negative value is widened to ulong with sign
        /// extension; for example, -1 becomes 18446744073709551615 and takes ten varint bytes.
        /// Reading casts the ulong back to int, which restores -1.
        /// </summary>
        public int itemPosition
        {
            get;
            set;
        }

        /// <summary>
        /// Field 16. Its key 16*8+2 = 130 needs more than seven bits, so the varint splits it into
        /// the bytes 130 and 1. The field is internal so that the deserializers can pass it by ref
        /// to Vector3Serializer. Serialize writes it without any null or default check, so it is
        /// always present in the output.
        /// </summary>
        internal Vector3 sheetPosition;
        public Vector3 SheetPosition
        {
            get
            {
                return sheetPosition;
            }

            set
            {
                sheetPosition = value;
            }
        }

        /// <summary>
        /// Field 10, key byte 82, a nested message that is written only when not null.
        /// </summary>
        public SSections sections
        {
            get;
            set;
        }

        /// <summary>
        /// Field 11, key byte 88, a bool varint that is emitted on every write, even when false.
        /// </summary>
        public bool changedByUser
        {
            get;
            set;
        }

        /// <summary>
        /// Field 12, key byte 96 (12*8+0), always written as a bool varint.
        /// </summary>
        public bool walkMode
        {
            get;
            set;
        }

        /// <summary>
        /// Field 13, key byte 109 = 13*8+5, where wire type 5 is a fixed 32-bit value. It is read
        /// with BinaryReader.ReadSingle and written with BinaryWriter.Write(float), both four
        /// little-endian bytes, rather than through ProtocolParser.
        /// </summary>
        public float cameraHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Field 14, key byte 114, the last field whose key fits in a single byte. It is written
        /// only when not null.
        /// </summary>
        public string sheetGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Field 17, two-byte key 138,1 (17*8+2 = 138, so 10 with the continuation bit set, then
        /// 1). It is a UTF-8 string that is omitted when null.
        /// </summary>
        public string sheetViewPortId
        {
            get;
            set;
        }

        /// <summary>
        /// Field 18, two-byte key 146,1 (18*8+2 = 146), a string that is written only when not
        /// null.
        /// </summary>
        public string owningSourceId
        {
            get;
            set;
        }

        /// <summary>
        /// Field 19, varint key 152,1 (19*8+0 = 152). It is reset to None at the start of every
        /// deserialize and always written.
        /// </summary>
        public ViewDiscipline discipline
        {
            get;
            set;
        }

        /// <summary>
        /// Field 20, key 162,1, a nested message that is omitted when null. An existing object is
        /// filled in place on reading.
        /// </summary>
        public ColorGroup colorRoot
        {
            get;
            set;
        }

        /// <summary>
        /// Field 21, key 168,1. It is reset to 0 before each read and written on every serialize.
        /// </summary>
        public int sceneVisibility
        {
            get;
            set;
        }

        /// <summary>
        /// Field 22, key 176,1. Like sceneVisibility, it is reset to 0 before each read.
        /// </summary>
        public int scenePhaseState
        {
            get;
            set;
        }

        /// <summary>
        /// Field 24, key 192,1 (24*8 = 192). Unlike fields 21 and 22, it is not reset before
        /// reading, so a reused instance keeps its previous value when the message lacks field 24.
        /// </summary>
        public int phaseFilter
        {
            get;
            set;
        }

        /// <summary>
        /// Field 25, key 202,1, a UTF-8 string that is written only when not null.
        /// </summary>
        public string activePhaseName
        {
            get;
            set;
        }

        /// <summary>
        /// Field 26, key 208,1, a bool that is emitted on every serialize.
        /// </summary>
        public bool existBind
        {
            get;
            set;
        }

        /// <summary>
        /// Field 27, key 218,1. It has no property; the field is internal so that Vector3d can read
        /// into it by ref, and Serialize always writes it.
        /// </summary>
        internal Vector3d sheetPositionBind;

        /// <summary>
        /// Field 28, key 225,1 = 28*8+1, where wire type 1 is fixed 64-bit. The value is read and
        /// written as eight little-endian bytes through BinaryReader and BinaryWriter, not as a
        /// varint.
        /// </summary>
        public ulong sceneBind
        {
            get;
            set;
        }

        /// <summary>
        /// Field 29, a repeated field in which each element carries its own key 234,1 and length
        /// prefix. Deserializing creates the list only when it is null and appends one element per
        /// occurrence, so items already present are kept.
        /// </summary>
        public List<SearchProto.VisualOperation> visualOperations
        {
            get;
            set;
        }

        public List<string> path = null;

        /// <summary>
        /// Creates a fresh instance and reads fields until the stream reports its end, so the
        /// message must be the last thing in the stream.
        /// </summary>
        public static SViewPoint Deserialize(Stream stream)
        {
            var instance = new SViewPoint();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix and then exactly that many bytes into a fresh instance,
        /// leaving the stream positioned just after the message.
        /// </summary>
        public static SViewPoint DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SViewPoint();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes into a fresh instance, with no prefix in the stream; the
        /// caller must already know the size.
        /// </summary>
        public static SViewPoint DeserializeLength(Stream stream, int length)
        {
            var instance = new SViewPoint();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the entire buffer as one message. The MemoryStream is disposed when reading ends,
        /// and the returned object holds no reference to it.
        /// </summary>
        public static SViewPoint Deserialize(byte[] buffer)
        {
            var instance = new SViewPoint();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same as the buffer overload above, but fills the caller's instance, which keeps any
        /// fields the buffer does not carry.
        /// </summary>
        public static SViewPoint Deserialize(byte[] buffer, SViewPoint instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads fields until ReadByte returns -1, so the end of the stream is accepted only
        /// between fields. Before reading, it resets viewType, discipline, sceneVisibility and
        /// scenePhaseState to their zero values. Other fields keep their prior contents on a reused
        /// instance, nested messages are filled in place, and visualOperations is appended to.
        /// </summary>
        public static SViewPoint Deserialize(Stream stream, SViewPoint instance)
        {
            // The reader is needed only for the fixed-width float and 64-bit fields. It is never
            // disposed, so the caller's stream stays open.
            var reader = new BinaryReader(stream);
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.None;
            instance.sceneVisibility = 0;
            instance.scenePhaseState = 0;
            // The list is created here so that field 29 can append to it without a null check.
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();

            while (true)
            {
                // Reading one byte first lets keys for fields 1 to 14 be matched directly. Any
                // longer key starts with a byte that is not among the cases and is completed in
                // the default branch.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2. CameraTransform reads its own length
                    // prefix.
                    case 10:
                        if (instance.camera == null)
                            instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                        else
                            CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                        continue;
                    case 34:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        // The varint arrives as ulong and is narrowed to int before the enum cast,
                        // so only its low 32 bits count.
                        instance.viewType = (ViewType)(int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        if (instance.visibilityRoot == null)
                            instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                        else
                            VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
                        continue;
                    case 72:
                        instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 82:
                        if (instance.sections == null)
                            instance.sections = SSections.DeserializeLengthDelimited(stream);
                        else
                            SSections.DeserializeLengthDelimited(stream, instance.sections);
                        continue;
                    case 88:
                        instance.changedByUser = ProtocolParser.ReadBool(stream);
                        continue;
                    case 96:
                        instance.walkMode = ProtocolParser.ReadBool(stream);
                        continue;
                    case 109:
                        // Key 109 carries wire type 5, so the next four bytes are the raw float,
                        // with no length or varint.
                        instance.cameraHeight = reader.ReadSingle();
                        continue;
                    case 114:
                        instance.sheetGuid = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        {
                            // ReadKey is handed the byte already consumed so it can finish the key
                            // varint. For example, the bytes 130 and 1 yield field 16 with wire
                            // type LengthDelimited.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                // A field number of 0 cannot occur in a valid message, so reading
                                // it means the stream is out of step with the message boundaries.
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        // Passing the field by ref lets the serializer overwrite
                                        // the stored vector directly.
                                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                                        continue;
                                    }
                                    break;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                                        continue;
                                    }
                                    break;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        instance.owningSourceId = ProtocolParser.ReadString(stream);
                                        continue;
                                    }
                                    break;
                                case 19:
                                    if (key.WireType == Wire.Varint)
                                    {
                                        instance.discipline = (ViewDiscipline)(int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                    break;
                                case 20:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        if (instance.colorRoot == null)
                                            instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
                                        else
                                            ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
                                        continue;
                                    }
                                    break;
                                case 21:
                                    if (key.WireType == Wire.Varint)
                                    {
                                        instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                    break;
                                case 22:
                                    if (key.WireType == Wire.Varint)
                                    {
                                        instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                    break;
                                case 24:
                                    if (key.WireType == Wire.Varint)
                                    {
                                        instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                    break;
                                case 25:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        instance.activePhaseName = ProtocolParser.ReadString(stream);
                                        continue;
                                    }
                                    break;
                                case 26:
                                    if (key.WireType == Wire.Varint)
                                    {
                                        instance.existBind = ProtocolParser.ReadBool(stream);
                                        continue;
                                    }
                                    break;
                                case 27:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
                                        continue;
                                    }
                                    break;
                                case 28:
                                    if (key.WireType == Wire.Fixed64)
                                    {
                                        // Wire type Fixed64 means eight raw bytes follow, which
                                        // the reader consumes as a little-endian ulong.
                                        instance.sceneBind = reader.ReadUInt64();
                                        continue;
                                    }
                                    break;
                                case 29:
                                    if (key.WireType == Wire.LengthDelimited)
                                    {
                                        // Each occurrence of field 29 holds one element, read with
                                        // its own length prefix and appended in stream order.
                                        instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                                        continue;
                                    }
                                    break;
                                default:
                                    // Fields this class does not know are skipped according to
                                    // their wire type, so newer writers with extra fields can
                                    // still be read.
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                            continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Bounds reading by a varint length prefix read from the stream. This requires a stream
        /// whose Position can be read. Resets and merges fields exactly as the unbounded overload
        /// does.
        /// </summary>
        public static SViewPoint DeserializeLengthDelimited(Stream stream, SViewPoint instance)
        {
            var reader = new BinaryReader(stream);
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.None;
            instance.sceneVisibility = 0;
            instance.scenePhaseState = 0;
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();

            // The limit is the position just after the prefix plus the declared length. For
            // example, prefix 5 read from position 100 leaves the position at 101, so the limit is
            // 106.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Fields are read only while the position is before the limit. The check happens
                // between fields, not inside them.
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // A stream that ends before the declared length has been read is treated as
                    // truncated, rather than as a normal finish as in the unbounded overload.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;
                        case 34:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 48:
                            instance.viewType = (ViewType)(int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            if (instance.visibilityRoot == null)
                                instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                            else
                                VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
                            continue;
                        case 72:
                            instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                            if (instance.sections == null)
                                instance.sections = SSections.DeserializeLengthDelimited(stream);
                            else
                                SSections.DeserializeLengthDelimited(stream, instance.sections);
                            continue;
                        case 88:
                            instance.changedByUser = ProtocolParser.ReadBool(stream);
                            continue;
                        case 96:
                            instance.walkMode = ProtocolParser.ReadBool(stream);
                            continue;
                        case 109:
                            instance.cameraHeight = reader.ReadSingle();
                            continue;
                        case 114:
                            instance.sheetGuid = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            {
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                                            continue;
                                        }
                                        break;
                                    case 17:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 18:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.owningSourceId = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 19:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.discipline = (ViewDiscipline)(int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 20:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            if (instance.colorRoot == null)
                                                instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
                                            else
                                                ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
                                            continue;
                                        }
                                        break;
                                    case 21:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 22:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 24:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 25:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.activePhaseName = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 26:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.existBind = ProtocolParser.ReadBool(stream);
                                            continue;
                                        }
                                        break;
                                    case 27:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
                                            continue;
                                        }
                                        break;
                                    case 28:
                                        if (key.WireType == Wire.Fixed64)
                                        {
                                            instance.sceneBind = reader.ReadUInt64();
                                            continue;
                                        }
                                        break;
                                    case 29:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                                            continue;
                                        }
                                        break;
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                            }
                    }
                }
                // Reaching the limit exactly ends the message. If the last field read went past it
                // (position 107 against a limit of 106), the prefix and the contents disagree and
                // an exception is thrown.
                if (stream.Position == limit)
                    break;
                throw new InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Same as the prefixed reader, except that the byte count comes from the length argument
        /// instead of from the stream. The caller must have already consumed any prefix.
        /// </summary>
        public static SViewPoint DeserializeLength(Stream stream, int length, SViewPoint instance)
        {
            var reader = new BinaryReader(stream);
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.None;
            instance.sceneVisibility = 0;
            instance.scenePhaseState = 0;
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();

            // For example, with length 20 starting at position 40, fields are read until position
            // 60, and ending anywhere past 60 throws.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;
                        case 34:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 48:
                            instance.viewType = (ViewType)(int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            if (instance.visibilityRoot == null)
                                instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                            else
                                VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
                            continue;
                        case 72:
                            instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                            if (instance.sections == null)
                                instance.sections = SSections.DeserializeLengthDelimited(stream);
                            else
                                SSections.DeserializeLengthDelimited(stream, instance.sections);
                            continue;
                        case 88:
                            instance.changedByUser = ProtocolParser.ReadBool(stream);
                            continue;
                        case 96:
                            instance.walkMode = ProtocolParser.ReadBool(stream);
                            continue;
                        case 109:
                            instance.cameraHeight = reader.ReadSingle();
                            continue;
                        case 114:
                            instance.sheetGuid = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            {
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                                            continue;
                                        }
                                        break;
                                    case 17:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 18:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.owningSourceId = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 19:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.discipline = (ViewDiscipline)(int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 20:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            if (instance.colorRoot == null)
                                                instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
                                            else
                                                ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
                                            continue;
                                        }
                                        break;
                                    case 21:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 22:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 24:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
                                            continue;
                                        }
                                        break;
                                    case 25:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.activePhaseName = ProtocolParser.ReadString(stream);
                                            continue;
                                        }
                                        break;
                                    case 26:
                                        if (key.WireType == Wire.Varint)
                                        {
                                            instance.existBind = ProtocolParser.ReadBool(stream);
                                            continue;
                                        }
                                        break;
                                    case 27:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
                                            continue;
                                        }
                                        break;
                                    case 28:
                                        if (key.WireType == Wire.Fixed64)
                                        {
                                            instance.sceneBind = reader.ReadUInt64();
                                            continue;
                                        }
                                        break;
                                    case 29:
                                        if (key.WireType == Wire.LengthDelimited)
                                        {
                                            instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                                            continue;
                                        }
                                        break;
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                            }
                    }
                }
                // This check sits after the bounded loop body, so it runs only once the position
                // is no longer below the limit.
                if (stream.Position == limit)
                    break;
                throw new InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Writes the fields in ascending field number. Null strings and null nested messages are
        /// omitted, while every numeric, bool and vector field is written even when it is zero, so
        /// the output is not the shortest encoding.
        /// </summary>
        public static void Serialize(Stream stream, SViewPoint instance)
        {
            // Used only for the float of field 13 and the fixed 64-bit value of field 28. It is
            // left undisposed so the caller's stream stays open.
            var writer = new BinaryWriter(stream);
            {
                var __instance = instance.camera;
                if (__instance != null)
                {
                    stream.WriteByte(10);
                    // A nested message's length must precede its bytes, so it is first serialized
                    // into a scratch stream to learn its size.
                    using (var ms = new MemoryStream())
                    {
                        CameraTransform.Serialize(ms, __instance);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the internal array without copying, and that array can
                        // be longer than the data written. The explicit length limits the write to
                        // the real content.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.guid != null)
            {
                stream.WriteByte(34);
                // WriteBytes writes the UTF-8 byte count as a varint and then the bytes. An empty
                // string therefore becomes the key followed by a single zero length.
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
            }

            if (instance.name != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
            }

            // viewType is written with no check, so Undefined still produces the key 48 and a zero
            // byte.
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.viewType);
            {
                var __instance = instance.visibilityRoot;
                if (__instance != null)
                {
                    stream.WriteByte(66);
                    using (var ms = new MemoryStream())
                    {
                        VisGroup.Serialize(ms, __instance);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            stream.WriteByte(72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.itemPosition);
            {
                var __instance = instance.sections;
                if (__instance != null)
                {
                    stream.WriteByte(82);
                    using (var ms = new MemoryStream())
                    {
                        SSections.Serialize(ms, __instance);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            stream.WriteByte(88);
            ProtocolParser.WriteBool(stream, instance.changedByUser);
            stream.WriteByte(96);
            ProtocolParser.WriteBool(stream, instance.walkMode);
            stream.WriteByte(109);
            // Four raw bytes follow key 109, matching ReadSingle on the reading side.
            writer.Write(instance.cameraHeight);
            {
                var __instance = instance.sheetGuid;
                if (__instance != null)
                {
                    stream.WriteByte(114);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__instance));
                }
            }

            {
                var __instance = instance.sheetPosition;
                // This pair is the two-byte varint key for field 16 with wire type
                // LengthDelimited.
                stream.Write(new byte[] { 130, 1 }, 0, 2);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, __instance);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            if (instance.sheetViewPortId != null)
            {
                stream.Write(new byte[] { 138, 1 }, 0, 2);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sheetViewPortId));
            }

            if (instance.owningSourceId != null)
            {
                stream.Write(new byte[] { 146, 1 }, 0, 2);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.owningSourceId));
            }

            // Key 152,1 is field 19 as a varint. The enum is widened to ulong, so a negative
            // discipline value would take ten bytes.
            stream.Write(new byte[] { 152, 1 }, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            {
                var __instance = instance.colorRoot;
                if (__instance != null)
                {
                    stream.Write(new byte[] { 162, 1 }, 0, 2);
                    using (var ms = new MemoryStream())
                    {
                        ColorGroup.Serialize(ms, __instance);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            // Fields 21, 22 and 24 follow, each with a two-byte varint key. Field 23 is neither
            // written nor read by this class.
            stream.Write(new byte[] { 168, 1 }, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
            stream.Write(new byte[] { 176, 1 }, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.scenePhaseState);
            stream.Write(new byte[] { 192, 1 }, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phaseFilter);
            if (instance.activePhaseName != null)
            {
                stream.Write(new byte[] { 202, 1 }, 0, 2);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.activePhaseName));
            }

            stream.Write(new byte[] { 208, 1 }, 0, 2);
            ProtocolParser.WriteBool(stream, instance.existBind);
            {
                var __instance = instance.sheetPositionBind;
                stream.Write(new byte[] { 218, 1 }, 0, 2);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, __instance);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
            // Key 225,1 is field 28 with wire type Fixed64, followed by eight raw bytes from the
            // BinaryWriter.
            stream.Write(new byte[] { 225, 1 }, 0, 2);
            writer.Write(instance.sceneBind);
            if (instance.visualOperations != null)
            {
                // Each element is written as its own keyed, length-prefixed entry, which the
                // reader turns back into one Add per entry. An empty list writes nothing.
                foreach (var __item0 in instance.visualOperations)
                {
                    stream.Write(new byte[] { 234, 1 }, 0, 2);
                    using (var ms = new MemoryStream())
                    {
                        SearchProto.VisualOperation.Serialize(ms, __item0);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes into a new stream and returns ToArray, which copies exactly the bytes
        /// written, unlike GetBuffer, which may include unused capacity.
        /// </summary>
        public static byte[] SerializeToBytes(SViewPoint instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

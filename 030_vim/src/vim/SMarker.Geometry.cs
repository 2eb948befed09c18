/*
 * Defines the protobuf wire format for the marker geometry types: a 2D vector, a section plane and
 * a camera transform. It also lets a marker rebuild its state as of an earlier comment and move
 * its stored positions between coordinate systems. Each type reads a stream one key byte at a
 * time, and ReadField maps each known key to its member. Unknown keys go to Vector2.SkipField,
 * which the other types share. The length-bounded readers stop at a computed end offset. GetState
 * walks the comment history backwards, and ConvertPositioning rewrites only the "_bind" geometry
 * through a ProjectLocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// A pair of floats read and written as protobuf fields 1 (x) and 2 (y). Each field is a
        /// fixed32, so each one takes a single key byte plus four little-endian bytes.
        /// </summary>
        public struct Vector2
        {
            public float x { get; set; }
            public float y { get; set; }

            /// <summary>
            /// Reads fields until the stream ends, so this overload suits a stream that holds
            /// exactly one message. Any field that is absent keeps its default value of zero.
            /// </summary>
            public static Vector2 Deserialize(Stream stream)
            {
                var instance = new Vector2();
                Deserialize(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte count before the message body. Reading stops after that many
            /// bytes, so the stream may go on to other data afterwards.
            /// </summary>
            public static Vector2 DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Vector2();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// The caller supplies the body length here instead of reading it from the stream, and
            /// the same end-offset check applies.
            /// </summary>
            public static Vector2 DeserializeLength(Stream stream, int length)
            {
                var instance = new Vector2();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            public static Vector2 Deserialize(byte[] buffer)
            {
                var instance = new Vector2();
                return Deserialize(buffer, ref instance);
            }

            /// <summary>
            /// The instance is passed by ref, so fields already set on it survive unless the buffer
            /// overwrites them. The MemoryStream is disposed once parsing finishes.
            /// </summary>
            public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Reads to end of stream with no length limit. A -1 from ReadByte ends the loop
            /// cleanly, so an empty stream returns the instance unchanged.
            /// </summary>
            public static Vector2 Deserialize(Stream stream, ref Vector2 instance)
            {
                var reader = new BinaryReader(stream);
                int keyByte;
                while ((keyByte = stream.ReadByte()) != -1)
                    ReadField(stream, reader, keyByte, ref instance);
                return instance;
            }

            public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
            {
                // The end offset is the position just after the length varint plus the decoded
                // length. For example, a prefix of 10 read at position 0 leaves the position at 1,
                // which gives an end of 11.
                long end = ProtocolParser.ReadUInt32(stream) + stream.Position;
                return ReadUntil(stream, end, ref instance);
            }

            public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
            {
                return ReadUntil(stream, stream.Position + length, ref instance);
            }

            /// <summary>
            /// Always writes both fields, even when they are zero, so the serialized size is fixed
            /// at 10 bytes. Each field is 1 key byte and 4 float bytes.
            /// </summary>
            public static void Serialize(Stream stream, Vector2 instance)
            {
                var writer = new BinaryWriter(stream);
                // Key 13 is (field 1 << 3) | wire type 5 (fixed32). Key 21 on the next write is
                // field 2 with the same wire type. These single-byte keys only work for field
                // numbers up to 15.
                stream.WriteByte(13);
                writer.Write(instance.x);
                stream.WriteByte(21);
                writer.Write(instance.y);
            }

            public static byte[] SerializeToBytes(Vector2 instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Both components must differ by strictly less than epsilon. With an epsilon of zero
            /// the result is therefore always false, even for identical vectors.
            /// </summary>
            public static bool IsEquals(Vector2 v0, Vector2 v1, float epsilon)
                => Math.Abs(v0.x - v1.x) < epsilon && Math.Abs(v0.y - v1.y) < epsilon;

            /// <summary>
            /// Shared loop for the length-bounded readers. Running out of stream before reaching
            /// end throws EndOfStreamException. If a field's data runs past end, the loop exits
            /// with the position beyond end and the check below throws instead of returning a
            /// half-trusted result.
            /// </summary>
            static Vector2 ReadUntil(Stream stream, long end, ref Vector2 instance)
            {
                var reader = new BinaryReader(stream);
                while (stream.Position < end)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    ReadField(stream, reader, keyByte, ref instance);
                }
                if (stream.Position != end)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// The key byte arrives already consumed. Here the reader takes only the value bytes.
            /// BinaryReader's little-endian ReadSingle matches protobuf's fixed32 byte order.
            /// </summary>
            static void ReadField(Stream stream, BinaryReader reader, int keyByte, ref Vector2 instance)
            {
                switch (keyByte)
                {
                    case 13: instance.x = reader.ReadSingle(); break;
                    case 21: instance.y = reader.ReadSingle(); break;
                    default: SkipField(stream, keyByte); break;
                }
            }

            /// <summary>
            /// Rebuilds the full key from the byte already read plus any further varint bytes. It
            /// then skips the value according to the key's wire type, so unknown or newer fields
            /// are ignored rather than breaking the parse. Field number 0 is never valid in
            /// protobuf and is reported as a corrupt stream.
            /// </summary>
            internal static void SkipField(Stream stream, int keyByte)
            {
                SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// A section plane with a normal and a distance. It also holds a second "_bind" copy, with
        /// a double-precision distance and an exist_bind flag, which is the copy ConvertPositioning
        /// reads and rewrites.
        /// </summary>
        public struct Plane
        {
            public float dist { get; set; }
            public Vector3 normal;
            public bool exist_bind { get; set; }
            public Vector3 normal_bind;
            public double dist_bind { get; set; }
            /// <summary>
            /// Replaces the normal with its normalised form and returns a copy of the struct. When
            /// called on a copy held in a list or property, the change lands only on that copy and
            /// on the returned value. The distance is not rescaled.
            /// </summary>
            public Plane Normalise() { normal = normal.Normalise(); return this; }
            /// <summary>
            /// Fills both copies from the same inputs and marks exist_bind. The float dist is a
            /// narrowed cast of the double, while dist_bind keeps full precision.
            /// </summary>
            public static Plane Create(Vector3 normal, double dist) => new Plane()
            { exist_bind = true, normal_bind = normal, normal = normal, dist_bind = dist, dist = (float)dist };

            public static Plane Deserialize(Stream stream)
            {
                var instance = new Plane();
                Deserialize(stream, ref instance);
                return instance;
            }

            public static Plane DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Plane();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            public static Plane DeserializeLength(Stream stream, int length)
            {
                var instance = new Plane();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            public static Plane Deserialize(byte[] buffer)
            {
                var instance = new Plane();
                return Deserialize(buffer, ref instance);
            }

            public static Plane Deserialize(byte[] buffer, ref Plane instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Same end-of-stream reading as Vector2. The nested normals are length-delimited, so
            /// they are read through their own length prefixes inside this loop.
            /// </summary>
            public static Plane Deserialize(Stream stream, ref Plane instance)
            {
                var reader = new BinaryReader(stream);
                int keyByte;
                while ((keyByte = stream.ReadByte()) != -1)
                    ReadField(stream, reader, keyByte, ref instance);
                return instance;
            }

            public static Plane DeserializeLengthDelimited(Stream stream, ref Plane instance)
            {
                long end = ProtocolParser.ReadUInt32(stream) + stream.Position;
                return ReadUntil(stream, end, ref instance);
            }

            public static Plane DeserializeLength(Stream stream, int length, ref Plane instance)
            {
                return ReadUntil(stream, stream.Position + length, ref instance);
            }

            /// <summary>
            /// Writes all five fields on every call. Keys follow (field &lt;&lt; 3) | wire type: 10
            /// and 34 are fields 1 and 4, length-delimited; 21 is field 2, fixed32; 24 is field 3,
            /// varint; 41 is field 5, fixed64 (the double).
            /// </summary>
            public static void Serialize(Stream stream, Plane instance)
            {
                var writer = new BinaryWriter(stream);
                stream.WriteByte(10);
                WriteNested(stream, instance.normal);
                stream.WriteByte(21);
                writer.Write(instance.dist);
                stream.WriteByte(24);
                // The bool is written as a varint, matching the wire type 0 in key 24 and the
                // ReadBool in ReadField.
                ProtocolParser.WriteBool(stream, instance.exist_bind);
                stream.WriteByte(34);
                WriteNested(stream, instance.normal_bind);
                stream.WriteByte(41);
                writer.Write(instance.dist_bind);
            }

            public static byte[] SerializeToBytes(Plane instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Serializes the vector into a temporary buffer first, because the length prefix has
            /// to be known before the body is written. GetBuffer can return an array longer than
            /// the data, so only the first length bytes are copied.
            /// </summary>
            static void WriteNested(Stream stream, Vector3 value)
            {
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, value);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }

            /// <summary>
            /// Identical bounding logic to Vector2.ReadUntil: EndOfStreamException if data runs
            /// short, and InvalidOperationException if a field overran the end offset.
            /// </summary>
            static Plane ReadUntil(Stream stream, long end, ref Plane instance)
            {
                var reader = new BinaryReader(stream);
                while (stream.Position < end)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    ReadField(stream, reader, keyByte, ref instance);
                }
                if (stream.Position != end)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Vector fields are read through their own length-delimited readers, writing straight
            /// into the struct's fields by ref. Unknown keys are skipped through the shared
            /// Vector2.SkipField.
            /// </summary>
            static void ReadField(Stream stream, BinaryReader reader, int keyByte, ref Plane instance)
            {
                switch (keyByte)
                {
                    case 10: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal); break;
                    case 21: instance.dist = reader.ReadSingle(); break;
                    case 24: instance.exist_bind = ProtocolParser.ReadBool(stream); break;
                    case 34: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal_bind); break;
                    case 41: instance.dist_bind = reader.ReadDouble(); break;
                    default: Vector2.SkipField(stream, keyByte); break;
                }
            }
        }

        public partial class CameraTransform
        {
            /// <summary>
            /// The plain float vectors hold the displayed camera. The "_bind" set keeps position
            /// and target as Vector3d, while forward and up stay Vector3. Only the bind set is
            /// changed by ConvertPositioning.
            /// </summary>
            public Vector3 position, forward, up, target;
            public Vector3d position_bind;
            public Vector3 forward_bind, up_bind;
            public Vector3d target_bind;
            public float fov { get; set; }
            public float viewToWorldScale { get; set; }
            /// <summary>
            /// Every Deserialize overload sets this to Perspective before reading, so a message
            /// without field 6 comes out as Perspective rather than the enum's zero value.
            /// </summary>
            public CameraType type { get; set; }
            public bool exist_target { get; set; }
            public bool exist_bind { get; set; }

            /// <summary>
            /// A class, so the instance is passed without ref, and the readers fill the very object
            /// they are given.
            /// </summary>
            public static CameraTransform Deserialize(Stream stream)
            {
                var instance = new CameraTransform();
                Deserialize(stream, instance);
                return instance;
            }

            public static CameraTransform DeserializeLengthDelimited(Stream stream)
            {
                var instance = new CameraTransform();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static CameraTransform DeserializeLength(Stream stream, int length)
            {
                var instance = new CameraTransform();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static CameraTransform Deserialize(byte[] buffer)
            {
                var instance = new CameraTransform();
                return Deserialize(buffer, instance);
            }

            public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Sets the Perspective default first, then reads keys until end of stream. A type
            /// field present in the stream overrides the default.
            /// </summary>
            public static CameraTransform Deserialize(Stream stream, CameraTransform instance)
            {
                var reader = new BinaryReader(stream);
                instance.type = CameraType.Perspective;
                int keyByte;
                while ((keyByte = stream.ReadByte()) != -1)
                    ReadCameraField(stream, reader, keyByte, instance);
                return instance;
            }

            /// <summary>
            /// The default must be set before reading, because the field loop may overwrite it. The
            /// end offset is computed after the length varint, as in the other types.
            /// </summary>
            public static CameraTransform DeserializeLengthDelimited(Stream stream, CameraTransform instance)
            {
                instance.type = CameraType.Perspective;
                long end = ProtocolParser.ReadUInt32(stream) + stream.Position;
                return ReadCameraUntil(stream, end, instance);
            }

            public static CameraTransform DeserializeLength(Stream stream, int length, CameraTransform instance)
            {
                instance.type = CameraType.Perspective;
                return ReadCameraUntil(stream, stream.Position + length, instance);
            }

            /// <summary>
            /// Bounded reading loop with the same two failure checks as the struct readers.
            /// </summary>
            static CameraTransform ReadCameraUntil(Stream stream, long end, CameraTransform instance)
            {
                var reader = new BinaryReader(stream);
                while (stream.Position < end)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    ReadCameraField(stream, reader, keyByte, instance);
                }
                if (stream.Position != end)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Keys map to protobuf fields 1 to 13. Keys 37 and 45 are fixed32 floats. Keys 48, 56
            /// and 72 are varints. The rest are length-delimited nested vectors. The type is read
            /// as a 64-bit varint and cast straight to the enum, so unknown numbers pass through
            /// unchecked.
            /// </summary>
            static void ReadCameraField(Stream stream, BinaryReader reader, int keyByte, CameraTransform instance)
            {
                switch (keyByte)
                {
                    case 10: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position); break;
                    case 18: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward); break;
                    case 26: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up); break;
                    case 37: instance.fov = reader.ReadSingle(); break;
                    case 45: instance.viewToWorldScale = reader.ReadSingle(); break;
                    case 48: instance.type = (CameraType)ProtocolParser.ReadUInt64(stream); break;
                    case 56: instance.exist_target = ProtocolParser.ReadBool(stream); break;
                    case 66: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.target); break;
                    case 72: instance.exist_bind = ProtocolParser.ReadBool(stream); break;
                    case 82: Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind); break;
                    case 90: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward_bind); break;
                    case 98: Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up_bind); break;
                    case 106: Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind); break;
                    default: Vector2.SkipField(stream, keyByte); break;
                }
            }
        }

        /// <summary>
        /// Builds a copy of this marker as it stood right after comment iComment. It starts from
        /// the current state and undoes every later Differences comment. If there are no comments,
        /// or iComment already names the last one or beyond, the copy is returned unchanged.
        /// </summary>
        public SMarker GetState(int iComment)
        {
            SMarker res = new SMarker();
            // The copy is made first, so the changes below never touch this marker's own field
            // slots.
            res.from(this, false, true, false);

            // iComment == Count - 1 means "after the last comment", which is the current state, so
            // nothing needs undoing. A negative value still passes here and is clamped below.
            if (comments != null && comments.Count != 0 && iComment < comments.Count - 1)
            {
                // Any value below -1 means the same as -1, the state before the first comment, so
                // every comment gets undone.
                if (iComment < -1)
                    iComment = -1;

                // Tests whether any bit of field is set in the comment's differences mask.
                Func<Marker.Field, Marker.Field, bool> IsSet = (diff, field) => (diff & field) != 0;

                // Walks from the newest comment down to iComment + 1. If several comments changed
                // the same field, the one with the lowest index is applied last. Its prev_marker
                // value wins, which is the value before the earliest undone change. For example,
                // with 5 comments and iComment = 2, comments 4 and then 3 are undone.
                for (int i = comments.Count - 1; i > iComment; --i)
                {
                    Comment comment = comments[i];

                    // Only Differences comments carry a prev_marker snapshot and a changed-field
                    // mask. Other comment types are passed over.
                    if (comment.type == Comment.CommentType.Differences)
                    {
                        if (IsSet(comment.differences, Marker.Field.Reporter))
                            res.reporter = comment.prev_marker.reporter;

                        if (IsSet(comment.differences, Marker.Field.Lines))
                            res.lines = comment.prev_marker.lines;

                        if (IsSet(comment.differences, Marker.Field.Title))
                            res.title = comment.prev_marker.title;
                        
                        // Status and status_auto are restored together under a single flag, so the
                        // two are never left from different points in the history.
                        if (IsSet(comment.differences, Marker.Field.Status))
                        {
                            res.status = comment.prev_marker.status;
                            res.status_auto = comment.prev_marker.status_auto;
                        }

                        if (IsSet(comment.differences, Marker.Field.Priority))
                            res.priority = comment.prev_marker.priority;

                        if (IsSet(comment.differences, Marker.Field.Watchers))
                            res.watchers = comment.prev_marker.watchers;
                        
                        if (IsSet(comment.differences, Marker.Field.Visibility))
                            res.visibility = comment.prev_marker.visibility;

                        if (IsSet(comment.differences, Marker.Field.Tags))
                            res.tags = comment.prev_marker.tags;
                        
                        if (IsSet(comment.differences, Marker.Field.Deadline))
                            res.deadline = comment.prev_marker.deadline;

                        if (IsSet(comment.differences, Marker.Field.Assigned))
                            res.assigned = comment.prev_marker.assigned;

                        if (IsSet(comment.differences, Marker.Field.Camera))
                            res.camera = comment.prev_marker.camera;

                        if (IsSet(comment.differences, Marker.Field.Bind3d))
                            res.bind3d = comment.prev_marker.bind3d;
                        
                        if (IsSet(comment.differences, Marker.Field.Snapshot))
                            res.snapshot = comment.prev_marker.snapshot;
                        
                        if (IsSet(comment.differences, Marker.Field.Selections))
                            res.selections = comment.prev_marker.selections;

                        if (IsSet(comment.differences, Marker.Field.SelectionNames))
                            res.selection_names = comment.prev_marker.selection_names;
                        
                        if (IsSet(comment.differences, Marker.Field.VisualOperations))
                            res.visual_operations = comment.prev_marker.visual_operations;
                        
                        if (IsSet(comment.differences, Marker.Field.Sectioncuts))
                            res.sectioncuts = comment.prev_marker.sectioncuts;                        
                        
                        if (IsSet(comment.differences, Marker.Field.Sheet))
                            res.sheet = comment.prev_marker.sheet;
                     
                        if (IsSet(comment.differences, Marker.Field.CompareSheet))
                            res.compare_sheet = comment.prev_marker.compare_sheet;
                        
                        if (IsSet(comment.differences, Marker.Field.Clash))
                            res.clash = comment.prev_marker.clash;

                        if (IsSet(comment.differences, Marker.Field.RClash))
                            res.rclash = comment.prev_marker.rclash;
                        
                        if (IsSet(comment.differences, Marker.Field.VisSelect))
                            res.vis_select = comment.prev_marker.vis_select;
                        
                        if (IsSet(comment.differences, Marker.Field.ColorSelect))
                            res.color_select = comment.prev_marker.color_select;
                        
                        if (IsSet(comment.differences, Marker.Field.PhaseSelect))
                            res.phase_select = comment.prev_marker.phase_select;

                        if (IsSet(comment.differences, Marker.Field.InternalProperties))
                            res.internal_properties = comment.prev_marker.internal_properties;

                        if (IsSet(comment.differences, Marker.Field.StampColor))
                            res.stamp_color = comment.prev_marker.stamp_color;

                        if (IsSet(comment.differences, Marker.Field.StampAbbr))
                            res.stamp_abbr = comment.prev_marker.stamp_abbr;
                        
                        if (IsSet(comment.differences, Marker.Field.StampScale))
                            res.stamp_scale = comment.prev_marker.stamp_scale;

                        if (IsSet(comment.differences, Marker.Field.Pin))
                            res.pin = comment.prev_marker.pin;

                        if (IsSet(comment.differences, Marker.Field.Procore))
                            res.procore = comment.prev_marker.procore;
                        
                        if (IsSet(comment.differences, Marker.Field.CDELinks))
                            res.cde_links = comment.prev_marker.cde_links;

                        if (IsSet(comment.differences, Marker.Field.Prop))
                            res.prop = comment.prev_marker.prop;
                    }
                }

                // Markups are not undone. They are rebuilt forward: cleared first, then set from
                // the last Markups comment at or before iComment. With iComment = -1 the loop
                // below does not run, so the result has no markups.
                res.markups = null;
                res.markups_comment_guid = null;
                res.markups_comment_GUID = Guid.Empty;

                // Going forwards means a later Markups comment overwrites an earlier one, which
                // leaves the latest one in effect at that point in history.
                for (int i = 0; i <= iComment; ++i)
                {
                    Comment comment = comments[i];

                    if (comment.type == Comment.CommentType.Markups)
                    {
                        // The markups, the comment's guid and its GUID are copied together, so the
                        // result always names the comment its markups came from.
                        res.markups = comment.markups;
                        res.markups_comment_guid = comment.guid;
                        res.markups_comment_GUID = comment.GUID;
                    }
                }

                return res;
            }

            return res;
        }
        
        public static DateTime dateZero = new DateTime(2000, 1, 1);

        /// <summary>
        /// Passes every stored "_bind" position through the project location in the direction
        /// fromWorld selects. The non-bind camera vectors are left as they are. A null location
        /// makes this a no-op. Each call converts again, so calling it twice in the same direction
        /// applies the transform twice.
        /// </summary>
        public void ConvertPositioning(ProjectLocation pl, bool fromWorld)
        {
            if (pl == null) return;

            if (camera != null)
            {
                // Logs the bind position as JSON before and after the conversion, so a transform
                // can be traced in the log.
                amazon.lib.Log.Write("markerConvertPositioning fromWorld = {0} : marker campos:[{1}]", fromWorld, LitJson.JsonMapper.ToJson(camera.position_bind));

                // Position and target are converted as points, while up and forward go through
                // VectorConvert as directions. The target is converted only when exist_target is
                // set, so an unused target keeps its stored value.
                camera.position_bind = pl.PointConvert(camera.position_bind, fromWorld);
                camera.up_bind = pl.VectorConvert(camera.up_bind, fromWorld);
                camera.forward_bind = pl.VectorConvert(camera.forward_bind, fromWorld);

                amazon.lib.Log.Write("  campos after transform:[{0}]", LitJson.JsonMapper.ToJson(camera.position_bind));

                if (camera.exist_target)
                    camera.target_bind = pl.PointConvert(camera.target_bind, fromWorld);
            }


            // Builds a new list instead of editing entries in place, because Plane is a struct and
            // a foreach variable cannot be assigned to. The converted list then replaces the old
            // one.
            if (sectioncuts != null)
            {
                List<Plane> planes = new List<Plane>(sectioncuts.Count);
                foreach (var s in sectioncuts)
                {
                    // Only the bind normal and double distance are used as input. The plain normal
                    // and dist of each cut are dropped and replaced by the converted values.
                    var planeW = new Plane3d() { normal = s.normal_bind.ToVector3d(), dist = s.dist_bind };
                    planeW = pl.PlaneConvert(planeW, fromWorld);

                    // Both copies are filled from the converted plane and exist_bind is forced to
                    // true, so every cut leaves with its plain and bind fields in agreement. The
                    // float dist is narrowed from the double.
                    var plane = new Plane()
                    {
                        dist = (float)planeW.dist,
                        normal = planeW.normal.ToVector3(),
                        exist_bind = true,
                        dist_bind = planeW.dist,
                        normal_bind = planeW.normal.ToVector3()
                    };

                    planes.Add(plane);
                }

                sectioncuts = planes;
            }
        }
    }
}

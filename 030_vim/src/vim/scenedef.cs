/*
 * Reads and writes a scene description as a Protocol Buffers message. The message holds a version
 * pair, a few single nested messages, and many repeated lists of nested messages, strings and
 * integers, under field numbers 1 to 28. Three deserializers share one field-dispatch body and
 * differ only in where they stop: at end of stream, after a varint length prefix, or after a byte
 * count the caller gives. Each one first resets the version pair and rooms index to defaults and
 * creates any null list, then appends or merges what it reads into the instance passed in.
 * Serialize writes the fields back in ascending field order, buffering each nested message so its
 * length can go in front of it. IsSupportedVersion checks a version pair read from data against
 * the two constants.
 */
#pragma warning disable CS1591, CS0612, CS3021
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
    /// <summary>
    /// Holds one whole scene; each property maps to one protobuf field number and is filled or
    /// written only through the static methods below. An instance can be parsed into more than
    /// once, because the deserializers append to lists that already exist instead of clearing them.
    /// </summary>
    public class SceneDef
    {
        /// <summary>
        /// The version pair IsSupportedVersion checks incoming data against. Serialize writes the
        /// instance's own major_version and minor_version, not these constants, so output carries
        /// whatever version the instance holds.
        /// </summary>
        public const int current_major_version = 1;
        public const int current_minor_version = 3;

        /// <summary>
        /// Accepts data only when its major version equals 1 and its minor version is at most 3.
        /// For example, (1, 2) and (1, 3) pass, (1, 4) fails because it is newer than 3, and (2, 0)
        /// fails because a different major version is rejected even when it is paired with a low
        /// minor.
        /// </summary>
        public static bool IsSupportedVersion(int major_version, int minor_version)
        {
            return current_major_version == major_version
                && current_minor_version >= minor_version;
        }

        /// <summary>
        /// Protobuf field 1, a varint. Each deserializer sets it to 1 before reading, so data that
        /// omits the field reads back as major version 1.
        /// </summary>
        public int major_version { get; set; }
        /// <summary>
        /// Protobuf field 2, a varint, preset to 0 by each deserializer. A stream without it
        /// therefore reads as minor version 0, which IsSupportedVersion accepts whenever the major
        /// version is 1.
        /// </summary>
        public int minor_version { get; set; }

        /// <summary>
        /// Field 3, a single nested message. It stays null when absent from the stream. If it
        /// appears more than once, later copies are merged into the first object rather than
        /// replacing it.
        /// </summary>
        public EnvironmentDef environment { get; set; }

        /// <summary>
        /// Fields 4 and 5 share the TreeDef type but are separate slots, told apart only by key
        /// byte (34 versus 42); each follows the same null-or-merge rule as environment.
        /// </summary>
        public TreeDef tree_objects { get; set; }
        public TreeDef tree_colliders { get; set; }
        /// <summary>
        /// Field 6. This and the other list properties are repeated fields: each occurrence in the
        /// stream adds one element in stream order, and Serialize writes one keyed, length-prefixed
        /// entry per element.
        /// </summary>
        public List<BlobDef> blobs { get; set; }
        /// <summary>
        /// Field 7. It is read and written independently of objectsCollider44 (field 26) and
        /// objectsColliderExt (field 27); nothing here keeps the three in step.
        /// </summary>
        public List<ObjectColliderDef> objectsCollider { get; set; }
        /// <summary>
        /// Fields 8 through 13 run down this property and the next five in order. Each is a
        /// repeated nested message whose key fits in a single byte.
        /// </summary>
        public List<ObjectDescripDef> objectsDescrip { get; set; }
        public List<ColliderDef> colliders { get; set; }
        public List<ObjectDef> objects { get; set; }
        public List<MeshDef> meshes { get; set; }
        public List<MaterialDef> materials { get; set; }
        public List<TextureDef> textures { get; set; }
        /// <summary>
        /// Field 14. It holds the same TextureDef type as textures and textures_dxt; only the field
        /// number tells a light map apart from an ordinary texture in the stream.
        /// </summary>
        public List<TextureDef> lightMaps { get; set; }
        /// <summary>
        /// Field 15, the last field whose key fits in one byte: 15 shifted left by 3, plus wire
        /// type 2, gives 122.
        /// </summary>
        public List<TextureDef> textures_dxt { get; set; }
        /// <summary>
        /// Field 16, the first field whose key needs two bytes, so it is read through the general
        /// key path rather than the single-byte switch.
        /// </summary>
        public List<TextureDef> textures_pvrtc { get; set; }
        /// <summary>
        /// Field 17, repeated strings stored as length-prefixed UTF-8 bytes.
        /// </summary>
        public List<string> semanticTypes { get; set; }

        public List<LevelDef> levels { get; set; }

        /// <summary>
        /// Field 19, a single nested message under the same null-or-merge rule as environment.
        /// </summary>
        public SProjectLocation project_location { get; set; }

        public List<GridDef> grids { get; set; }

        /// <summary>
        /// Field 21, repeated varints. Each element is written with its own key rather than packed
        /// into one length-delimited block, and the reader takes only entries whose key has varint
        /// wire type.
        /// </summary>
        public List<int> semanticDisciplines { get; set; }

        /// <summary>
        /// Field 22, a single nested message, null when absent and merged when repeated.
        /// </summary>
        public StringListDef string_list { get; set; }

        public List<SortedTreeObjectsDef> sorted_tree_obects { get; set; }

        public List<DBSceneDef> db_scenes { get; set; }

        /// <summary>
        /// Field 25, a varint. The deserializers preset it to -1, so -1 is what a stream without
        /// the field yields. Serialize writes it unconditionally, including when it is -1.
        /// </summary>
        public int roomsIndexInSemanticTypes { get; set; }

        /// <summary>
        /// Field 26, a repeated nested message list kept separate from objectsCollider.
        /// </summary>
        public List<ObjectColliderDef44> objectsCollider44 { get; set; }

        /// <summary>
        /// Field 27, a single nested message, merged like environment when repeated.
        /// </summary>
        public StorageDef objectsColliderExt { get; set; }

        /// <summary>
        /// Field 28, the highest field number handled here; its key takes the two bytes 226, 1.
        /// </summary>
        public List<PhaseDef> phases { get; set; }

        /// <summary>
        /// Reads a bare message that runs to the end of the stream. Reaching end of stream is the
        /// normal stop, so any bytes after the message would be parsed as more fields.
        /// </summary>
        public static SceneDef Deserialize(Stream stream)
        {
            var instance = new SceneDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a message preceded by a varint byte count. The stream must support Position, since
        /// the end is computed from it.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SceneDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes starting at the current position. It suits callers that
        /// already know the size and have consumed any prefix themselves.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length)
        {
            var instance = new SceneDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream and reads it to its end; the stream is disposed once
        /// parsing returns or throws.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer)
        {
            var instance = new SceneDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same as the overload above, but fills the given instance. Its existing list elements are
        /// kept and new ones are appended after them.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core end-of-stream parser. It loops over keys, routes each one to a property, and
        /// returns the same instance it was given.
        /// </summary>
        public static SceneDef Deserialize(Stream stream, SceneDef instance)
        {

            // The version defaults are reset on every call, even when merging into an existing
            // instance. A stream lacking fields 1 and 2 therefore overwrites any earlier values
            // with 1.0.
            instance.major_version = 1;

            instance.minor_version = 0;

            // Lists are created only when null, never cleared. Parsing three blobs into an
            // instance that already holds two leaves five.
            if (instance.blobs == null)

                instance.blobs = new List<BlobDef>();

            if (instance.objectsCollider == null)

                instance.objectsCollider = new List<ObjectColliderDef>();

            if (instance.objectsDescrip == null)

                instance.objectsDescrip = new List<ObjectDescripDef>();

            if (instance.colliders == null)

                instance.colliders = new List<ColliderDef>();

            if (instance.objects == null)

                instance.objects = new List<ObjectDef>();

            if (instance.meshes == null)

                instance.meshes = new List<MeshDef>();

            if (instance.materials == null)

                instance.materials = new List<MaterialDef>();

            if (instance.textures == null)

                instance.textures = new List<TextureDef>();

            if (instance.lightMaps == null)

                instance.lightMaps = new List<TextureDef>();

            if (instance.textures_dxt == null)

                instance.textures_dxt = new List<TextureDef>();

            if (instance.textures_pvrtc == null)

                instance.textures_pvrtc = new List<TextureDef>();

            if (instance.semanticTypes == null)

                instance.semanticTypes = new List<string>();

            if (instance.levels == null)

                instance.levels = new List<LevelDef>();

            if (instance.grids == null)

                instance.grids = new List<GridDef>();

            if (instance.semanticDisciplines == null)

                instance.semanticDisciplines = new List<int>();

            if (instance.sorted_tree_obects == null)

                instance.sorted_tree_obects = new List<SortedTreeObjectsDef>();

            if (instance.db_scenes == null)

                instance.db_scenes = new List<DBSceneDef>();

            // Reset to -1 on every call, like the version pair, before any field 25 in the stream
            // can overwrite it.
            instance.roomsIndexInSemanticTypes = -1;

            if (instance.objectsCollider44 == null)

                instance.objectsCollider44 = new List<ObjectColliderDef44>();

            if (instance.phases == null)

                instance.phases = new List<PhaseDef>();
            // There is no length limit here: the loop ends only when ReadByte reports end of
            // stream at a key boundary.
            while (true)
            {
                // Reads one key byte first. Keys for fields 1 to 15 fit in one byte, so the common
                // cases are matched without decoding a full varint.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // Each case value is a complete protobuf key, the field number shifted left by 3
                // plus the wire type. So 8 is field 1 as a varint, 26 is field 3 length-delimited,
                // and so on up to 122 for field 15.
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and then narrowed to int.
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // Cases 8 and 16 use break, which leaves only the inner switch. The while loop
                    // still runs again, so they behave like the continue used by the other cases.
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // For a single message, a second occurrence merges into the existing object
                    // instead of replacing it, which matches protobuf's rule for singular message
                    // fields that appear twice.
                    case 26:
                        if (instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        // The nested reader has already consumed that message's length prefix and
                        // payload, so the stream is at the next key.
                        continue;
                    case 34:
                        if (instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    case 42:
                        if (instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    case 50:
                        // A repeated message: each occurrence becomes a new element appended at
                        // the end of the list.
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        // Same element type as cases 106 and 122; only this key byte sends the
                        // texture into lightMaps.
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 122:
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    // Reached for keys of two or more bytes, whose first byte has the high bit
                    // set, and for single-byte keys whose wire type differs from the cases above.
                    // ReadKey finishes decoding from the byte already read. For example, bytes
                    // 130, 1 give 2 plus 1 times 128, which is 130: field 16, wire type 2.
                    default:
                        {
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    // Unknown field numbers are skipped according to their wire
                                    // type, so parsing resumes at the next key. So are fields 1 to
                                    // 15 arriving with an unexpected wire type, such as field 3 as
                                    // a varint (key byte 24).
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                // Field number 0 is not valid in protobuf. A zero field here means
                                // the read position is out of step with the data, and parsing
                                // stops with an IOException.
                                case 0:
                                    throw new IOException(
                                            "Invalid field id: 0, something went wrong in the stream");
                                // From field 16 on, the wire type is checked explicitly, because
                                // these keys bypass the single-byte switch that checks it by exact
                                // key value.
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    break;
                                // Each occurrence is decoded by ProtocolParser.ReadString from a
                                // length-prefixed byte run and adds one entry.
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    break;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    break;
                                // The nested if has no braces, so the else belongs to the null
                                // test; merging or creating happens only when the wire type
                                // matched.
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.project_location == null)
                                            instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                        else
                                            SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    break;
                                case 20:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    break;
                                // Each varint becomes one list element. A negative int that was
                                // written as a large unsigned number is narrowed back by the cast.
                                case 21:
                                    if (key.WireType == Wire.Varint)
                                        instance.semanticDisciplines.Add((int)ProtocolParser.ReadUInt64(stream));
                                    
                                    break;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.string_list == null)
                                            instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                        else
                                            StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    break;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    break;
                                // Serialize stores -1 as the 64-bit all-ones varint. Narrowing
                                // that to int gives -1 again in an unchecked context, so the
                                // default survives a round trip.
                                case 25:
                                    if (key.WireType == Wire.Varint)
                                        instance.roomsIndexInSemanticTypes = (int)ProtocolParser.ReadUInt64(stream);
                                    
                                    break;
                                case 26:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    break;
                                case 27:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.objectsColliderExt == null)
                                            instance.objectsColliderExt = StorageDef.DeserializeLengthDelimited(stream);
                                        else
                                            StorageDef.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    break;
                                case 28:
                                    // The last known field; anything numbered above 28 falls to
                                    // the default branch and is skipped.
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    break;
                            }

                            // Returns to the loop head to read the next key.
                            continue;
                        }
                }
            }
            // Reached only after end of stream, through the break at the top of the loop.
            return instance;
        }

        /// <summary>
        /// Uses the same defaults and field routing as Deserialize(Stream, SceneDef). Only the
        /// stopping rule differs: the byte count comes from a varint prefix read after the defaults
        /// are set.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream, SceneDef instance)
        {

            instance.major_version = 1;

            instance.minor_version = 0;

            if (instance.blobs == null)

                instance.blobs = new List<BlobDef>();

            if (instance.objectsCollider == null)

                instance.objectsCollider = new List<ObjectColliderDef>();

            if (instance.objectsDescrip == null)

                instance.objectsDescrip = new List<ObjectDescripDef>();

            if (instance.colliders == null)

                instance.colliders = new List<ColliderDef>();

            if (instance.objects == null)

                instance.objects = new List<ObjectDef>();

            if (instance.meshes == null)

                instance.meshes = new List<MeshDef>();

            if (instance.materials == null)

                instance.materials = new List<MaterialDef>();

            if (instance.textures == null)

                instance.textures = new List<TextureDef>();

            if (instance.lightMaps == null)

                instance.lightMaps = new List<TextureDef>();

            if (instance.textures_dxt == null)

                instance.textures_dxt = new List<TextureDef>();

            if (instance.textures_pvrtc == null)

                instance.textures_pvrtc = new List<TextureDef>();

            if (instance.semanticTypes == null)

                instance.semanticTypes = new List<string>();

            if (instance.levels == null)

                instance.levels = new List<LevelDef>();

            if (instance.grids == null)

                instance.grids = new List<GridDef>();

            if (instance.semanticDisciplines == null)

                instance.semanticDisciplines = new List<int>();

            if (instance.sorted_tree_obects == null)

                instance.sorted_tree_obects = new List<SortedTreeObjectsDef>();

            if (instance.db_scenes == null)

                instance.db_scenes = new List<DBSceneDef>();

            instance.roomsIndexInSemanticTypes = -1;

            if (instance.objectsCollider44 == null)

                instance.objectsCollider44 = new List<ObjectColliderDef44>();

            if (instance.phases == null)

                instance.phases = new List<PhaseDef>();
            // Reads the varint length prefix, then turns it into an absolute end position in the
            // stream.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Example: if Position is 5 after the prefix and the length is 40, the end is 45, and
            // parsing stops when Position reaches exactly 45.
            limit = limit + stream.Position;
            while (true)
            {
                // Checked before each key. Below the limit parsing goes on, exactly at the limit
                // the message ends, and beyond it an exception is thrown. Overshooting happens
                // when a field's payload runs across the declared end.
                if (stream.Position < limit)
                {
                }
                else if (stream.Position == limit)
                {
                    break;
                }
                else
                {
                    throw new InvalidOperationException("Read past max limit");
                }

                // Unlike the bare parser, running out of bytes before the limit is an error,
                // because the prefix promised more data.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                // From here the dispatch is the same as in the bare parser. A change to field
                // handling has to be made in all three parser bodies to keep them consistent.
                switch (keyByte)
                {
                    case 8:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        if (instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                    case 34:
                        if (instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    case 42:
                        if (instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    case 50:
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 122:
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        {
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new IOException(
                                            "Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    break;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.project_location == null)
                                            instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                        else
                                            SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    break;
                                case 20:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 21:
                                    if (key.WireType == Wire.Varint)
                                        instance.semanticDisciplines.Add((int)ProtocolParser.ReadUInt64(stream));
                                    
                                    break;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.string_list == null)
                                            instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                        else
                                            StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    break;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 25:
                                    if (key.WireType == Wire.Varint)
                                        instance.roomsIndexInSemanticTypes = (int)ProtocolParser.ReadUInt64(stream);
                                    
                                    break;
                                case 26:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    break;
                                case 27:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.objectsColliderExt == null)
                                            instance.objectsColliderExt = StorageDef.DeserializeLengthDelimited(stream);
                                        else
                                            StorageDef.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    break;
                                case 28:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    break;
                            }

                            continue;
                        }
                }

            }
            // Reached only at the exact limit, leaving the stream positioned just after this
            // message.
            return instance;
        }

        /// <summary>
        /// Parses a message of known length with no prefix in the stream. The limit is the current
        /// position plus length, and the defaults are reset exactly as in the other parsers.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length, SceneDef instance)
        {

            instance.major_version = 1;

            instance.minor_version = 0;

            if (instance.blobs == null)

                instance.blobs = new List<BlobDef>();

            if (instance.objectsCollider == null)

                instance.objectsCollider = new List<ObjectColliderDef>();

            if (instance.objectsDescrip == null)

                instance.objectsDescrip = new List<ObjectDescripDef>();

            if (instance.colliders == null)

                instance.colliders = new List<ColliderDef>();

            if (instance.objects == null)

                instance.objects = new List<ObjectDef>();

            if (instance.meshes == null)

                instance.meshes = new List<MeshDef>();

            if (instance.materials == null)

                instance.materials = new List<MaterialDef>();

            if (instance.textures == null)

                instance.textures = new List<TextureDef>();

            if (instance.lightMaps == null)

                instance.lightMaps = new List<TextureDef>();

            if (instance.textures_dxt == null)

                instance.textures_dxt = new List<TextureDef>();

            if (instance.textures_pvrtc == null)

                instance.textures_pvrtc = new List<TextureDef>();

            if (instance.semanticTypes == null)

                instance.semanticTypes = new List<string>();

            if (instance.levels == null)

                instance.levels = new List<LevelDef>();

            if (instance.grids == null)

                instance.grids = new List<GridDef>();

            if (instance.semanticDisciplines == null)

                instance.semanticDisciplines = new List<int>();

            if (instance.sorted_tree_obects == null)

                instance.sorted_tree_obects = new List<SortedTreeObjectsDef>();

            if (instance.db_scenes == null)

                instance.db_scenes = new List<DBSceneDef>();

            instance.roomsIndexInSemanticTypes = -1;

            if (instance.objectsCollider44 == null)

                instance.objectsCollider44 = new List<ObjectColliderDef44>();

            if (instance.phases == null)

                instance.phases = new List<PhaseDef>();
            // For example, Position 12 and length 100 give an end at 112. A length of 0 ends the
            // loop at once, leaving every field at its default.
            var limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                }
                else if (stream.Position == limit)
                {
                    break;
                }
                else
                {
                    throw new InvalidOperationException("Read past max limit");
                }

                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    // End of stream before the limit means the data is shorter than the caller
                    // said.
                    throw new EndOfStreamException();
                }
                // Same dispatch as the other two parsers, key for key.
                switch (keyByte)
                {
                    case 8:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        if (instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                    case 34:
                        if (instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    case 42:
                        if (instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    case 50:
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 122:
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        {
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new IOException(
                                            "Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    break;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.project_location == null)
                                            instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                        else
                                            SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    break;
                                case 20:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 21:
                                    if (key.WireType == Wire.Varint)
                                        instance.semanticDisciplines.Add((int)ProtocolParser.ReadUInt64(stream));
                                    
                                    break;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.string_list == null)
                                            instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                        else
                                            StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    break;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    break;
                                case 25:
                                    if (key.WireType == Wire.Varint)
                                        instance.roomsIndexInSemanticTypes = (int)ProtocolParser.ReadUInt64(stream);
                                    
                                    break;
                                case 26:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    break;
                                case 27:
                                    if (key.WireType == Wire.LengthDelimited)
                                        if (instance.objectsColliderExt == null)
                                            instance.objectsColliderExt = StorageDef.DeserializeLengthDelimited(stream);
                                        else
                                            StorageDef.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    break;
                                case 28:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    break;
                            }

                            continue;
                        }
                }

            }
            // The stream is left at exactly the computed limit.
            return instance;
        }




        /// <summary>
        /// Writes the fields in ascending number, each with its key, and writes no length for the
        /// whole message. Callers that want a prefixed message have to add the prefix themselves.
        /// </summary>
        public static void Serialize(Stream stream, SceneDef instance)
        {

            // Fields 1 and 2 are written even when zero, unlike the null-guarded fields, so the
            // version pair is always present in the output.
            stream.WriteByte(8);

            // A negative version would be cast to a huge unsigned value and take ten bytes as a
            // varint.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            stream.WriteByte(16);

            ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            {
                // Each single nested message is skipped when null, so reading the output back
                // leaves that property null as well.
                var subStream = instance.environment;
                if (subStream != null)
                {
                    stream.WriteByte(26);
                    // The nested message is serialized into a scratch stream first, because its
                    // byte length has to be written before it.
                    using (var msSubStream = new MemoryStream())
                    {

                        EnvironmentDef.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        // The length goes out as a varint, followed by the payload.
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the scratch stream's internal array, which can be
                        // longer than the content, so only length bytes are copied.
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            {
                var subStream = instance.tree_objects;
                if (subStream != null)
                {
                    stream.WriteByte(34);
                    using (var msSubStream = new MemoryStream())
                    {

                        TreeDef.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            {
                var subStream = instance.tree_colliders;
                if (subStream != null)
                {
                    stream.WriteByte(42);
                    using (var msSubStream = new MemoryStream())
                    {

                        TreeDef.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // A null list and an empty list both write nothing, and either one reads back as an
            // empty list.
            if (instance.blobs != null)
            {
                foreach (var item in instance.blobs)
                {
                    stream.WriteByte(50);
                    using (var msSubStream = new MemoryStream())
                    {

                        BlobDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.objectsCollider != null)
            {
                foreach (var item in instance.objectsCollider)
                {
                    stream.WriteByte(58);
                    using (var msSubStream = new MemoryStream())
                    {

                        ObjectColliderDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.objectsDescrip != null)
            {
                foreach (var item in instance.objectsDescrip)
                {
                    stream.WriteByte(66);
                    using (var msSubStream = new MemoryStream())
                    {

                        ObjectDescripDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.colliders != null)
            {
                foreach (var item in instance.colliders)
                {
                    stream.WriteByte(74);
                    using (var msSubStream = new MemoryStream())
                    {

                        ColliderDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.objects != null)
            {
                foreach (var item in instance.objects)
                {
                    stream.WriteByte(82);
                    using (var msSubStream = new MemoryStream())
                    {

                        ObjectDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.meshes != null)
            {
                foreach (var item in instance.meshes)
                {
                    stream.WriteByte(90);
                    using (var msSubStream = new MemoryStream())
                    {

                        MeshDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.materials != null)
            {
                foreach (var item in instance.materials)
                {
                    stream.WriteByte(98);
                    using (var msSubStream = new MemoryStream())
                    {

                        MaterialDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.textures != null)
            {
                foreach (var item in instance.textures)
                {
                    stream.WriteByte(106);
                    using (var msSubStream = new MemoryStream())
                    {

                        TextureDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.lightMaps != null)
            {
                foreach (var item in instance.lightMaps)
                {
                    // Same TextureDef writer as textures and textures_dxt. Key byte 114 is what
                    // routes these entries back into lightMaps when read.
                    stream.WriteByte(114);
                    using (var msSubStream = new MemoryStream())
                    {

                        TextureDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.textures_dxt != null)
            {
                foreach (var item in instance.textures_dxt)
                {
                    stream.WriteByte(122);
                    using (var msSubStream = new MemoryStream())
                    {

                        TextureDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.textures_pvrtc != null)
            {
                foreach (var item in instance.textures_pvrtc)
                {
                    // The key for field 16, wire type 2, is 16 × 8 + 2 = 130, which needs a
                    // two-byte varint. The low seven bits (2) plus the continuation bit give 130,
                    // and the remaining 130 >> 7 = 1 is the second byte.
                    stream.Write(new byte[2] { 130, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        TextureDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.semanticTypes != null)
            {
                foreach (var item in instance.semanticTypes)
                {
                    // Key 138, 1 decodes to 138: field 17, wire type 2.
                    stream.Write(new byte[2] { 138, 1 }, 0, 2);
                    // Each string is encoded as UTF-8, and WriteBytes puts its byte count in
                    // front. That matches the length-prefixed form ReadString expects.
                    var strBuf = Encoding.UTF8.GetBytes(item);
                    ProtocolParser.WriteBytes(stream, strBuf);

                }
            }
            if (instance.levels != null)
            {
                foreach (var item in instance.levels)
                {
                    // Key 146, 1 is field 18, wire type 2.
                    stream.Write(new byte[2] { 146, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        LevelDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            {
                var subStream = instance.project_location;
                if (subStream != null)
                {
                    // Key 154, 1 is field 19; it is written only when project_location is set.
                    stream.Write(new byte[2] { 154, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        SProjectLocation.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.grids != null)
            {
                foreach (var item in instance.grids)
                {
                    // Key 162, 1 is field 20.
                    stream.Write(new byte[2] { 162, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        GridDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            // Field 21 is written unpacked: each element gets its own key followed by its value,
            // matching the reader's varint-only check.
            if (instance.semanticDisciplines != null)
            {
                foreach (var item in instance.semanticDisciplines)
                {
                    // Key 168, 1 decodes to 168: field 21, wire type 0 (varint).
                    stream.Write(new byte[2] { 168, 1 }, 0, 2);

                    // A negative element becomes a ten-byte varint, and the reader's int cast
                    // restores it.
                    ProtocolParser.WriteUInt64(stream, (ulong)item);
                }
            }
            {
                var subStream = instance.string_list;
                if (subStream != null)
                {
                    // Key 178, 1 is field 22.
                    stream.Write(new byte[2] { 178, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        StringListDef.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.sorted_tree_obects != null)
            {
                foreach (var item in instance.sorted_tree_obects)
                {
                    // Key 186, 1 is field 23.
                    stream.Write(new byte[2] { 186, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        SortedTreeObjectsDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            if (instance.db_scenes != null)
            {
                foreach (var item in instance.db_scenes)
                {
                    // Key 194, 1 is field 24.
                    stream.Write(new byte[2] { 194, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        DBSceneDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            // Field 25 has no null or default check and is written on every call. Even the -1
            // default appears in the output, as key 200, 1 (field 25, varint).
            stream.Write(new byte[2] { 200, 1 }, 0, 2);

            // Casting -1 to ulong gives all 64 bits set, which takes ten bytes as a varint.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.roomsIndexInSemanticTypes);
            if (instance.objectsCollider44 != null)
            {
                foreach (var item in instance.objectsCollider44)
                {
                    // Key 210, 1 is field 26.
                    stream.Write(new byte[2] { 210, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        ObjectColliderDef44.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
            {
                var subStream = instance.objectsColliderExt;
                if (subStream != null)
                {
                    // Key 218, 1 is field 27; it is skipped when objectsColliderExt is null.
                    stream.Write(new byte[2] { 218, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        StorageDef.Serialize(msSubStream, subStream);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.phases != null)
            {
                foreach (var item in instance.phases)
                {
                    // Key 226, 1 is field 28, the last field written.
                    stream.Write(new byte[2] { 226, 1 }, 0, 2);
                    using (var msSubStream = new MemoryStream())
                    {

                        PhaseDef.Serialize(msSubStream, item);
                        var length = (uint)msSubStream.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msSubStream.GetBuffer(), 0, (int)length);
                    }

                }
            }
        }


        /// <summary>
        /// Serializes into a growable MemoryStream and returns its content as a new array. The
        /// bytes carry no outer length prefix, so Deserialize(byte[]) reads them back directly.
        /// </summary>
        public static byte[] SerializeToBytes(SceneDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies only the bytes written, unlike the GetBuffer calls above, which
                // need an explicit length.
                return ms.ToArray();
            }
        }





    }

}
#pragma warning restore CS1591, CS0612, CS3021

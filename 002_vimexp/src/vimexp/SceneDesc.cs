// New in the build: written from its callers (SceneDescriptor, Utils.writeProjectSettings, SceneDef in
// co.dto.cs and the exporters' SceneDesc classes), in the style of MeshDesc.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace vimexp
{
    /// <summary>
    /// Scene header: id, units, camera, sun date and time, site location. Fields 1, 3, 4, 5 and 13
    /// are length-delimited; the others are varints.
    /// </summary>
    public class SceneDesc
    {
        /// <summary>
        /// A field rather than a property, so it can be passed by ref to
        /// Guid.DeserializeLengthDelimited, which fills it in place.
        /// </summary>
        public Guid id;

        public Units units { get; set; }

        /// <summary>
        /// The camera vectors are fields for the same reason as id: the Vector3 reader fills them
        /// by ref.
        /// </summary>
        public Vector3 cam_pos;

        public Vector3 cam_dir;

        public Vector3 cam_up;

        public int year { get; set; }

        public int month { get; set; }

        public int day { get; set; }

        public int hour { get; set; }

        public int minutes { get; set; }

        public int obsolete_rotation { get; set; }

        public int obsolete_latitude { get; set; }

        public ProjectLocation location { get; set; }

        public bool fixFarScene { get; set; }

        public static SceneDesc DeserializeLengthDelimited(Stream stream)
        {
            var result = new SceneDesc();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        /// <summary>
        /// Nothing is reset first. Each member keeps its prior value until its key appears, and a
        /// repeated key overwrites it. The exception is location, which is read into the existing
        /// object rather than replaced.
        /// </summary>
        public static SceneDesc DeserializeLengthDelimited(Stream stream, SceneDesc instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // For example, a prefix of 100 read at position 10 leaves the position at 11, so the
            // message ends at 111.
            limit += stream.Position;
            while (true)
            {
                if (stream.Position > limit)
                    throw new InvalidOperationException("Read past max limit");
                if (stream.Position == limit)
                    break;
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Key bytes follow protobuf's (field << 3) | wire type: 10 is field 1 with type 2,
                // length-delimited, and 16 is field 2 with type 0, a varint. Every matched case
                // ends in continue, so only unmatched bytes reach the skip below.
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        continue;
                    case 16:
                        // Negative values round-trip: Serialize widens the int to a 64-bit varint,
                        // and this cast truncates it back to the same int.
                        instance.units = (Units)(int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
                        continue;
                    case 34:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
                        continue;
                    case 42:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
                        continue;
                    case 48:
                        instance.year = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.month = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.day = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.hour = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 88:
                        instance.obsolete_rotation = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.obsolete_latitude = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        if (instance.location == null)
                            instance.location = ProjectLocation.DeserializeLengthDelimited(stream);
                        else
                            ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
                        continue;
                    case 112:
                        instance.fixFarScene = ProtocolParser.ReadBool(stream);
                        continue;
                }
                // Reached only for key bytes that no case took.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0u)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in field-number order, all of them except location when it is null.
        /// </summary>
        public static void Serialize(Stream stream, SceneDesc instance)
        {
            stream.WriteByte(10);
            WriteMessage(stream, ms => Guid.Serialize(ms, instance.id));
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.units);
            stream.WriteByte(26);
            WriteMessage(stream, ms => Vector3.Serialize(ms, instance.cam_pos));
            stream.WriteByte(34);
            WriteMessage(stream, ms => Vector3.Serialize(ms, instance.cam_dir));
            stream.WriteByte(42);
            WriteMessage(stream, ms => Vector3.Serialize(ms, instance.cam_up));
            stream.WriteByte(48);
            // A negative int becomes a ten-byte varint through the ulong cast, and it reads back
            // correctly after the int truncation in the reader.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.year);
            stream.WriteByte(56);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
            stream.WriteByte(64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
            stream.WriteByte(72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
            stream.WriteByte(80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
            stream.WriteByte(88);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obsolete_rotation);
            stream.WriteByte(96);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obsolete_latitude);
            // Omitted when null, so a reader deserialising into an existing instance keeps
            // whatever location that instance already had.
            if (instance.location != null)
            {
                stream.WriteByte(106);
                WriteMessage(stream, ms => ProjectLocation.Serialize(ms, instance.location));
            }
            stream.WriteByte(112);
            ProtocolParser.WriteBool(stream, instance.fixFarScene);
        }

        // A nested message goes to a scratch buffer first, because its length prefix comes before it.
        static void WriteMessage(Stream stream, Action<MemoryStream> write)
        {
            // GetBuffer returns the underlying array without copying it. That array can be longer
            // than the data, so only the first length bytes are written.
            using (var buffer = new MemoryStream())
            {
                write(buffer);
                uint length = (uint)buffer.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }
    }
}

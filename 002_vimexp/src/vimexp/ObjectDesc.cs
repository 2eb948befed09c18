/*
 * Reads and writes an object description in the protocol buffer wire format: its own id, its mesh
 * id, an ObjectType category and a repeated list of child ids. Public readers run PrepareForRead,
 * then either read until the stream ends or compute an absolute end offset for ReadToLimit. Each
 * key byte goes to ReadField, and anything it does not match goes to SkipUnknownField, which reads
 * the rest of the key and skips the value. Serialize writes fields 1 to 4 in order, buffering each
 * Guid so its length prefix can be written ahead of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class ObjectDesc
    {
        /// <summary>
        /// Members are numbered by position, from TOPOGRAPHY 0 to LIGHTS 16. The aliases reuse
        /// those numbers, and RoomFacet is 17, one past LIGHTS, so it has no other name. Only the
        /// number is stored, so an alias and its target cannot be told apart after a round trip.
        /// </summary>
        public enum ObjectType
        {
            /// Terrain+other undefined objects.These should probably be mesh and not component_id though so may not
            /// be needed
            TOPOGRAPHY,

            /// Walls in this case mean all walls(window, curtain, venting, etc)
            WALLS,

            /// Floors and subcomponents
            FLOORS,

            /// All ceilings
            CEILINGS,

            /// Roof items
            ROOFS,

            /// Landscaping
            PADS,

            /// Vertical transitions
            STAIRS,

            /// (Structural) colmns
            COLUMNS,

            // Railings
            RAILINGS,

            /// All doors
            DOORS,

            /// All windows
            eWINDOWS,

            FURNITURE,

            /// Actual plants
            PLANTING,

            /// People, cars, vehicles, etc
            ENTOURAGE,

            /// Placeholder used to parse out all sorts of lights
            ACCESSORIES,

            /// Generic object that is undefined
            ANOTHER,

            LIGHTS,

            // the Revit plug-in's names (a site is a pad, an unknown object ANOTHER) and its room facets
            Terrain = TOPOGRAPHY, Wall = WALLS, Floor = FLOORS, Ceiling = CEILINGS, Roof = ROOFS, Site = PADS,
            Stairs = STAIRS, Column = COLUMNS, Railing = RAILINGS, Door = DOORS, Window = eWINDOWS,
            Furniture = FURNITURE, Planting = PLANTING, Entourage = ENTOURAGE, Accessory = ACCESSORIES,
            Unknown = ANOTHER, UnknownRvtObject = ANOTHER, RoomFacet = LIGHTS + 1
        };

        public Guid id;

        /// <summary>
        /// Field 3 on the wire, and TOPOGRAPHY when the record lacks it.
        /// </summary>
        public ObjectType object_type { get; set; }

        // Mesh id
        public Guid mesh_id;

        // child ids
        public List<Guid> components;

        public static ObjectDesc Deserialize(Stream stream)
        {
            var result = new ObjectDesc();
            Deserialize(stream, result);
            return result;
        }

        public static ObjectDesc DeserializeLengthDelimited(Stream stream)
        {
            var result = new ObjectDesc();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        public static ObjectDesc DeserializeLength(Stream stream, int length)
        {
            var result = new ObjectDesc();
            DeserializeLength(stream, length, result);
            return result;
        }

        public static ObjectDesc Deserialize(byte[] buffer)
        {
            var result = new ObjectDesc();
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, result);
            }
            return result;
        }

        public static ObjectDesc Deserialize(byte[] buffer, ObjectDesc instance)
        {
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads to the end of the stream. In an existing instance, id and mesh_id keep their
        /// earlier values when absent, and components keeps its entries with new ones appended.
        /// </summary>
        public static ObjectDesc Deserialize(Stream stream, ObjectDesc instance)
        {
            PrepareForRead(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        public static ObjectDesc DeserializeLengthDelimited(Stream stream, ObjectDesc instance)
        {
            PrepareForRead(instance);
            // The end offset is the varint byte count plus the position after the prefix. For
            // example, a count of 40 read ending at Position 2 gives 42.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadToLimit(stream, limit, instance);
        }

        public static ObjectDesc DeserializeLength(Stream stream, int length, ObjectDesc instance)
        {
            PrepareForRead(instance);
            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, instance);
        }

        /// <summary>
        /// Sets object_type to 0 before each read and creates the list only when it is null, so
        /// ReadField can Add to it.
        /// </summary>
        private static void PrepareForRead(ObjectDesc instance)
        {
            instance.object_type = ObjectType.TOPOGRAPHY;
            if (instance.components == null)
                instance.components = new List<Guid>();
        }

        /// <summary>
        /// Stops exactly at limit; overshooting throws InvalidOperationException, and a stream that
        /// ends early throws EndOfStreamException.
        /// </summary>
        private static ObjectDesc ReadToLimit(Stream stream, long limit, ObjectDesc instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        /// <summary>
        /// Keys are (field &lt;&lt; 3) | wire type: 10, 18 and 34 are fields 1, 2 and 4
        /// length-delimited, and 24 is field 3 as a varint, since (3 &lt;&lt; 3) | 0 = 24.
        /// </summary>
        private static bool ReadField(Stream stream, int keyByte, ObjectDesc instance)
        {
            switch (keyByte)
            {
                case 10:
                    Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    return true;
                case 18:
                    Guid.DeserializeLengthDelimited(stream, ref instance.mesh_id);
                    return true;
                case 24:
                    // Any number is accepted. For example, 17 becomes RoomFacet, and 40 becomes an
                    // ObjectType with no name.
                    instance.object_type = (ObjectType)(int)ProtocolParser.ReadUInt64(stream);
                    return true;
                case 34:
                    // Each field 4 adds one child id, so the list keeps stream order and
                    // duplicates.
                    instance.components.Add(Guid.DeserializeLengthDelimited(stream));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Field number 0 cannot occur in valid protocol buffer data, so it throws IOException
        /// rather than being skipped.
        /// </summary>
        private static void SkipUnknownField(Stream stream, int keyByte)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0u)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        /// <summary>
        /// Always writes id, mesh_id and object_type, so a default instance still yields all three.
        /// A null components list writes nothing and reads back as an empty list.
        /// </summary>
        public static void Serialize(Stream stream, ObjectDesc instance)
        {
            stream.WriteByte(10);
            using (var idBuffer = new MemoryStream())
            {
                Guid.Serialize(idBuffer, instance.id);
                uint idLength = (uint)idBuffer.Length;
                ProtocolParser.WriteUInt32(stream, idLength);
                stream.Write(idBuffer.GetBuffer(), 0, (int)idLength);
            }
            stream.WriteByte(18);
            // Uses the same pattern as the id: the length prefix must come first, and only
            // meshLength bytes of GetBuffer's array are data.
            using (var meshBuffer = new MemoryStream())
            {
                Guid.Serialize(meshBuffer, instance.mesh_id);
                uint meshLength = (uint)meshBuffer.Length;
                ProtocolParser.WriteUInt32(stream, meshLength);
                stream.Write(meshBuffer.GetBuffer(), 0, (int)meshLength);
            }
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.object_type);
            if (instance.components != null)
            {
                foreach (Guid component in instance.components)
                {
                    stream.WriteByte(34);
                    using (var componentBuffer = new MemoryStream())
                    {
                        Guid.Serialize(componentBuffer, component);
                        uint componentLength = (uint)componentBuffer.Length;
                        ProtocolParser.WriteUInt32(stream, componentLength);
                        stream.Write(componentBuffer.GetBuffer(), 0, (int)componentLength);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray copies exactly the written bytes, whereas GetBuffer could include unused
        /// capacity.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectDesc instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }
    }
}

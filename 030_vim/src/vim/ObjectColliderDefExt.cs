/*
 * A struct holding two 64-bit indices, a string and a repeated list of BakedMeshInfo sub-messages,
 * converted to and from the protocol buffer wire format. Because it is a value type, the readers
 * take the instance by ref so their writes reach the caller, and the overloads that return it hand
 * back a copy sharing the same List. Each reader resets both indices to -1, creates the list only
 * when it is null, and then appends one element for each field-4 entry. Serialize always writes
 * the indices, and writes the string and list entries only when they are present.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct ObjectColliderDefExt
    {
        public long obj_descriptor_index64 { get; set; }
        public long parent_group_index64 { get; set; }
        public string authoring_tool_id { get; set; }
        /// <summary>
        /// List is a reference type, so every copy of this struct shares one list, and an addition
        /// made through one copy shows in all of them.
        /// </summary>
        public List<BakedMeshInfo> baked_mesh_info { get; set; }
        
        public static ObjectColliderDefExt Deserialize(Stream stream)
        {
            ObjectColliderDefExt instance = new ObjectColliderDefExt();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static ObjectColliderDefExt DeserializeLengthDelimited(Stream stream)
        {
            ObjectColliderDefExt instance = new ObjectColliderDefExt();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static ObjectColliderDefExt DeserializeLength(Stream stream, int length)
        {
            ObjectColliderDefExt instance = new ObjectColliderDefExt();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        public static ObjectColliderDefExt Deserialize(byte[] buffer)
        {
            var instance = new ObjectColliderDefExt();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Deserializes into the caller's instance. An existing list is appended to, not cleared,
        /// so reusing an instance collects entries from both buffers.
        /// </summary>
        public static ObjectColliderDefExt Deserialize(byte[] buffer, ref ObjectColliderDefExt instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static ObjectColliderDefExt Deserialize(Stream stream, ref ObjectColliderDefExt instance)
        {
            // Defaults set before reading make missing indices read as -1; authoring_tool_id is
            // not reset and keeps any earlier value.
            instance.obj_descriptor_index64 = -1L;
            instance.parent_group_index64 = -1L;
            // The list is created here because each field-4 entry adds to it; a list that already
            // exists is kept along with its entries.
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // A negative long was written as its two's-complement ulong, ten varint
                        // bytes for -1. This cast restores it, so 0xFFFFFFFFFFFFFFFF reads back as
                        // -1.
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        // Field 4 (key 34, length-delimited) repeats. Each occurrence is a
                        // separate prefixed sub-message that adds one element, in stream order.
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        // Other keys are decoded and skipped, and field number 0 is rejected as
                        // corrupt data.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ObjectColliderDefExt DeserializeLengthDelimited(Stream stream, ref ObjectColliderDefExt instance)
        {
            instance.obj_descriptor_index64 = -1L;
            instance.parent_group_index64 = -1L;
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            // The end offset is the prefix value plus the Position after the prefix. Example: a
            // prefix of 12 read as one byte at offset 50 puts the end at 63.
            long position = ProtocolParser.ReadUInt32(stream);
            position += stream.Position;
            while (stream.Position < position)
            {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // A sub-message or string that crossed the end offset leaves Position past it, and
            // that case is rejected.
            if (stream.Position != position)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static ObjectColliderDefExt DeserializeLength(Stream stream, int length, ref ObjectColliderDefExt instance)
        {
            instance.obj_descriptor_index64 = -1L;
            instance.parent_group_index64 = -1L;
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            // A length from the caller takes the place of the prefix; the defaults and list
            // creation above still run when the length is 0.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
      
        public static void Serialize(Stream stream, ObjectColliderDefExt instance)
        {
            ProtocolParser.WriteUInt64(stream, 8);
            // Both indices are always written, -1 included, so the default survives a round trip.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obj_descriptor_index64);
            ProtocolParser.WriteUInt64(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_group_index64);
            // A null string is left out and reads back as null on a fresh instance.
            if (instance.authoring_tool_id != null)
            {
                ProtocolParser.WriteUInt64(stream, 26);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id));
            }
            // Each element becomes its own key-34 entry with a length prefix, which is the form
            // the readers' repeated-field case expects. A null list and an empty list both write
            // nothing and both read back as an empty list.
            if (instance.baked_mesh_info != null)
            {
                foreach (BakedMeshInfo ei in instance.baked_mesh_info)
                {
                    ProtocolParser.WriteUInt64(stream, 34);
                    using (var msei = new MemoryStream())
                    {
                        BakedMeshInfo.Serialize(msei, ei);
                        uint eiLength = (uint)msei.Length;
                        ProtocolParser.WriteUInt32(stream, eiLength);
                        // Only eiLength bytes of the internal buffer are valid, because GetBuffer
                        // can return extra capacity.
                        stream.Write(msei.GetBuffer(), 0, (int)eiLength);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the bare message bytes with no outer prefix, ready for Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDefExt instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

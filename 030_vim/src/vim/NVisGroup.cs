/*
 * Reads and writes a tree of groups in the protocol buffers wire format, using ProtocolParser for
 * varints and keys. Each group holds an index, a flags value, a type and nested child groups,
 * encoded as fields 1 to 4. The three stream readers share one field loop and differ only in where
 * they stop: at end of stream, at a varint length prefix, or at a length the caller gives. The
 * factory overloads create an instance or wrap a byte array in a MemoryStream before calling those
 * readers. Serialize writes the same layout, recursing into each child.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Each key byte below is the field number times eight plus the wire type, e.g. field 3
    /// length-delimited gives 3*8+2 = 26.
    /// </summary>
    public class NVisGroup
    {
        /// <summary>
        /// Field 1, varint, key byte 8; Serialize writes it even when zero.
        /// </summary>
        public int index
        {
            get;
            set;
        }

        /// <summary>
        /// Field 2, varint, key byte 16; the readers preset it to Invisible, so input without this
        /// field comes back Invisible.
        /// </summary>
        public VisGroup.Flags flags
        {
            get;
            set;
        }

        /// <summary>
        /// Field 3, repeated nested message, key byte 26; the readers keep an existing list, so
        /// refilling an instance appends children.
        /// </summary>
        public List<NVisGroup> childs
        {
            get;
            set;
        }

        /// <summary>
        /// Field 4, varint, key byte 32; preset to None when absent from the input.
        /// </summary>
        public VisGroup.GroupType type
        {
            get;
            set;
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this one message and nothing after
        /// it.
        /// </summary>
        public static NVisGroup Deserialize(Stream stream)
        {
            NVisGroup instance = new NVisGroup();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the body, the form Serialize uses for each child.
        /// </summary>
        public static NVisGroup DeserializeLengthDelimited(Stream stream)
        {
            NVisGroup instance = new NVisGroup();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static NVisGroup DeserializeLength(Stream stream, int length)
        {
            NVisGroup instance = new NVisGroup();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static NVisGroup Deserialize(byte[] buffer)
        {
            NVisGroup instance = new NVisGroup();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills a caller's instance: index keeps its old value if field 1 is absent, and children
        /// are appended.
        /// </summary>
        public static NVisGroup Deserialize(byte[] buffer, NVisGroup instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static NVisGroup Deserialize(Stream stream, NVisGroup instance)
        {
            // Defaults are set before the loop so any field in the input overrides them; index is
            // not reset.
            instance.flags = VisGroup.Flags.Invisible;
            if (instance.childs == null) instance.childs = new List<NVisGroup>();
            instance.type = VisGroup.GroupType.None;
            while (true)
            {
                // ReadByte returning -1 marks end of stream, the only normal exit here.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        instance.index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (VisGroup.Flags)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // Children are read by recursion, so nesting depth follows the input.
                        instance.childs.Add(NVisGroup.DeserializeLengthDelimited(stream) as NVisGroup);
                        continue;
                    case 32:
                        instance.type = (VisGroup.GroupType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Any other byte starts a longer or unknown key; ReadKey decodes the whole
                        // varint key from it and SkipKey discards the payload by wire type.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is invalid in the wire format and signals misaligned
                            // input.
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }

            return instance;
        }
        public static NVisGroup DeserializeLengthDelimited(Stream stream, NVisGroup instance)
        {
            instance.flags = VisGroup.Flags.Invisible;
            if (instance.childs == null) instance.childs = new List<NVisGroup>();
            instance.type = VisGroup.GroupType.None;
            // Turns the prefix into an absolute end position, e.g. prefix 5 read with Position
            // then at 10 gives 15; the stream must report Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly on the limit ends the message; passing it means a payload
                // crossed the boundary.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        return instance;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (VisGroup.Flags)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.childs.Add(NVisGroup.DeserializeLengthDelimited(stream) as NVisGroup);
                        continue;
                    case 32:
                        instance.type = (VisGroup.GroupType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
        }
        public static NVisGroup DeserializeLength(Stream stream, int length, NVisGroup instance)
        {
            instance.flags = VisGroup.Flags.Invisible;
            if (instance.childs == null) instance.childs = new List<NVisGroup>();
            instance.type = VisGroup.GroupType.None;
            // Same bounded loop, with the end taken from length instead of a prefix.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        return instance;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (VisGroup.Flags)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.childs.Add(NVisGroup.DeserializeLengthDelimited(stream) as NVisGroup);
                        continue;
                    case 32:
                        instance.type = (VisGroup.GroupType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
        }


        public static void Serialize(Stream stream, NVisGroup instance)
        {
            // index, flags and type are always written, so the reader defaults only matter for
            // input from elsewhere.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
            if (instance.childs != null)
            {
                foreach (var element in instance.childs)
                {
                    stream.WriteByte(26);
                    // Each child goes into its own MemoryStream first so its length is known
                    // before the prefix is written.
                    using (var ms = new MemoryStream())
                    {
                        NVisGroup.Serialize(ms, element as NVisGroup);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        // GetBuffer can be longer than the data, so only size bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)size);
                    }
                }
            }
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
        }

        public static byte[] SerializeToBytes(NVisGroup instance)
        {
            using (var ms = new MemoryStream())
            {
                NVisGroup.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

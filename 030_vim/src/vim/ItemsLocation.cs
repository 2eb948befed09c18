/*
 * Wraps a list of ItemLocation records as a protocol buffers message whose only known field,
 * number 1, holds each record as a length-prefixed nested message. The parsers append one entry
 * per occurrence by delegating to ItemLocation.DeserializeLengthDelimited. Serialize writes each
 * entry into a temporary MemoryStream so its length can precede it. The Deserialize overloads stop
 * at end of stream, at a length read from the stream, or at a caller-given length.
 */
#pragma warning disable CS1591


using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public partial class ItemsLocation
    {
        /// <summary>
        /// Entries keep stream order. A null list is created by the parsers, and Serialize writes
        /// nothing for it.
        /// </summary>
        public List<ItemLocation> items { get; set; }

        public static ItemsLocation Deserialize(Stream stream)
        {
            var instance = new ItemsLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static ItemsLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ItemsLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ItemsLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new ItemsLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ItemsLocation Deserialize(byte[] buffer)
        {
            var instance = new ItemsLocation();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ItemsLocation Deserialize(byte[] buffer, ItemsLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded parser. It reads entries until the stream ends at a key boundary, and an empty
        /// stream yields an empty list.
        /// </summary>
        public static ItemsLocation Deserialize(Stream stream, ItemsLocation instance)
        {
            // Existing entries in a supplied instance are kept, and parsed entries are appended
            // after them.
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // Key 10 is field 1 with wire type 2. Each occurrence is one ItemLocation
                        // with its own length prefix, which bounds how far that record's parser
                        // reads.
                        instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other key is decoded in full and skipped by wire type. Field 0
                        // signals misalignment and aborts.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// The list's total byte count is read first as a varint. Every nested entry must end
        /// within that bound.
        /// </summary>
        public static ItemsLocation DeserializeLengthDelimited(Stream stream, ItemsLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            // The absolute end is the prefix plus the Position after it. For example, a prefix of
            // 50 with Position 3 stops at 53.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // An entry that ran past the outer bound leaves Position beyond the limit, and the
            // whole list is rejected.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Bounded by a caller-given byte count instead of a prefix.
        /// </summary>
        public static ItemsLocation DeserializeLength(Stream stream, int length, ItemsLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes one key-10 entry per list item, in list order.
        /// </summary>
        public static void Serialize(Stream stream, ItemsLocation instance)
        {
            if (instance.items != null)
            {
                foreach (var items in instance.items)
                {
                    stream.WriteByte(10);
                    // The entry is buffered to measure its length before writing the varint prefix
                    // that the nested parsers rely on.
                    using (var msitems = new MemoryStream())
                    {
                        ItemLocation.Serialize(msitems, items);
                        uint length = (uint)msitems.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // Only Length bytes of the internal buffer are copied, because GetBuffer
                        // can return extra unused capacity.
                        stream.Write(msitems.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a right-sized copy of the serialized list.
        /// </summary>
        public static byte[] SerializeToBytes(ItemsLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
#pragma warning restore CS1591

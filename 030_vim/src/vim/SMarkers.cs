/*
 * Reads and writes marker selection records in the protocol buffer wire format, using the
 * ProtocolParser helpers for varints, strings, bytes and keys. Selection and
 * SelectionStorage.SelectionItem carry the same two fields with the same encoding.
 * SelectionStorage copies a list of Selection into SelectionItem records and keeps them in one of
 * two ways: as a repeated field, or, when compression is asked for and there are more than 100
 * records, as a Compressed message that is encoded, passed through ralveto.Utils.Compress and
 * stored as a byte field. GetSelection takes the reverse path. Every message type has three read
 * modes that share one field switch: read to the end of the stream, read a varint length prefix
 * first, or read a length the caller gives; the two bounded modes rely on Stream.Position and need
 * a seekable stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public partial class SMarker
    {
        public partial class Selection
        {
            /// <summary>
            /// Reads exactly length bytes from the current position into an existing instance.
            /// Fields that are absent from the input keep whatever values the instance already had.
            /// </summary>
            public static vim.SMarker.Selection DeserializeLength(Stream stream, int length, vim.SMarker.Selection instance)
            {
                // The end is an absolute stream position. For example, position 20 and length 7
                // give a limit of 27, and the loop runs while the position is below 27.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    // Each field begins with a key byte equal to (field number << 3) | wire type,
                    // so the common keys can be matched as single bytes before any general key
                    // parsing is done.
                    int keyByte = stream.ReadByte();
                    // The stream ended inside the declared length, so the input is truncated and
                    // an EndOfStreamException is thrown.
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        // 10 is field 1 with wire type 2 (length-delimited), read here as a
                        // length-prefixed string.
                        case 10:
                            instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                            continue;
                        // 16 is field 2 with wire type 0 (varint). It is read as an unsigned
                        // 64-bit value and cast back to long, so a negative id written as a
                        // ten-byte varint comes back with the same value.
                        case 16:
                            instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // Any other key goes to the general path. ReadKey begins with the byte
                            // already consumed and continues reading if the key is a multi-byte
                            // varint, which happens for field numbers above 15.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            // Field number 0 cannot occur in valid protobuf data. It usually means
                            // the reader is out of step with the field boundaries, so reading
                            // stops with an exception instead of going on to parse garbage.
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // Skips the value of an unrecognised field according to its wire type.
                            // This lets data that contains extra fields still be read.
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                // A field whose value crosses the limit leaves the position beyond it, and that
                // case is reported here. A length that lands exactly on a field boundary passes
                // this check.
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes field 1 only when it is non-null. Field 2 is always written, even when it is
            /// zero, so the output is never empty.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.Selection instance)
            {
                {
                    string val = instance.authoring_tool_id;
                    if (val != null)
                    {
                        // Key byte for field 1, length-delimited. WriteString then writes the
                        // length prefix followed by the string bytes.
                        stream.WriteByte(10);
                        ProtocolParser.WriteString(stream, val);
                    }
                }
                // Key byte for field 2 as a varint. Casting a negative long to ulong produces a
                // ten-byte varint: -1, for example, becomes 0xFFFFFFFFFFFFFFFF.
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
            }

            /// <summary>
            /// Serializes into a fresh MemoryStream and returns a copy of its contents. The output
            /// has no length prefix, so it is meant to be read back with Deserialize or
            /// DeserializeLength and not with DeserializeLengthDelimited.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.Selection instance)
            {
                using (var stream = new MemoryStream())
                {
                    Serialize(stream, instance);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Container for a selection list. It holds either plain items (field 1) or a compressed
        /// encoded Compressed message (field 3), and field 2 records which of the two forms
        /// applies.
        /// </summary>
        public class SelectionStorage
        {
            /// <summary>
            /// Plain records. The compressing constructor sets this to null, and GetSelection fills
            /// it in again after it decompresses.
            /// </summary>
            public List<SelectionItem> items { get; set; }
            /// <summary>
            /// Always written by Serialize. The readers reset it to None before parsing, so input
            /// without field 2 counts as uncompressed.
            /// </summary>
            public CompressMethod compress_method { get; set; }
            /// <summary>
            /// Output of ralveto.Utils.Compress applied to an encoded Compressed message. It is
            /// used only when compress_method is Deflate.
            /// </summary>
            public byte[] compressed { get; set; }
            /// <summary>
            /// Wire value of field 2. Values outside this enum are cast in without any check, and
            /// GetSelection returns null for them.
            /// </summary>
            public enum CompressMethod
            {
                None = 0,
                Deflate = 1,
            }
            /// <summary>
            /// Reads to the end of the stream, so it suits a stream that holds only this message.
            /// </summary>
            public static vim.SMarker.SelectionStorage Deserialize(Stream stream)
            {
                vim.SMarker.SelectionStorage instance = new vim.SMarker.SelectionStorage();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte count before the message body, which is the form in which an
            /// embedded message is written.
            /// </summary>
            public static vim.SMarker.SelectionStorage DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.SelectionStorage instance = new vim.SMarker.SelectionStorage();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static vim.SMarker.SelectionStorage DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.SelectionStorage instance = new vim.SMarker.SelectionStorage();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the buffer in a MemoryStream and reads the whole buffer as a single message
            /// without a length prefix.
            /// </summary>
            public static vim.SMarker.SelectionStorage Deserialize(byte[] buffer)
            {
                vim.SMarker.SelectionStorage instance = new vim.SMarker.SelectionStorage();
                using (var stream = new MemoryStream(buffer))
                {
                    Deserialize(stream, instance);
                }
                return instance;
            }

            /// <summary>
            /// Same as the previous overload, but fills the caller's instance, so any items it
            /// already holds are kept and the parsed items are appended after them.
            /// </summary>
            public static vim.SMarker.SelectionStorage Deserialize(byte[] buffer, vim.SMarker.SelectionStorage instance)
            {
                using (var stream = new MemoryStream(buffer))
                {
                    Deserialize(stream, instance);
                }
                return instance;
            }

            /// <summary>
            /// Unbounded reader: the loop ends only at end of stream. Using it on a shared stream
            /// would consume the data that follows the message.
            /// </summary>
            public static vim.SMarker.SelectionStorage Deserialize(Stream stream, vim.SMarker.SelectionStorage instance)
            {
                // The items list is created only when it is missing. A reused instance therefore
                // accumulates records instead of being replaced.
                if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                // Reset first because proto3-style encoding can leave out a zero enum, and a stale
                // Deflate value from a reused instance would otherwise remain.
                instance.compress_method = vim.SMarker.SelectionStorage.CompressMethod.None;
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    // In this mode, end of stream is the normal end of the message rather than an
                    // error.
                    if (keyByte == -1) break;
                    switch (keyByte)
                    {
                        // Each occurrence of key 10 is one repeated element, itself
                        // length-prefixed. Three elements in the input produce three appended
                        // items.
                        case 10:
                            instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 16:
                            // 16 is field 2 as a varint. The raw number is cast to the enum
                            // without any range check.
                            instance.compress_method = (vim.SMarker.SelectionStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            // 26 is field 3 (3 << 3 | 2), a length-prefixed byte array. If it
                            // appears more than once, the later value replaces the earlier one.
                            instance.compressed = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            public static vim.SMarker.SelectionStorage DeserializeLengthDelimited(Stream stream, vim.SMarker.SelectionStorage instance)
            {
                if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                instance.compress_method = vim.SMarker.SelectionStorage.CompressMethod.None;
                // The prefix is a varint byte count. It is widened to long so that adding the
                // current position cannot overflow.
                long limit = ProtocolParser.ReadUInt32(stream);
                // Turns the count into an absolute end position. For example, a prefix of 12 read
                // when the position reaches 5 gives a limit of 17.
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // The stream ended before the declared byte count, so the input is truncated
                    // and an exception is thrown.
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 16:
                            instance.compress_method = (vim.SMarker.SelectionStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            instance.compressed = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                // Catches a nested item or string that ran past the declared end of this message.
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Same parsing as the delimited reader, but the byte count comes from the caller
            /// instead of the stream.
            /// </summary>
            public static vim.SMarker.SelectionStorage DeserializeLength(Stream stream, int length, vim.SMarker.SelectionStorage instance)
            {
                if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                instance.compress_method = vim.SMarker.SelectionStorage.CompressMethod.None;
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 16:
                            instance.compress_method = (vim.SMarker.SelectionStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            instance.compressed = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes each item as field 1, then field 2, then field 3 if it is non-null. The
            /// readers accept these fields in any order.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.SelectionStorage instance)
            {
                if (instance.items != null)
                {
                    foreach (vim.SMarker.SelectionStorage.SelectionItem val in instance.items)
                    {
                        // Key byte for field 1, length-delimited, written before the length prefix
                        // and the body of each item.
                        stream.WriteByte(10);
                        // The item is encoded into a scratch stream first, because its byte length
                        // has to be written before its body.
                        using (var data = new MemoryStream())
                        {
                            vim.SMarker.SelectionStorage.SelectionItem.Serialize(data, val);
                            // An item that has a null authoring_tool_id and an id of 5 encodes as
                            // key 16 followed by the varint 5, so the length written is 2.
                            uint length = (uint)data.Length;
                            ProtocolParser.WriteUInt32(stream, length);
                            // GetBuffer exposes the internal array, which can be larger than the
                            // data it holds. Only the first length bytes are copied.
                            stream.Write(data.GetBuffer(), 0, (int)length);
                        }
                    }

                }
                // compress_method is always written, even when it is None, so a reader always sees
                // an explicit value.
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
                {
                    byte[] val = instance.compressed;
                    // When compressed is null, field 3 is left out entirely rather than written as
                    // an empty array.
                    if (val != null)
                    {
                        stream.WriteByte(26);
                        ProtocolParser.WriteBytes(stream, val);
                    }
                }
            }

            /// <summary>
            /// Encodes the whole storage, including the compressed bytes if there are any, into a
            /// new array with no length prefix.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.SelectionStorage instance)
            {
                using (var stream = new MemoryStream())
                {
                    Serialize(stream, instance);
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// A single stored selection record, matching Selection field for field. Its encoding
            /// is the one that Selection uses.
            /// </summary>
            public class SelectionItem
            {
                public string authoring_tool_id { get; set; }
                /// <summary>
                /// Stored as a varint on the wire. Negative values take ten bytes.
                /// </summary>
                public long unique_evvirel_id { get; set; }
                /// <summary>
                /// Reads to the end of the stream. It fills a new item and does not append to a
                /// list.
                /// </summary>
                public static vim.SMarker.SelectionStorage.SelectionItem Deserialize(Stream stream)
                {
                    vim.SMarker.SelectionStorage.SelectionItem instance = new vim.SMarker.SelectionStorage.SelectionItem();
                    Deserialize(stream, instance);
                    return instance;
                }

                /// <summary>
                /// This is the form that SelectionStorage and Compressed use to read each element
                /// of their repeated field 1.
                /// </summary>
                public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLengthDelimited(Stream stream)
                {
                    vim.SMarker.SelectionStorage.SelectionItem instance = new vim.SMarker.SelectionStorage.SelectionItem();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLength(Stream stream, int length)
                {
                    vim.SMarker.SelectionStorage.SelectionItem instance = new vim.SMarker.SelectionStorage.SelectionItem();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.SelectionItem Deserialize(byte[] buffer)
                {
                    vim.SMarker.SelectionStorage.SelectionItem instance = new vim.SMarker.SelectionStorage.SelectionItem();
                    using (var stream = new MemoryStream(buffer))
                    {
                        Deserialize(stream, instance);
                    }
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.SelectionItem Deserialize(byte[] buffer, vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    using (var stream = new MemoryStream(buffer))
                    {
                        Deserialize(stream, instance);
                    }
                    return instance;
                }

                /// <summary>
                /// Unbounded read. If a field repeats, its last value wins, and fields that are
                /// absent leave the instance unchanged.
                /// </summary>
                public static vim.SMarker.SelectionStorage.SelectionItem Deserialize(Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        // A normal end of message when reading unbounded.
                        if (keyByte == -1) break;
                        switch (keyByte)
                        {
                            case 10:
                                instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    return instance;
                }

                /// <summary>
                /// Reads the varint length prefix, then parses fields until the position reaches
                /// the computed end.
                /// </summary>
                public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLengthDelimited(Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    // Widened to long so that adding the stream position cannot overflow.
                    long limit = ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    // Thrown when the last field read went past the item's declared length.
                    if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Parses one item in a span of bytes the caller supplies. It does not read a
                /// length prefix.
                /// </summary>
                public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLength(Stream stream, int length, vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    long limit = stream.Position + length;
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Same layout as Selection.Serialize: field 1 only when it is non-null, field 2
                /// always.
                /// </summary>
                public static void Serialize(Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    {
                        string val = instance.authoring_tool_id;
                        if (val != null)
                        {
                            stream.WriteByte(10);
                            ProtocolParser.WriteString(stream, val);
                        }
                    }
                    // Writing the id unconditionally means that a zero id still yields the two
                    // bytes 16 and 0.
                    stream.WriteByte(16);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
                }

                /// <summary>
                /// Returns the item encoded without a length prefix.
                /// </summary>
                public static byte[] SerializeToBytes(vim.SMarker.SelectionStorage.SelectionItem instance)
                {
                    using (var stream = new MemoryStream())
                    {
                        Serialize(stream, instance);
                        return stream.ToArray();
                    }
                }
            }

            /// <summary>
            /// Wrapper message whose only field is the repeated item list. Its encoding is the
            /// payload that the compressing constructor compresses and that GetSelection decodes.
            /// </summary>
            public class Compressed
            {
                /// <summary>
                /// Filled from field 1. On read it is only created when it is null, so a reused
                /// instance keeps its earlier items and appends to them.
                /// </summary>
                public List<SelectionItem> items { get; set; }
                public static vim.SMarker.SelectionStorage.Compressed Deserialize(Stream stream)
                {
                    vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
                    Deserialize(stream, instance);
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(Stream stream)
                {
                    vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.Compressed DeserializeLength(Stream stream, int length)
                {
                    vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer)
                {
                    vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
                    using (var stream = new MemoryStream(buffer))
                    {
                        Deserialize(stream, instance);
                    }
                    return instance;
                }

                public static vim.SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer, vim.SMarker.SelectionStorage.Compressed instance)
                {
                    using (var stream = new MemoryStream(buffer))
                    {
                        Deserialize(stream, instance);
                    }
                    return instance;
                }

                /// <summary>
                /// Unbounded read of repeated field 1. GetSelection relies on this form to read the
                /// decompressed payload.
                /// </summary>
                public static vim.SMarker.SelectionStorage.Compressed Deserialize(Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
                {
                    // The list is created here, so a payload with zero items still gives an empty
                    // list and not null.
                    if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) break;
                        switch (keyByte)
                        {
                            case 10:
                                // Each key 10 adds one length-prefixed item, in the order found in
                                // the input.
                                instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    return instance;
                }

                /// <summary>
                /// Bounded by a varint prefix, like the other delimited readers. The list is
                /// created before parsing begins.
                /// </summary>
                public static vim.SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
                {
                    if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                    long limit = ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    // Reports a nested item that went past this message's declared length.
                    if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Caller-bounded read. It appends to the instance's list.
                /// </summary>
                public static vim.SMarker.SelectionStorage.Compressed DeserializeLength(Stream stream, int length, vim.SMarker.SelectionStorage.Compressed instance)
                {
                    if (instance.items == null) instance.items = new List<vim.SMarker.SelectionStorage.SelectionItem>();
                    long limit = stream.Position + length;
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Writes only the items. A null list produces zero bytes, which reads back as an
                /// empty list.
                /// </summary>
                public static void Serialize(Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
                {
                    if (instance.items != null)
                    {
                        foreach (vim.SMarker.SelectionStorage.SelectionItem val in instance.items)
                        {
                            // One key byte, a length prefix and a body for each item, in the same
                            // layout as SelectionStorage field 1.
                            stream.WriteByte(10);
                            using (var data = new MemoryStream())
                            {
                                vim.SMarker.SelectionStorage.SelectionItem.Serialize(data, val);
                                uint length = (uint)data.Length;
                                ProtocolParser.WriteUInt32(stream, length);
                                // Copies only the bytes that were written, not the whole buffer
                                // returned by GetBuffer.
                                stream.Write(data.GetBuffer(), 0, (int)length);
                            }
                        }

                    }
                }

                /// <summary>
                /// Produces the uncompressed payload that the constructor passes to
                /// ralveto.Utils.Compress.
                /// </summary>
                public static byte[] SerializeToBytes(vim.SMarker.SelectionStorage.Compressed instance)
                {
                    using (var stream = new MemoryStream())
                    {
                        Serialize(stream, instance);
                        return stream.ToArray();
                    }
                }
            }

            /// <summary>
            /// Leaves items null and compress_method at None. The Deserialize overloads that create
            /// a new instance start from this constructor.
            /// </summary>
            public SelectionStorage()
            {
            }

            /// <summary>
            /// Copies the selections into items. With the default isCompress set to true, a list of
            /// more than 100 entries is stored compressed. The selection argument must not be null,
            /// because its Count is read first.
            /// </summary>
            public SelectionStorage(List<Selection> selection, bool isCompress = true)
            {
                // Preallocates the list with the input count, since exactly one item is added for
                // each selection.
                items = new System.Collections.Generic.List<SelectionStorage.SelectionItem>(selection.Count);
                foreach (var item in selection)
                {
                    // Copies field by field, so later changes to the input Selection objects do
                    // not affect the stored items.
                    items.Add(new SelectionStorage.SelectionItem() { authoring_tool_id = item.authoring_tool_id, unique_evvirel_id = item.unique_evvirel_id });
                }

                // The test is strictly greater than: 101 selections are compressed, while 100 stay
                // as plain items.
                if (isCompress && items.Count > 100) 
                {
                    // The Compressed wrapper takes the same list object before items is cleared.
                    var compressed = new Compressed { items = this.items };
                    // Cleared so that Serialize writes only fields 2 and 3 and not the plain items
                    // as well.
                    items = null;
                    // Encodes the items as a Compressed message with no length prefix, to be
                    // compressed as a single block.
                    var inflatedStr = Compressed.SerializeToBytes(compressed);
                    // The -1 argument is passed through to ralveto.Utils.Compress unchanged, and
                    // the result is read as a stream.
                    var memoryStream = ralveto.Utils.Compress(inflatedStr, -1);
                    // The array is sized to the whole length of the returned stream, and Read then
                    // fills it starting from the stream's current position.
                    this.compressed = new byte[memoryStream.Length];
                    memoryStream.Read(this.compressed, 0, this.compressed.Length);
                    // Marks the storage so that GetSelection knows it has to decompress field 3.
                    this.compress_method = CompressMethod.Deflate; 
                }
            }

            /// <summary>
            /// Rebuilds the Selection list. For None it uses items as they are; for Deflate with
            /// data present it decompresses first; for an unknown method it returns null. It also
            /// returns null when no items are available.
            /// </summary>
            public List<vim.SMarker.Selection> GetSelection()
            {
                switch (compress_method)
                {
                    // Uncompressed storage: items are already in place and may be null.
                    case CompressMethod.None: break;
                    case CompressMethod.Deflate:
                        // A Deflate marker without any bytes falls through to whatever items
                        // holds, which is null after the compressing constructor.
                        if (compressed != null) 
                        {
                            var reqRawByteData = new MemoryStream(compressed);
                            // The two null arguments are passed through to
                            // ralveto.Utils.Decompress unchanged, and its result is decoded as an
                            // unbounded Compressed message.
                            var str = ralveto.Utils.Decompress(reqRawByteData,null,null);
                        var compressedString = vim.SMarker.SelectionStorage.Compressed.Deserialize(str);
                        // Side effect: the decoded list is stored in items, so the instance then
                        // holds both items and compressed, and a later Serialize writes both of
                        // them.
                        this.items = compressedString.items;
                        }
                        break;
                    // An enum value read from the wire that is neither None nor Deflate produces
                    // null instead of an exception.
                    default: return null;
                }

                // An empty list gives an empty result. Only a null list gives null.
                if (this.items != null) 
                {
                    // A new Selection is created for each item, so the caller gets objects that
                    // are not shared with the storage.
                    var selection = new List<vim.SMarker.Selection>(items.Count);
                    foreach (var item in items)
                    {
                        selection.Add(new SMarker.Selection() { authoring_tool_id = item.authoring_tool_id, unique_evvirel_id = item.unique_evvirel_id });
                    }
                    return selection;
                }
                // Reached when there are no items, for example when compress_method is Deflate but
                // compressed is null.
                return null;
            }
        }

        public partial class SelectionName
        {
            /// <summary>
            /// Field 1, a length-prefixed string. It stays null when the field is absent from the
            /// input.
            /// </summary>
            public string name { get; set; }
            /// <summary>
            /// Field 2, a varint narrowed to int. Only the low 32 bits are kept, so a negative
            /// value written as a ten-byte varint comes back unchanged.
            /// </summary>
            public int cad_id { get; set; }
            /// <summary>
            /// Field 3, a varint narrowed to int in the same way as cad_id.
            /// </summary>
            public int instance_cad_part_id { get; set; }
            /// <summary>
            /// Field 4, a varint cast to long, which keeps all 64 bits.
            /// </summary>
            public long entity_id { get; set; }
            /// <summary>
            /// Field 5, a varint cast to long.
            /// </summary>
            public long sceneBindUniqueId { get; set; }
            /// <summary>
            /// Field 6, a length-prefixed string: the key byte 50 is (6 &lt;&lt; 3) | 2.
            /// </summary>
            public string ATID { get; set; }
            /// <summary>
            /// Reads to the end of the stream into a new instance.
            /// </summary>
            public static vim.SMarker.SelectionName Deserialize(Stream stream)
            {
                vim.SMarker.SelectionName instance = new vim.SMarker.SelectionName();
                Deserialize(stream, instance);
                return instance;
            }

            public static vim.SMarker.SelectionName DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.SelectionName instance = new vim.SMarker.SelectionName();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static vim.SMarker.SelectionName DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.SelectionName instance = new vim.SMarker.SelectionName();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static vim.SMarker.SelectionName Deserialize(byte[] buffer)
            {
                vim.SMarker.SelectionName instance = new vim.SMarker.SelectionName();
                using (var stream = new MemoryStream(buffer))
                {
                    Deserialize(stream, instance);
                }
                return instance;
            }

            public static vim.SMarker.SelectionName Deserialize(byte[] buffer, vim.SMarker.SelectionName instance)
            {
                using (var stream = new MemoryStream(buffer))
                {
                    Deserialize(stream, instance);
                }
                return instance;
            }

            /// <summary>
            /// Unbounded read through a six-field switch. Fields that are missing keep their
            /// current values, and a field that repeats takes its last value.
            /// </summary>
            public static vim.SMarker.SelectionName Deserialize(Stream stream, vim.SMarker.SelectionName instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) break;
                    switch (keyByte)
                    {
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            // Key 16 is field 2 as a varint. The cast to int truncates, so for
                            // example 2^32 + 7 on the wire becomes 7.
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            // Key 24 is field 3 as a varint: (3 << 3) | 0.
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            // Key 32 is field 4 as a varint, cast to long without any loss.
                            instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            // Key 40 is field 5 as a varint.
                            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            // Key 50 is field 6, length-delimited.
                            instance.ATID = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Reads the varint length prefix and then the same six fields up to the computed end
            /// position.
            /// </summary>
            public static vim.SMarker.SelectionName DeserializeLengthDelimited(Stream stream, vim.SMarker.SelectionName instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // The stream ran out before the prefixed length was reached.
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            instance.ATID = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                // Thrown when a string or varint extended beyond the declared end.
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Parses a span of bytes whose length the caller gives. It reads no prefix.
            /// </summary>
            public static vim.SMarker.SelectionName DeserializeLength(Stream stream, int length, vim.SMarker.SelectionName instance)
            {
                // The limit is an absolute position. Starting at position 3 with a length of 10,
                // reading stops at 13.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            instance.ATID = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                // A final position beyond the limit means the last field crossed the boundary the
                // caller gave.
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }
        }
    }
}

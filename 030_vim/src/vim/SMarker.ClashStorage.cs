/*
 * Converts a Clash to and from a compact stored form, and reads and writes that form as
 * protocol-buffers binary using hand-coded key bytes. The ClashStorage constructor replaces each
 * text field of the clash and of its items with an int index into one shared string table, and
 * stores names such as Clash12 as negative numbers with no table entry. When there are more than
 * 100 items, it serializes the items and the table together as a Compressed object and keeps only
 * the deflated bytes. GetClash reverses this: it first restores items and strings from the blob if
 * the method tag says Deflate, then resolves every index, so the indexes only make sense with the
 * string list they were built with.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Numerics;
namespace vim
{

    public partial class SMarker
    {
        public partial class ClashStorage
        {
            /// <summary>
            /// One clash item in table-index form: its text fields hold indexes into the owning
            /// ClashStorage string table instead of strings, so a repeated source, category, level
            /// or grid name costs one small varint. Being a value type, it is filled through ref in
            /// the Deserialize overloads and returned as a copy.
            /// </summary>
            public struct ClashStorageItem
            {
                /// <summary>
                /// Written as a nested, length-delimited message under key 10 through
                /// Vector3Serializer.
                /// </summary>
                public Vector3 center;
                public float distance { get; set; }

                // i means is index prefix, select value from ClashStorage.strings container
                // 0 value means Undefined
                // Positive values[1..strings.Count] means index of string i-1
                // Negative values[-1..-N] means the name "Clash" followed by N
                public int isrc0 { get; set; }
                public int isrc1 { get; set; }
                public int icategory0 { get; set; }
                public int icategory1 { get; set; }

                /// <summary>
                /// The discipline fields, like the status below, are plain values copied from the
                /// clash item, not table indexes.
                /// </summary>
                public int discipline0 { get; set; }
                public int discipline1 { get; set; }

                public int ilevel { get; set; }
                public int igrid1 { get; set; }
                public int igrid2 { get; set; }
                public int iauthoring_tool_id0 { get; set; }
                public int iauthoring_tool_id1 { get; set; }
                public int iname { get; set; }
                public int navisworks_status { get; set; }
                /// <summary>
                /// Field 16, the only item field whose key needs two bytes.
                /// </summary>
                public int iguid { get; set; }

                /// <summary>
                /// The overloads without ref start from a default struct, where every field is
                /// zero, so a field missing from the input stays zero; for the index fields, zero
                /// decodes to null.
                /// </summary>
                public static ClashStorageItem Deserialize(Stream stream)
                {
                    var instance = default(ClashStorageItem);
                    Deserialize(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// Expects a varint length prefix before the item bytes, which is the form
                /// ClashStorage.Serialize writes for each item under key 34.
                /// </summary>
                public static ClashStorageItem DeserializeLengthDelimited(Stream stream)
                {
                    var instance = default(ClashStorageItem);
                    DeserializeLengthDelimited(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// The caller gives the byte count instead of a prefix, and reading must stop
                /// exactly at Position + length.
                /// </summary>
                public static ClashStorageItem DeserializeLength(Stream stream, int length)
                {
                    var instance = default(ClashStorageItem);
                    DeserializeLength(stream, length, ref instance);
                    return instance;
                }

                public static ClashStorageItem Deserialize(byte[] buffer)
                {
                    var instance = default(ClashStorageItem);
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, ref instance);
                    return instance;
                }

                /// <summary>
                /// Fills the caller's instance, keeping any field the buffer does not set, and
                /// returns a copy of it.
                /// </summary>
                public static ClashStorageItem Deserialize(byte[] buffer, ref ClashStorageItem instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, ref instance);
                    return instance;
                }

                public static ClashStorageItem Deserialize(Stream stream, ref ClashStorageItem instance)
                {
                    // The reader is never disposed, because disposing a BinaryReader would also
                    // close the caller's stream; it is used only for the four-byte float.
                    var reader = new BinaryReader(stream);
                    // With no length limit, fields are read until ReadByte reports end of stream,
                    // so this overload consumes everything left in the stream and fits only a
                    // stream holding a single item.
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        ReadField(stream, reader, keyByte, ref instance);
                    }
                    return instance;
                }

                public static ClashStorageItem DeserializeLengthDelimited(Stream stream, ref ClashStorageItem instance)
                {
                    var reader = new BinaryReader(stream);
                    // The prefix counts the bytes after itself, so the limit is measured from the
                    // position after reading it; for example, a prefix of 40 that ends at position
                    // 100 gives a limit of 140.
                    long limit = ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    return ReadFieldsUntil(stream, reader, limit, ref instance);
                }

                public static ClashStorageItem DeserializeLength(Stream stream, int length, ref ClashStorageItem instance)
                {
                    var reader = new BinaryReader(stream);
                    long limit = stream.Position + length;
                    return ReadFieldsUntil(stream, reader, limit, ref instance);
                }

                static ClashStorageItem ReadFieldsUntil(Stream stream, BinaryReader reader, long limit, ref ClashStorageItem instance)
                {
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Reaching end of stream before the limit means the declared length was
                        // longer than the data, and here that is an error, unlike in the unbounded
                        // Deserialize.
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        ReadField(stream, reader, keyByte, ref instance);
                    }
                    // A field can run past the limit and leave Position beyond it; for example,
                    // with limit 140 and a varint ending at 142, the loop exits and this throws
                    // instead of reading on into the next message.
                    if (stream.Position != limit)
                        throw new InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Each key byte is (field number &lt;&lt; 3) | wire type, as protocol buffers
                /// encode keys. The one-byte cases cover fields 1 to 15: 10 is field 1,
                /// length-delimited; 21 is field 2, fixed32; 24 through 120 are fields 3 to 15 as
                /// varints.
                /// </summary>
                static void ReadField(Stream stream, BinaryReader reader, int keyByte, ref ClashStorageItem instance)
                {
                    switch (keyByte)
                    {
                        case 10:
                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
                            break;
                        // Wire type 5 is four little-endian bytes, which ReadSingle turns into the
                        // float.
                        case 21:
                            instance.distance = reader.ReadSingle();
                            break;
                        case 24:
                            // Varints are read as 64-bit values and cast to int, so a negative
                            // index written as a ten-byte varint, for example -3 as
                            // 0xFFFFFFFFFFFFFFFD, comes back as -3.
                            instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 32:
                            instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 40:
                            instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 48:
                            instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 56:
                            instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 64:
                            instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 72:
                            instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 80:
                            instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 88:
                            instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 96:
                            instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 104:
                            instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 112:
                            instance.iname = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 120:
                            instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        // Fields numbered 16 and up need a two-byte key, so their first byte (128
                        // for field 16 as a varint) lands here, and ReadKey reads the rest;
                        // unknown fields are skipped according to their wire type.
                        default:
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    // Only a varint field 16 is taken as iguid, and that is the
                                    // only way Serialize writes it.
                                    if (key.WireType == Wire.Varint)
                                        instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
                                    break;
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }

                /// <summary>
                /// Every field is written, zeros included, in field-number order; ReadField matches
                /// keys by value, so the order does not matter when reading.
                /// </summary>
                public static void Serialize(Stream stream, ClashStorageItem instance)
                {
                    var writer = new BinaryWriter(stream);
                    stream.WriteByte(10);
                    // The vector is serialized into a scratch stream first, because its length
                    // prefix must be written before its bytes.
                    using (var ms = new MemoryStream())
                    {
                        Vector3Serializer.Serialize(ms, instance.center);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the internal array, which can be longer than the data,
                        // so only length bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                    // BinaryWriter writes the float as four little-endian bytes to match wire type
                    // 5, and the writer is left undisposed so the caller's stream stays open.
                    stream.WriteByte(21);
                    writer.Write(instance.distance);
                    WriteVarintField(stream, 24, instance.isrc0);
                    WriteVarintField(stream, 32, instance.isrc1);
                    WriteVarintField(stream, 40, instance.icategory0);
                    WriteVarintField(stream, 48, instance.icategory1);
                    WriteVarintField(stream, 56, instance.discipline0);
                    WriteVarintField(stream, 64, instance.discipline1);
                    WriteVarintField(stream, 72, instance.ilevel);
                    WriteVarintField(stream, 80, instance.igrid1);
                    WriteVarintField(stream, 88, instance.igrid2);
                    WriteVarintField(stream, 96, instance.iauthoring_tool_id0);
                    WriteVarintField(stream, 104, instance.iauthoring_tool_id1);
                    WriteVarintField(stream, 112, instance.iname);
                    WriteVarintField(stream, 120, instance.navisworks_status);
                    // 128, 1 is the varint key for field 16 with wire type 0 (16 << 3 = 128); it
                    // needs two bytes because it is above 127, and ReadField reaches it through
                    // its default case.
                    stream.Write(new byte[] { 128, 1 }, 0, 2);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
                }

                /// <summary>
                /// Writes a one-byte key, then the value as a varint; the int passes through ulong,
                /// so negative values are sign-extended and take ten bytes.
                /// </summary>
                static void WriteVarintField(Stream stream, byte key, int value)
                {
                    stream.WriteByte(key);
                    ProtocolParser.WriteUInt64(stream, (ulong)value);
                }

                public static byte[] SerializeToBytes(ClashStorageItem instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }


            public partial class Compressed
            {
                /// <summary>
                /// Holds the item list and the string table together, so both can be serialized
                /// into one byte array and deflated as a unit; the indexes in items are only
                /// meaningful with this exact strings list.
                /// </summary>
                public List<ClashStorage.ClashStorageItem> items;
                public List<string> strings { get; set; }

                public static Compressed Deserialize(Stream stream)
                {
                    var instance = new Compressed();
                    Deserialize(stream, instance);
                    return instance;
                }

                public static Compressed DeserializeLengthDelimited(Stream stream)
                {
                    var instance = new Compressed();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                public static Compressed DeserializeLength(Stream stream, int length)
                {
                    var instance = new Compressed();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                public static Compressed Deserialize(byte[] buffer)
                {
                    var instance = new Compressed();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                public static Compressed Deserialize(byte[] buffer, Compressed instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }
            }

            /// <summary>
            /// The lists are created when missing so that repeated fields 4 and 9 can be appended,
            /// and compress_method is reset to None so input without key 80 is read as
            /// uncompressed.
            /// </summary>
            public static ClashStorage DeserializeLengthDelimited(Stream stream, ClashStorage instance)
            {
                if (instance.items == null) instance.items = new List<ClashStorageItem>();
                if (instance.strings == null) instance.strings = new List<string>();
                instance.compress_method = CompressMethod.None;
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                return ReadFieldsUntil(stream, limit, instance);
            }

            public static ClashStorage DeserializeLength(Stream stream, int length, ClashStorage instance)
            {
                if (instance.items == null) instance.items = new List<ClashStorageItem>();
                if (instance.strings == null) instance.strings = new List<string>();
                instance.compress_method = CompressMethod.None;
                long limit = stream.Position + length;
                return ReadFieldsUntil(stream, limit, instance);
            }

            /// <summary>
            /// Every field of this message fits a one-byte key, so the default case only rejects
            /// field 0 and skips everything else.
            /// </summary>
            static ClashStorage ReadFieldsUntil(Stream stream, long limit, ClashStorage instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.iname = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.itest = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 24:
                            instance.igroup = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        // Key 34 is field 4, length-delimited; each occurrence is one item,
                        // appended in stream order.
                        case 34:
                            instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                            break;
                        case 40:
                            instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 48:
                            instance.itest_guid = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 56:
                            instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        case 64:
                            instance.version = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        // Key 74 is field 9; strings are appended in the order read, which must
                        // match the writer's order because item indexes refer to positions in this
                        // list.
                        case 74:
                            instance.strings.Add(ProtocolParser.ReadString(stream));
                            break;
                        // Key 80 is field 10, the method tag; the int is cast straight to the
                        // enum, so an unknown value is kept here and makes GetClash return null.
                        case 80:
                            instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
                            break;
                        // Key 90 is field 11, the deflated Compressed blob as raw bytes.
                        case 90:
                            instance.compressed = ProtocolParser.ReadBytes(stream);
                            break;
                        case 96:
                            instance.iassigned = (int)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Scalar fields are always written, and items, strings and the blob only when
            /// non-null, so a compressed instance, whose items and strings the constructor set to
            /// null, carries them only inside key 90.
            /// </summary>
            public static void Serialize(Stream stream, ClashStorage instance)
            {
                stream.WriteByte(8);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.iname);
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.itest);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.igroup);
                if (instance.items != null)
                {
                    foreach (var item in instance.items)
                    {
                        // Each item is buffered in its own MemoryStream to learn its length for
                        // the prefix that DeserializeLengthDelimited expects.
                        stream.WriteByte(34);
                        using (var ms = new MemoryStream())
                        {
                            ClashStorageItem.Serialize(ms, item);
                            uint length = (uint)ms.Length;
                            ProtocolParser.WriteUInt32(stream, length);
                            stream.Write(ms.GetBuffer(), 0, (int)length);
                        }
                    }
                }
                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
                stream.WriteByte(48);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.itest_guid);
                stream.WriteByte(56);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
                stream.WriteByte(64);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
                if (instance.strings != null)
                {
                    foreach (var str in instance.strings)
                    {
                        // Strings are written as UTF-8 with a varint length, in list order, which
                        // keeps positions, and so indexes, stable across a round trip.
                        stream.WriteByte(74);
                        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(str));
                    }
                }
                stream.WriteByte(80);
                // The enum goes through int to ulong, the reverse of the cast on read.
                ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.compress_method);
                if (instance.compressed != null)
                {
                    stream.WriteByte(90);
                    ProtocolParser.WriteBytes(stream, instance.compressed);
                }
                stream.WriteByte(96);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.iassigned);
            }

            public static byte[] SerializeToBytes(ClashStorage instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Builds the indexed form in one pass over the clash, then may move items and strings
            /// into a deflated blob.
            /// </summary>
            public ClashStorage(Clash clash, bool isCompress = true)
            {
                {
                    // dict maps each distinct string to its zero-based position in lst; together
                    // they form the shared string table, so equal strings in the header and in any
                    // item get the same index.
                    var dict = new Dictionary<string, int>();
                    var lst = new List<string>();
                    Func<string, int> cacheString = key =>
                    {
                        // null is stored as 0, which StringFromIndx in GetClash turns back into
                        // null.
                        if (key == null) return 0;
                        // A name made of Clash followed by a positive int is stored as a negative
                        // number with no table entry; for example, "Clash12" has suffix "12",
                        // parses to 12 and returns -12.
                        if (key.Length > "Clash".Length && key.StartsWith("Clash"))
                        {
                            var numb = key.Substring("Clash".Length);
                            // The suffix must start with a digit, so "ClashA" and "Clash-3" go to
                            // the table, as does exactly "Clash", which fails the length test
                            // above.
                            if (numb.Length > 0 && char.IsDigit(numb[0]))
                            {
                                int num = 0;
                                // A suffix too large for int fails TryParse, and "Clash0" parses
                                // to 0, which is not positive; both are stored in the table.
                                if (int.TryParse(numb, out num))
                                {
                                    if (num > 0)
                                        return -num;
                                }
                            }
                        }
                        // First use appends the string; for example, the first distinct string
                        // gets position 0 and index 1, and a later equal string reuses 1.
                        if (!dict.TryGetValue(key, out var index))
                        {
                            index = dict.Count;
                            dict.Add(key, index);
                            lst.Add(key);
                        }

                        // Adding one keeps 0 free for null, so table indexes run from 1 to
                        // lst.Count.
                        return index + 1;
                    };

                    // The header strings are indexed before the items, so they take the lowest
                    // table positions.
                    iname = cacheString(clash.name);
                    itest = cacheString(clash.test);
                    igroup = cacheString(clash.group);
                    iguid = cacheString(clash.guid);
                    itest_guid = cacheString(clash.test_guid);
                    // Status and version are copied as plain ints, not as table indexes.
                    navisworks_status = clash.navisworks_status;
                    version = clash.version;
                    iassigned = cacheString(clash.assigned);

                    // clash.items must be non-null; its count sets the list's starting capacity.
                    this.items = new List<SMarker.ClashStorage.ClashStorageItem>(clash.items.Count);
                    foreach (var item in clash.items)
                        this.items.Add(new ClashStorageItem
                        {
                            center = item.center,
                            distance = item.distance,
                            isrc0 = cacheString(item.src0),
                            isrc1 = cacheString(item.src1),
                            icategory0 = cacheString(item.category0),
                            icategory1 = cacheString(item.category1),
                            discipline0 = item.discipline0,
                            discipline1 = item.discipline1,
                            ilevel = cacheString(item.level),
                            igrid1 = cacheString(item.grid1),
                            igrid2 = cacheString(item.grid2),
                            iauthoring_tool_id0 = cacheString(item.authoring_tool_id0),
                            iauthoring_tool_id1 = cacheString(item.authoring_tool_id1),
                            iname = cacheString(item.name),
                            navisworks_status = item.navisworks_status,
                            iguid = cacheString(item.guid)
                        });
                    // strings is set only after every item is indexed, so the table is complete.
                    strings = lst;
                }

                if (isCompress)
                {
                    // Only more than 100 items triggers compression: 101 items are deflated, while
                    // 100 stay as plain repeated fields.
                    if (items.Count > 100)
                    {
                        var compressed = new Compressed
                        {
                            items = items,
                            strings = strings
                        };
                        // Clearing items and strings means Serialize writes neither, which leaves
                        // the blob as their only copy; the header indexes still point into the
                        // strings list packed inside it.
                        items = null;
                        strings = null;
                        var decompressed = Compressed.SerializeToBytes(compressed);
                        compressed = null;
                        var mem = ralveto.Utils.Compress(decompressed, -1);
                        // The compressor returns a stream, whose bytes are copied into an array
                        // sized to its Length.
                        this.compressed = new byte[mem.Length];
                        mem.Read(this.compressed, 0, this.compressed.Length);
                        // This tag tells GetClash to unpack the blob before resolving any index.
                        compress_method = SMarker.ClashStorage.CompressMethod.Deflate;
                    }
                }
            }

            /// <summary>
            /// Leaves every field at its default, including null items and strings.
            /// </summary>
            public ClashStorage()
            {
            }

            /// <summary>
            /// Rebuilds a Clash by resolving every index through the string table, unpacking the
            /// deflated blob first when the tag asks for it; returns null when the tag is unknown
            /// or when items or strings are still missing.
            /// </summary>
            public Clash GetClash()
            {
                // The lambda reads the strings field when called, not when created, so it sees the
                // list restored from the blob as long as it is called after the switch below.
                Func<int, string> StringFromIndx = indx =>
                {
                    // A negative index rebuilds the name without the table; for example, -12 gives
                    // "Clash12".
                    if (indx < 0)
                        return "Clash" + (-indx).ToString();
                    // Index 0, and any index past the end, give null; for example, with 3 strings,
                    // index 3 gives strings[2] and index 4 gives null.
                    if (strings == null || indx == 0 || indx > strings.Count)
                        return null;

                    return strings[indx - 1];
                };

                switch (compress_method)
                {
                    case CompressMethod.None:
                        break;
                    case CompressMethod.Deflate:
                        // The decoded lists replace this instance's own items and strings; if
                        // compressed is null, the current lists are used unchanged.
                        if (compressed != null)
                        {
                            var mem = new MemoryStream(compressed);
                            var cmps = Compressed.Deserialize(ralveto.Utils.Decompress(mem));
                            items = cmps.items;
                            strings = cmps.strings;
                        }
                        break;
                    default:
                        return null;
                }
                // Lists that stayed null, because nothing restored or assigned them, leave no
                // table to resolve against.
                if (items == null || strings == null)
                    return null;


                // Header fields are resolved against the same table as the items, because the
                // constructor indexed them together.
                var clash = new Clash
                {
                    name = StringFromIndx(iname),
                    test = StringFromIndx(itest),
                    group = StringFromIndx(igroup),
                    guid = StringFromIndx(iguid),
                    test_guid = StringFromIndx(itest_guid),
                    navisworks_status = navisworks_status,
                    version = version,
                    assigned = StringFromIndx(iassigned)

                };

                // Items map one-to-one in stored order, and discipline and status values pass
                // through unchanged.
                clash.items = new List<ClashItem>(items.Count);
                foreach (var item in items)
                {
                    clash.items.Add(new ClashItem
                    {
                        center = item.center,
                        distance = item.distance,
                        src0 = StringFromIndx(item.isrc0),
                        src1 = StringFromIndx(item.isrc1),
                        category0 = StringFromIndx(item.icategory0),
                        category1 = StringFromIndx(item.icategory1),
                        discipline0 = item.discipline0,
                        discipline1 = item.discipline1,
                        level = StringFromIndx(item.ilevel),
                        grid1 = StringFromIndx(item.igrid1),
                        grid2 = StringFromIndx(item.igrid2),
                        authoring_tool_id0 = StringFromIndx(item.iauthoring_tool_id0),
                        authoring_tool_id1 = StringFromIndx(item.iauthoring_tool_id1),
                        name = StringFromIndx(item.iname),
                        navisworks_status = item.navisworks_status,
                        guid = StringFromIndx(item.iguid)
                    }
                    );
                }
                return clash;

            }


        }




    }
}

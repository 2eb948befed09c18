/*
 * Converts RClash objects to and from a compact Protocol Buffers form. The constructor turns an
 * RClash into this storage form, and GetClash turns it back. Repeated text values are stored once
 * in a shared string list and referenced by 1-based indices, with 0 meaning null. When compression
 * is requested and there are more than 100 items, the item list and string list are packed into
 * one Deflate-compressed blob instead. The static Serialize and Deserialize methods read and write
 * the wire format by hand. Each field key byte is the field number shifted left by three bits,
 * OR'd with the wire type. IGridPair and IGrid are nested messages that use the same scheme.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class RClashStorage 
		{   
            /// <summary>
            /// Reads one RClashStorage message that starts with a varint byte length, filling the
            /// given instance and returning it. The stream must support Position, because the loop
            /// compares the current position against the computed end offset.
            /// </summary>
            public static RClashStorage DeserializeLengthDelimited(Stream stream, RClashStorage instance)
            {
                // The lists are created only when missing, so a reused instance that already holds
                // items or strings has new entries appended after the old ones.
                if (instance.items == null)
                    instance.items = new List<ClashStorageItem>();
                if (instance.strings == null)
                    instance.strings = new List<string>();
                // Resets the method before reading, so a value left over from earlier use of the
                // instance does not survive when field 9 is absent.
                instance.compress_method = CompressMethod.None;
                // Turns the relative length prefix into an absolute end offset. For example, a
                // prefix of 20 read when the stream then sits at position 5 makes the loop stop at
                // 25.
                long length = ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while (stream.Position < length)
                {
                    // A single byte is read as the key. This is enough for field numbers 1 to 15;
                    // larger numbers fall through to the default branch, where ReadKey completes
                    // the multi-byte key.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        // Key 10 is field 1 with wire type 2 (1 << 3 | 2): a length-prefixed byte
                        // array holding the clash guid.
                        case 10:
                            {
                                instance.guid = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 16:
                            {
                                // Key 16 is field 2 as a varint. The cast to int keeps the low 32
                                // bits, so a value written from a negative int as a sign-extended
                                // 64-bit varint reads back as the same negative number.
                                instance.iName = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 24:
                            {
                                // Key 24 (field 3) and key 32 (field 4) are varints cast to long,
                                // which restores negative values written by Serialize through a
                                // ulong cast.
                                instance.state = (long)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 32:
                            {
                                instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 40:
                            {
                                instance.itest = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 50:
                            {
                                // Key 50 is field 6 with wire type 2, holding the test guid bytes;
                                // absent if Serialize saw null.
                                instance.test_guid = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 58:
                            {
                                // Key 58 is field 7, one per item. Each item carries its own
                                // length prefix, which ClashStorageItem.DeserializeLengthDelimited
                                // consumes itself.
                                instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                                break;
                            }
                        case 66:
                            {
                                // Key 66 is field 8. Strings are appended in wire order, and that
                                // order defines the indices: the first string read is index 1 in
                                // GetString.
                                instance.strings.Add(ProtocolParser.ReadString(stream));
                                break;
                            }
                        case 72:
                            {
                                // Key 72 is field 9. The varint is narrowed to int and then to the
                                // enum, so an unknown number still lands here and makes GetClash
                                // return null.
                                instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 82:
                            {
                                // Key 82 is field 10: the compressed blob, which is only
                                // meaningful when compress_method is Deflate.
                                instance.compressed = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 88:
                            {
                                // Keys 88, 96 and 104 are fields 11 to 13, the three color
                                // settings, each a varint narrowed to int.
                                instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 96:
                            {
                                instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 104:
                            {
                                instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        default:
                            {
                                // Any other key is decoded fully. A field number of 0 cannot occur
                                // in valid data and means the reader has lost its place in the
                                // stream.
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                // Fields this code does not recognise are skipped according to
                                // their wire type, so newer data with extra fields still reads.
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            }
                    }
                }

                // A field that ran past the declared end leaves Position beyond the limit. This
                // check turns that into an exception instead of returning a silently misread
                // instance.
                if (stream.Position != length)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Same as DeserializeLengthDelimited, except the caller supplies the byte length and
            /// no prefix is read from the stream. Use it when the length is already known, for
            /// example the whole of a byte array.
            /// </summary>
            public static RClashStorage DeserializeLength(Stream stream, int length, RClashStorage instance)
            {
                if (instance.items == null)
                    instance.items = new List<ClashStorageItem>();
                if (instance.strings == null)
                    instance.strings = new List<string>();
                instance.compress_method = CompressMethod.None;
                // The end offset is absolute: the current position plus the given length. With
                // length 0 the loop never runs and only the defaults are set.
                long innerEnd = stream.Position + length;
                while (stream.Position < innerEnd)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            {
                                instance.guid = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 16:
                            {
                                instance.iName = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 24:
                            {
                                instance.state = (long)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 32:
                            {
                                instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 40:
                            {
                                instance.itest = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 50:
                            {
                                instance.test_guid = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 58:
                            {
                                // Items stay length-delimited even inside a message of known
                                // length, because each item on the wire carries its own prefix.
                                instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                                break;
                            }
                        case 66:
                            {
                                instance.strings.Add(ProtocolParser.ReadString(stream));
                                break;
                            }
                        case 72:
                            {
                                instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 82:
                            {
                                instance.compressed = ProtocolParser.ReadBytes(stream);
                                break;
                            }
                        case 88:
                            {
                                instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 96:
                            {
                                instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        case 104:
                            {
                                instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
                                break;
                            }
                        default:
                            {
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            }
                    }
                }

                // Ensures the last field ended exactly at the given length rather than overrunning
                // it.
                if (stream.Position != innerEnd)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes the fields without an outer length prefix. Byte arrays, items and strings are
            /// omitted when null, while the scalar fields are always written, even when they are 0.
            /// </summary>
            public static void Serialize(Stream stream, RClashStorage instance)
            {
                // Skipping a null guid means a round trip yields null again, because
                // deserialization only assigns guid when key 10 is present.
                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, instance.guid);
                }
                stream.WriteByte(16);
                // Negative ints are widened with sign extension before the cast. For example, -1
                // becomes 0xFFFFFFFFFFFFFFFF and is written as a 10-byte varint.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.iName);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
                stream.WriteByte(32);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.itest);
                if (instance.test_guid != null)
                {
                    stream.WriteByte(50);
                    ProtocolParser.WriteBytes(stream, instance.test_guid);
                }
                if (instance.items != null)
                {
                    foreach (ClashStorageItem item in instance.items)
                    {
                        stream.WriteByte(58);
                        // Each item is first serialized into a temporary stream so that its byte
                        // length is known and can be written as the prefix before the item bytes.
                        using (var ms = new MemoryStream())
                        {
                            ClashStorageItem.Serialize(ms, item);
                            uint length = (uint)ms.Length;
                            ProtocolParser.WriteUInt32(stream, length);
                            // GetBuffer can return an array longer than the data written, so only
                            // the first length bytes are copied.
                            stream.Write(ms.GetBuffer(), 0, (int)length);
                        }
                    }
                }
                if (instance.strings != null)
                {
                    foreach (string s in instance.strings)
                    {
                        stream.WriteByte(66);
                        // Strings are written as UTF-8 with a length prefix. This matches the
                        // ReadString call used for key 66.
                        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(s));
                    }
                }
                stream.WriteByte(72);
                // The enum goes through int before ulong, so its numeric value is written as a
                // varint.
                ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.compress_method);
                if (instance.compressed != null)
                {
                    stream.WriteByte(82);
                    ProtocolParser.WriteBytes(stream, instance.compressed);
                }
                stream.WriteByte(88);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionA);
                stream.WriteByte(96);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionB);
                stream.WriteByte(104);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorResolvedIgnored);
            }

            /// <summary>
            /// Returns the message bytes with no outer length prefix. Read them back with
            /// DeserializeLength using the array length, not with DeserializeLengthDelimited.
            /// </summary>
            public static byte[] SerializeToBytes(RClashStorage instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Builds the storage form of a clash. Every string field is replaced by an index into
            /// a string table built while walking the items, and the item list is compressed only
            /// when isCompress is true and there are more than 100 items.
            /// </summary>
            public RClashStorage(RClash clash, bool isCompress = true)
            {
                // StringTable is declared without new, and both of its fields are assigned before
                // use. The dictionary maps each string to its 0-based position, and the list keeps
                // the strings in the order they were first added.
                StringTable table;
                table.dict = new Dictionary<string, int>();
                table.list = new List<string>();
                guid = clash.guid;
                // Index 0 marks a null name, and any other value is one more than the string's
                // position in the table.
                iName = AddString(clash.Name, ref table);
                state = clash.state;
                Number = clash.Number;
                itest = AddString(clash.test, ref table);
                test_guid = clash.test_guid;
                // The list is sized to the clash's item count; clash.items must not be null here,
                // or this line throws.
                items = new List<ClashStorageItem>(clash.items.Count);
                foreach (RClashItem item in clash.items)
                {
                    IGrid closestGrid = null;
                    List<IGridPair> intersections = null;
                    // A missing closest grid stays null, and its grid pair names are stored as
                    // string-table indices.
                    if (item.ClosestGrid != null)
                    {
                        closestGrid = new IGrid
                        {
                            gridPair = new IGridPair
                            {
                                iItemA = AddString(item.ClosestGrid.GridPair.ItemA, ref table),
                                iItemB = AddString(item.ClosestGrid.GridPair.ItemB, ref table)
                            }
                        };
                    }
                    // A null or empty intersection list both become null, so an empty list comes
                    // back as null from GetClash.
                    if (item.GridIntersectionsInProximity != null && item.GridIntersectionsInProximity.Count > 0)
                    {
                        intersections = new List<IGridPair>(item.GridIntersectionsInProximity.Count);
                        foreach (SGridPair pair in item.GridIntersectionsInProximity)
                        {
                            intersections.Add(new IGridPair
                            {
                                iItemA = AddString(pair.ItemA, ref table),
                                iItemB = AddString(pair.ItemB, ref table)
                            });
                        }
                    }
                    // Text fields become table indices. All other fields are assigned as they are,
                    // and deduplicated strings such as level or room names are stored only once
                    // across all items.
                    items.Add(new ClashStorageItem
                    {
                        guid = item.guid,
                        FoundAt = item.FoundAt,
                        iName = AddString(item.Name, ref table),
                        state = item.state,
                        Number = item.Number,
                        iApprovedBy = AddString(item.ApprovedBy, ref table),
                        ApprovedAt = item.ApprovedAt,
                        sceneBindUniqueIdA = item.sceneBindUniqueIdA,
                        firstObjectA_evvirel_id = item.firstObjectA_evvirel_id,
                        geometryA_evvirel_id = item.geometryA_evvirel_id,
                        sceneBindUniqueIdB = item.sceneBindUniqueIdB,
                        firstObjectB_evvirel_id = item.firstObjectB_evvirel_id,
                        geometryB_evvirel_id = item.geometryB_evvirel_id,
                        center = item.center,
                        iLevel = AddString(item.Level, ref table),
                        iRoom = AddString(item.Room, ref table),
                        iZone = AddString(item.Zone, ref table),
                        iArea = AddString(item.Area, ref table),
                        iSpace = AddString(item.Space, ref table),
                        ClosestGrid = closestGrid,
                        GridIntersectionsInProximity = intersections,
                        isrcA = AddString(item.SrcA, ref table),
                        isrcB = AddString(item.SrcB, ref table),
                        Contacts = item.Contacts
                    });
                }
                ColorSelectionA = clash.ColorSelectionA;
                ColorSelectionB = clash.ColorSelectionB;
                ColorResolvedIgnored = clash.ColorResolvedIgnored;
                // The table's list becomes the strings field directly, so its order matches the
                // indices handed out by AddString.
                strings = table.list;
                // The threshold is strict. With 101 items the lists are compressed, while with 100
                // items they are stored plainly.
                if (isCompress && items.Count > 100)
                {
                    Compressed packed = new Compressed { items = items, strings = strings };
                    // Clearing both lists makes Serialize omit fields 7 and 8, so only the
                    // compressed blob carries the items and strings.
                    items = null;
                    strings = null;
                    MemoryStream packedStream = ralveto.Utils.Compress(Compressed.SerializeToBytes(packed), -1);
                    compressed = new byte[packedStream.Length];
                    packedStream.Read(compressed, 0, compressed.Length);
                    // Recording Deflate tells GetClash to restore the item and string lists from
                    // the compressed field before using them.
                    compress_method = CompressMethod.Deflate;
                }
            }

            /// <summary>
            /// An empty constructor for the deserializers, which fill fields on an existing
            /// instance.
            /// </summary>
            public RClashStorage()
            {
            }

            /// <summary>
            /// Rebuilds an RClash from the stored fields, resolving each string index through
            /// GetString. Returns null when the compress method is unknown or the item or string
            /// list is missing.
            /// </summary>
            public RClash GetClash()
            {
                switch (compress_method)
                {
                    case CompressMethod.None:
                        break;
                    case CompressMethod.Deflate:
                        // Decompressing writes the restored lists back into this instance's items
                        // and strings, so later calls see them directly.
                        if (compressed != null)
                        {
                            MemoryStream ms = new MemoryStream(compressed);
                            Compressed unpacked = Compressed.Deserialize(ralveto.Utils.Decompress(ms, null, null));
                            items = unpacked.items;
                            strings = unpacked.strings;
                        }
                        break;
                    default:
                        // An unrecognised compress method gives null rather than a partly built
                        // clash.
                        return null;
                }
                // Both lists are needed: items to rebuild, and strings to resolve every index.
                if (items == null || strings == null)
                    return null;

                // Guid byte arrays are converted through ralveto.Utils.fromBytes, while name and
                // test come from the string table, where index 0 gives null.
                RClash clash = new RClash
                {
                    GUID = ralveto.Utils.fromBytes(guid),
                    Name = GetString(iName),
                    Number = Number,
                    state = state,
                    test = GetString(itest),
                    testGUID = ralveto.Utils.fromBytes(test_guid)
                };
                clash.items = new List<RClashItem>(items.Count);
                foreach (ClashStorageItem item in items)
                {
                    SGrid closestGrid = null;
                    List<SGridPair> intersections = null;
                    if (item.ClosestGrid != null)
                    {
                        // The grid pair names are resolved from the table and then passed through
                        // Marker.api.Intern before being stored.
                        closestGrid = new SGrid
                        {
                            GridPair = new SGridPair
                            {
                                ItemA = Marker.api.Intern(GetString(item.ClosestGrid.gridPair.iItemA)),
                                ItemB = Marker.api.Intern(GetString(item.ClosestGrid.gridPair.iItemB))
                            }
                        };
                    }
                    // A null or empty intersection list on the stored item stays null in the
                    // rebuilt item.
                    if (item.GridIntersectionsInProximity != null && item.GridIntersectionsInProximity.Count > 0)
                    {
                        intersections = new List<SGridPair>(item.GridIntersectionsInProximity.Count);
                        foreach (IGridPair pair in item.GridIntersectionsInProximity)
                        {
                            intersections.Add(new SGridPair
                            {
                                ItemA = Marker.api.Intern(GetString(pair.iItemA)),
                                ItemB = Marker.api.Intern(GetString(pair.iItemB))
                            });
                        }
                    }
                    // Each stored item maps back field by field, mirroring the constructor.
                    // Indexed strings are resolved, and the location names also go through
                    // Marker.api.Intern.
                    clash.items.Add(new RClashItem
                    {
                        GUID = ralveto.Utils.fromBytes(item.guid),
                        FoundAt = item.FoundAt,
                        Name = GetString(item.iName),
                        state = item.state,
                        Number = item.Number,
                        ApprovedBy = GetString(item.iApprovedBy),
                        ApprovedAt = item.ApprovedAt,
                        sceneBindUniqueIdA = item.sceneBindUniqueIdA,
                        firstObjectA_evvirel_id = item.firstObjectA_evvirel_id,
                        geometryA_evvirel_id = item.geometryA_evvirel_id,
                        sceneBindUniqueIdB = item.sceneBindUniqueIdB,
                        firstObjectB_evvirel_id = item.firstObjectB_evvirel_id,
                        geometryB_evvirel_id = item.geometryB_evvirel_id,
                        center = item.center,
                        Level = Marker.api.Intern(GetString(item.iLevel)),
                        Room = Marker.api.Intern(GetString(item.iRoom)),
                        Zone = Marker.api.Intern(GetString(item.iZone)),
                        Area = Marker.api.Intern(GetString(item.iArea)),
                        Space = Marker.api.Intern(GetString(item.iSpace)),
                        ClosestGrid = closestGrid,
                        GridIntersectionsInProximity = intersections,
                        SrcA = GetString(item.isrcA),
                        SrcB = GetString(item.isrcB),
                        Contacts = item.Contacts
                    });
                }
                // Colors are copied after the items, so they are set whether or not any items
                // exist.
                clash.ColorSelectionA = ColorSelectionA;
                clash.ColorSelectionB = ColorSelectionB;
                clash.ColorResolvedIgnored = ColorResolvedIgnored;
                return clash;
            }

            /// <summary>
            /// Returns the 1-based index of key in the table, adding it if new; null returns 0. For
            /// example, adding "A", "B", "A" gives 1, 2, 1 and leaves the list as ["A", "B"].
            /// </summary>
            internal static int AddString(string key, ref StringTable table)
            {
                // Nulls are never stored in the table, so 0 is reserved to mean null.
                if (key == null)
                    return 0;
                int index;
                if (!table.dict.TryGetValue(key, out index))
                {
                    // The next position equals the current count, because entries are only ever
                    // appended and the dictionary and list grow together.
                    index = table.dict.Count;
                    table.dict.Add(key, index);
                    table.list.Add(key);
                }
                // The offset by one keeps 0 free for null. GetString subtracts the one again.
                return index + 1;
            }

            /// <summary>
            /// Looks up a 1-based index from AddString in the strings list.
            /// </summary>
            private string GetString(int indx)
            {
                // Index 0, a negative index, an index past the end, or a missing list all give
                // null. For example, with two strings, 3 gives null and 2 gives the second string.
                if (strings == null || indx <= 0 || indx > strings.Count)
                    return null;
                return strings[indx - 1];
            }

            /// <summary>
            /// Holds a pair of string-table indices for two grid item names, as fields 1 and 2 of a
            /// small nested message.
            /// </summary>
            public struct IGridPair
            {
                public int iItemA { get; set; }
                public int iItemB { get; set; }

                /// <summary>
                /// Reads until the stream ends, because this overload has no length to stop at.
                /// </summary>
                public static IGridPair Deserialize(Stream stream)
                {
                    IGridPair instance = new IGridPair();
                    Deserialize(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// Reads a varint length prefix first, then only that many bytes.
                /// </summary>
                public static IGridPair DeserializeLengthDelimited(Stream stream)
                {
                    IGridPair instance = new IGridPair();
                    DeserializeLengthDelimited(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// Reads exactly length bytes, with no prefix expected.
                /// </summary>
                public static IGridPair DeserializeLength(Stream stream, int length)
                {
                    IGridPair instance = new IGridPair();
                    DeserializeLength(stream, length, ref instance);
                    return instance;
                }

                /// <summary>
                /// Wraps the array in a stream and reads the whole of it as one message.
                /// </summary>
                public static IGridPair Deserialize(byte[] buffer)
                {
                    IGridPair instance = new IGridPair();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, ref instance);
                    return instance;
                }

                /// <summary>
                /// Fills the caller's struct through ref and also returns a copy of it.
                /// </summary>
                public static IGridPair Deserialize(byte[] buffer, ref IGridPair instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, ref instance);
                    return instance;
                }

                /// <summary>
                /// The end of the stream ends the message without error. This suits a stream that
                /// holds only this message, since nothing else tells the loop where to stop.
                /// </summary>
                public static IGridPair Deserialize(Stream stream, ref IGridPair instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        switch (keyByte)
                        {
                            case 8:
                                {
                                    // Key 8 is field 1 as a varint, and key 16 is field 2. Both
                                    // are narrowed to int.
                                    instance.iItemA = (int)ProtocolParser.ReadUInt64(stream);
                                    break;
                                }
                            case 16:
                                {
                                    instance.iItemB = (int)ProtocolParser.ReadUInt64(stream);
                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }
                    return instance;
                }

                public static IGridPair DeserializeLengthDelimited(Stream stream, ref IGridPair instance)
                {
                    // The varint prefix is turned into an absolute end position. Fields are read
                    // until that position, and an overrun is rejected at the end.
                    long length = ProtocolParser.ReadUInt32(stream);
                    length += stream.Position;
                    while (stream.Position < length)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                {
                                    instance.iItemA = (int)ProtocolParser.ReadUInt64(stream);

                                    break;
                                }
                            case 16:
                                {
                                    instance.iItemB = (int)ProtocolParser.ReadUInt64(stream);

                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }

                    if (stream.Position != length)
                        throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                public static IGridPair DeserializeLength(Stream stream, int length, ref IGridPair instance)
                {
                    // The caller-supplied length sets the end. Running out of stream before it
                    // throws, while overrunning it throws after the loop.
                    long innerEnd = stream.Position + length;
                    while (stream.Position < innerEnd)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                {
                                    instance.iItemA = (int)ProtocolParser.ReadUInt64(stream);

                                    break;
                                }
                            case 16:
                                {
                                    instance.iItemB = (int)ProtocolParser.ReadUInt64(stream);

                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }

                    if (stream.Position != innerEnd)
                        throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Both indices are always written, including 0, which stands for a null name.
                /// </summary>
                public static void Serialize(Stream stream, IGridPair instance)
                {
                    stream.WriteByte(8);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iItemA);
                    stream.WriteByte(16);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iItemB);
                }

                /// <summary>
                /// Returns the pair's bytes with no length prefix.
                /// </summary>
                public static byte[] SerializeToBytes(IGridPair instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Wraps a single IGridPair as field 1 with wire type 2, so the pair travels as a
            /// length-prefixed nested message.
            /// </summary>
            public class IGrid
            {
                /// <summary>
                /// This must stay a field, not a property, because the deserializers pass it with
                /// ref to fill the struct in place.
                /// </summary>
                public IGridPair gridPair;

                /// <summary>
                /// Creates an instance and reads fields until the end of the stream.
                /// </summary>
                public static IGrid Deserialize(Stream stream)
                {
                    IGrid instance = new IGrid();
                    Deserialize(stream, instance);
                    return instance;
                }

                public static IGrid DeserializeLengthDelimited(Stream stream)
                {
                    IGrid instance = new IGrid();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                public static IGrid DeserializeLength(Stream stream, int length)
                {
                    IGrid instance = new IGrid();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                public static IGrid Deserialize(byte[] buffer)
                {
                    IGrid instance = new IGrid();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                public static IGrid Deserialize(byte[] buffer, IGrid instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                /// <summary>
                /// Like IGridPair.Deserialize, this stops at the end of the stream. Each key 10
                /// reads a length-prefixed pair into the existing gridPair.
                /// </summary>
                public static IGrid Deserialize(Stream stream, IGrid instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    // Passing the field by ref lets the nested reader update the
                                    // pair inside this object, not a copy. A repeated key 10
                                    // overwrites the earlier values.
                                    IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }
                    return instance;
                }

                public static IGrid DeserializeLengthDelimited(Stream stream, IGrid instance)
                {
                    // The outer length bounds the whole grid, while the nested pair checks its own
                    // inner length.
                    long length = ProtocolParser.ReadUInt32(stream);
                    length += stream.Position;
                    while (stream.Position < length)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }

                    if (stream.Position != length)
                        throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                public static IGrid DeserializeLength(Stream stream, int length, IGrid instance)
                {
                    // The end is fixed by the caller's length, and the nested pair still reads its
                    // own prefix.
                    long innerEnd = stream.Position + length;
                    while (stream.Position < innerEnd)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                    break;
                                }
                            default:
                                {
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    uint field = key.Field;
                                    if (field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                }
                        }
                    }

                    if (stream.Position != innerEnd)
                        throw new System.InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>
                /// Always writes the pair, even if it holds only zeros. The pair is serialized into
                /// a temporary stream first, so its length can be written before its bytes.
                /// </summary>
                public static void Serialize(Stream stream, IGrid instance)
                {
                    stream.WriteByte(10);
                    using (var ms = new MemoryStream())
                    {
                        IGridPair.Serialize(ms, instance.gridPair);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
                /// <summary>
                /// Returns the grid's bytes without an outer length prefix.
                /// </summary>
                public static byte[] SerializeToBytes(IGrid instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }
        }
	}
}

/*
 * Writes clash records and reads and writes Compressed, VisSelect and ColorSelect in the Protocol
 * Buffers wire format, using the SilentOrbit ProtocolParser helpers; PhaseSelect is decoded here.
 * Each reader family follows one pattern: public Deserialize overloads funnel into either a loop
 * that runs to end of stream or ReadUntil with a byte limit, and both hand every key byte to
 * ReadField, which fills the instance or skips unknown fields. Writers emit a fixed key, (field
 * number << 3) | wire type, before each value. Nested messages are first serialized into a scratch
 * MemoryStream so their length can be written ahead of them. The length-bounded readers rely on
 * the stream exposing Position.
 */
using System.Collections.Generic;
using System.Linq;
using Evvirel.Clashes;
using System;
using System.Runtime.InteropServices;
using System.Text;
using SilentOrbit.ProtocolBuffers;

using System.IO;

namespace vim {
    public partial class SMarker {

        public partial class RClashStorage {

            public partial struct ClashStorageItem
            {
                /// <summary>
                /// Writes each field as a key followed by its value: 10 is field 1
                /// length-delimited, 16 is field 2 varint and 65 is field 8 fixed 64-bit. Scalar
                /// fields are written even when zero, while guid, ClosestGrid and the two lists are
                /// left out when null. No length prefix is written for the record itself;
                /// Compressed.Serialize adds one through WriteEmbedded.
                /// </summary>
                public static void Serialize(Stream stream, ClashStorageItem instance)
                {
                    // The writer shares the stream with the direct WriteByte calls, so its values
                    // land between the keys in call order. It is never disposed, so the caller's
                    // stream is not closed by it.
                    BinaryWriter writer = new BinaryWriter(stream);

                    if (instance.guid != null)
                    {
                        stream.WriteByte(10);
                        ProtocolParser.WriteBytes(stream, instance.guid);
                    }
                    stream.WriteByte(16);
                    // Only the Ticks count of FoundAt is stored; its DateTimeKind is not written.
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);
                    stream.WriteByte(24);
                    // Values are cast to ulong before varint encoding. A negative signed value
                    // sign-extends, so -1 becomes 0xFFFFFFFFFFFFFFFF and takes ten bytes; casting
                    // back to the signed type on read restores it.
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iName);
                    stream.WriteByte(32);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
                    stream.WriteByte(40);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
                    stream.WriteByte(48);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iApprovedBy);
                    stream.WriteByte(56);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);

                    // Keys 65 to 105 are fields 8 to 13 with wire type 1, which tells readers that
                    // exactly eight raw bytes follow. BinaryWriter writes little-endian, so these
                    // members must be eight bytes wide for readers to stay aligned.
                    stream.WriteByte(65);
                    writer.Write(instance.sceneBindUniqueIdA);
                    stream.WriteByte(73);
                    writer.Write(instance.firstObjectA_evvirel_id);
                    stream.WriteByte(81);
                    writer.Write(instance.geometryA_evvirel_id);
                    stream.WriteByte(89);
                    writer.Write(instance.sceneBindUniqueIdB);
                    stream.WriteByte(97);
                    writer.Write(instance.firstObjectB_evvirel_id);
                    stream.WriteByte(105);
                    writer.Write(instance.geometryB_evvirel_id);

                    // Field 14 (key 114) is an embedded SCenter, written unconditionally;
                    // WriteEmbedded supplies its length prefix.
                    stream.WriteByte(114);
                    SCenter center = instance.center;
                    WriteEmbedded(stream, buffer => SCenter.Serialize(buffer, center));

                    stream.WriteByte(120);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iLevel);
                    // Field numbers 16 and up give keys of 128 or more, which need two varint
                    // bytes. Key 128 (field 16, varint) is 0x80 then 0x01. Key 136 (field 17) is
                    // 136 & 0x7F = 8 with the continuation bit set, which is 136 again, then 1.
                    stream.WriteByte(128); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iRoom);
                    stream.WriteByte(136); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iZone);
                    stream.WriteByte(144); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iArea);
                    stream.WriteByte(152); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.iSpace);

                    // Field 20 (key 162 = 20 << 3 | 2) is only written when a closest grid is set.
                    IGrid closest = instance.ClosestGrid;
                    if (closest != null)
                    {
                        stream.WriteByte(162); stream.WriteByte(1);
                        WriteEmbedded(stream, buffer => IGrid.Serialize(buffer, closest));
                    }

                    // Field 21 is repeated: each pair gets its own key and length prefix, so an
                    // empty list and a null list produce the same bytes.
                    if (instance.GridIntersectionsInProximity != null)
                    {
                        foreach (IGridPair pair in instance.GridIntersectionsInProximity)
                        {
                            stream.WriteByte(170); stream.WriteByte(1);
                            IGridPair current = pair;
                            WriteEmbedded(stream, buffer => IGridPair.Serialize(buffer, current));
                        }
                    }

                    // isrcA and isrcB are varint fields 22 and 23 (keys 176 and 184), each
                    // followed by a second key byte of 1.
                    stream.WriteByte(176); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.isrcA);
                    stream.WriteByte(184); stream.WriteByte(1);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.isrcB);

                    // Contacts is repeated field 24 (key 194), and list order is kept on the wire.
                    if (instance.Contacts != null)
                    {
                        foreach (SCenter contact in instance.Contacts)
                        {
                            stream.WriteByte(194); stream.WriteByte(1);
                            SCenter current = contact;
                            WriteEmbedded(stream, buffer => SCenter.Serialize(buffer, current));
                        }
                    }
                }

                /// <summary>
                /// ToArray returns only the bytes written, not the MemoryStream's larger internal
                /// buffer.
                /// </summary>
                public static byte[] SerializeToBytes(ClashStorageItem instance)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Top-level container: field 1 repeats ClashStorageItem records and field 2 repeats
            /// UTF-8 strings. Readers append to the lists, so decoding into an instance that
            /// already holds entries adds to them.
            /// </summary>
            public class Compressed
            {
                public List<ClashStorageItem> items;
                public List<string> strings {get;set;}

                /// <summary>
                /// The overloads without an instance create a fresh Compressed and delegate to the
                /// overload that fills a given one.
                /// </summary>
                public static Compressed Deserialize(Stream stream)
                {
                    Compressed result = new Compressed();
                    Deserialize(stream, result);
                    return result;
                }
                public static Compressed DeserializeLengthDelimited(Stream stream)
                {
                    Compressed result = new Compressed();
                    DeserializeLengthDelimited(stream, result);
                    return result;
                }
                public static Compressed DeserializeLength(Stream stream, int length)
                {
                    Compressed result = new Compressed();
                    DeserializeLength(stream, length, result);
                    return result;
                }
                /// <summary>
                /// Decodes the whole array as one message with no length prefix.
                /// </summary>
                public static Compressed Deserialize(byte[] buffer)
                {
                    Compressed result = new Compressed();
                    using (MemoryStream ms = new MemoryStream(buffer))
                    {
                        Deserialize((Stream)ms, result);
                    }
                    return result;
                }
                public static Compressed Deserialize(byte[] buffer, Compressed instance)
                {
                    using (MemoryStream ms = new MemoryStream(buffer))
                    {
                        Deserialize((Stream)ms, instance);
                    }
                    return instance;
                }
                /// <summary>
                /// Reads fields until ReadByte reports end of stream, so the message must fill the
                /// rest of the stream. End of stream is checked here only between fields.
                /// </summary>
                public static Compressed Deserialize(Stream stream, Compressed instance)
                {
                    // The lists must exist before ReadField calls Add on them. Existing lists are
                    // kept, not cleared.
                    PrepareLists(instance);
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) break;
                        ReadField(stream, keyByte, instance);
                    }
                    return instance;
                }
                /// <summary>
                /// Reads a varint length, then sets the stop point relative to the position just
                /// after it. For example, a one-byte prefix of 5 read at position 10 leaves
                /// Position at 11 and the limit at 16.
                /// </summary>
                public static Compressed DeserializeLengthDelimited(Stream stream, Compressed instance)
                {
                    PrepareLists(instance);
                    long limit = ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    ReadUntil(stream, limit, instance);
                    return instance;
                }
                /// <summary>
                /// Same as the length-delimited form, but the caller supplies the length and no
                /// prefix is read.
                /// </summary>
                public static Compressed DeserializeLength(Stream stream, int length, Compressed instance)
                {
                    PrepareLists(instance);
                    long limit = stream.Position + length;
                    ReadUntil(stream, limit, instance);
                    return instance;
                }

                /// <summary>
                /// Writes all items as repeated field 1 first, then the strings as repeated field
                /// 2; a null list writes nothing. A null entry in strings makes
                /// Encoding.UTF8.GetBytes throw ArgumentNullException.
                /// </summary>
                public static void Serialize(Stream stream, Compressed instance)
                {
                    if (instance.items != null)
                    {
                        foreach (ClashStorageItem item in instance.items)
                        {
                            stream.WriteByte(10);
                            ClashStorageItem current = item;
                            // Each item is buffered to learn its length because
                            // ClashStorageItem.Serialize writes no prefix of its own. ReadField
                            // reads items back through DeserializeLengthDelimited, which expects
                            // that prefix.
                            WriteEmbedded(stream, buffer => ClashStorageItem.Serialize(buffer, current));
                        }
                    }
                    if (instance.strings != null)
                    {
                        foreach (string s in instance.strings)
                        {
                            stream.WriteByte(18);
                            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(s));
                        }
                    }
                }
                public static byte[] SerializeToBytes(Compressed instance)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }

                /// <summary>
                /// ReadField adds to these lists without checking for null, so every decode path
                /// calls this first.
                /// </summary>
                private static void PrepareLists(Compressed instance)
                {
                    if (instance.items == null) instance.items = new List<ClashStorageItem>();
                    if (instance.strings == null) instance.strings = new List<string>();
                }
                /// <summary>
                /// Stops once Position reaches the limit. If the stream runs out first,
                /// EndOfStreamException is thrown. If the last field runs past the limit, Position
                /// ends beyond it and InvalidOperationException is thrown.
                /// </summary>
                private static void ReadUntil(Stream stream, long limit, Compressed instance)
                {
                    while (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1) throw new EndOfStreamException();
                        ReadField(stream, keyByte, instance);
                    }
                    if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
                }
                /// <summary>
                /// Only the single-byte keys 10 and 18 are matched directly. Any other byte is
                /// taken as the start of a key: ReadKey gets the byte already consumed and reads
                /// any remaining key bytes from the stream, then SkipKey discards the value
                /// according to its wire type, so unknown fields are passed over.
                /// </summary>
                private static void ReadField(Stream stream, int keyByte, Compressed instance)
                {
                    switch (keyByte)
                    {
                        case 10:
                            instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                            break;
                        case 18:
                            instance.strings.Add(ProtocolParser.ReadString(stream));
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            // Field number 0 cannot occur in valid data, so it is reported as a
                            // broken stream instead of being skipped.
                            if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
            }
            
            /// <summary>
            /// With default numbering, None is 0 and Deflate is 1.
            /// </summary>
            public enum CompressMethod
            {
                None,
                Deflate,
            }

            /// <summary>
            /// LayoutKind.Auto lets the runtime choose the field order, so the struct has no fixed
            /// memory layout.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            internal struct StringTable
            {
                public List<string> list;
                public Dictionary<string, int> dict;
            }

            /// <summary>
            /// Serializes a nested message into a scratch MemoryStream, then writes its length as a
            /// varint followed by the bytes. GetBuffer returns the internal array, which can be
            /// longer than the data, so only the first length bytes are copied. For example, a
            /// 300-byte child gets the prefix 0xAC 0x02.
            /// </summary>
            private static void WriteEmbedded(Stream stream, Action<Stream> serialize)
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    serialize(buffer);
                    uint length = (uint)buffer.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(buffer.GetBuffer(), 0, (int)length);
                }
            }
        }

        public class VisSelect
        {
            /// <summary>
            /// Field 1 is an embedded VisGroup; discipline and sceneVisibility are varint fields 2
            /// and 3.
            /// </summary>
            public VisGroup group {get;set;}
            public int discipline {get;set;}
            public int sceneVisibility {get;set;}

            public static VisSelect Deserialize(Stream stream)
            {
                VisSelect result = new VisSelect();
                Deserialize(stream, result);
                return result;
            }
            public static VisSelect DeserializeLengthDelimited(Stream stream)
            {
                VisSelect result = new VisSelect();
                DeserializeLengthDelimited(stream, result);
                return result;
            }
            public static VisSelect DeserializeLength(Stream stream, int length)
            {
                VisSelect result = new VisSelect();
                DeserializeLength(stream, length, result);
                return result;
            }
            public static VisSelect Deserialize(byte[] buffer)
            {
                VisSelect result = new VisSelect();
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, result);
                }
                return result;
            }
            public static VisSelect Deserialize(byte[] buffer, VisSelect instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, instance);
                }
                return instance;
            }
            /// <summary>
            /// No lists need preparing here. If a scalar field occurs more than once, the last
            /// value read wins.
            /// </summary>
            public static VisSelect Deserialize(Stream stream, VisSelect instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) break;
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }
            public static VisSelect DeserializeLengthDelimited(Stream stream, VisSelect instance)
            {
                // Needs a stream with a readable Position; the limit counts from just after the
                // length prefix.
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadUntil(stream, limit, instance);
                return instance;
            }
            public static VisSelect DeserializeLength(Stream stream, int length, VisSelect instance)
            {
                long limit = stream.Position + length;
                ReadUntil(stream, limit, instance);
                return instance;
            }
            /// <summary>
            /// WriteEmbedded is private to RClashStorage and out of reach from this sibling class,
            /// so the same buffer-then-prefix step is done inline. group is omitted when null, but
            /// the two ints are always written, and a negative int becomes a ten-byte varint.
            /// </summary>
            public static void Serialize(Stream stream, VisSelect instance)
            {
                VisGroup grp = instance.group;
                if (grp != null)
                {
                    stream.WriteByte(10);
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        VisGroup.Serialize(buffer, grp);
                        uint length = (uint)buffer.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(buffer.GetBuffer(), 0, (int)length);
                    }
                }
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
            }
            public static byte[] SerializeToBytes(VisSelect instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            private static void ReadUntil(Stream stream, long limit, VisSelect instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    ReadField(stream, keyByte, instance);
                }
                if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
            }
            /// <summary>
            /// Field 1 merges into an existing group instead of replacing it, so a reused instance
            /// or a repeated field combines data the way VisGroup's reader does. The ints come back
            /// through a cast to int, which keeps the low 32 bits: the 0xFFFFFFFFFFFFFFFF written
            /// for -1 reads back as -1.
            /// </summary>
            private static void ReadField(Stream stream, int keyByte, VisSelect instance)
            {
                switch (keyByte)
                {
                    case 10:
                        if (instance.group == null) instance.group = VisGroup.DeserializeLengthDelimited(stream);
                        else VisGroup.DeserializeLengthDelimited(stream, instance.group);
                        break;
                    case 16:
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            /// <summary>
            /// group is copied through VisGroup.clone rather than shared; a null group stays null.
            /// </summary>
            public VisSelect clone()
            {
                VisSelect n = new VisSelect();
                if (group != null) n.group = group.clone();
                n.discipline = discipline;
                n.sceneVisibility = sceneVisibility;
                return n;
            }
            /// <summary>
            /// Two nulls are equal and a single null is not. Otherwise the integer checks run
            /// before the group comparison, and how null groups compare is decided by
            /// VisGroup.isEquals.
            /// </summary>
            public static bool IsEquals(VisSelect s0, VisSelect s1)
            {
                if (s0==null)
                {
                    if (s1 == null) return true;
                    else return false;
                }
                if (s1 == null) return false;

                if (s0.discipline != s1.discipline) return false;
                if (s0.sceneVisibility != s1.sceneVisibility) return false;

                bool grps = VisGroup.isEquals(s0.group, s1.group);
                if (grps == false) return false;

                return true;
            }
        }
		
		// --------
		// COLOR
		//
        public class ColorSelect
        {
            /// <summary>
            /// The only field: an embedded ColorGroup under field 1 (key 10).
            /// </summary>
            public ColorGroup group {get;set;}

            public static ColorSelect Deserialize(Stream stream)
            {
                ColorSelect result = new ColorSelect();
                Deserialize(stream, result);
                return result;
            }
            public static ColorSelect DeserializeLengthDelimited(Stream stream)
            {
                ColorSelect result = new ColorSelect();
                DeserializeLengthDelimited(stream, result);
                return result;
            }
            public static ColorSelect DeserializeLength(Stream stream, int length)
            {
                ColorSelect result = new ColorSelect();
                DeserializeLength(stream, length, result);
                return result;
            }
            public static ColorSelect Deserialize(byte[] buffer)
            {
                ColorSelect result = new ColorSelect();
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, result);
                }
                return result;
            }
            public static ColorSelect Deserialize(byte[] buffer, ColorSelect instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, instance);
                }
                return instance;
            }
            public static ColorSelect Deserialize(Stream stream, ColorSelect instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) break;
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }
            public static ColorSelect DeserializeLengthDelimited(Stream stream, ColorSelect instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadUntil(stream, limit, instance);
                return instance;
            }
            public static ColorSelect DeserializeLength(Stream stream, int length, ColorSelect instance)
            {
                long limit = stream.Position + length;
                ReadUntil(stream, limit, instance);
                return instance;
            }
            /// <summary>
            /// Writes nothing when group is null, so such a selection serializes to zero bytes and
            /// decodes back with a null group.
            /// </summary>
            public static void Serialize(Stream stream, ColorSelect instance)
            {
                ColorGroup grp = instance.group;
                if (grp != null)
                {
                    stream.WriteByte(10);
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        ColorGroup.Serialize(buffer, grp);
                        uint length = (uint)buffer.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(buffer.GetBuffer(), 0, (int)length);
                    }
                }
            }
            public static byte[] SerializeToBytes(ColorSelect instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            private static void ReadUntil(Stream stream, long limit, ColorSelect instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    ReadField(stream, keyByte, instance);
                }
                if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
            }
            /// <summary>
            /// Key 10 merges into an existing group in the same way as VisSelect. Every other key
            /// is skipped, and field number 0 is rejected as a broken stream.
            /// </summary>
            private static void ReadField(Stream stream, int keyByte, ColorSelect instance)
            {
                if (keyByte == 10)
                {
                    if (instance.group == null) instance.group = ColorGroup.DeserializeLengthDelimited(stream);
                    else ColorGroup.DeserializeLengthDelimited(stream, instance.group);
                    return;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            /// <summary>
            /// The group is cloned rather than shared; a null group stays null.
            /// </summary>
            public ColorSelect clone()
            {
                ColorSelect n = new ColorSelect();
                if (group != null) n.group = group.clone();
                return n;
            }
            /// <summary>
            /// Null handling matches VisSelect.IsEquals; beyond that, only the groups are compared.
            /// </summary>
            public static bool IsEquals(ColorSelect s0, ColorSelect s1)
            {
                if (s0 == null)
                {
                    if (s1 == null) return true;
                    else return false;
                }
                if (s1 == null) return false;

                bool grps = ColorGroup.isEquals(s0.group, s1.group);
                if (grps == false) return false;

                return true;
            }
        }
		
		// --------
		// PHASE
		//
        public partial class PhaseSelect
        {
            /// <summary>
            /// sceneState is field 1 (key 8), filter is field 3 (key 24) and activeName is field 4
            /// (key 34, length-delimited). Key 16 for field 2 is not matched and falls through to
            /// the skip path.
            /// </summary>
            public int sceneState { get; set; }
            public int filter { get; set; }
            public string activeName { get; set; }

            public static PhaseSelect Deserialize(Stream stream)
            {
                PhaseSelect result = new PhaseSelect();
                Deserialize(stream, result);
                return result;
            }
            public static PhaseSelect DeserializeLengthDelimited(Stream stream)
            {
                PhaseSelect result = new PhaseSelect();
                DeserializeLengthDelimited(stream, result);
                return result;
            }
            public static PhaseSelect DeserializeLength(Stream stream, int length)
            {
                PhaseSelect result = new PhaseSelect();
                DeserializeLength(stream, length, result);
                return result;
            }
            public static PhaseSelect Deserialize(byte[] buffer)
            {
                PhaseSelect result = new PhaseSelect();
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, result);
                }
                return result;
            }
            public static PhaseSelect Deserialize(byte[] buffer, PhaseSelect instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    Deserialize((Stream)ms, instance);
                }
                return instance;
            }
            /// <summary>
            /// Reads to end of stream. Fields may arrive in any order, and a repeated field
            /// overwrites the earlier value.
            /// </summary>
            public static PhaseSelect Deserialize(Stream stream, PhaseSelect instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) break;
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }
            /// <summary>
            /// The limit counts from just after the varint length prefix, so Position must be
            /// readable.
            /// </summary>
            public static PhaseSelect DeserializeLengthDelimited(Stream stream, PhaseSelect instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadUntil(stream, limit, instance);
                return instance;
            }
            public static PhaseSelect DeserializeLength(Stream stream, int length, PhaseSelect instance)
            {
                long limit = stream.Position + length;
                ReadUntil(stream, limit, instance);
                return instance;
            }

            /// <summary>
            /// Throws EndOfStreamException if the stream ends before the limit, and
            /// InvalidOperationException if the last field overruns it.
            /// </summary>
            private static void ReadUntil(Stream stream, long limit, PhaseSelect instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    ReadField(stream, keyByte, instance);
                }
                if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
            }
            /// <summary>
            /// activeName is read with ReadString, which takes a length-prefixed UTF-8 string.
            /// sceneState and filter keep the low 32 bits of their varints.
            /// </summary>
            private static void ReadField(Stream stream, int keyByte, PhaseSelect instance)
            {
                switch (keyByte)
                {
                    case 8:
                        instance.sceneState = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.filter = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 34:
                        instance.activeName = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
        }
    }
}

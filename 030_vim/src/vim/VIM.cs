/*
 * Reads and writes five message types in the protocol buffer wire format through SilentOrbit's
 * ProtocolParser. The types are a pair of strings, a grid that wraps one pair, a source location
 * with a URL, hash and size, a path location with repeated strings and a nested description, and a
 * set of scene counts. Each type has three read modes that share the same field switch: read to
 * the end of the stream, read a varint length prefix and stop there, or stop after a length the
 * caller passes. Byte-array overloads wrap the buffer in a MemoryStream and pass it to the stream
 * reader. Writers emit each field as a key byte followed by its value, and nested messages are
 * first written to a temporary MemoryStream so their length can be written before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ICSharpCode.SharpZipLib.Zip;

namespace vim
{
    /// <summary>
    /// A value type holding two strings, so copies are independent and reading into an existing
    /// pair needs a ref parameter. Two pairs compare equal no matter which string sits in which
    /// slot.
    /// </summary>
    public struct SGridPair
    {
        /// <summary>
        /// Field 1 on the wire (key byte 10); null means absent, and a null value is not written.
        /// </summary>
        public string ItemA { get; set; }

        /// <summary>
        /// Field 2 on the wire (key byte 18); null means absent, and a null value is not written.
        /// </summary>
        public string ItemB { get; set; }

        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold nothing after this message.
        /// </summary>
        public static SGridPair Deserialize(Stream stream)
        {
            var instance = new SGridPair();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix first and stops after that many bytes, leaving any later
        /// data on the stream unread.
        /// </summary>
        public static SGridPair DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SGridPair();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position; the caller supplies the size
        /// instead of a prefix.
        /// </summary>
        public static SGridPair DeserializeLength(Stream stream, int length)
        {
            var instance = new SGridPair();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array must be one
        /// message with no length prefix.
        /// </summary>
        public static SGridPair Deserialize(byte[] buffer)
        {
            var instance = new SGridPair();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the pair passed by ref and also returns it; fields absent from the buffer keep
        /// whatever values the pair already had.
        /// </summary>
        public static SGridPair Deserialize(byte[] buffer, ref SGridPair instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// The loop ends only when ReadByte returns -1 at a key position; what happens when the
        /// stream ends inside a field value is up to ProtocolParser.
        /// </summary>
        public static SGridPair Deserialize(Stream stream, ref SGridPair instance)
        {
            while (true)
            {
                // A key is a varint of (field number << 3) | wire type, so for field numbers below
                // 16 it fits in one byte and can be matched directly.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 10 is field 1 with wire type 2 (1 << 3 | 2), a length-prefixed UTF-8 string.
                    case 10:
                        instance.ItemA = ProtocolParser.ReadString(stream);
                        continue;
                    // 18 is field 2 with wire type 2 (2 << 3 | 2).
                    case 18:
                        instance.ItemB = ProtocolParser.ReadString(stream);
                        continue;
                    // Any other byte is decoded as a full key, so multi-byte keys and unknown
                    // fields are handled. This includes field 1 or 2 arriving with a different
                    // wire type, for example byte 8.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is not valid in the format, so a zero here means
                            // reading has fallen out of step with the data.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // Unknown fields are skipped by their wire type, so data with extra
                            // fields still reads.
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        public static SGridPair DeserializeLengthDelimited(Stream stream, ref SGridPair instance)
        {
            // The prefix counts the bytes after itself, so adding the position reached after
            // reading it gives the absolute end. For example, a prefix of 5 that finishes at
            // position 10 gives a limit of 15. The stream's Position must be readable.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            // Position is tested before each key, so a zero-length message reads no fields and
            // returns the instance as passed.
            while (stream.Position < limit)
            {
                // Inside a bounded message, the end of the stream before the limit means the data
                // is cut short; in the unbounded reader it is the normal way to stop.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.ItemA = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ItemB = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            // A field whose value runs past the limit leaves Position beyond it. The loop then
            // stops, and this check turns the overrun into an error instead of quietly eating into
            // the next message.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SGridPair DeserializeLength(Stream stream, int length, ref SGridPair instance)
        {
            // Same bounded loop as the length-delimited reader, with the end taken from the
            // caller's length plus the current position.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.ItemA = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ItemB = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Fields are written in number order, each string as key byte, length prefix, then UTF-8
        /// bytes. An empty string is still written, as a key with zero length, so it reads back as
        /// empty rather than null.
        /// </summary>
        public static void Serialize(Stream stream, SGridPair instance)
        {
            if (instance.ItemA != null)
            {
                stream.WriteByte(10);
                var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ItemA);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.ItemB != null)
            {
                stream.WriteByte(18);
                var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ItemB);
                ProtocolParser.WriteBytes(stream, bytes);
            }
        }

        /// <summary>
        /// MemoryStream.ToArray copies only the bytes written, so the result carries no spare
        /// capacity.
        /// </summary>
        public static byte[] SerializeToBytes(SGridPair instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Replaces both strings with what Marker.api.Intern returns for them. Because this is a
        /// struct method, it changes only the copy it is called on; calling it on a value read from
        /// a list leaves the list element as it was.
        /// </summary>
        public void ToIntern()
        {
            ItemA = Marker.api.Intern(ItemA);
            ItemB = Marker.api.Intern(ItemB);
        }
        public bool Contains(string val)
        {

            // string.Equals(string, string) compares ordinally and accepts null, so Contains(null)
            // is true when either slot is null.
            return (string.Equals(ItemA, val) || string.Equals(ItemB, val));
        }

        /// <summary>
        /// Slot order does not matter: ("a","b") equals ("b","a") through the second test, while
        /// ("a","b") against ("a","c") fails both tests.
        /// </summary>
        public static bool IsEquals(SGridPair s0, SGridPair s1)
        {
            if (string.Equals(s0.ItemA, s1.ItemA) && string.Equals(s0.ItemB, s1.ItemB) )
                return true;
            else if (string.Equals(s0.ItemB, s1.ItemA) && string.Equals(s0.ItemA, s1.ItemB))
                return true;
            return false;
        }

        /// <summary>
        /// Compares element by element at the same index, each with the order-insensitive pair
        /// test; the order of the pairs within each list does matter.
        /// </summary>
        public static bool IsEquals(List<SGridPair> s0, List<SGridPair> s1)
        {
            // A null list and an empty list count as equal to each other.
            if (s0 == null || s0.Count == 0)
                return (s1 == null || s1.Count == 0);

            // s0 has entries at this point, so a null or empty s1 makes the result false.
            if (s1 == null || s1.Count == 0)
                return (s0 == null || s0.Count == 0);

            if (s0.Count != s1.Count)
                return false;

            var count = s0.Count;

            // Example: [(a,b)] and [(b,a)] are equal, while [(a,b),(c,d)] and [(c,d),(a,b)] are
            // not, because index 0 holds different pairs.
            for(var l = 0; l < count; l++)
            {
                if (!IsEquals(s0[l], s1[l]))
                    return false;
            }
                return true;

        }

        /// <summary>
        /// A null item concatenates as an empty string, so a pair with both items null prints " -
        /// ".
        /// </summary>
        public override string ToString()
        {
            return ItemA + " - " + ItemB;
        }
    }

    /// <summary>
    /// Message with one nested pair as field 1. The pair is a struct field and is never null, so it
    /// is always written.
    /// </summary>
    public class SGrid
    {
        /// <summary>
        /// A public field rather than a property, so the readers can pass it by ref and fill the
        /// struct in place.
        /// </summary>
        public SGridPair GridPair;

        public static SGrid Deserialize(Stream stream)
        {
            var instance = new SGrid();
            Deserialize(stream, instance);
            return instance;
        }

        public static SGrid DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SGrid();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SGrid DeserializeLength(Stream stream, int length)
        {
            var instance = new SGrid();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SGrid Deserialize(byte[] buffer)
        {
            var instance = new SGrid();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SGrid Deserialize(byte[] buffer, SGrid instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads to the end of the stream. A new grid starts with a default pair whose strings are
        /// both null if field 1 never appears.
        /// </summary>
        public static SGrid Deserialize(Stream stream, SGrid instance)
        {
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // The nested pair is length-prefixed. Passing the field by ref updates the
                        // stored struct directly; passing the value would change only a copy. A
                        // repeated field 1 reads into the same pair, with later strings
                        // overwriting earlier ones.
                        global::vim.SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded by a varint prefix; the nested pair's own prefix must end within this bound, or
        /// the final check throws.
        /// </summary>
        public static SGrid DeserializeLengthDelimited(Stream stream, SGrid instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        global::vim.SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SGrid DeserializeLength(Stream stream, int length, SGrid instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        global::vim.SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Always writes field 1, even when both strings are null, which produces key 10 followed
        /// by a zero length.
        /// </summary>
        public static void Serialize(Stream stream, SGrid instance)
        {
            stream.WriteByte(10);
            // The pair is serialized into a scratch stream first, because its byte length must be
            // known before the length prefix is written.
            using (var ms = new MemoryStream())
            {
                global::vim.SGridPair.Serialize(ms, instance.GridPair);
                // GetBuffer returns the internal array, which may be longer than the data, so only
                // msLength bytes are copied out.
                var msbuf = ms.GetBuffer();
                var msLength = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, msLength);
                stream.Write(msbuf, 0, (int)msLength);
            }
        }

        public static byte[] SerializeToBytes(SGrid instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Two null grids are equal and one null grid is not; otherwise the pairs are compared
        /// without regard to slot order.
        /// </summary>
        public static bool IsEquals(SGrid s0, SGrid s1)
        {
            if (s0 == null && s1 == null)
                return true;
            else if (s0 == null || s1 == null)
                return false;

            return global::vim.SGridPair.IsEquals(s0.GridPair, s1.GridPair);
        }

        /// <summary>
        /// GridPair is a struct, so there is no null to guard against here.
        /// </summary>
        public override string ToString()
        {
            return GridPair.ToString();
        }
    }

    /// <summary>
    /// Message with a UTF-8 url (field 1), an 8-byte fixed hash (field 2) and a varint size (field
    /// 3).
    /// </summary>
    public class SrcLocation
    {

        public string url { get; set; }

        /// <summary>
        /// Sent as a fixed 64-bit value, always 8 bytes whatever the value.
        /// </summary>
        public ulong hash { get; set; }

        /// <summary>
        /// Signed, but sent as the unsigned varint of its bit pattern. For example, -1 becomes
        /// 18446744073709551615, takes ten varint bytes and casts back to -1.
        /// </summary>
        public long size { get; set; }

        public static SrcLocation Deserialize(Stream stream)
        {
            var instance = new SrcLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static SrcLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SrcLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SrcLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new SrcLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SrcLocation Deserialize(byte[] buffer)
        {
            var instance = new SrcLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SrcLocation Deserialize(byte[] buffer, SrcLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SrcLocation Deserialize(Stream stream, SrcLocation instance)
        {
            // Wraps the same stream only for its little-endian ReadUInt64. It is not disposed,
            // because disposing a BinaryReader also closes the stream under it.
            var br = new BinaryReader(stream);
            // hash and size are reset so a reused instance does not keep numbers missing from the
            // new data; url keeps its earlier value when field 1 is absent.
            instance.hash = 0;
            instance.size = 0L;
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        instance.url = ProtocolParser.ReadString(stream);
                        continue;
                    // 17 is field 2 with wire type 1 (2 << 3 | 1), a fixed 64-bit value stored
                    // little-endian, which is the byte order BinaryReader reads.
                    case 17:
                        instance.hash = br.ReadUInt64();
                        continue;
                    // 24 is field 3 with wire type 0 (3 << 3 | 0), a varint read as ulong and cast
                    // back to the signed property.
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as the unbounded reader, stopped by a varint length prefix. The
        /// reset of hash and size happens before the prefix is read and consumes no bytes.
        /// </summary>
        public static SrcLocation DeserializeLengthDelimited(Stream stream, SrcLocation instance)
        {
            var br = new BinaryReader(stream);
            instance.hash = 0;
            instance.size = 0L;
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.url = ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = br.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SrcLocation DeserializeLength(Stream stream, int length, SrcLocation instance)
        {
            var br = new BinaryReader(stream);
            instance.hash = 0;
            instance.size = 0L;
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.url = ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = br.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// url is written only when non-null, but hash and size are written every time, even as
        /// zero, so every output contains keys 17 and 24.
        /// </summary>
        public static void Serialize(Stream stream, SrcLocation instance)
        {
            // BinaryWriter writes the hash as 8 little-endian bytes, which matches wire type 1. It
            // is not disposed, so the caller's stream stays open.
            var bw = new BinaryWriter(stream);
            if (instance.url != null)
            {
                stream.WriteByte(10);
                var bytes = Encoding.UTF8.GetBytes(instance.url);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            stream.WriteByte(17);
            bw.Write(instance.hash);
            stream.WriteByte(24);
            // The cast keeps the bit pattern, so a negative size survives the reader's cast back
            // to long.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
        }

        public static byte[] SerializeToBytes(SrcLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Message with repeated string fields items (1) and tags (2) and an optional nested
    /// description (3) that ObjectDescripDataSerializer reads and writes.
    /// </summary>
    public class PathLocation
    {
        /// <summary>
        /// Each entry is one field-1 occurrence on the wire, and entries keep their order.
        /// </summary>
        public List<string> items { get; set; }

        public List<string> tags { get; set; }

        /// <summary>
        /// Null means absent; when set, the description is written length-prefixed under key 26.
        /// </summary>
        public ObjectDescripData desc { get; set; }

        public static PathLocation Deserialize(Stream stream)
        {
            var instance = new PathLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static PathLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new PathLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static PathLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new PathLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static PathLocation Deserialize(byte[] buffer)
        {
            var instance = new PathLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static PathLocation Deserialize(byte[] buffer, PathLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static PathLocation Deserialize(Stream stream, PathLocation instance)
        {
            // Lists are created if missing so the switch can always add to them. Entries read are
            // appended, so reading into an instance that already has entries extends the lists
            // instead of replacing them.
            if (instance.items == null)
                instance.items = new List<string>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Each occurrence of a repeated string field adds one entry, in stream order.
                    case 10:
                        instance.items.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 18:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    // 26 is field 3 with wire type 2 (3 << 3 | 2), a length-prefixed nested
                    // message.
                    case 26:
                        // The first occurrence creates the description when none exists. An
                        // existing description, or any later occurrence, is passed to the
                        // serializer to be read into the same object.
                        if (instance.desc == null)
                            instance.desc = global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        else
                            global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Same as the unbounded reader but bounded by a varint length prefix; a nested description
        /// must end inside that bound, or the final check throws.
        /// </summary>
        public static PathLocation DeserializeLengthDelimited(Stream stream, PathLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<string>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.items.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 18:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 26:
                        if (instance.desc == null)
                            instance.desc = global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        else
                            global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static PathLocation DeserializeLength(Stream stream, int length, PathLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<string>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.items.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 18:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 26:
                        if (instance.desc == null)
                            instance.desc = global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        else
                            global::vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes all items, then all tags, then the description. A null list is skipped and an
        /// empty list writes nothing, so both read back as empty lists.
        /// </summary>
        public static void Serialize(Stream stream, PathLocation instance)
        {
            if (instance.items != null)
                foreach (var i in instance.items)
                {
                    stream.WriteByte(10);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(i);
                    ProtocolParser.WriteBytes(stream, bytes);
                }
            if (instance.tags != null)
                foreach (var i in instance.tags)
                {
                    stream.WriteByte(18);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(i);
                    ProtocolParser.WriteBytes(stream, bytes);
                }
            // The property is read once into a local, so the null test and the serialize call see
            // the same object.
            var instanceDesc = instance.desc;
            if (instanceDesc != null)
            {
                stream.WriteByte(26);
                // The description goes to a scratch stream first, so its byte length is known for
                // the prefix that follows key 26.
                using (var msDesc = new MemoryStream())
                {
                    global::vim.ObjectDescripDataSerializer.Serialize(msDesc, instanceDesc);
                    // Only the first msDescLength bytes of the internal buffer are data; the rest
                    // is unused capacity.
                    var msDescbuf = msDesc.GetBuffer();
                    var msDescLength = (uint)msDesc.Length;
                    ProtocolParser.WriteUInt32(stream, msDescLength);
                    stream.Write(msDescbuf, 0, (int)msDescLength);
                }
            }
        }

        public static byte[] SerializeToBytes(PathLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Message of three varint counters: objects (1), meshes (2) and faces (3, 64-bit).
    /// </summary>
    public class SceneStats
    {

        public uint objects { get; set; }

        public uint meshes { get; set; }

        /// <summary>
        /// A 64-bit varint, so a very large count can take up to ten bytes.
        /// </summary>
        public ulong faces { get; set; }

        public static SceneStats Deserialize(Stream stream)
        {
            var instance = new SceneStats();
            Deserialize(stream, instance);
            return instance;
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SceneStats();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SceneStats DeserializeLength(Stream stream, int length)
        {
            var instance = new SceneStats();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SceneStats Deserialize(byte[] buffer)
        {
            var instance = new SceneStats();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SceneStats Deserialize(byte[] buffer, SceneStats instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields are not reset, so reading into a used instance keeps the values of any field
        /// absent from the stream.
        /// </summary>
        public static SceneStats Deserialize(Stream stream, SceneStats instance)
        {
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 8, 16 and 24 are fields 1, 2 and 3 with wire type 0, each a varint.
                    case 8:
                        instance.objects = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.meshes = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 24:
                        instance.faces = ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream, SceneStats instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.objects = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.meshes = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 24:
                        instance.faces = ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SceneStats DeserializeLength(Stream stream, int length, SceneStats instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.objects = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.meshes = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 24:
                        instance.faces = ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// All three counts are written every time, even when zero, in field order; a zero takes
        /// one byte after its key.
        /// </summary>
        public static void Serialize(Stream stream, SceneStats instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt32(stream, instance.objects);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt32(stream, instance.meshes);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, instance.faces);
        }

        /// <summary>
        /// Only the written bytes are copied; for example, all counts at zero give six bytes: 8, 0,
        /// 16, 0, 24, 0.
        /// </summary>
        public static byte[] SerializeToBytes(SceneStats instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Reads and writes marker filter preset data in the protocol buffer wire format. The data is a
 * file record holding an identifier, a major and minor version, repeated presets and an optional
 * order message, plus a rules list and an order list whose items pair a GUID string with an
 * integer position. Each type has three read modes that share one field-dispatch loop: read until
 * the stream ends, read a varint length prefix and stop at that boundary, or stop after a byte
 * count the caller gives. Nested messages are always read in the length-prefixed mode. They are
 * written by first serializing into a scratch MemoryStream, so the length can be written before
 * the bytes. The order list can also travel as a Base64 string, and each order item keeps its GUID
 * text and parsed Guid in step through hooks that run before writing and after reading.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using amazon.lib;
using SilentOrbit.ProtocolBuffers;


/*
    Rules list contains then entire list of all rules that make up the marker filter preset.
 */
namespace vim
{
    /// <summary>
    /// Holds a repeated list of rules stored as field 1 of the message. Every read method appends
    /// to Rules, and every write emits one length-prefixed entry per rule, in list order.
    /// </summary>
    public class MarkerFilterPresetRules
    {
        /// <summary>
        /// Null is allowed here. The readers replace null with an empty list before adding, and
        /// Serialize writes nothing for a null list, so null and empty both read back as an empty
        /// list.
        /// </summary>
        public List<MarkerFilterPreset.Rule> Rules { get; set; }
        /// <summary>
        /// Reads a new instance from the stream's current position until ReadByte reports the end,
        /// so the stream must hold this message and nothing after it.
        /// </summary>
        public static MarkerFilterPresetRules Deserialize(Stream stream)
        {
            MarkerFilterPresetRules instance = new MarkerFilterPresetRules();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a new instance whose byte count comes first as a varint. Use this when the message
        /// is embedded in a larger stream, because reading stops at the prefixed boundary rather
        /// than at the end of the stream.
        /// </summary>
        public static MarkerFilterPresetRules DeserializeLengthDelimited(Stream stream)
        {
            MarkerFilterPresetRules instance = new MarkerFilterPresetRules();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a new instance from exactly length bytes, for callers that already know the size;
        /// no prefix is read from the stream.
        /// </summary>
        public static MarkerFilterPresetRules DeserializeLength(Stream stream, int length)
        {
            MarkerFilterPresetRules instance = new MarkerFilterPresetRules();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole buffer in a MemoryStream and reads to its end. An empty buffer yields an
        /// instance with an empty, non-null Rules list.
        /// </summary>
        public static MarkerFilterPresetRules Deserialize(byte[] buffer)
        {
            MarkerFilterPresetRules instance = new MarkerFilterPresetRules();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads into an instance the caller supplies, so rules decoded from the buffer are
        /// appended after any rules it already holds rather than replacing them.
        /// </summary>
        public static MarkerFilterPresetRules Deserialize(byte[] buffer, MarkerFilterPresetRules instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader for the read-to-end mode. It loops one key at a time, dispatches on the raw
        /// first key byte, and returns when the stream runs out at a key boundary.
        /// </summary>
        public static MarkerFilterPresetRules Deserialize(Stream stream, MarkerFilterPresetRules instance)
        {
            // Creating the list only when it is null is what lets repeated reads into one instance
            // merge: existing entries stay and new ones are appended.
            if (instance.Rules == null)
                instance.Rules = new List<MarkerFilterPreset.Rule>();
            while (true)
            {
                // Reaching the end of the stream is a normal stop only here, between fields;
                // running out inside a nested rule is handled by the nested reader.
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key byte 10 is field 1 with wire type 2, that is (1 << 3) | 2, a
                    // length-delimited embedded message. Each occurrence adds one rule, decoded up
                    // to its own length prefix.
                    case 10:
                        {
                            {
                                instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    // Any other first byte is decoded as a full varint key, which also covers keys
                    // for large field numbers that need more than one byte.
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not valid in the wire format, so it is treated as
                        // corrupt input rather than skipped.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped according to their wire type, so data written
                        // with extra fields still loads and those fields are dropped.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        

        public static MarkerFilterPresetRules DeserializeLengthDelimited(Stream stream, MarkerFilterPresetRules instance)
        {
            if (instance.Rules == null)
                instance.Rules = new List<MarkerFilterPreset.Rule>();
            // The prefix is a relative byte count, and adding the position after it gives an
            // absolute end offset; for example, a prefix of 7 read leaving Position at 20 gives
            // limit 27. This needs a stream whose Position can be read.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Being past it means a nested
                // field consumed bytes beyond this message's boundary, and that is reported as an
                // error instead of returning a partial result.
                if (stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Unlike the read-to-end mode, running out of bytes before the limit is an error,
                // because the prefix promised more data.
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            {
                                instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MarkerFilterPresetRules DeserializeLength(Stream stream, int length, MarkerFilterPresetRules instance)
        {
            if (instance.Rules == null)
                instance.Rules = new List<MarkerFilterPreset.Rule>();
            // The limit comes from the caller's length and no prefix is read. A length of 0
            // returns at once with only the list initialized.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            {
                                instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes each rule as key byte 10, then a varint byte count, then the rule bytes. Nothing
        /// is written for a null or empty list, and both read back as an empty list.
        /// </summary>
        public static void Serialize(Stream stream, MarkerFilterPresetRules instance)
        {
            if (instance.Rules != null)
            {
                foreach (var itemRules in instance.Rules)
                {
                    {
                        {
                            // The key byte goes to the output before the rule is encoded. The rule
                            // goes to a scratch stream first, because its length must be known
                            // before the length prefix can be written.
                            stream.WriteByte(10);
                            using (var ms = new MemoryStream())
                            {
                                MarkerFilterPreset.Rule.Serialize(ms, itemRules);
                                uint soFar = (uint)ms.Length;
                                // The varint length must come before the payload so that
                                // DeserializeLengthDelimited on the read side can compute where
                                // this rule ends.
                                ProtocolParser.WriteUInt32(stream, soFar);
                                // GetBuffer returns the scratch stream's internal array, which may
                                // be longer than what was written, so only the first soFar bytes
                                // are copied.
                                stream.Write(ms.GetBuffer(), 0,
                                    (int)soFar);
                            }
                        }

                    }
                }
            }
        }
        
        /// <summary>
        /// ToArray returns only the written bytes, so the result is exactly the encoded message
        /// with no outer prefix; Deserialize(byte[]) reads it back.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetRules instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}

namespace vim
{
    /// <summary>
    /// An ordered list of items, each tying a GUID to an integer position. It has the same read and
    /// write modes as the rules list, plus a Base64 text form.
    /// </summary>
    public class MarkerFilterPresetsOrder
    {
        /// <summary>
        /// Repeated field 1. As with Rules, a null list writes nothing and reads back as an empty
        /// list, and reads into an existing instance append to it.
        /// </summary>
        public List<MarkerFilterPresetsOrder.Item> Items { get; set; }
        public static MarkerFilterPresetsOrder Deserialize(Stream stream)
        {
            MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsOrder DeserializeLengthDelimited(Stream stream)
        {
            MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsOrder DeserializeLength(Stream stream, int length)
        {
            MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerFilterPresetsOrder Deserialize(byte[] buffer)
        {
            MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerFilterPresetsOrder Deserialize(byte[] buffer, MarkerFilterPresetsOrder instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same key loop as the rules list, but each field-1 entry is decoded as an Item, whose own
        /// reader parses its GUID text before returning.
        /// </summary>
        public static MarkerFilterPresetsOrder Deserialize(Stream stream, MarkerFilterPresetsOrder instance)
        {
            if (instance.Items == null)
                instance.Items = new List<MarkerFilterPresetsOrder.Item>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        {
                            {
                                instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Prefixed mode for the order list; the file record reads its field 5 through this method.
        /// </summary>
        public static MarkerFilterPresetsOrder DeserializeLengthDelimited(Stream stream, MarkerFilterPresetsOrder instance)
        {
            if (instance.Items == null)
                instance.Items = new List<MarkerFilterPresetsOrder.Item>();
            // Same absolute limit as in the rules reader: the prefix plus the position after it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            {
                                instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MarkerFilterPresetsOrder DeserializeLength(Stream stream, int length, MarkerFilterPresetsOrder instance)
        {
            if (instance.Items == null)
                instance.Items = new List<MarkerFilterPresetsOrder.Item>();
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            {
                                instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Each item is encoded through Item.Serialize, which first copies a non-empty GUID into
        /// its guid text, so writing can change the items' guid strings.
        /// </summary>
        public static void Serialize(Stream stream, MarkerFilterPresetsOrder instance)
        {
            if (instance.Items != null)
            {
                foreach (var itemItems in instance.Items)
                {
                    {
                        {
                            stream.WriteByte(10);
                            using (var ms = new MemoryStream())
                            {
                                MarkerFilterPresetsOrder.Item.Serialize(ms, itemItems);
                                uint soFar = (uint)ms.Length;
                                ProtocolParser.WriteUInt32(stream, soFar);
                                stream.Write(ms.GetBuffer(), 0,
                                    (int)soFar);
                            }
                        }

                    }
                }
            }
        }
        
        public static byte[] SerializeToBytes(MarkerFilterPresetsOrder instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        /// <summary>
        /// Returns the Base64 form of the same bytes SerializeToBytes produces, with no length
        /// prefix; FromBase64String is its inverse.
        /// </summary>
        public string ToBase64String()
        {
            return Convert.ToBase64String(SerializeToBytes(this));
        }

        /// <summary>
        /// Never throws. Any failure in Base64 decoding or message parsing is logged with the
        /// exception message and turned into null, so callers must handle null for both missing and
        /// bad input.
        /// </summary>
        public static MarkerFilterPresetsOrder FromBase64String(string base64String)
        {
            try
            {
                // Null or empty text returns null, not an empty order, so the return value alone
                // does not tell absent text apart from a parse failure.
                if (String.IsNullOrEmpty(base64String))
                    return null;

                // Convert.FromBase64String throws FormatException on malformed text; that error,
                // and any parse error, lands in the catch below.
                byte[] bytes = Convert.FromBase64String(base64String);
                return MarkerFilterPresetsOrder.Deserialize(bytes);
            }
            catch (Exception e)
            {
                Log.Write("Error parsing MarkerFilterPresetsOrder : {0}", e.Message);
                return null;
            }
        }
        
        /// <summary>
        /// One order entry: field 1 is the GUID as text and field 2 is the order value. The GUID
        /// field is a parsed copy, kept in step by the before and after hooks.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// The serialized form of the GUID. It may be null, in which case Serialize omits field
            /// 1.
            /// </summary>
            public string guid { get; set; }
            /// <summary>
            /// A plain field, neither a property nor serialized. It is filled from guid after every
            /// read and, when non-empty, copied into guid before every write; Guid.Empty means
            /// there is no valid GUID.
            /// </summary>
            public Guid GUID;
            /// <summary>
            /// Always written, even when 0; negative values survive a round trip through the ulong
            /// varint cast.
            /// </summary>
            public int Order { get; set; }
            public static MarkerFilterPresetsOrder.Item Deserialize(Stream stream)
            {
                MarkerFilterPresetsOrder.Item instance = new MarkerFilterPresetsOrder.Item();
                Deserialize(stream, instance);
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLengthDelimited(Stream stream)
            {
                MarkerFilterPresetsOrder.Item instance = new MarkerFilterPresetsOrder.Item();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLength(Stream stream, int length)
            {
                MarkerFilterPresetsOrder.Item instance = new MarkerFilterPresetsOrder.Item();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item Deserialize(byte[] buffer)
            {
                MarkerFilterPresetsOrder.Item instance = new MarkerFilterPresetsOrder.Item();
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item Deserialize(byte[] buffer,
                MarkerFilterPresetsOrder.Item instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item Deserialize(Stream stream,
                MarkerFilterPresetsOrder.Item instance)
            {
                // There is no list to set up here. Fields read later overwrite earlier ones, so a
                // repeated guid or Order keeps the last value.
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            {
                                // Field 1, wire type 2: a length-prefixed UTF-8 string.
                                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        case 16:
                            {
                                // Field 2, wire type 0: a varint read as ulong and cast to int,
                                // keeping the low 32 bits in an unchecked context. For example, -1
                                // is written as ulong 18446744073709551615 and reads back as -1.
                                instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        default:
                            Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                // Parsing runs once, after all fields are read, so GUID reflects the final guid
                // text. Every read mode does this, including reads into an existing instance.
                instance.AfterDeserialize();
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLengthDelimited(Stream stream,
                MarkerFilterPresetsOrder.Item instance)
            {
                // Same prefixed boundary handling as the list readers; an item embedded in the
                // order list is always read through this method.
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            {
                                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        case 16:
                            {
                                instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        default:
                            Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                // Runs only after the loop reaches the limit exactly; if an exception is thrown
                // above, GUID is left as it was.
                instance.AfterDeserialize();
                return instance;
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLength(Stream stream, int length,
                MarkerFilterPresetsOrder.Item instance)
            {
                // Reads exactly length bytes with no prefix, then parses GUID as the other modes
                // do.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            {
                                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        case 16:
                            {
                                instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        default:
                            Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// BeforeSerialize runs first, so a non-empty GUID overwrites guid on this instance
            /// before it is written. A GUID equal to Guid.Empty leaves any existing guid text as it
            /// is.
            /// </summary>
            public static void Serialize(Stream stream, MarkerFilterPresetsOrder.Item instance)
            {
                instance.BeforeSerialize();
                {
                    // A null guid writes no field 1; reading such bytes leaves guid null and GUID
                    // empty.
                    if (instance.guid != null)
                    {
                        stream.WriteByte(10);
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
                            System.Text.Encoding.UTF8.GetBytes(instance.guid));
                    }
                }
                {
                    // Field 2 is written even when it is 0. The int is cast to ulong, so a
                    // negative order is sign-extended and takes ten varint bytes.
                    stream.WriteByte(16);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
                }
            }

            public static byte[] SerializeToBytes(MarkerFilterPresetsOrder.Item instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            
            /// <summary>
            /// Copies GUID into guid in the default hyphenated form of Guid.ToString. It is skipped
            /// for Guid.Empty, so an empty GUID never erases the text.
            /// </summary>
            public void update_guid()
            {
                if (GUID != Guid.Empty)
                    this.guid = GUID.ToString();
            }
            
            /// <summary>
            /// Parses guid into GUID. Null, empty or unparsable text all give Guid.Empty, so
            /// callers test GUID against Guid.Empty rather than catching errors.
            /// </summary>
            public void update_GUID()
            {
                if (string.IsNullOrEmpty(this.guid))
                {
                    GUID = Guid.Empty;
                }
                else
                {
                    try
                    {
                        // The Guid(string) constructor accepts several text formats and throws on
                        // anything else; the catch below turns every failure into Guid.Empty.
                        GUID = new Guid(this.guid);
                    }
                    catch
                    {
                        GUID = Guid.Empty;
                    }
                }
            }
            
            /// <summary>
            /// Hook that Serialize calls before writing any field.
            /// </summary>
            public void BeforeSerialize()
            {
                update_guid();
            }
            
            /// <summary>
            /// Hook called at the end of every Deserialize variant, after the field loop finishes.
            /// </summary>
            public void AfterDeserialize()
            {
                update_GUID();
            }
        }
    }
}


namespace vim
{
    /// <summary>
    /// Top-level record for a presets file: an identifier, a major and minor version, repeated
    /// presets and one optional order message. It is read and written with the same three modes as
    /// the list types.
    /// </summary>
    public class MarkerFilterPresetsFile
    {
        /// <summary>
        /// Field 1. It is null when absent on read and omitted on write when null.
        /// </summary>
        public string Ident { get; set; }
        /// <summary>
        /// Field 2. It is 0 when absent on read, but it is always written.
        /// </summary>
        public int VersionMajor { get; set; }
        /// <summary>
        /// Field 3; it follows the same rules as VersionMajor.
        /// </summary>
        public int VersionMinor { get; set; }
        /// <summary>
        /// Repeated field 4. The readers create the list when it is null and then append, so
        /// reading into an existing instance merges presets.
        /// </summary>
        public List<MarkerFilterPreset> Presets { get; set; }
        /// <summary>
        /// Field 5. It stays null when the input has no field 5, and Serialize then writes nothing
        /// for it.
        /// </summary>
        public MarkerFilterPresetsOrder PresetsOrder { get; set; }
        
        public static MarkerFilterPresetsFile Deserialize(Stream stream)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLengthDelimited(Stream stream)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLength(Stream stream, int length)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile Deserialize(byte[] buffer)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile Deserialize(byte[] buffer, MarkerFilterPresetsFile instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core read-to-end loop for the file record. Fields may arrive in any order, since each
        /// key byte is dispatched on its own.
        /// </summary>
        public static MarkerFilterPresetsFile Deserialize(Stream stream, MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new List<MarkerFilterPreset>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 as a length-delimited string; if Ident is repeated, the
                    // last value is kept.
                    case 10:
                        {
                            instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }
                    // Keys 16 and 24 are fields 2 and 3 as varints, cast to int in the same way as
                    // Item.Order.
                    case 16:
                        {
                            instance.VersionMajor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    case 24:
                        {
                            instance.VersionMinor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    // Key 34 is field 4, (4 << 3) | 2. Each occurrence is one preset, read up to
                    // its own length prefix and appended.
                    case 34:
                        {
                            {
                                instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    // Key 42 is field 5, (5 << 3) | 2. The first occurrence creates the order; a
                    // later one merges into it, so its items are appended to the existing Items
                    // list rather than replacing it.
                    case 42:
                        {
                            if (instance.PresetsOrder == null)
                                instance.PresetsOrder =
                                    MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                            else
                                MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                            continue;
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLengthDelimited(Stream stream,
            MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new List<MarkerFilterPreset>();
            // Absolute end offset, computed as in the list readers.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }
                    case 16:
                        {
                            instance.VersionMajor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    case 24:
                        {
                            instance.VersionMinor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    case 34:
                        {
                            {
                                instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    case 42:
                        {
                            if (instance.PresetsOrder == null)
                                instance.PresetsOrder =
                                    MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                            else
                                MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                            continue;
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLength(Stream stream, int length,
            MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new List<MarkerFilterPreset>();
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        }
                    case 16:
                        {
                            instance.VersionMajor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    case 24:
                        {
                            instance.VersionMinor = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        }
                    case 34:
                        {
                            {
                                instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        }
                    case 42:
                        {
                            if (instance.PresetsOrder == null)
                                instance.PresetsOrder =
                                    MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                            else
                                MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                            continue;
                        }
                    default:
                        Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in ascending field-number order: Ident if it is not null, then both
        /// versions, then each preset as key 34 with a length prefix, and finally the order as key
        /// 42 with a length prefix if it is present.
        /// </summary>
        public static void Serialize(Stream stream, MarkerFilterPresetsFile instance)
        {
            {
                if (instance.Ident != null)
                {
                    stream.WriteByte(10);
                    // WriteBytes writes the UTF-8 bytes after a varint length, which matches
                    // ReadString on the read side.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
                        System.Text.Encoding.UTF8.GetBytes(instance.Ident));
                }
            }
            {
                stream.WriteByte(16);
                // Both versions are written even when they are 0, so a reader always sees fields 2
                // and 3 in output from this method.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.VersionMajor);
            }
            {
                stream.WriteByte(24);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.VersionMinor);
            }
            if (instance.Presets != null)
            {
                foreach (var itemPresets in instance.Presets)
                {
                    {
                        {
                            stream.WriteByte(34);
                            using (var ms = new MemoryStream())
                            {
                                // Presets are encoded to a scratch stream for the same reason as
                                // rules: the length prefix must be known before the bytes are
                                // written.
                                MarkerFilterPreset.Serialize(ms, itemPresets);
                                uint soFar = (uint) ms.Length;
                                ProtocolParser.WriteUInt32(stream, soFar);
                                stream.Write(ms.GetBuffer(), 0,
                                    (int) soFar);
                            }
                        }

                    }
                }
            }
            // Read once into a local so that the null check and the write use the same object.
            var presetsOrder = instance.PresetsOrder;
            if (presetsOrder != null)
            {
                {
                    {
                        stream.WriteByte(42);
                        using (var ms = new MemoryStream())
                        {
                            // Serializing the order changes its items' guid text through
                            // Item.BeforeSerialize.
                            MarkerFilterPresetsOrder.Serialize(ms, presetsOrder);
                            uint soFar = (uint) ms.Length;
                            ProtocolParser.WriteUInt32(stream, soFar);
                            stream.Write(ms.GetBuffer(), 0,
                                (int) soFar);
                        }
                    }

                }
            }
        }
        
        /// <summary>
        /// Returns the file bytes with no outer length prefix; Deserialize(byte[]) reads them back.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetsFile instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Reads and writes an automation record, an integer action plus a list of rule messages, in
 * protocol buffer wire format using the SilentOrbit ProtocolParser helpers. The public Deserialize
 * overloads create or wrap an instance and pass it to one of three parsing loops. Those loops
 * differ only in where they stop: at the end of the stream, at a varint length prefix, or at a
 * length the caller gives. Each loop maps key bytes to fields and hands every rule to
 * SAdvancedAutomationRule.DeserializeLengthDelimited. Serialize emits the same keys and buffers
 * each rule first so that its length can be written ahead of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Mutable container; AdvancedAutomationRules stays null until a Deserialize call creates it or
    /// the caller sets it, and a null list makes Serialize write no rules.
    /// </summary>
    public class SAdvancedAutomationData
    {
        /// <summary>
        /// Field 1, a varint; negative values survive a round trip because (ulong) sign-extends in
        /// an unchecked context, so -1 goes out as a ten-byte varint and the (int) cast on read
        /// keeps the low 32 bits, giving -1 again.
        /// </summary>
        public int Action { get; set; }
        /// <summary>
        /// Field 2, repeated; each rule is its own length-delimited entry, so rules keep the order
        /// in which they were read.
        /// </summary>
        public List<SAdvancedAutomationRule> AdvancedAutomationRules;
        public static SAdvancedAutomationData Deserialize(Stream stream)
        {
            SAdvancedAutomationData instance = new SAdvancedAutomationData();
            Deserialize(stream, instance);
            return instance;
        }

        public static SAdvancedAutomationData DeserializeLengthDelimited(Stream stream)
        {
            SAdvancedAutomationData instance = new SAdvancedAutomationData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SAdvancedAutomationData DeserializeLength(Stream stream, int length)
        {
            SAdvancedAutomationData instance = new SAdvancedAutomationData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SAdvancedAutomationData Deserialize(byte[] buffer)
        {
            SAdvancedAutomationData instance = new SAdvancedAutomationData();
            using (var ms = new MemoryStream(buffer))
            	Deserialize(ms, instance);
            return instance;
        }

        public static SAdvancedAutomationData Deserialize(byte[] buffer, SAdvancedAutomationData instance)
        {
            using (var ms = new MemoryStream(buffer))
            	Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Parses until ReadByte returns -1, so the message must run to the end of the stream.
        /// Rules are appended to any existing list, so reusing an instance accumulates them, while
        /// Action takes the last value seen.
        /// </summary>
        public static SAdvancedAutomationData Deserialize(Stream stream, SAdvancedAutomationData instance)
        {
            if(instance.AdvancedAutomationRules == null)
                instance.AdvancedAutomationRules = new List<SAdvancedAutomationRule>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key 8 is field 1 with wire type 0 (1 << 3 | 0).
                    case 8:
                        instance.Action = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 18 is field 2 with wire type 2 (2 << 3 | 2): a length prefix followed by
                    // one rule.
                    case 18:
                        instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
                        continue;
                    // Other key bytes are decoded and skipped, so unknown fields are tolerated;
                    // this covers multi-byte keys and also known field numbers sent with another
                    // wire type. A field number of 0 is never valid and aborts the parse.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if(field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SAdvancedAutomationData DeserializeLengthDelimited(Stream stream, SAdvancedAutomationData instance)
        {
            if(instance.AdvancedAutomationRules == null)
                instance.AdvancedAutomationRules = new List<SAdvancedAutomationRule>();
            // The varint length becomes absolute by adding the position after it; for example, a
            // prefix of 5 that ends at position 10 gives a limit of 15. The stream must report
            // Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out before the limit means truncated input, unlike the unbounded reader,
                // where -1 is a normal end.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Action = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if(field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field that runs across the limit leaves Position beyond it, so this catches a
            // length prefix that disagrees with the content.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SAdvancedAutomationData DeserializeLength(Stream stream, int length, SAdvancedAutomationData instance)
        {
            if(instance.AdvancedAutomationRules == null)
                instance.AdvancedAutomationRules = new List<SAdvancedAutomationRule>();
            // Same loop as above, but the caller supplies the byte count instead of it being read
            // from a prefix.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Action = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if(field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes Action even when it is zero, so the output is never empty; a null rule list
        /// writes nothing for field 2.
        /// </summary>
        public static void Serialize(Stream stream, SAdvancedAutomationData instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Action);
            if(instance.AdvancedAutomationRules != null)
            {
                foreach(SAdvancedAutomationRule element in instance.AdvancedAutomationRules)
                {
                    stream.WriteByte(18);
                    // Each rule is serialized into a scratch stream first because its length must
                    // come before it. GetBuffer returns the underlying array, which can be longer
                    // than the data, so only len1 bytes are copied.
                    using (var msField = new MemoryStream())
                    {
                        SAdvancedAutomationRule.Serialize(msField, element);
                        uint len1 = (uint)msField.Length;
                        ProtocolParser.WriteUInt32(stream, len1);
                        stream.Write(msField.GetBuffer(), 0, (int)len1);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray returns an array of exactly the written length, unlike the raw buffer used for
        /// nested fields.
        /// </summary>
        public static byte[] SerializeToBytes(SAdvancedAutomationData instance)
        {
        	using (var ms = new MemoryStream())
        	{
        		Serialize(ms, instance);
        		return ms.ToArray();
        	}
        }
    }
}

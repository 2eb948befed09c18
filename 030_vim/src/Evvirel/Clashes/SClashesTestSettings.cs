/*
 * Converts clash-test settings between in-memory structs and the protocol buffers wire format,
 * using the SilentOrbit ProtocolParser helpers. SClashTestIgnoreRule holds a rule type, two lists
 * of search-set references and an optional property condition. SClashesTestCustomization holds a
 * GUID, two search-set lists, a set of nested settings structs, a list of ignore rules and an
 * optional clashes limit. Each struct has three readers that differ only in where a message ends:
 * at end of stream, after a varint length prefix, or after a byte count the caller gives.
 * Serialize writes fields in ascending field order and wraps each nested message as a length
 * prefix followed by its bytes; the customization reader decodes each field-12 entry with the
 * ignore rule's length-delimited reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    /// <summary>
    /// One ignore rule of a clash test, encoded as field 1 (RuleType, varint), fields 2 and 3
    /// (repeated SSearchSetRef messages) and field 4 (Condition as a length-delimited byte blob).
    /// Because it is a struct, assignment copies it, but copies share the same list objects while
    /// each gets its own RuleType.
    /// </summary>
    public struct SClashTestIgnoreRule
    {
        /// <summary>
        /// Hidden from the debugger so that only the RuleType property shows.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int ruleType;

        public int RuleType
        {
            get { return this.ruleType; }
            set { this.ruleType = value; }
        }
        /// <summary>
        /// Field 2; each element is written as its own length-delimited entry, and the readers
        /// append to this list rather than replace it.
        /// </summary>
        public List<Evvirel.Clashes.SSearchSetRef> SearchSets;
        /// <summary>
        /// Field 3, handled exactly like SearchSets but under key byte 26.
        /// </summary>
        public List<Evvirel.Clashes.SSearchSetRef> SearchSetsB;

        /// <summary>
        /// Hidden from the debugger; code reaches it through Condition, and the wire format reaches
        /// it through condition_storage.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ralveto.Project.Props5.Search.PropertyCondition condition;

        /// <summary>
        /// Null means no condition, and Serialize then leaves field 4 out.
        /// </summary>
        public ralveto.Project.Props5.Search.PropertyCondition Condition
        {
            get { return condition; }
            set { condition = value; }
        }

        // Helper to (de)serialize SClashTestIgnoreRule.condition
        public byte[] condition_storage
        {
            // Converts Condition into its vim.SearchProto message with create() and serializes
            // that message. A null Condition yields null, which Serialize takes as the signal to
            // omit field 4.
            get
            {
                if (Condition == null)
                    return null;
                vim.SearchProto.PropertyCondition temp = Condition.create();
                return vim.SearchProto.PropertyCondition.SerializeToBytes(temp);
            }
            set
            {
                // A null blob clears Condition; otherwise the bytes are parsed as a
                // vim.SearchProto.PropertyCondition and wrapped. Because each call replaces
                // Condition, when field 4 appears more than once the last occurrence wins.
                if (value == null)
                {
                    Condition = null;
                }
                else
                {
                    Condition = new ralveto.Project.Props5.Search.PropertyCondition(vim.SearchProto.PropertyCondition.Deserialize(value));
                }
            }
        }
        /// <summary>
        /// Reads a whole unprefixed message, up to the end of the stream, into a fresh default
        /// instance whose lists start null and are created by the ref overload.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule Deserialize(System.IO.Stream stream)
        {
            Evvirel.Clashes.SClashTestIgnoreRule instance = default(Evvirel.Clashes.SClashTestIgnoreRule);
            Evvirel.Clashes.SClashTestIgnoreRule.Deserialize(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads a message that starts with a varint byte length and stops after exactly that many
        /// bytes; this is the form used when a rule is nested inside another message.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule DeserializeLengthDelimited(System.IO.Stream stream)
        {
            Evvirel.Clashes.SClashTestIgnoreRule instance = default(Evvirel.Clashes.SClashTestIgnoreRule);
            Evvirel.Clashes.SClashTestIgnoreRule.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads a message whose byte length the caller already knows; no prefix is read from the
        /// stream.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule DeserializeLength(System.IO.Stream stream, int length)
        {
            Evvirel.Clashes.SClashTestIgnoreRule instance = default(Evvirel.Clashes.SClashTestIgnoreRule);
            Evvirel.Clashes.SClashTestIgnoreRule.DeserializeLength(stream, length, ref instance);
            return instance;
        }
        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the buffer must hold exactly
        /// one unprefixed message.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule Deserialize(byte[] buffer)
        {
            var instance = default(Evvirel.Clashes.SClashTestIgnoreRule);
            using (var ms = new System.IO.MemoryStream(buffer))
                Evvirel.Clashes.SClashTestIgnoreRule.Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Fills the caller's instance from the buffer and also returns a copy of it; entries
        /// already in the instance's lists are kept and new ones are appended.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule Deserialize(byte[] buffer, ref Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Evvirel.Clashes.SClashTestIgnoreRule.Deserialize(ms, ref instance);
            return instance;
        }
        public static Evvirel.Clashes.SClashTestIgnoreRule Deserialize(System.IO.Stream stream, ref Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            // Lists are created only when absent, so a caller-supplied instance with filled lists
            // is extended, not cleared.
            if (instance.SearchSets == null)
                instance.SearchSets = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            while (true)
            {
                // End of stream (-1) is the only normal exit, so this overload consumes everything
                // left in the stream.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Key bytes are (field number << 3) | wire type: 8 is field 1 as a varint, and 18,
                // 26 and 34 are fields 2, 3 and 4, length-delimited. Only these single-byte keys
                // are matched directly; any other byte goes to default.
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and truncated to int. A negative RuleType
                        // such as -1 is written by Serialize as the ulong 0xFFFFFFFFFFFFFFFF (a
                        // ten-byte varint), and this cast turns it back into -1.
                        instance.RuleType = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // Each occurrence adds one element, so repeated field 2 entries build up
                        // in wire order.
                        instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        // Assigning through condition_storage parses the bytes into a
                        // PropertyCondition at once.
                        instance.condition_storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        // For an unlisted key, ReadKey decodes the full varint key, which may run
                        // past the byte already read, and SkipKey steps over its value by wire
                        // type. Fields this reader does not know are therefore passed over rather
                        // than rejected.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is never valid in protocol buffers, so it indicates a
                        // misaligned or corrupt stream.
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        /// <summary>
        /// Fills instance from a message prefixed by its varint length and appends to any lists it
        /// already holds.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule DeserializeLengthDelimited(System.IO.Stream stream, ref Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            // Turns the relative length into an absolute end offset. Example: a prefix of 5 read
            // at offset 0 leaves the stream at 1, so pos becomes 6 and the loop reads offsets 1 to
            // 5. The stream must support Position.
            long pos = ProtocolParser.ReadUInt32(stream);
            pos += stream.Position;
            while (true)
            {
                if (stream.Position < pos)
                {
                    int keyByte = stream.ReadByte();
                    // Unlike the unbounded reader, running out of data before pos is an error,
                    // because the prefix promised more bytes.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.RuleType = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            instance.condition_storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    // A value that ran past pos leaves Position beyond the end; that overshoot is
                    // reported instead of letting reading continue into the next message.
                    if (stream.Position != pos)
                        throw new System.InvalidOperationException("Read past max limit");
                    break;
                }
            }
            return instance;
        }
        /// <summary>
        /// Works like the length-delimited reader, except that the end offset comes from the length
        /// argument: Position 10 with length 4 gives an end of 14.
        /// </summary>
        public static Evvirel.Clashes.SClashTestIgnoreRule DeserializeLength(System.IO.Stream stream, int length, ref Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            long pos = stream.Position + length;
            while (true)
            {
                if (stream.Position < pos)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.RuleType = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            instance.condition_storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    if (stream.Position != pos)
                        throw new System.InvalidOperationException("Read past max limit");
                    break;
                }
            }
            return instance;
        }
        /// <summary>
        /// Writes the rule with no outer length prefix; callers that nest it, such as the
        /// customization's field 12, add the prefix themselves.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            // RuleType is written unconditionally, even when zero, so field 1 appears in every
            // encoded rule.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.RuleType);
            // A null list and an empty list both write nothing, so both read back as an empty
            // list.
            if (instance.SearchSets != null)
            {
                foreach (Evvirel.Clashes.SSearchSetRef sr in instance.SearchSets)
                {
                    stream.WriteByte(18);
                    // Each element is first serialized into a scratch buffer, because its length
                    // must be written before its bytes.
                    using (MemoryStream ms = new System.IO.MemoryStream())
                    {
                        Evvirel.Clashes.SSearchSetRef.Serialize(ms, sr);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the MemoryStream's internal array, which can be longer
                        // than its content, so only the first length bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.SearchSetsB != null)
            {
                foreach (Evvirel.Clashes.SSearchSetRef sr in instance.SearchSetsB)
                {
                    stream.WriteByte(26);
                    using (MemoryStream ms = new System.IO.MemoryStream())
                    {
                        Evvirel.Clashes.SSearchSetRef.Serialize(ms, sr);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // Reading condition_storage runs the Condition conversion; a null result leaves field
            // 4 out completely.
            byte[] condition = instance.condition_storage;
            if (condition != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, condition);
            }
        }
        /// <summary>
        /// Returns a new array holding exactly the written bytes; unlike GetBuffer, ToArray drops
        /// the unused capacity.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.Clashes.SClashTestIgnoreRule instance)
        {
            using (var ms = new System.IO.MemoryStream())
            { Evvirel.Clashes.SClashTestIgnoreRule.Serialize(ms, instance); return ms.ToArray(); }
        }
    }

    /// <summary>
    /// Full customization of one clash test, encoded as fields 1 to 13. Field 1 is the GUID as
    /// bytes, fields 2, 3 and 12 are repeated messages, and fields 4 to 11 and 13 are single nested
    /// messages.
    /// </summary>
    public struct SClashesTestCustomization
    {

        /// <summary>
        /// In-memory identifier; the wire format carries it through the guid property.
        /// </summary>
        public System.Guid GUID;

        // Helper to (de)serialize SClashesTestCustomization.guid
        public byte[] guid
        {
            // Both directions are handed to Utils, so the byte layout is whatever toBytes and
            // fromBytes produce, and a round trip through Serialize and Deserialize relies on the
            // two matching.
            get { return Utils.toBytes(GUID); }
            set { GUID = Utils.fromBytes(value); }
        }
        /// <summary>
        /// Field 2; the readers append to this list.
        /// </summary>
        public List<Evvirel.Clashes.SSearchSetRef> SearchSetsA;
        public List<Evvirel.Clashes.SSearchSetRef> SearchSetsB;
        /// <summary>
        /// Fields 4 to 11 are structs, so they are never null, and Serialize writes every one of
        /// them even at default values.
        /// </summary>
        public Evvirel.Clashes.SClashesTestRule Rule;
        public Evvirel.Clashes.SClashesTestLevelModel LevelModel;
        public Evvirel.Clashes.SClashesTestGridModels GridModels;
        public Evvirel.Clashes.SClashesTestClashNaming ClashNaming;
        public Evvirel.Clashes.SClashesTestClashMetadata ClashMetadata;
        public Evvirel.Clashes.SClashesTestGrouping Grouping;
        public Evvirel.Clashes.SClashesTestIssueAutomation IssueAutomation;
        public Evvirel.Clashes.SClashesTestIssueViewSettings IssueViewSettings;
        /// <summary>
        /// Field 12; each rule is nested with its own length prefix and read back with
        /// SClashTestIgnoreRule.DeserializeLengthDelimited.
        /// </summary>
        public List<Evvirel.Clashes.SClashTestIgnoreRule> IgnoreRules;
        /// <summary>Field 13 (the next free number), written only when set.</summary>
        public Evvirel.Clashes.SClashesTestClashesLimit ClashesLimit;
        /// <summary>
        /// Not part of the wire format: no Serialize or Deserialize method here reads or writes it.
        /// </summary>
        public long db_id;
        /// <summary>
        /// Like db_id, never serialized by this struct.
        /// </summary>
        public bool IsRO;
        /// <summary>
        /// Reads an unprefixed message to the end of the stream into a fresh default instance.
        /// </summary>
        public static Evvirel.Clashes.SClashesTestCustomization Deserialize(System.IO.Stream stream)
        {
            Evvirel.Clashes.SClashesTestCustomization instance = default(Evvirel.Clashes.SClashesTestCustomization);
            Evvirel.Clashes.SClashesTestCustomization.Deserialize(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads one varint-length-prefixed message into a fresh default instance.
        /// </summary>
        public static Evvirel.Clashes.SClashesTestCustomization DeserializeLengthDelimited(System.IO.Stream stream)
        {
            Evvirel.Clashes.SClashesTestCustomization instance = default(Evvirel.Clashes.SClashesTestCustomization);
            Evvirel.Clashes.SClashesTestCustomization.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static Evvirel.Clashes.SClashesTestCustomization DeserializeLength(System.IO.Stream stream, int length)
        {
            Evvirel.Clashes.SClashesTestCustomization instance = default(Evvirel.Clashes.SClashesTestCustomization);
            Evvirel.Clashes.SClashesTestCustomization.DeserializeLength(stream, length, ref instance);
            return instance;
        }
        /// <summary>
        /// The buffer must contain exactly one unprefixed message, because reading stops only at
        /// the end of the MemoryStream.
        /// </summary>
        public static Evvirel.Clashes.SClashesTestCustomization Deserialize(byte[] buffer)
        {
            var instance = default(Evvirel.Clashes.SClashesTestCustomization);
            using (var ms = new System.IO.MemoryStream(buffer))
                Evvirel.Clashes.SClashesTestCustomization.Deserialize(ms, ref instance);
            return instance;
        }
        public static Evvirel.Clashes.SClashesTestCustomization Deserialize(byte[] buffer, ref Evvirel.Clashes.SClashesTestCustomization instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Evvirel.Clashes.SClashesTestCustomization.Deserialize(ms, ref instance);
            return instance;
        }
        public static Evvirel.Clashes.SClashesTestCustomization Deserialize(System.IO.Stream stream, ref Evvirel.Clashes.SClashesTestCustomization instance)
        {
            // Only missing lists are created; lists already on a caller's instance keep their
            // contents and receive the decoded entries.
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new List<Evvirel.Clashes.SClashTestIgnoreRule>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Every key here is (field << 3) | 2: 10 is field 1, 18 to 90 are fields 2 to 11,
                // and 98 and 106 are fields 12 and 13, all length-delimited. The order of the
                // cases does not affect which branch a byte takes.
                switch (keyByte)
                {
                    case 10:
                        // The guid setter converts the raw bytes to GUID through Utils.fromBytes
                        // straight away.
                        instance.guid = ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        instance.SearchSetsA.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        // Passing the field by ref lets the nested reader write directly into
                        // instance.Rule instead of returning a copy that would need assigning
                        // back.
                        Evvirel.Clashes.SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                        continue;
                    case 42:
                        Evvirel.Clashes.SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                        continue;
                    case 50:
                        Evvirel.Clashes.SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                        continue;
                    case 58:
                        Evvirel.Clashes.SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                        continue;
                    case 66:
                        Evvirel.Clashes.SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                        continue;
                    case 74:
                        Evvirel.Clashes.SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                        continue;
                    case 82:
                        Evvirel.Clashes.SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                        continue;
                    case 90:
                        Evvirel.Clashes.SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                        continue;
                    case 106:
                        // If field 13 is absent, ClashesLimit keeps the value instance already
                        // had, which is the default for the non-ref overloads.
                        Evvirel.Clashes.SClashesTestClashesLimit.DeserializeLengthDelimited(stream, ref instance.ClashesLimit);
                        continue;
                    case 98:
                        // Each field-12 entry adds one SClashTestIgnoreRule, read through its own
                        // length prefix.
                        instance.IgnoreRules.Add(Evvirel.Clashes.SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Unknown fields are skipped the same way as in SClashTestIgnoreRule, and
                        // field 0 again signals a corrupt stream.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static Evvirel.Clashes.SClashesTestCustomization DeserializeLengthDelimited(System.IO.Stream stream, ref Evvirel.Clashes.SClashesTestCustomization instance)
        {
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new List<Evvirel.Clashes.SClashTestIgnoreRule>();
            // Absolute end offset is the prefix value plus the position after the prefix, computed
            // as in SClashTestIgnoreRule.DeserializeLengthDelimited.
            long pos = ProtocolParser.ReadUInt32(stream);
            pos += stream.Position;
            while (true)
            {
                if (stream.Position < pos)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            instance.SearchSetsA.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            Evvirel.Clashes.SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                            continue;
                        case 42:
                            Evvirel.Clashes.SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                            continue;
                        case 50:
                            Evvirel.Clashes.SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                            continue;
                        case 58:
                            Evvirel.Clashes.SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                            continue;
                        case 66:
                            Evvirel.Clashes.SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                            continue;
                        case 74:
                            Evvirel.Clashes.SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                            continue;
                        case 82:
                            Evvirel.Clashes.SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                            continue;
                        case 90:
                            Evvirel.Clashes.SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                            continue;
                        case 106:
                            Evvirel.Clashes.SClashesTestClashesLimit.DeserializeLengthDelimited(stream, ref instance.ClashesLimit);
                            continue;
                        case 98:
                            instance.IgnoreRules.Add(Evvirel.Clashes.SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    // Reports a nested value that overran the declared length.
                    if (stream.Position != pos)
                        throw new System.InvalidOperationException("Read past max limit");
                    break;
                }
            }
            return instance;
        }
        public static Evvirel.Clashes.SClashesTestCustomization DeserializeLength(System.IO.Stream stream, int length, ref Evvirel.Clashes.SClashesTestCustomization instance)
        {
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new List<Evvirel.Clashes.SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new List<Evvirel.Clashes.SClashTestIgnoreRule>();
            // End offset comes from the length the caller gives, not from the stream.
            long pos = stream.Position + length;
            while (true)
            {
                if (stream.Position < pos)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            instance.SearchSetsA.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.SearchSetsB.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            Evvirel.Clashes.SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                            continue;
                        case 42:
                            Evvirel.Clashes.SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                            continue;
                        case 50:
                            Evvirel.Clashes.SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                            continue;
                        case 58:
                            Evvirel.Clashes.SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                            continue;
                        case 66:
                            Evvirel.Clashes.SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                            continue;
                        case 74:
                            Evvirel.Clashes.SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                            continue;
                        case 82:
                            Evvirel.Clashes.SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                            continue;
                        case 90:
                            Evvirel.Clashes.SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                            continue;
                        case 106:
                            Evvirel.Clashes.SClashesTestClashesLimit.DeserializeLengthDelimited(stream, ref instance.ClashesLimit);
                            continue;
                        case 98:
                            instance.IgnoreRules.Add(Evvirel.Clashes.SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                {
                    if (stream.Position != pos)
                        throw new System.InvalidOperationException("Read past max limit");
                    break;
                }
            }
            return instance;
        }
        /// <summary>
        /// Writes fields 1 to 13 in ascending order with no outer prefix; wrap the output in a
        /// length prefix yourself if it is nested.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.Clashes.SClashesTestCustomization instance)
        {
            byte[] guid = instance.guid;
            // Field 1 is left out only when Utils.toBytes returns null for the current GUID.
            if (guid != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, guid);
            }
            if (instance.SearchSetsA != null)
            {
                foreach (Evvirel.Clashes.SSearchSetRef sr in instance.SearchSetsA)
                {
                    stream.WriteByte(18);
                    using (MemoryStream ms = new System.IO.MemoryStream())
                    {
                        Evvirel.Clashes.SSearchSetRef.Serialize(ms, sr);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.SearchSetsB != null)
            {
                foreach (Evvirel.Clashes.SSearchSetRef sr in instance.SearchSetsB)
                {
                    stream.WriteByte(26);
                    using (MemoryStream ms = new System.IO.MemoryStream())
                    {
                        Evvirel.Clashes.SSearchSetRef.Serialize(ms, sr);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // Fields 4 to 11 have no presence check: each is always written as key, length and
            // body, so every encoded customization contains all eight.
            stream.WriteByte(34);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestRule.Serialize(ms, instance.Rule);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(42);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestLevelModel.Serialize(ms, instance.LevelModel);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(50);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestGridModels.Serialize(ms, instance.GridModels);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(58);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestClashNaming.Serialize(ms, instance.ClashNaming);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(66);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestClashMetadata.Serialize(ms, instance.ClashMetadata);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(74);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestGrouping.Serialize(ms, instance.Grouping);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(82);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestIssueAutomation.Serialize(ms, instance.IssueAutomation);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            stream.WriteByte(90);
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                Evvirel.Clashes.SClashesTestIssueViewSettings.Serialize(ms, instance.IssueViewSettings);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
            // A null or empty IgnoreRules list writes nothing; each rule is serialized into a
            // scratch stream so that its length can come first.
            if (instance.IgnoreRules != null)
            {
                foreach (Evvirel.Clashes.SClashTestIgnoreRule sr in instance.IgnoreRules)
                {
                    stream.WriteByte(98);
                    using (MemoryStream ms = new System.IO.MemoryStream())
                    {
                        Evvirel.Clashes.SClashTestIgnoreRule.Serialize(ms, sr);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // ClashesLimit is written only when its Limit is nonzero, so a zero limit produces no
            // field-13 bytes, and a default instance read back keeps its default ClashesLimit.
            if (instance.ClashesLimit.Limit != 0)
            {
                stream.WriteByte(106);
                using (MemoryStream ms = new System.IO.MemoryStream())
                {
                    Evvirel.Clashes.SClashesTestClashesLimit.Serialize(ms, instance.ClashesLimit);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }
        }
        /// <summary>
        /// Returns exactly the serialized bytes in a new array, without the MemoryStream's spare
        /// capacity.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.Clashes.SClashesTestCustomization instance)
        {
            using (var ms = new System.IO.MemoryStream())
            { Evvirel.Clashes.SClashesTestCustomization.Serialize(ms, instance); return ms.ToArray(); }
        }
    }
}

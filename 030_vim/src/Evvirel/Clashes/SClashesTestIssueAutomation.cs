/*
 * Holds the issue-automation settings of a clash test as a value type and converts them to and
 * from protocol buffer wire format. A flag enum and IsExist let callers test which settings the
 * Fields mask marks, while the other properties carry the values themselves. Those values include
 * two string lists and nested deadline and advanced-automation messages. The Deserialize overloads
 * build a default struct, or take one by ref, and route it to three parsing loops that stop at end
 * of stream, at a length prefix, or at a length the caller gives. Nested messages are parsed by
 * their own types' length-delimited readers, and Serialize writes the same key bytes in field
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Value type: copies share the same list and nested-message references, so changing Wathers or
    /// Tags through one copy shows in the other. The overloads that take the instance by ref write
    /// into the caller's variable.
    /// </summary>
    public struct SClashesTestIssueAutomation
    {
		/// <summary>
		/// Bit values for the Fields mask; each distinct value is a single power of two, so values
		/// can be combined with |.
		/// </summary>
		[global::System.Flags]
		public enum Field : int
		{
			Stamp = 1,
			Assignee = 2,
			Prority = 4,
			Deadline = 8,
			Wathers = 16,
			WathersTags = 32,
			// The names the viewer's other generations of code use for the same bits.
			ISSUE_STAMP = Stamp, ISSUE_ASSIGNEE = Assignee, AssigneeUserEmail = Assignee,
			ISSUE_PRIORITY = Prority, Priority = Prority, ISSUE_DEADLINE = Deadline, DEADLINE = Deadline,
			ISSUE_WATHERS = Wathers, ISSUE_TAGS = WathersTags,
		}
        /// <summary>
        /// Bit mask of Field values, sent as field 1. Serialize does not consult it: strings and
        /// nested messages are written or left out by their null checks alone.
        /// </summary>
        public int Fields { get; set; }
        /// <summary>
        /// This and the next property are fields 2 and 3, bools sent as varints and always written.
        /// </summary>
        public bool IsSyncAllClashes { get; set; }
        public bool IsAddClashNumberToIssueName { get; set; }
        /// <summary>
        /// This and Assignee are fields 4 and 5, UTF-8 strings; null means absent and is not
        /// written.
        /// </summary>
        public string Stamp { get; set; }
        public string Assignee { get; set; }
        /// <summary>
        /// Field 6, a varint cast to and from int in the same way as Fields.
        /// </summary>
        public int Prority { get; set; }
        /// <summary>
        /// Field 7, a nested length-delimited message; it stays null when the input does not
        /// contain it.
        /// </summary>
        public SDateOffset Deadline { get; set; }
        /// <summary>
        /// Wathers and Tags are fields 8 and 9, repeated strings with one key per element. The
        /// Deserialize loops create empty lists when they are null and append to lists that already
        /// exist.
        /// </summary>
        public List<string> Wathers { get; set; }
        public List<string> Tags { get; set; }
        /// <summary>
        /// Field 10; when it is already set, incoming data is passed into the existing object,
        /// whose rule list then grows rather than being replaced.
        /// </summary>
        public SAdvancedAutomationData AdvancedAutomationData { get; set; }
        /// <summary>
        /// True when any bit of the argument is set in Fields, not only when all are. With Fields =
        /// 5 (Stamp | Prority), IsExist(Field.Assignee) gives 5 &amp; 2 = 0, false, while
        /// IsExist(Field.Stamp | Field.Assignee) gives 5 &amp; 3 = 1, true.
        /// </summary>
        public bool IsExist(SClashesTestIssueAutomation.Field fields) { return ((Fields & (int)fields) != 0); }
        
        /// <summary>
        /// A new struct has null lists and null references; the ref overload fills them.
        /// </summary>
        public static SClashesTestIssueAutomation Deserialize(Stream stream)
        {
            var instance = new SClashesTestIssueAutomation();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTestIssueAutomation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SClashesTestIssueAutomation();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTestIssueAutomation DeserializeLength(Stream stream, int length)
        {
            var instance = new SClashesTestIssueAutomation();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesTestIssueAutomation Deserialize(byte[] buffer)
        {
            var instance = new SClashesTestIssueAutomation();
            using (var ms = new MemoryStream(buffer))
            	Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Updates the caller's variable through ref and also returns a copy of it.
        /// </summary>
        public static SClashesTestIssueAutomation Deserialize(byte[] buffer, ref SClashesTestIssueAutomation instance)
        {
            using (var ms = new MemoryStream(buffer))
            	Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads until the end of the stream. A repeated key overwrites scalars and strings but
        /// appends to the lists, so deserializing twice into one instance doubles Wathers and Tags.
        /// </summary>
        public static SClashesTestIssueAutomation Deserialize(Stream stream, ref SClashesTestIssueAutomation instance)
        {
            if(instance.Wathers == null)
                instance.Wathers = new List<string>();
            if(instance.Tags == null)
                instance.Tags = new List<string>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key bytes are field << 3 | wire type: 8, 16, 24 and 48 are varints for
                    // fields 1, 2, 3 and 6. Keys 34, 42, 58, 66, 74 and 82 are the
                    // length-delimited fields 4, 5, 7, 8, 9 and 10.
                    case 8:
                        instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.IsSyncAllClashes = ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.IsAddClashNumberToIssueName = ProtocolParser.ReadBool(stream);
                        continue;
                    case 34:
                        instance.Stamp = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.Assignee = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // An existing Deadline is handed to SDateOffset's reader instead of a new one
                    // being allocated, and the return value is not used.
                    case 58:
                        if(instance.Deadline == null)
                            instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
                        else
                            SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                        continue;
                    case 66:
                        instance.Wathers.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 74:
                        instance.Tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 82:
                        if(instance.AdvancedAutomationData == null)
                            instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
                        else
                            SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
                        continue;
                    // Unrecognized keys, multi-byte ones included, are decoded and skipped; a
                    // field number of 0 marks corrupt input.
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

        /// <summary>
        /// Reads a varint byte count, then parses fields until Position reaches that many bytes
        /// past the prefix; for example, a prefix of 12 that ends at position 40 stops at 52.
        /// </summary>
        public static SClashesTestIssueAutomation DeserializeLengthDelimited(Stream stream, ref SClashesTestIssueAutomation instance)
        {
            if(instance.Wathers == null)
                instance.Wathers = new List<string>();
            if(instance.Tags == null)
                instance.Tags = new List<string>();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream before the limit means the prefix promised more bytes than exist.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.IsSyncAllClashes = ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.IsAddClashNumberToIssueName = ProtocolParser.ReadBool(stream);
                        continue;
                    case 34:
                        instance.Stamp = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.Assignee = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        if(instance.Deadline == null)
                            instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
                        else
                            SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                        continue;
                    case 66:
                        instance.Wathers.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 74:
                        instance.Tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 82:
                        if(instance.AdvancedAutomationData == null)
                            instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
                        else
                            SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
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
            // Detects a nested value or string that ran past the declared length.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, except that the caller gives the length; a length
        /// of 0 reads nothing and leaves only the newly created empty lists.
        /// </summary>
        public static SClashesTestIssueAutomation DeserializeLength(Stream stream, int length, ref SClashesTestIssueAutomation instance)
        {
            if(instance.Wathers == null)
                instance.Wathers = new List<string>();
            if(instance.Tags == null)
                instance.Tags = new List<string>();
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.IsSyncAllClashes = ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.IsAddClashNumberToIssueName = ProtocolParser.ReadBool(stream);
                        continue;
                    case 34:
                        instance.Stamp = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.Assignee = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        if(instance.Deadline == null)
                            instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
                        else
                            SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                        continue;
                    case 66:
                        instance.Wathers.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 74:
                        instance.Tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 82:
                        if(instance.AdvancedAutomationData == null)
                            instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
                        else
                            SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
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
        /// Writes fields in ascending number order. Fields, both bools and Prority are always
        /// written, even at zero, while null strings, a null Deadline, null lists and a null
        /// AdvancedAutomationData are left out.
        /// </summary>
        public static void Serialize(Stream stream, SClashesTestIssueAutomation instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Fields);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.IsSyncAllClashes);
            stream.WriteByte(24);
            ProtocolParser.WriteBool(stream, instance.IsAddClashNumberToIssueName);
            if(instance.Stamp != null)
            {
                stream.WriteByte(34);
                // Strings are UTF-8 encoded and written with a length prefix, matching ReadString
                // on the way in.
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Stamp));
            }

            if(instance.Assignee != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Assignee));
            }

            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Prority);
            if(instance.Deadline != null)
            {
                stream.WriteByte(58);
                // Nested messages are built in a scratch stream so that their byte length can be
                // written before them; only len2 bytes of the possibly larger GetBuffer array are
                // copied.
                using (var msField = new MemoryStream())
                {
                    SDateOffset.Serialize(msField, instance.Deadline);
                    uint len2 = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, len2);
                    stream.Write(msField.GetBuffer(), 0, (int)len2);
                }
            }
            if(instance.Wathers != null)
            {
                // Each element gets its own key 66 and its own length, so an empty list emits
                // nothing.
                foreach(string element in instance.Wathers)
                {
                    stream.WriteByte(66);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(element));
                }
            }
            if(instance.Tags != null)
            {
                foreach(string element in instance.Tags)
                {
                    stream.WriteByte(74);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(element));
                }
            }
            if(instance.AdvancedAutomationData != null)
            {
                stream.WriteByte(82);
                // Same buffering as for Deadline; the nested Serialize always writes its Action,
                // so this entry is never zero-length.
                using (var msField = new MemoryStream())
                {
                    SAdvancedAutomationData.Serialize(msField, instance.AdvancedAutomationData);
                    uint len9 = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, len9);
                    stream.Write(msField.GetBuffer(), 0, (int)len9);
                }
            }
        }

        /// <summary>
        /// ToArray returns an array of exactly the written length.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestIssueAutomation instance)
        {
        	using (var ms = new MemoryStream())
        	{
        		Serialize(ms, instance);
        		return ms.ToArray();
        	}
        }
    }
}

/*
 * Copies a host search condition into plain properties and back, and reads and writes those
 * properties in the protocol-buffer wire format. The NW constructor captures a condition and
 * ToSearchCondition rebuilds one. DeserializeLengthDelimited reads a length-prefixed message,
 * while Serialize writes the fields only.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;
using NW = Autodesk.Navisworks.Api;

namespace Evvirel
{
    /// <summary>
    /// One search condition of a stored selection set: category and property (names and display names), options,
    /// comparison and the compared value as its display string.
    /// </summary>
    public class SerSearchCondition
    {
        public string m_category { get; set; }
        public string m_category_display { get; set; }
        public string m_property { get; set; }
        public string m_property_display { get; set; }
        public int m_options { get; set; }
        public int m_comparison { get; set; }
        public string m_value { get; set; }

        public SerSearchCondition()
        {
        }

        /// <summary>
        /// An absent category, property or value stays null here, and ToSearchCondition turns it
        /// back into a null argument.
        /// </summary>
        public SerSearchCondition(NW.SearchCondition condition)
        {
            m_category = condition.Category?.Name;
            m_category_display = condition.Category?.DisplayName;
            m_property = condition.Property?.Name;
            m_property_display = condition.Property?.DisplayName;
            m_options = (int)condition.Options;
            m_comparison = (int)condition.Comparison;
            m_value = condition.Value?.ToDisplayString();
        }

        public NW.SearchCondition ToSearchCondition()
        {
            // A display name whose name is null is dropped, since each constant is built only when
            // its name is set; the value comes back from its display string, not its original data
            // kind.
            return new NW.SearchCondition(
                m_category == null ? null : new NW.NamedConstant(m_category, m_category_display),
                m_property == null ? null : new NW.NamedConstant(m_property, m_property_display),
                (NW.SearchConditionOptions)m_options,
                (NW.SearchConditionComparison)m_comparison,
                m_value == null ? null : NW.VariantData.FromDisplayString(m_value));
        }

        public static SerSearchCondition DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SerSearchCondition();
            // The varint prefix counts the message bytes that follow it, so limit becomes the
            // stream position where the message ends.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Each key byte is the field number times eight plus the wire type: 10 is field 1
                // as a length-delimited string, and 40 is field 5 as a varint. Fields never met
                // keep null or zero.
                switch (keyByte)
                {
                    case 10: instance.m_category = ProtocolParser.ReadString(stream); continue;
                    case 18: instance.m_category_display = ProtocolParser.ReadString(stream); continue;
                    case 26: instance.m_property = ProtocolParser.ReadString(stream); continue;
                    case 34: instance.m_property_display = ProtocolParser.ReadString(stream); continue;
                    case 40: instance.m_options = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 48: instance.m_comparison = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 58: instance.m_value = ProtocolParser.ReadString(stream); continue;
                    default:
                        // Any other key, multi-byte ones included, is read in full and its value
                        // skipped, so unknown fields are passed over.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field whose value ran past the prefixed length leaves the position beyond limit
            // and is rejected here.
            if (stream.Position != limit)
                throw new IOException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// No length prefix is written, while DeserializeLengthDelimited reads one, so a caller
        /// must write the byte length first. A condition with only m_category "A" and zero options
        /// and comparison gives seven bytes: 10, 1, the letter, 40, 0, 48, 0.
        /// </summary>
        public static void Serialize(Stream stream, SerSearchCondition instance)
        {
            if (instance.m_category != null) { stream.WriteByte(10); ProtocolParser.WriteString(stream, instance.m_category); }
            if (instance.m_category_display != null) { stream.WriteByte(18); ProtocolParser.WriteString(stream, instance.m_category_display); }
            if (instance.m_property != null) { stream.WriteByte(26); ProtocolParser.WriteString(stream, instance.m_property); }
            if (instance.m_property_display != null) { stream.WriteByte(34); ProtocolParser.WriteString(stream, instance.m_property_display); }
            // Options and comparison are always written, even when zero, while null strings are
            // left out.
            stream.WriteByte(40); ProtocolParser.WriteUInt64(stream, (ulong)instance.m_options);
            stream.WriteByte(48); ProtocolParser.WriteUInt64(stream, (ulong)instance.m_comparison);
            if (instance.m_value != null) { stream.WriteByte(58); ProtocolParser.WriteString(stream, instance.m_value); }
        }
    }
}

/*
 * Holds the value type and value list of a property condition, and builds them from one of three
 * sources: a search proto with typed item lists, another DataType, or an exchange dataType node
 * whose first text entry is parsed according to the mapped type. The proto and copy paths leave
 * Values null when the source has no items to read, while the exchange path creates a list
 * whenever data is present. The file also declares the flag sets and test kinds that property
 * conditions use.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                public partial class PropertyCondition : BaseCondition
                {
                    public partial class DataType
                    {
                        // FUNCTION: =======================================================
                        public DataType(vim.SearchProto.PropertyCondition.DataType s)
                        {
                            // The proto's number is cast straight to TypeEnum; a number outside
                            // the enum still becomes the Type, then no case below matches and
                            // Values stays null.
                            Type = (TypeEnum)s.type;
                            switch (Type)
                            {
                                case TypeEnum.Long:
                                case TypeEnum.Bool:
                                case TypeEnum.Time:
                                    // Only the item list that matches the type family is read;
                                    // Long, Bool and Time share long_items, so a Bool arrives as a
                                    // long value.
                                    if (s.long_items != null)
                                    {
                                        Values = new List<Props5.Value>(s.long_items.Count);
                                        // Each value gets the type cast by number from TypeEnum to
                                        // db.AttribBase.ValueType.
                                        foreach (var v in s.long_items) Values.Add(new Value((db.AttribBase.ValueType)Type, v));
                                    }
                                    break;
                                case TypeEnum.Double:
                                case TypeEnum.Linear:
                                case TypeEnum.Angle:
                                case TypeEnum.Area:
                                case TypeEnum.Volume:
                                    // Double, Linear, Angle, Area and Volume all read
                                    // double_items.
                                    if (s.double_items != null)
                                    {
                                        Values = new List<Props5.Value>(s.double_items.Count);
                                        foreach (var v in s.double_items) Values.Add(new Value((db.AttribBase.ValueType)Type, v));
                                    }
                                    break;
                                case TypeEnum.IdentifierString:
                                case TypeEnum.DisplayString:
                                    // Both string types read string_items; None and any unlisted
                                    // type fall through with Values left null.
                                    if (s.string_items != null)
                                    {
                                        Values = new List<Props5.Value>(s.string_items.Count);
                                        foreach (var v in s.string_items) Values.Add(new Value((db.AttribBase.ValueType)Type, v));
                                    }
                                    break;
                            }
                        }

                        // FUNCTION: =======================================================
                        public DataType(DataType other)
                        {
                            // A null source leaves Type at None and Values null.
                            if (other != null)
                            {
                                Type = other.Type;
                                if (other.Values != null)
                                {
                                    // A new list with the same elements, so adding or removing
                                    // entries here does not change the other DataType's list.
                                    Values = new List<Props5.Value>(other.Values.Count);
                                    foreach (var v in other.Values) Values.Add(v);
                                }
                            }
                        }

                        // FUNCTION: =======================================================
                        public DataType(TypeEnum Type, List<Props5.Value> Values)
                        {
                            // The list reference is kept as given, so the caller and this object
                            // share it.
                            this.Type = Type;
                            this.Values = Values;
                        }

                        // setType: =======================================================
                        private void setType(datatypeType nw)
                        {
                            // Maps exchange data types onto TypeEnum: float becomes Double, int32
                            // Long, wstring DisplayString and name IdentifierString. A type with
                            // no case leaves Type unchanged.
                            switch (nw)
                            {
                                case datatypeType.@float: Type = TypeEnum.Double; break;
                                case datatypeType.int32: Type = TypeEnum.Long; break;
                                case datatypeType.@bool: Type = TypeEnum.Bool; break;
                                case datatypeType.wstring: Type = TypeEnum.DisplayString; break;
                                case datatypeType.time: Type = TypeEnum.Time; break;
                                case datatypeType.linear: Type = TypeEnum.Linear; break;
                                case datatypeType.area: Type = TypeEnum.Area; break;
                                case datatypeType.volume: Type = TypeEnum.Volume; break;
                                case datatypeType.angle: Type = TypeEnum.Angle; break;
                                case datatypeType.name: Type = TypeEnum.IdentifierString; break;
                            }
                        }

                        // FUNCTION: =======================================================
                        internal DataType(dataType nw)
                        {
                            // Without data the object keeps Type None and Values null.
                            if (nw.data != null)
                            {
                                setType(nw.data.type);

                                string text = null;
                                // Only the first text entry is used; a missing or empty Text array
                                // leaves text null.
                                if (nw.data.Text != null && nw.data.Text.Length > 0) text = nw.data.Text[0];

                                NameType name = null;
                                if (nw.data.name != null) name = new NameType(nw.data.name);

                                // The list gets at most one value; it stays empty when the data
                                // type had no mapping and Type is still None.
                                Values = new List<Value>(1);
                                switch (Type)
                                {
                                    case TypeEnum.Double:
                                    case TypeEnum.Linear:
                                    case TypeEnum.Angle:
                                    case TypeEnum.Area:
                                    case TypeEnum.Volume:
                                        {
                                            double d = 0;
                                            // Parsed with the invariant culture and
                                            // NumberStyles.Any, so "1,234.5" gives 1234.5; a
                                            // failed parse or a null text leaves 0.
                                            if (text != null) double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
                                            Values.Add(new Value((db.AttribBase.ValueType)Type, d));
                                        }
                                        break;

                                    case TypeEnum.Long:
                                    case TypeEnum.Time:
                                        {
                                            long l = 0;
                                            // Uses plain integer parsing with the current culture;
                                            // Time is read as a long too, and text such as "12.5"
                                            // fails and stores 0.
                                            if (text != null) long.TryParse(text, out l);
                                            Values.Add(new Value((db.AttribBase.ValueType)Type, l));
                                        }
                                        break;
                                    case TypeEnum.Bool:
                                        {
                                            bool b = false;
                                            // Only "true" in any letter case gives 1; "1", "yes"
                                            // or a null text all give 0.
                                            if (text != null) b = string.Equals(text, "true", StringComparison.InvariantCultureIgnoreCase);
                                            Values.Add(new Value((db.AttribBase.ValueType)Type, (long)(b ? 1 : 0)));
                                        }
                                        break;

                                    case TypeEnum.DisplayString:
                                        {
                                            var s = text;
                                            // Falls back to the name's Value and then to an empty
                                            // string, so a display string value is never null.
                                            if (s == null && name != null) s = name.Value;
                                            if (s == null) s = string.Empty;
                                            Values.Add(new Value((db.AttribBase.ValueType)Type, s));
                                        }
                                        break;

                                    case TypeEnum.IdentifierString:
                                        {
                                            var s = text;
                                            // Identifier strings fall back to the name's Internal
                                            // form instead, then to an empty string.
                                            if (s == null && name != null) s = name.Internal;
                                            if (s == null) s = string.Empty;
                                            Values.Add(new Value((db.AttribBase.ValueType)Type, s));
                                        }
                                        break;
                                }
                            }
                        }

                        // public: =======================================================
                        public enum TypeEnum
                        {
                            /// <summary>
                            /// The constructors cast these numbers to and from proto integers and
                            /// db.AttribBase.ValueType, so changing a number changes how stored
                            /// data is read.
                            /// </summary>
                            None = 0,
                            Long = 1,
                            Double = 2,
                            Bool = 3,
                            IdentifierString = 4,
                            DisplayString = 5,
                            Time = 6,
                            Linear = 7,
                            Angle = 8,
                            Area = 9,
                            Volume = 10,
                        }
                    }

                    // enum FlagsEnum: =======================================================
                    [Flags]
                    public enum FlagsEnum
                    {
                        /// <summary>
                        /// Bit flags that combine; CaseSensitive and the subtree flags have no
                        /// counterpart in NwFlagsEnum.
                        /// </summary>
                        None = 0,
                        IgnoreCategoryUserName = 0x00000001,
                        IgnoreCategoryInternalName = 0x00000002,
                        IgnorePropertyUserName = 0x00000004,
                        IgnorePropertyInternalName = 0x00000008,
                        IgnoreStringValueCase = 0x00000010,
                        IgnoreStringValueDiacritics = 0x00000020,
                        IgnoreStringValueCharacterWidths = 0x00000040,
                        CaseSensitive = 0x00000080,
                        Numeric = 0x00000100,
                        SubtreesNbrAcross = 0x00000200,
                        UseSubtreesNbr = 0x00000400,
                        SubtreesNbr = 0x00000800,
                        PropertyTvr = 0x00001000,
                        SortableByRange = 0x00002000,
                        // Set by the tree's find panel with its name search; matching does not read it.
                        CheckNameIfItemSubtype = 0x00004000,
                    }


                    /// <summary>
                    /// Bit layout of the exchange condition flags that Set reads from a findspec.
                    /// From 0x20 on it differs from FlagsEnum, for example 0x20 means NOT here but
                    /// IgnoreStringValueDiacritics there, so values cannot be cast between the two
                    /// enums.
                    /// </summary>
                    [Flags]
                    internal enum NwFlagsEnum
                    {
                        IgnoreCategoryUserName = 0x00000001,
                        IgnoreCategoryInternalName = 0x00000002,
                        IgnorePropertyUserName = 0x00000004,
                        IgnorePropertyInternalName = 0x00000008,
                        IgnoreStringValueCase = 0x00000010,
                        NOT = 0x00000020,
                        OR = 0x00000040,
                        IgnoreStringValueDiacritics = 0x00000080,
                        IgnoreStringValueCharacterWidths = 0x00000100,
                    }

                    // enum TestEnum: =======================================================
                    public enum TestEnum
                    {
                        /// <summary>
                        /// Kinds of test a property condition applies; never is 0, the default of a
                        /// new value.
                        /// </summary>
                        never = 0,
                        attrib = 1,
                        no_attrib = 2,
                        prop = 3,
                        no_prop = 4,
                        same_type = 5,
                        equals = 6,
                        not_equals = 7,
                        less_than = 8,
                        less_equal = 9,
                        greater_equal = 10,
                        greater_than = 11,
                        contains = 12,
                        wildcard = 13,
                    }
                }
            }
        }
    }
}

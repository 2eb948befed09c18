/*
 * Turns single search conditions into per-entity bit arrays. Each do…Condition method marks
 * matching entity ids in the ArrayStates it is given, drawing on a different source for each kind:
 * database attribute lookups for property tests, the condition's own item list for selections, and
 * the connection's selected states for the current selection. fillCachedValue normalizes string
 * test values once and resolves the matching user-property attributes into the condition.
 * doPropertyCondition later checks those userAttribs to decide whether the user-property path
 * runs. The static transliterator must be set through InitIcuTransliterator before any string
 * value is normalized with an ignore flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class Props5
        {
            public partial class Search
            {
                /// <summary>
                /// Evaluates one property condition into states inside a database transaction; the
                /// outcome is carried only by states, and the lambda always returns Ok.
                /// </summary>
                private void doPropertyCondition(ArrayStates states, DBConnection dbc, PropertyCondition condition)
                {
                    dbc.try_transaction(_sqlc =>
                    {
                        // User-defined properties are searched first, only when the connection has
                        // a user id table and fillCachedValue found user attributes for this
                        // condition; the built-in lookup below then works on the same states.
                        if (!String.IsNullOrEmpty(dbc.evvirelIdTableName) &&
                            condition.userAttribs != null)
                            doUserPropertyCondition(states, dbc, condition);

                        var type = (int)(condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None);

                        var flags = condition.Flags;
                        // For attrib/no_attrib tests both property name parts are ignored, so the
                        // lookup matches on category alone; fillCachedValue widens the flags the
                        // same way so both lookups agree.
                        if (condition.Test == PropertyCondition.TestEnum.attrib ||
                            condition.Test == PropertyCondition.TestEnum.no_attrib)
                            flags |= PropertyCondition.FlagsEnum.IgnorePropertyUserName | PropertyCondition.FlagsEnum.IgnorePropertyInternalName;

                        var attribs = getAttribs(dbc, condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal, (int)flags, value_type: type);

                        // No built-in attribute matched. Only a no_attrib test with user
                        // attributes is finished here: states, as the user path left it, is
                        // inverted and masked to visible entities. Every other test returns states
                        // untouched, without the visibility mask applied at the end.
                        if (attribs == null)
                        {
                            if (!String.IsNullOrEmpty(dbc.evvirelIdTableName) &&
                                condition.userAttribs != null)
                            {
                                switch (condition.Test)
                                {
                                case PropertyCondition.TestEnum.no_attrib:
                                    states.Invert();
                                    if (dbc.IsVisibleStates != null)
                                        states.AND(dbc.IsVisibleStates);
                                    break;
                                }
                            }
                            return ResultInfo.Ok;
                        }

                        ArrayStates state2 = null;
                        switch (condition.Test)
                        {
                        case PropertyCondition.TestEnum.attrib:
                        case PropertyCondition.TestEnum.prop:
                            doAttrib(states, dbc, attribs);
                            break;

                        // no_attrib marks entities having any attribute of the category, then
                        // inverts, so unmarked entities become the result; the final visibility
                        // AND drops hidden ones that inversion switched on.
                        case PropertyCondition.TestEnum.no_attrib:
                            doAttrib(states, dbc, attribs);
                            states.Invert();
                            break;
                        case PropertyCondition.TestEnum.no_prop:
                            // Runs only when the user path did not apply; with user attributes,
                            // states stays as doUserPropertyCondition left it.
                            if (String.IsNullOrEmpty(dbc.evvirelIdTableName) ||
                                condition.userAttribs == null)
                            {
                                // Second lookup with both property names ignored, widened to the
                                // whole category. states gets the category matches, state2 the
                                // named property matches, and XOR keeps entities marked by exactly
                                // one; when each property match is also a category match, that is
                                // the entities with the category but without the property.
                                var flags2 = condition.Flags | PropertyCondition.FlagsEnum.IgnorePropertyInternalName | PropertyCondition.FlagsEnum.IgnorePropertyUserName;
                                var attribs2 = getAttribs(dbc, condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal, (int)flags2, value_type: type);
                                if (attribs2 == null) return ResultInfo.Ok;

                                doAttrib(states, dbc, attribs2);
                                // state2 is borrowed from the connection's pool and must be
                                // returned after the XOR so it can be reused.
                                state2 = dbc.poolArrayStates.Get();
                                doAttrib(state2, dbc, attribs);
                                states.XOR(state2);
                                dbc.poolArrayStates.Put(state2);
                            }
                            break;

                        case PropertyCondition.TestEnum.equals:
                            doEquals(states, dbc, attribs, condition);
                            break;

                        case PropertyCondition.TestEnum.not_equals:
                            doEquals(states, dbc, attribs, condition, true);
                            break;

                        case PropertyCondition.TestEnum.less_than:
                        case PropertyCondition.TestEnum.less_equal:
                        case PropertyCondition.TestEnum.greater_equal:
                        case PropertyCondition.TestEnum.greater_than:
                            doCompare(states, dbc, attribs, condition);
                            break;

                        case PropertyCondition.TestEnum.contains:
                            doContains(states, dbc, attribs, condition);
                            break;

                        case PropertyCondition.TestEnum.wildcard:                            
                            doWildcard(states, dbc, attribs, condition);
                            break;
                            
                        // never leaves states as given; it is still masked by visibility below.
                        case PropertyCondition.TestEnum.never:
                            break;
                        }

                        // Masks the result to visible entities when the connection tracks
                        // visibility.
                        if (dbc.IsVisibleStates != null)
                            states.AND(dbc.IsVisibleStates);
                        return ResultInfo.Ok;
                    });
                }                

                /// <summary>
                /// Marks entities listed in the selection, keeping only items whose FactoryId
                /// equals this connection's EntitiesFactoryId and using IdInFactory as the bit
                /// index; items from other factories are skipped and null Items leaves states
                /// unchanged.
                /// </summary>
                private void doSelectionCondition(ArrayStates states, DBConnection dbc, SelectionCondition condition)
                {
                    var factory_id = dbc.EntitiesFactoryId;

                    var items = condition.Items;
                    if (items == null) return;
                    
                    foreach (var item in items)
                    {
                        if (item.FactoryId == factory_id)
                        {
                            states.Set(item.IdInFactory, true);
                        }
                    }
                }

                private void doCurrentCondition(ArrayStates states, DBConnection dbc, CurrentCondition condition)
                {
                    // Adds the connection's currently selected entities to states by OR, so bits
                    // already set stay set.
                    states.OR(dbc.IsSelectedStates);
                }

                private void doSectionBoxtCondition(ArrayStates states, DBConnection dbc, SectionBoxCondition condition)
                {
                    // Section-box tests are delegated to the DoSectionBoxCondition handler;
                    // without one, states is left unchanged.
                    if (DoSectionBoxCondition != null)
                        DoSectionBoxCondition(states, dbc, condition);
                }

                /// <summary>
                /// Stores the transliterator in a static field shared by all searches;
                /// IcuTransliterator dereferences it whenever any of the three ignore flags is set.
                /// </summary>
                public static void InitIcuTransliterator(SQLite.IIcuTransliterator _icuTransliterator)
                {
                    icuTransliterator = _icuTransliterator;
                }

                /// <summary>
                /// Normalizes a string according to the three ignore flags, picking one of eight
                /// transliterator calls; for example IgnoreStringValueCase with
                /// IgnoreStringValueCharacterWidths but no diacritics flag calls CW, and no flag at
                /// all returns the input unchanged.
                /// </summary>
                static string IcuTransliterator(string from, PropertyCondition.FlagsEnum flags)
                {
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0)
                    {
                        if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0)
                        {
                            if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
                            {
                                return icuTransliterator.CDW(from);
                            }
                            else
                            {
                                return icuTransliterator.CD(from);
                            }
                        }
                        else if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
                        {
                            return icuTransliterator.CW(from);
                        }
                        else
                        {
                            return icuTransliterator.C(from);
                        }
                    }
                    else if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0)
                    {
                        if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
                        {
                            return icuTransliterator.DW(from);
                        }
                        else
                        {
                            return icuTransliterator.D(from);
                        }
                    }
                    else if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
                    {
                        return icuTransliterator.W(from);
                    }
                    else
                    {
                        return from;
                    }
                }

                /// <summary>
                /// Precomputes per-condition data before execution: normalized string test values
                /// and the user-property attribute lists that doPropertyCondition checks.
                /// </summary>
                private static void fillCachedValue(Project project, PropertyCondition condition)
                {
                    if (condition.Value?.Values != null)
                    {
                        // Only string value types get cachedValue; it keeps one entry per value in
                        // the same order, with null or empty strings stored as String.Empty and
                        // never passed to the transliterator.
                        if (condition.Value.Type == PropertyCondition.DataType.TypeEnum.DisplayString ||
                            condition.Value.Type == PropertyCondition.DataType.TypeEnum.IdentifierString)
                        {
                            condition.cachedValue = new List<string>(condition.Value.Values.Count);

                            foreach (var value in condition.Value.Values)
                            {
                                var str = value.String;
                                if (!String.IsNullOrEmpty(str))
                                    str = IcuTransliterator(str, condition.Flags);
                                else
                                    str = String.Empty;                                
                                condition.cachedValue.Add(str);
                            }
                        }
                    }
                    
                    // Same flag widening as doPropertyCondition, so the user-attribute lookup
                    // matches on category alone for attrib/no_attrib tests.
                    var flags = condition.Flags;
                    if (condition.Test == PropertyCondition.TestEnum.attrib ||
                        condition.Test == PropertyCondition.TestEnum.no_attrib)
                        flags |= PropertyCondition.FlagsEnum.IgnorePropertyUserName | PropertyCondition.FlagsEnum.IgnorePropertyInternalName;
                    var type = (int)(condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None);
                    condition.userAttribs = project.UserProps.getAttribs(condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal, (int)flags, isShort: true, type);

                    // no_prop also needs the category-wide user attributes, looked up with both
                    // property names ignored, mirroring the second built-in lookup in
                    // doPropertyCondition.
                    if (condition.Test == PropertyCondition.TestEnum.no_prop)
                    {
                        var flags2 = condition.Flags | PropertyCondition.FlagsEnum.IgnorePropertyInternalName | PropertyCondition.FlagsEnum.IgnorePropertyUserName;
                        condition.userAttribsCategory = project.UserProps.getAttribs(condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal, (int)flags2, isShort: true, type);
                    }
                }
            }
        }
    }
}

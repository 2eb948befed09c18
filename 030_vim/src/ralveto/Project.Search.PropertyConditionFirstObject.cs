/*
 * A property condition that passes every argument unchanged to PropertyCondition and adds no
 * members; its type alone is what lets code such as Operand.ToString tell it apart from other
 * property conditions.
 */
using System;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // PropertyConditionFirstObject: =======================================================
                public class PropertyConditionFirstObject : PropertyCondition
                {
                    public PropertyConditionFirstObject(
                        FlagsEnum Flags
                        , NameType Category
                        , NameType Property
                        , DataType Value
                        , TestEnum Test
                        )
                        : base(Flags, Category, Property, Value, Test)
                    {
                    }
                }
            }
        }
    }
}

/*
 * Defines the comparison operators a property condition can offer and groups them by the kind of
 * value being tested. A static field initializer calls DefineOperationSets once. That call builds
 * one instance per operator, reuses those instances across the Boolean, Numeric and String sets,
 * and publishes the equality operator through EqualOp. GetOpSetByValueType picks a set for an
 * attribute value type, and IsBelongToOpSet checks whether a given instance is in that set.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5.Search;

public class OpData
{
    /// <summary>
    /// Null until the static initializer of supportedOperations runs DefineOperationSets, which
    /// assigns the shared "=" instance.
    /// </summary>
    public static OpData EqualOp { get; private set; }
    public readonly string Caption;
    public readonly bool SupportsValue;
    public readonly PropertyCondition.TestEnum Test;

    public static IReadOnlyDictionary<OpSet, List<OpData>> SupportedOperations => supportedOperations;

    public OpData(string caption, PropertyCondition.TestEnum test, bool supportsValue = true)
    {
        Caption = caption;
        Test = test;
        SupportsValue = supportsValue;
    }

    /// <summary>
    /// Compares only the test enum, so two distinct instances with the same test count as the same;
    /// a null argument yields false, because the comparison of Test with null is false.
    /// </summary>
    public bool IsSame(OpData other)
    {
        return Test == other?.Test;
    }

    /// <summary>
    /// OpData does not override Equals, so List.Contains matches by reference: only the instances
    /// built in DefineOperationSets are found, and a newly constructed operator with the same test
    /// is not.
    /// </summary>
    public bool IsBelongToOpSet(OpSet opSet)
    {
        if (supportedOperations.TryGetValue(opSet, out var list))
        {
            return list.Contains(this);
        }
        return false;
    }

    /// <summary>
    /// Category sets use the attrib/no_attrib tests, while property sets use prop/no_prop; both
    /// pairs show the captions "defined"/"undefined" and take no value. Every other operator takes
    /// a value.
    /// </summary>
    private static Dictionary<OpSet, List<OpData>> DefineOperationSets()
    {
        OpData Defined = new OpData("defined", PropertyCondition.TestEnum.attrib, false);
        OpData Undefined = new OpData("undefined", PropertyCondition.TestEnum.no_attrib, false);

        OpData DefinedPO = new OpData("defined", PropertyCondition.TestEnum.prop, false);
        OpData UndefinedPO = new OpData("undefined", PropertyCondition.TestEnum.no_prop, false);

        OpData EQ = new OpData("=", PropertyCondition.TestEnum.equals);
        var NE = new OpData("≠", PropertyCondition.TestEnum.not_equals);

        var GT = new OpData(">", PropertyCondition.TestEnum.greater_than);
        var GE = new OpData("≥", PropertyCondition.TestEnum.greater_equal);
        var LT = new OpData("<", PropertyCondition.TestEnum.less_than);
        var LE = new OpData("≤", PropertyCondition.TestEnum.less_equal);

        var Contains = new OpData("contains", PropertyCondition.TestEnum.contains);
        var WildCard = new OpData("wildcard", PropertyCondition.TestEnum.wildcard);

        EqualOp = EQ;

        // Boolean, Numeric and String all start with the same four shared instances; Numeric adds
        // the four ordering comparisons and String adds contains and wildcard.
        return new Dictionary<OpSet, List<OpData>>
        {
            { OpSet.CategoryDefinedOnly,    new List<OpData>{Defined, Undefined} },
            { OpSet.PropertyDefinedOnly,    new List<OpData>{DefinedPO, UndefinedPO} },
            { OpSet.Boolean,                new List<OpData>{DefinedPO, UndefinedPO, EQ, NE} },
            { OpSet.Numeric,                new List<OpData>{DefinedPO, UndefinedPO, EQ, NE, GT, GE, LT, LE} },
            { OpSet.String,                 new List<OpData>{DefinedPO, UndefinedPO, EQ, NE, Contains, WildCard} }
        };
    }

    /// <summary>
    /// DateTime is grouped with the numeric types, so dates get the ordering operators. None or any
    /// unlisted type logs an error and falls back to the defined/undefined set.
    /// </summary>
    public static OpSet GetOpSetByValueType(ralveto.db.AttribBase.ValueType vt)
    {
        switch (vt)
        {
            case ralveto.db.AttribBase.ValueType.Bool:
                return OpSet.Boolean;

            case ralveto.db.AttribBase.ValueType.String:
            case ralveto.db.AttribBase.ValueType.DisplayString:
            case ralveto.db.AttribBase.ValueType.IdentifierString:
                return OpSet.String;

            case ralveto.db.AttribBase.ValueType.Int64:
            case ralveto.db.AttribBase.ValueType.Double:
            case ralveto.db.AttribBase.ValueType.DateTime:
            case ralveto.db.AttribBase.ValueType.DoubleLength:
            case ralveto.db.AttribBase.ValueType.DoubleAngle:
            case ralveto.db.AttribBase.ValueType.DoubleArea:
            case ralveto.db.AttribBase.ValueType.DoubleVolume:
                return OpSet.Numeric;

            case ralveto.db.AttribBase.ValueType.None:
            default:
                Debug.LogErrorFormat("Cannot determine operation set - unsupported value type {0}", vt);
                return OpSet.PropertyDefinedOnly;
        }
    }

    // fields
    private static Dictionary<OpSet, List<OpData>> supportedOperations = OpData.DefineOperationSets();
}

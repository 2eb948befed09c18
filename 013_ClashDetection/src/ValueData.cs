/*
 * Wraps a ralveto Value together with its hash. Constructors build the Value from booleans as 1 or
 * 0, from longs, from doubles or strings with a caller-given type, and from DateTime ticks. IsSame
 * tests equality, and Compare orders values; FormString uses Compare to sort lists.
 */
using System;
using System.Collections.Generic;

public class ValueData
{
    public static readonly ValueData BooleanTrue = new ValueData(true);
    public static readonly ValueData BooleanFalse = new ValueData(false);
    /// <summary>
    /// Holds the two shared instances, with false first.
    /// </summary>
    public static readonly List<ValueData> BooleanValues = new List<ValueData> { BooleanFalse, BooleanTrue };

    private static IComparer<string> stringComparer = new aux.NaturalOrderComparer();

    public long Hash { get; }

    public ralveto.Project.Props5.Value Value { get; }

    public ValueData(ralveto.Project.Props5.Value value)
    {
        Value = value;
        Hash = value.Hash;
    }

    public ValueData(bool value)
        : this(new ralveto.Project.Props5.Value(ralveto.db.AttribBase.ValueType.Boolean, value ? 1L : 0L))
    {
    }

    public ValueData(long value)
        : this(new ralveto.Project.Props5.Value(ralveto.db.AttribBase.ValueType.Int64, value))
    {
    }

    public ValueData(double value, ralveto.db.AttribBase.ValueType doubleType)
        : this(new ralveto.Project.Props5.Value(doubleType, value))
    {
    }

    public ValueData(string value, ralveto.db.AttribBase.ValueType stringType)
        : this(new ralveto.Project.Props5.Value(stringType, value))
    {
    }

    /// <summary>
    /// Only the tick count is stored, so the DateTime's Kind is lost; ValueDataParser converts to
    /// UTC before calling this.
    /// </summary>
    public ValueData(DateTime value)
        : this(new ralveto.Project.Props5.Value(ralveto.db.AttribBase.ValueType.DateTime, value.Ticks))
    {
    }

    public bool IsSame(ValueData other)
    {
        // Values of different types are never the same, even where CompareTo could compare them,
        // and any null gives false.
        return other != null
               && Value != null
               && other.Value != null
               && Value.Type == other.Value.Type
               && Value.CompareTo(other.Value) == 0;
    }

    public static int Compare(ValueData lhs, ValueData rhs)
    {
        // Nulls compare as equal to everything instead of throwing.
        if (lhs == null || rhs == null || lhs.Value == null || rhs.Value == null)
            return 0;

        bool isStringType = lhs.Value.Type == ralveto.db.AttribBase.ValueType.DisplayString
                            || lhs.Value.Type == ralveto.db.AttribBase.ValueType.String;
        // The string comparer is used only when both sides share String or DisplayString; a String
        // against a DisplayString falls through to Value.CompareTo.
        if (isStringType && lhs.Value.Type == rhs.Value.Type)
            return stringComparer.Compare(lhs.Value.String, rhs.Value.String);

        return lhs.Value.CompareTo(rhs.Value);
    }
}

/*
 * Token kinds for JSON reading: JsonToken for what a reader reports, ParserToken for grammar
 * symbols, and Condition for the contexts a value may appear in.
 */
namespace LitJson09
{
    public enum JsonToken
    {
        None = 0,
        ObjectStart = 1,
        PropertyName = 2,
        ObjectEnd = 3,
        ArrayStart = 4,
        ArrayEnd = 5,
        Int = 6,
        Long = 7,
        Double = 8,
        String = 9,
        Boolean = 10,
        Null = 11
    }

    /// <summary>
    /// Numbered consecutively from 65536, above any 16-bit char value.
    /// </summary>
    internal enum ParserToken
    {
        None = 65536,
        Number = 65537,
        True = 65538,
        False = 65539,
        Null = 65540,
        CharSeq = 65541,
        Char = 65542,
        Text = 65543,
        Object = 65544,
        ObjectPrime = 65545,
        Pair = 65546,
        PairRest = 65547,
        Array = 65548,
        ArrayPrime = 65549,
        Value = 65550,
        ValueRest = 65551,
        String = 65552,
        End = 65553,
        Epsilon = 65554
    }

    internal enum Condition
    {
        InArray = 0,
        InObject = 1,
        NotAProperty = 2,
        Property = 3,
        Value = 4
    }
}

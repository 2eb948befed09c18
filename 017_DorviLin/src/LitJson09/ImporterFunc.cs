/*
 * Converter shapes from an input value to an output value, untyped or typed.
 */
namespace LitJson09
{
    internal delegate object ImporterFunc (object input);

    public delegate TValue ImporterFunc<TJson, TValue> (TJson input);
}

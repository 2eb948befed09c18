/*
 * Token kinds for JSON reading, from object and array bounds to scalar types; None is first.
 */
using System;


namespace LitJson09
{
    public enum JsonToken
    {
        None,

        ObjectStart,
        PropertyName,
        ObjectEnd,
        ArrayStart,
        ArrayEnd,
        Int,
        Long,
        Double,
        String,
        Boolean,
        Null
    }
}

/*
 * Kinds of value a JSON node holds; None is the zero default.
 */
namespace LitJson09
{
    public enum JsonType
    {
        None,

        Object,
        Array,
        String,
        Int,
        Long,
        Double,
        Boolean
    }
}

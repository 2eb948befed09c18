/*
 * Internal set of conditions naming array, object, property and value context.
 */
namespace LitJson09
{
    internal enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value
    }

}

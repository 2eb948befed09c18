/*
 * Callback shapes that write an object, either untyped or typed, to a JsonWriter.
 */
namespace LitJson09
{
    internal delegate void ExporterFunc (object obj, JsonWriter writer);

    public delegate void ExporterFunc<T> (T obj, JsonWriter writer);
}

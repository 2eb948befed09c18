/*
 * Declares the writer's context states and the generic and object exporter delegates that write a
 * value through a JsonWriter.
 */
using System.IO;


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

  public delegate void ExporterFunc<T>(T obj, JsonWriter writer);
  internal delegate void ExporterFunc(object obj, JsonWriter writer);

  /// <summary>
  /// Stream-like access to JSON text.
  /// </summary>
  public class JsonWriter
  {
  }
}

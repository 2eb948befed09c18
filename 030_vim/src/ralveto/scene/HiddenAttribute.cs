/*
 * A concrete JsonAttribute with no data of its own.
 */
namespace ralveto.scene {
  public class HiddenAttribute : JsonAttribute {
    public HiddenAttribute() : base() {}
  }
}

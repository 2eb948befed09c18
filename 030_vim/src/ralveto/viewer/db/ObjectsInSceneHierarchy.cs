/*
 * A plain row type with settable properties: four long values and one string, with no behaviour.
 */
namespace ralveto.viewer.db {
  public class ObjectsInSceneHierarchy {
    public long EvvirelId { get; set; }
    public long ParentObject { get; set; }
    public long IfcGuid1 { get; set; }
    public long IfcGuid2 { get; set; }
    public string AuthoringToolId { get; set; }

  }
}

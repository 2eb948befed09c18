/*
 * The plane UI for issue editing: the simple plane controls plus done and cancel buttons and Show.
 */
namespace section
{
  public interface ISectionPlaneUIEditIssue : IPlaneUISimple
  {
    UnityEngine.UI.Button doneIssueEdit   { get; }
    UnityEngine.UI.Button cancelIssueEdit { get; }
    void                  Show            ();
  }
}

/*
 * A creation sub-mode for shapes of type MP. It raises events when the inspector is closed or
 * deleted and when a shape is created.
 */
namespace markup.create
{
  public interface ICreatingSubMode< MP> : IMarkupCreationSubMode
  {
    event System.Action OnInspectorClose;
    event System.Action OnInspectorDelete;
    event System.Action<MP> OnCreated;
  }
}

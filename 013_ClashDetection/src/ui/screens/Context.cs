/*
 * Bundles the scene screen view with its bottom toolbar connection.
 */
namespace ui.screens
{
  public struct Context
  {
    public SceneScreen view;
    public MainBottomToolbar.Connection toolbarConnection;
  }
}

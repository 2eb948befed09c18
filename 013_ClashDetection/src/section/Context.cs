/*
 * Bundles the section UI view, the plane and box models, and the bottom toolbar connection.
 */
namespace section
{
  public struct Context
  {
    public SectionUI view;
    public SectionPlaneModel plane;
    public SectionBoxModel box;
    public MainBottomToolbar.Connection toolbarConnection;
  }
}

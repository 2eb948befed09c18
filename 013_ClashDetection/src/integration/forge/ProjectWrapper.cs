/*
 * Wraps a Forge project so a combo box can list it by name, while keeping the project itself for
 * reading the selection back when attaching.
 */
using static amazon.lib.Forge;
using amazon.lib;

namespace integration.forge
{
  public class ProjectWrapper : IGotName
  {
    public Project project { get; private set; }

    public ProjectWrapper(Project project)
    {
      this.project = project;
    }

    public string nameStr { get { return this.project.name; } }
  }
}

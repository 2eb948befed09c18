/*
 * Publishes a boolean that is true only while a project is loaded and its external links include a
 * Forge link. It starts false, recomputes on every external-link change and every project switch,
 * and once in Awake to pick up the current state.
 */
using vim;
using ralveto;

namespace integration.forge
{
  public class ForgeIntegrationActiveObserver : EventedPropertyGet<bool>
  {
    public ForgeIntegrationActiveObserver() : base(false) { }

    // MonoBehaviour methods
    public void Awake()
    {
      Project.OnExternalLinksChanged += (obj) => { Refresh(); };
      LoadedProject.OnProjectWasChanged += (oldProj, newProj) => { Refresh(); };
      
      Refresh();
    }

    // service methods
    private void Refresh()
    {
      if (LoadedProject.Instance == null)
      {
        this.Value = false;
        return;
      }

      var externalLinks = LoadedProject.Instance.Params.ExternalLinks;

      if (externalLinks == null)
      {
        this.Value = false;
        return;
      }

      this.Value = externalLinks.forge != null;
    }
  }
}

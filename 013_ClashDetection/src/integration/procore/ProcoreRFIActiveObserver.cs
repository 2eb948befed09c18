/*
 * Publishes a boolean that is true only when the loaded project has a Procore external link with
 * EnableCoordinationIssues set. No project, no links or no Procore link gives false. It starts
 * false and recomputes on external-link changes, on project switches and once in Awake.
 */
using ralveto;
using vim;

namespace integration.procore
{
  public class ProcoreRFIActiveObserver : EventedPropertyGet<bool>
  {
    public ProcoreRFIActiveObserver() : base(false) { }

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

      if (externalLinks.procore == null)
      {
        this.Value = false;
        return;
      }

      this.Value = externalLinks.procore.EnableCoordinationIssues;
    }
  }
}

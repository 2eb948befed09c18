/*
 * Publishes a boolean that is true when the loaded project has Procore external links. It is
 * recomputed when the links or the loaded project change.
 */
namespace integration.procore {
    public class ProcoreIntegrationActiveObserver : EventedPropertyGet<bool> {
        public ProcoreIntegrationActiveObserver() : base(false) {
        }

        public void Awake() {
            ralveto.Project.OnExternalLinksChanged += (_) => {
                Refresh();
            };
            
            LoadedProject.OnProjectWasChanged += (_, _) => {
                Refresh();
            };

            // The first Refresh sets the value from the current project; otherwise it would stay
            // false until an event fires.
            Refresh();
        }

        private void Refresh() {
            if (LoadedProject.Instance == null) {
                Value = false;
                return;
            }

            var links = LoadedProject.Instance.Params.ExternalLinks;
            if (links == null) {
                Value = false;
                return;
            }

            Value = links.procore != null;
        }
    }
}

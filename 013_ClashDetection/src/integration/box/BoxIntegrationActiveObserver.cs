/*
 * Publishes a bool that starts false and is recomputed by Refresh on Awake, on any external-links
 * change and on any project switch.
 */
using aux;
using vim;
using cde;
using ralveto;

namespace integration.box
{
    public class BoxIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public BoxIntegrationActiveObserver() : base(false, null) { }

        public void Awake()
        {
            Project.OnExternalLinksChanged += (obj) => Refresh();
            LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();

            Refresh();
        }

        void Refresh()
        {
            if (LoadedProject.Instance == null)
            {
                Value = false;
                return;
            }

            var links = LoadedProject.Instance.Params.ExternalLinks;
            if (links == null)
            {
                Value = false;
                return;
            }

            // A null box or shortcuts list makes the lifted comparison false, so Value becomes
            // false.
            Value = links.box?.shortcuts?.Count > 0;
        }
    }
}

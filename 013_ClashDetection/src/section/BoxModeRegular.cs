/*
 * Plain section-box mode. It shows the regular view and, on Activate, cuts using the optional
 * bounds given at construction. It relays the close button and the add-marker control as OnClose
 * and OnCreateMarker.
 */
using static section.Manager;
using vim;

namespace section
{
    public class BoxModeRegular : BoxModeSimple<ISectionBoxUIRegular>
    {
        public event System.Action OnCreateMarker = () => { };
        public event System.Action OnClose = () => { };

        /// <summary>
        /// Optional bounds passed to the cut on Activate. They are null when the constructor
        /// received none.
        /// </summary>
        private MinMax? minmax;

        public BoxModeRegular(Context context, MinMax? minmax = null) : base(context, context.view)
        {
            this.minmax = minmax;
            view.Show();
        }

        public override void Activate()
        {
            box.CutObjectsByBoxOrCreateNewIfNoCut(minmax, true);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            view.close.onClick.AddListener(HandleClose);
            // The marker control exposes a C# event, so it is subscribed with += rather than
            // AddListener.
            view.addMarker.onCreateMarker += HandleCreateMarker;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            view.close.onClick.RemoveListener(HandleClose);
            view.addMarker.onCreateMarker -= HandleCreateMarker;
        }

        private void HandleCreateMarker()
        {
            OnCreateMarker();
        }

        private void HandleClose()
        {
            OnClose();
        }
    }
}

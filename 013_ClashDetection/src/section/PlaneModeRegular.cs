/*
 * Regular plane cut mode: besides the shared plane controls it forwards the close button and
 * marker creation as events, which Manager maps to the scene screen and new issue creation.
 */
using System;

namespace section
{
    public class PlaneModeRegular : PlaneModeSimple<IPlaneUIRegular>
    {
        /// <summary>
        /// Empty default handlers let the mode raise events with no subscriber.
        /// </summary>
        public event Action OnCreateMarker = () =>
        {
        };
        public event Action OnClose = () =>
        {
        };

        public PlaneModeRegular(Context context)
            : base(context, context.view)
        {
            view.Show();
        }


        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            view.close.onClick.RemoveListener(HandleClose);
            view.addMarker.onCreateMarker -= AddMarker_onCreateMarker;
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            view.close.onClick.AddListener(HandleClose);
            view.addMarker.onCreateMarker += AddMarker_onCreateMarker;
        }

        void AddMarker_onCreateMarker()
        {
            OnCreateMarker();
        }

        void HandleClose()
        {
            OnClose();
        }
    }
}

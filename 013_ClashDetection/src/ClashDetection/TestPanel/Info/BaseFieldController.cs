using info;

namespace ClashDetection.TestPanel.Info
{
    /// <summary>
    /// Controller for a data field from the view.
    /// Support initialization and refreshing. Does not auto-subscribed on events.
    /// </summary>
    /// <typeparam name="VIEW_DATA">A data container for the view</typeparam>
    /// <typeparam name="VIEW">A view that can be initialized with a data container from this controller</typeparam>
    public abstract class BaseFieldController<VIEW_DATA, VIEW> : IFieldController
        where VIEW : class, IRefreshableBy<VIEW_DATA>
    {
        protected VIEW view;

        /// <summary>
        /// Subclasses choose which sub-view of the panel they bind to.
        /// </summary>
        protected abstract VIEW GetView(ClashTestSettingsPanel view);
        protected abstract VIEW_DATA GetViewData();
        
        public virtual void SetView(ClashTestSettingsPanel view)
        {
            // Refreshing right away means a bound view never shows stale data.
            this.view = this.GetView(view);
            RefreshView();
        }
        
        public virtual void ReleaseView()
        {
            view = null;
        }

        public void RefreshView()
        {
            // No-op while unbound, so change notifications after ReleaseView are harmless.
            if (view != null)
            {
                VIEW_DATA viewData = GetViewData();
                view.Refresh(viewData);
            }
        }
    }
}

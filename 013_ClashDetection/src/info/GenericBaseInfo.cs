/*
 * Base for info fields that cache a view-data snapshot and act as the data provider for a
 * controller found on the GUI elements. A derived constructor must end with Init, which builds
 * refreshData once without raising OnDataChanged. Later calls to RefreshViewData rebuild the
 * snapshot and, by default, notify listeners. View stores the GUI elements, then either hands this
 * object to Controller via SetProvider or clears the controller when HasDataForController is
 * false. GetData returns the cached snapshot and does not recompute it.
 */
using UnityEngine;


namespace info
{
    /// <summary>
    /// provides data via GetData
    /// </summary>
    public abstract class GenericBaseInfo<DATA, CONTROLLER> : IDataProvider<DATA>, ICommonInfoField where CONTROLLER : ISetProvider<IDataProvider<DATA>>, IClearable
    {
        /// <summary>
        /// current view data. Can be edited in GetViewData
        /// </summary>
        protected DATA refreshData;
        public event System.Action OnDataChanged;
        protected MarkerInfoGuiElements ge;

        private bool calledInit = false;

        /// <summary>
        /// call init with the last expression in the derived constructor
        /// </summary>
        protected virtual void Init()
        {
            // A second Init is logged and ignored, so the snapshot is not rebuilt by it.
            if (calledInit)
            {
                Debug.LogError("Second call init: " + GetType());
                return;
            }
            calledInit = true;
            // No notification here, because nothing can have subscribed while the constructor is
            // still running.
            RefreshViewData(false);
        }
        protected void RefreshViewData(bool callChange = true)
        {
            refreshData = GetViewData();
            if (callChange)
            {
                CallDataChanged();
            }
        }
        public virtual void View(MarkerInfoGuiElements ge)
        {
            if (!calledInit)
                Debug.LogError("Forgot to call init: " + GetType());
            // ge has to be assigned before Controller is read, because the derived Controller
            // getters shown look their controller up on ge.
            this.ge = ge;
            if (HasDataForController())
            {
                Controller.SetProvider(this);
            }
            else
            {
                Controller.Clear();
            }
        }
        public DATA GetData()
        {
            return refreshData;
        }
        protected void CallDataChanged()
        {
            if (OnDataChanged != null)
                OnDataChanged();
        }
        protected abstract CONTROLLER Controller
        {
            get;
        }
        protected abstract DATA GetViewData();
        protected abstract bool HasDataForController();

        public void RefreshAccessibility()
        {
            RefreshViewData(true);
        }
    }
}

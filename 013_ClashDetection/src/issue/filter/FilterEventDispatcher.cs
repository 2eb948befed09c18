/*
 * Central hub of parameterless notifications for the filter UI. Some component calls a Dispatch
 * method, and every handler subscribed to the matching event is invoked; filters receive it as
 * IFilterEventDispatcher in SubscribeToEvents, where BaseListFilter attaches its caption refresh
 * to OnLanguageChanged. Each Dispatch method raises its event only when it has a subscriber; the
 * ?.Invoke form and the explicit null check behave alike here. Handler exceptions are not caught,
 * so one throwing handler stops the handlers after it.
 */
using System;

namespace issue.filter
{
    public class FilterEventDispatcher : IFilterEventDispatcher, IFilterEventAccessor
    {
        public event Action OnPropertiesChanged;
        public event Action OnTagsChanged;
        /// <summary>
        /// BaseListFilter re-localizes its header caption on this event.
        /// </summary>
        public event Action OnLanguageChanged;
        public event Action OnSheetsChanged;
        public event Action OnCurrentSheetChanged;
        public event Action OnCurrentSheetFilterChanged;
        public event Action OnAssigneeTrackerUpdated;
        public event Action OnStampTrackerUpdated;
        public event Action OnProcoreChanged;
        public event Action OnDocIssuesTrackerUpdated;
        public event Action OnCompaniesTrackerUpdated;
        public event Action OnDepartmentsTrackerUpdated;
        public event Action OnLocationsTrackerUpdated;
        public event Action OnSheetTagsChanged;
        
        /// <summary>
        /// Each Dispatch method maps one-to-one onto the event of the same subject and passes no
        /// data, so subscribers must re-read state themselves.
        /// </summary>
        public void DispatchCompaniesTrackerUpdated()
        {
            OnCompaniesTrackerUpdated?.Invoke();
        }

        public void DispatchDepartmentsTrackerUpdated()
        {
            OnDepartmentsTrackerUpdated?.Invoke();
        }

        public void DispatchLocaltionsTrackerUpdated()
        {
            OnLocationsTrackerUpdated?.Invoke();
        }

        public void DispatchPropertiesChanged()
        {
            if (OnPropertiesChanged != null)
                OnPropertiesChanged();
        }
        public void DispatchSheetsChanged()
        {
            if (OnSheetsChanged != null)
                OnSheetsChanged();
        }
        public void DispatchTagsChanged()
        {
            if (OnTagsChanged != null)
                OnTagsChanged();
        }
        public void DispatchLanguageChanged()
        {
            if (OnLanguageChanged != null)
                OnLanguageChanged();
        }
        public void DispatchCurrentSheetChanged()
        {
            if (OnCurrentSheetChanged != null)
                OnCurrentSheetChanged();
        }
        public void DispatchCurrentSheetFilterChanged()
        {
            if (OnCurrentSheetFilterChanged != null)
                OnCurrentSheetFilterChanged();
        }
        public void DispatchProcoreChanged()
        {
            if (OnProcoreChanged != null)
                OnProcoreChanged();
        }
        public void DispatchAssigneeTrackerUpdated()
        {
            if (OnAssigneeTrackerUpdated != null)
                OnAssigneeTrackerUpdated();
        }
        public void DispatchStampTrackerUpdated()
        {
            if (OnStampTrackerUpdated != null)
                OnStampTrackerUpdated();
        }
        public void DispatchDocIssuesTrackerUpdated()
        {
            OnDocIssuesTrackerUpdated?.Invoke();
        }

        public void DispatchSheetTagsChanged()
        {
            OnSheetTagsChanged?.Invoke();
        }
    }
}

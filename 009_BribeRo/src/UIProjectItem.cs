/*
 * Extends a project item with display values, a localized status label and a last-modified date.
 * Projects is an observable collection of these items.
 */
using static amazon.lib.RevisionControl;
using LocResources;
using System;
using vim;

namespace BribeRo
{
    public class UIProjectItem : ProjectItem
    {
        public UIProjectItem THIS => this;
        public string SType
        {
            get
            {
                // The checks run in priority order: a non-cloud item is Local and an invalid cloud
                // item is Offline. A valid cloud item is Archived, then Suspended, then Shared
                // location, and otherwise Cloud.
                if (IsCloud)
                {
                    if (IsValidCloud)
                    {
                        if (CloudArchived) return Resources.ProjectFilter_Archived;
                        if (CloudSuspended) return Resources.ProjectFilter_Suspended;
                        if (Reference.IsLocalStorage) return Resources.ProjectFilter_SharedLocation;
                        return Resources.ProjectFilter_Cloud;
                    }
                    else return Resources.ProjectFilter_Offline;
                }
                else return Resources.ProjectFilter_Local;
            }
        }
        public DateTime Modified
        {
            get
            {
                // A recorded last access is used first, with DateTime.MinValue meaning there is
                // none. Otherwise the cache time is used when the cache is valid, and the cloud
                // time when it is not.
                var marker = vim.Marker.api.ProjectLastAccess(Reference);
                if (marker != DateTime.MinValue) return marker;
                if (IsValidCache) return CacheModified;
                return CloudModified;
            }
        }

        public UIProjectItem(ProjectItem other) : base(other) { }
    }

    public class Projects : System.Collections.ObjectModel.ObservableCollection<UIProjectItem>
    {
    }
}

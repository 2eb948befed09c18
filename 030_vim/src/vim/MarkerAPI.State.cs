/*
 * Holds the shared state of MarkerAPI: the loaded markers (a list for order and a GUID map for
 * lookup), tag, team and property tallies, sync and upload flags, and the sub-APIs, each built in
 * the constructor with this instance. Nothing counts as open until projectReference is set, and
 * the lookups return empty results until then. Events reach subscribers in two ways. Most go
 * through post, which queues them on the main thread behind the enable_events gate and the
 * open-project check. Log progress and the project load and close events are invoked at once on
 * the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using amazon.lib;
using ralveto;

namespace vim {
    // The declaring piece of MarkerAPI: its state, the sub-APIs and the events the other pieces post.
    public partial class MarkerAPI {

        /// <summary>
        /// Static, so it is shared by every MarkerAPI instance rather than held per project.
        /// </summary>
        public static bool IsLocalCoordSystem = false;

        internal Cache cache = new Cache();
        internal Web web = new Web();
        internal ProjectReference projectReference;
        internal Project project;
        internal bool enable_events;
        bool cacheComments;
        public bool IsV4 { get; private set; }

        /// <summary>
        /// markersList and markersMap both hold the loaded markers. The list keeps their order for
        /// GetAllLoaded, and the map serves the GUID lookups in GetLoaded.
        /// </summary>
        List<Marker> markersList = new List<Marker>();
        Dictionary<Guid, Marker> markersMap = new Dictionary<Guid, Marker>();
        List<string> tagsList = new List<string>();
        List<Project.TeamUser> team = new List<Project.TeamUser>();
        bool? isOwner;
        /// <summary>
        /// The pool that Intern uses, guarded by a lock on itself.
        /// </summary>
        Dictionary<string, string> stringIntern = new Dictionary<string, string>();
        ConcurrentDictionary<Guid, Marker> ignoreEvents = new ConcurrentDictionary<Guid, Marker>();

        /// <summary>
        /// One list and one count table for each Marker.PropEnum value, indexed by the enum cast to
        /// int, up to SIZE.
        /// </summary>
        List<string>[] propsLists = newPropsLists();
        Dictionary<string, int>[] propsCounts = newPropsCounts();
        int clashesCount;
        int rclashesCount;

        bool syncList_execute;
        bool syncList_executed;
        bool syncList_requestResync;
        ResultInfo syncList_lastResultInfo;
        List<SMarkerOperation> cacheOpInExecSyncList;
        bool uploading;
        bool uploading_disabled;
        bool uploading_tags;

        /// <summary>
        /// Starts at -1, a value no real count can equal, so the first
        /// updateMarkersUnreadedComments always sends the event, even when the count is zero.
        /// </summary>
        int markersUnreadedComments = -1;
        Marker lastOrderCommentsMarker;
        List<Marker.Comment> lastOrderComments;
        Func<Marker> currentMarkerCallback;

        const string lastAccessFileName = "projects_last_access.bin";
        Dictionary<ProjectReference, SProjectLastAccess> lastAccessMap = new Dictionary<ProjectReference, SProjectLastAccess>();
        DateTime lastAccessMap_updateTime = DateTime.MinValue;

        public FilterPresetsAPI FilterPresets { get; private set; }
        public PresetsAPI Presets { get; private set; }
        public SearchSetsAPI SearchSets { get; private set; }
        public FavoriteAttribsAPI FavoriteAttribs { get; private set; }
        public LinkPresetsAPI LinkPresets { get; private set; }
        public AppearSetsAPI AppearSets { get; private set; }

        /// <summary>
        /// Hold the last values given to sendOnLogChanged, so the progress can still be read after
        /// the event has fired.
        /// </summary>
        public int LastLogChangedCur { get; private set; }
        public int LastLogChangedMax { get; private set; }

        public event Action<List<Marker>> OnMarkersAdded;
        public event Action<MarkerError> OnMarkersAddedError;
        public event Action<Marker, Marker.Field> OnMarkerChanged;
        public event Action<Marker, Marker.Field> OnMarkerUploadingChanged;
        public event Action<Marker> OnMarkerDeleted;
        public event Action<Marker> OnMarkerAddedComments;
        public event Action<Marker, List<Marker.Comment>> OnCurrentMarkerAddedComments;
        public event Action<ResultInfo, int> OnSyncList;
        public event Action OnMarkersSynced;
        public event Action OnTagsChanged;
        public event Action OnTeamChanged;
        public event Action OnPermissionsChanged;
        public event Action<Marker.PropEnum> OnPropChanged;
        public event Action OnClashesExistChanged;
        public event Action OnUploading;
        public event Action<int> OnMarkersUnreadedComments;
        public event Action<int, int> OnLogChanged;
        public event Action OnProjectAfterLoad;
        public event Action OnProjectBeforeClose;

        // A marker and the fields that changed in it, as the viewer batches OnMarkerChanged.
        public class MarkerChanged {
            public Marker.Field filds;
            public Marker marker;
        }

        /// <summary>
        /// Each sub-API is handed this instance, so all of them reach the same cache, web and open
        /// project.
        /// </summary>
        public MarkerAPI() {
            FilterPresets = new FilterPresetsAPI(this);
            Presets = new PresetsAPI(this);
            SearchSets = new SearchSetsAPI(this);
            FavoriteAttribs = new FavoriteAttribsAPI(this);
            LinkPresets = new LinkPresetsAPI(this);
            AppearSets = new AppearSetsAPI(this);
        }

        static List<string>[] newPropsLists() {
            var res = new List<string>[(int)Marker.PropEnum.SIZE];
            for (int i = 0; i < res.Length; i++) res[i] = new List<string>();
            return res;
        }
        static Dictionary<string, int>[] newPropsCounts() {
            var res = new Dictionary<string, int>[(int)Marker.PropEnum.SIZE];
            for (int i = 0; i < res.Length; i++) res[i] = new Dictionary<string, int>();
            return res;
        }

        /// <summary>
        /// A null argument installs a base Web, whose requests all answer NoConnections, so web is
        /// never null after this call.
        /// </summary>
        public void SetWebAPI(Web web) { this.web = web ?? new Web(); }
        public Web GetWebAPI() { return web; }
        public Cache getCache() { return cache; }

        public bool IsEnable() { return true; }
        public bool IsOpen() { return projectReference != null; }
        public bool IsReadOnly() { return cache.IsReadOnly; }
        public Project CurrentProject() { return project; }
        public ProjectReference CurrentProjectReference() { return projectReference; }

        public void SetCurrentMarkerCallback(Func<Marker> callback) { currentMarkerCallback = callback; }
        /// <summary>
        /// Compares by reference against whatever the callback returns now. It returns false when
        /// no callback is set or when marker is null.
        /// </summary>
        bool IsCurrentMarker(Marker marker) {
            return marker != null && currentMarkerCallback != null && currentMarkerCallback() == marker;
        }

        /// <summary>
        /// Returns the first instance seen of an equal string, so repeated values share one object.
        /// The lock allows calls from several threads.
        /// </summary>
        public string Intern(string s) {
            if (s == null) return null;
            lock (stringIntern) {
                if (stringIntern.TryGetValue(s, out string v)) return v;
                stringIntern.Add(s, s);
                return s;
            }
        }

        public Marker GetLoaded(Guid GUID) {
            // With no project open this returns null, even if markersMap still holds entries.
            if (projectReference == null) return null;
            markersMap.TryGetValue(GUID, out Marker m);
            return m;
        }
        public ResultInfo GetLoaded(Guid GUID, out Marker marker) {
            marker = GetLoaded(GUID);
            return marker != null ? ResultInfo.Ok : new ResultInfo(Result.NoSuchMarker);
        }
        public void GetAllLoaded(out List<Marker> result) {
            // Returns a copy, so the caller may change it without touching markersList; the result
            // is empty when no project is open.
            result = projectReference == null ? new List<Marker>() : new List<Marker>(markersList);
        }
        public List<Marker.Comment> GetOrderComments(Marker marker) {
            return marker?.orderComments;
        }
        internal List<Marker.Comment> GetLastOrderComments(Marker marker) {
            var list = new List<Marker.Comment>();
            // Builds new Marker.Comment objects from the cached comments on each call; the list is
            // empty when no project is open.
            if (projectReference != null)
                foreach (var c in cache.GetComments(marker.GUID)) list.Add(Marker.Comment.create(c));
            return list;
        }

        public void SyncList() { SyncList(null); }

        void updateMarkersUnreadedComments() {
            int count = 0;
            // Counts markers that have at least one unread comment, not the comments themselves:
            // two markers with 3 and 0 unread give 1.
            foreach (var m in markersList) if (m.UnreadComments > 0) count++;
            if (count != markersUnreadedComments) {
                markersUnreadedComments = count;
                sendMarkersUnreadedComments(count);
            }
        }
        void sendMarkersUnreadedComments(int count) {
            if (enable_events) OnMarkersUnreadedComments?.Invoke(count);
        }

        /// <summary>
        /// Unlike the post helpers, this is not gated by enable_events and runs on the calling
        /// thread.
        /// </summary>
        internal void sendOnLogChanged(int cur, int max) {
            LastLogChangedCur = cur;
            LastLogChangedMax = max;
            OnLogChanged?.Invoke(cur, max);
        }
        void sendOnProjectAfterLoad() { OnProjectAfterLoad?.Invoke(); }
        void sendOnProjectBeforeClose() { OnProjectBeforeClose?.Invoke(); }

        // Events are posted to the main thread and dropped there when another project was opened meanwhile.
        void post(Action action) {
            // The open project is captured when the event is queued. If projectReference points to
            // a different object by the time the main thread runs the event, the event is dropped,
            // even when that object is an equal reference. enable_events is checked only at queue
            // time.
            if (!enable_events) return;
            var prjRef = projectReference;
            MainThreadActions.Add(() => {
                if (object.ReferenceEquals(prjRef, projectReference)) action();
            });
        }
        void postOnMarkersAdded(List<Marker> list) { post(() => OnMarkersAdded?.Invoke(list)); }
        internal void postOnMarkersAddedError(MarkerError error) { post(() => OnMarkersAddedError?.Invoke(error)); }
        void postOnMarkerChanged(Marker m, Marker.Field fields) { post(() => OnMarkerChanged?.Invoke(m, fields)); }
        void postOnMarkerUploadingChanged(Marker m, Marker.Field fields) { post(() => OnMarkerUploadingChanged?.Invoke(m, fields)); }
        void postOnMarkerDeleted(Marker m) { post(() => OnMarkerDeleted?.Invoke(m)); }
        void postOnMarkerAddedComments(Marker m) { post(() => OnMarkerAddedComments?.Invoke(m)); }
        void postOnCurrentMarkerAddedComments(Marker m, List<Marker.Comment> comments) { post(() => OnCurrentMarkerAddedComments?.Invoke(m, comments)); }
        void postOnMarkersSynced() { post(() => OnMarkersSynced?.Invoke()); }
        void postOnTagsChanged() { post(() => OnTagsChanged?.Invoke()); }
        void postOnTeamChanged() { post(() => OnTeamChanged?.Invoke()); }
        void postOnPermissionsChanged() { post(() => OnPermissionsChanged?.Invoke()); }
        void postOnPropChanged(Marker.PropEnum prop) { post(() => OnPropChanged?.Invoke(prop)); }
        /// <summary>
        /// Posts one OnPropChanged for each PropEnum value below SIZE, each as its own queued
        /// action.
        /// </summary>
        void postAllOnPropChanged() { for (int i = 0; i < (int)Marker.PropEnum.SIZE; i++) postOnPropChanged((Marker.PropEnum)i); }
        void postOnClashesExistChanged() { post(() => OnClashesExistChanged?.Invoke()); }
        void postOnUploading() { post(() => OnUploading?.Invoke()); }
    }
}

/*
 * Keeps one marker project open at a time. OpenProject loads the cached markers into a map keyed
 * by GUID and a parallel list, builds the tag list and the per-property value counts, and opens
 * the dependent preset collections. For cloud projects it also loads the team, permissions and
 * tags from the server, and CloseProject resets all of this state. Server callbacks compare the
 * project reference they were issued for with the current one, so a late reply cannot change a
 * project opened later. Permission changes can hide markers, which are then removed and resynced,
 * and new tags are queued in the cache and uploaded by uploadStep, which puts them back and
 * retries on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Threading;
using SQLite;


using ICSharpCode.SharpZipLib.Zip;
using amazon;
using amazon.lib;
using ralveto;

namespace vim {
    public partial class MarkerAPI {

        /// <summary>
        /// Calls CloseProject first, so opening while another project is open replaces it. Null
        /// arguments give WrongParameters and a disabled API gives AccessDenied. If the cache
        /// cannot open or the markers fail to load, CloseProject clears the partly built state and
        /// the failing result is returned.
        /// </summary>
        public ResultInfo OpenProject(ProjectReference projectReference, Project project, bool enable_events = true, bool is_read_only = false, bool cacheOnlyMem = false, bool cacheComments = false) {
            if (projectReference == null || project == null) return new ResultInfo(Result.WrongParameters);
            if (!IsEnable()) return new ResultInfo(Result.AccessDenied);
            CloseProject();
            this.projectReference = projectReference;
            this.project = project;
            this.enable_events = enable_events;
            this.cacheComments = cacheComments;
            IsV4 = project != null ? project.IsV4 : false;
            // A read-only project forces read-only mode even when the caller passed false, and web
            // marker operations are switched off to match.
            is_read_only = is_read_only || (project?.IsReadOnly ?? false);
            web.MarkerOperationEnable(!is_read_only);
            // -1 marks the unread-comment count as unknown until updateMarkersUnreadedComments
            // runs at the end of a successful open.
            markersUnreadedComments = -1;
            var res = cache.OpenProject(projectReference, project, cacheOnlyMem, is_read_only);
            if (!res.IsOk) {
                CloseProject();
                return res;
            }
            tagsList = new List<string>(cache.Tags());
            // Markers are read inside a transaction that is rolled back, so loading never writes.
            // Each stored marker goes into both markersMap and markersList, and Dictionary.Add
            // throws if two stored markers share a GUID.
            res = cache.try_transaction_rollback(
                dbc => {
                    foreach (var sMarker in cache.AllMarkers(dbc,cacheComments)) {
                        Marker m = new Marker(sMarker,cacheComments);
                        markersMap.Add(m.GUID, m);
                        markersList.Add(m);
                        // Only local projects build the tag list from marker tags; cloud projects
                        // take it from the project parameters or the server further down.
                        if (!projectReference.IsCloudProject()) addTags(m.Tags);
                        // Events are off here because postAllOnPropChanged announces every
                        // property list once after all markers are counted.
                        addProps(m,false);
                    }
                    return ResultInfo.Ok;
                }
            );
            if (!res.IsOk) {
                CloseProject();
                return res;
            }

            // The preset collections are opened only after the markers are loaded; CloseProject
            // closes them in the same order.
            FilterPresets.OpenProject();
            Presets.OpenProject();
            SearchSets.OpenProject();
            FavoriteAttribs.OpenProject();
            LinkPresets.OpenProject();
            AppearSets.OpenProject();
            if (!is_read_only) cache.setLogAllOffline();
            postAllOnPropChanged();
            
            // For cloud projects, the team is read from the cache first and refreshed from the
            // server only when web operations are on and the project is writable. Permissions
            // stored in the project parameters take priority over a server request. If applying
            // them hides markers, updateVisibility(false) removes those markers without events and
            // does not start a sync.
            if (projectReference.IsCloudProject()) {
                uploadingFieldsReset();
                team = cache.teamLoad();
                if (web.MarkerWebOperationEnabled() && !is_read_only) teamUpdate();
                if (project.Params.Permissions != null) {
                    if (cache.setPermissions(project.Params.Permissions, out bool isUnvisible))
                        if (isUnvisible) updateVisibility(false);
                } else if (web.MarkerWebOperationEnabled() && !is_read_only) {
                    permissionsUpdate();
                }
                if (project.Params.markerTags!=null) setTags(projectReference, project.Params.markerTags);
                else if (web.MarkerWebOperationEnabled()&& !is_read_only) tagsUpdate();
                // Paired with the unsubscribe at the start of CloseProject, so team refreshes on
                // user change only run while a cloud project is open.
                UserInfo.OnChange += TeamUpdate;
            }
            // Every loaded marker, and every cached comment when comments are cached, is flagged
            // as posted before cache.fixUnPosted receives the map.
            foreach (Marker marker in markersList) {
                marker.isPosted = true;
                if(cacheComments) {
                    var comments = marker.orderComments;
                    foreach (Marker.Comment comment in comments) comment.isPosted = true;
                }                
            }
            cache.fixUnPosted(markersMap,cacheComments);

            sendOnProjectAfterLoad();
            updateMarkersUnreadedComments();
            lastAccessOpen(projectReference);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// обновляем локальные координаты в маркерах, они не храняться в базе
        /// </summary>
        internal void UpdateLocalCoordSystem(bool generate_event = false) {
            // Local coordinates are not stored in the database, so each marker's body is reread
            // from the cache by GUID and db_id and rebound. Markers without a stored body are
            // skipped. The success flag of GetBindTransform is passed to every update, so a failed
            // transform still reaches the camera, section cut and sheet updates. Clash binding is
            // updated only for V4 projects.
            foreach (var item in markersList) {
                var sMarker = cache.GetBody(item.GUID, item.db_id);
                if (sMarker != null) {
                    var success = GetBindTransform(sMarker.bind3d, out var transform);

                    Marker.Field fields  = item.updateBind3dCamera(success, transform, sMarker.camera);
                    fields              |= item.updateBind3dSectioncuts(success, transform, sMarker.sectioncuts);
                    fields              |= item.updateBind3dSheet(success, transform, sMarker.sheet);
                    if (project.IsV4)
                        fields          |= item.updateBind3dClash(sMarker.clash);
                }
            }
        }

        /// <summary>
        /// Sends the before-close event and then turns events off. It does nothing when no project
        /// is open.
        /// </summary>
        public void BeforeCloseProject() {
            if (projectReference!=null) {
                sendOnProjectBeforeClose();
                enable_events = false;
            }
        }

        /// <summary>
        /// Does nothing when no project is open, so it is safe to call repeatedly, as OpenProject
        /// does. The before-close event is sent while the markers and cache are still available.
        /// </summary>
        public void CloseProject() {
            if (projectReference!=null) {
                if (projectReference.IsCloudProject()) UserInfo.OnChange -= TeamUpdate;
                sendOnProjectBeforeClose();                
                cache.CloseProject();
                
                stringIntern.Clear();
                markersMap.Clear();
                markersList.Clear();

                // projectReference is cleared early, so server replies still in flight fail their
                // reference check and are ignored. The saved copy is still needed by
                // lastAccessSave.
                var tmpReferense=projectReference;
                projectReference=null;

                project = null;
                
                team.Clear();                
                tagsList.Clear();
                isOwner = null;
                lastOrderCommentsMarker = null;
                lastOrderComments = null;
                clashesCount = 0;
                rclashesCount = 0;
                foreach (var item in propsLists) item.Clear();
                foreach (var item in propsCounts) item.Clear();
                syncList_execute = false;
                syncList_executed = false;
                syncList_requestResync = false;
                cacheOpInExecSyncList = null;
                uploading = false;
                uploading_disabled = false;
                uploading_tags = false;
                // Listeners are told the unread count is 0, and the field then goes back to -1,
                // meaning unknown.
                sendMarkersUnreadedComments(0);
                markersUnreadedComments = -1;
                lastAccessSave(tmpReferense);

                FilterPresets.CloseProject();
                Presets.CloseProject();
                SearchSets.CloseProject();
                FavoriteAttribs.CloseProject();
                LinkPresets.CloseProject();
                AppearSets.CloseProject();
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored team. A closed project gives an
        /// empty list.
        /// </summary>
        public void GetTeam(out List<Project.TeamUser> result) {
            if (projectReference == null)                
                result = new List<Project.TeamUser>();
            else
                result=new List<Project.TeamUser>(team);
        }

        
        public void TeamAndPermissionUpdate() {
            // Both refreshes need an open, writable cloud project with web operations enabled.
            if (IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled() && !IsReadOnly()) {
                teamUpdate();
                permissionsUpdate();
            }
        }
        public void TeamUpdate() {
            if (IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled() && !IsReadOnly()) {
                teamUpdate();
            }
        }
        void teamUpdate() {
            // The reply is dropped if another project has been opened since the request. Duplicate
            // entries with the same UserId are removed, keeping the first one.
            web.Request_ProjectTeam(projectReference,(res,pReference,list)=>{
                if (!object.Equals(projectReference, pReference)) return;
                if (res.IsOk) {
                    bool updated;

                    //на сервере есть баг, возможно дубли, они удаляются здесь
                    Dictionary<int, Project.TeamUser> checkDoubles= new Dictionary<int, Project.TeamUser>();
                    List<Project.TeamUser> doubles = new List<Project.TeamUser>();
                    foreach (var item in list)
                    {
                        if(checkDoubles.ContainsKey(item.UserId)){
                            doubles.Add(item);
                        }
                        else{
                            checkDoubles.Add(item.UserId,item);
                        }
                    }
                    foreach (var item in doubles)
                    {
                        list.Remove(item);
                    }

                    //особая проверка т.к. нам все равно в каком порядке хранить этот список
                    updated = !(team.Count == list.Count); 
                    if (!updated) {
                        Dictionary <int, Project.TeamUser> mapTeam= new Dictionary<int, Project.TeamUser>();
                        foreach (Project.TeamUser user in team) {
                            mapTeam.Add(user.UserId,user);
                        }

                        foreach (Project.TeamUser user in list) {
                            if (!mapTeam.ContainsKey(user.UserId)) {
                                updated = true;
                                break;
                            } else {
                                if (!user.Equals(mapTeam[user.UserId])) {
                                    updated = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (updated) {
                        // When the team changed, the reply list replaces it and is saved to the
                        // cache. isOwner is reset so IsOwner searches the new team again, and then
                        // listeners are notified.
                        team = list;
                        cache.teamSave(team);
                        isOwner = null;
                        postOnTeamChanged();
                    }
                }
            });
        }
        

        public void PermissionUpdate() {
            if (IsOpen() &&  projectReference.IsCloudProject() && web.MarkerWebOperationEnabled() && !IsReadOnly()) {
                permissionsUpdate();
            }
        }
        void permissionsUpdate() {
            // The project reference check is left to SetPermissions, which ignores a reply meant
            // for another project.
            web.Request_ProjectPermissions(projectReference,(res,pReference,p)=>{
                if (res.IsOk) SetPermissions(pReference,p);
            });
        }
        /// <summary>
        /// <para>Устанавливает набор прав.</para>
        /// </summary>        
        /// <param name="pReference">Идентификатор проекта для которого устанавливаются\устанавливается права доступа(необходим для предотвращения переустановки прав для предыдущего проекта)</param>
        /// <param name="p">Устанавливаемые права доступа</param>
        /// <param name="updateProject">Необходимо ли обновить выставленные права в проекте(в единственном случае требуется false - при инициализации\сбросе прав доступа в проекте)</param>
        public void SetPermissions(ProjectReference pReference, SPermissions p, bool updateProject = true) {
            // Does nothing unless the current project is a cloud project and matches pReference.
            // cache.setPermissions reports whether anything changed and whether markers became
            // hidden. Hidden markers are removed through updateVisibility(true), which waits for a
            // running sync to finish and then resyncs.
            if (IsOpen() && projectReference.IsCloudProject() && object.Equals(projectReference, pReference)) {

                //в проекте права обновляем только при их получении с сервера
                if (project != null && !project.IsDisposed && project.Params != null) {
                    project.Params.Permissions = p;
                    project.updateProjectParamPermisions();
                }
                if (cache.setPermissions(p, out bool updated_unvisible_markers)) {
                    if (updated_unvisible_markers) updateVisibility(true);
                    postOnPermissionsChanged();
                }
            }
        }

        /// <summary>
        /// Продолжаем жить в не зависимости от сущестувования прав.
        /// Доступ будет заблокирован, обработка ошибок доступа включена и должна работать корректно
        /// </summary>
        public bool IsExistPermissions() {
            // A closed project has no permissions, and a local project always counts as having
            // them. For a cloud project the answer depends on whether the cache holds a permission
            // set.
            if (projectReference == null)
                return false;
            if(!projectReference.IsCloudProject()) return true;            
            return cache.permissions!=null;
        }
        public bool IsEnable(Marker marker, Marker.OP op) {
            if (projectReference == null) 
                return false;
            // A closed project denies every operation.
            return cache.IsEnableMarker(marker, op);
        }
        public bool? IsOwner {
            get {
                // Worked out lazily and cached. It stays null while the team is empty, the project
                // is gone, or no member is flagged as owner, and in those cases the team is
                // searched again on each read. teamUpdate and CloseProject clear the cached value.
                if (!isOwner.HasValue && team.Count > 0 && project != null && !project.IsDisposed) {
                    var user = team.Find(u => u.IsOwner);
                    if (user != null)
                        isOwner = UserInfo.IsUserEmailSameAsCurrent(user.EMail);
                }
                return isOwner;
            }
        }

        /// <summary>
        /// Продолжаем жить в не зависимости от сущестувования права управлять тегами.
        /// Обработка ошибок доступа включена и должна работать корректно
        /// </summary>
        void tagsUpdate() {
            // On success the tags go to setTags, which ignores replies for a project that is no
            // longer open.
            web.Request_ProjectTags(projectReference,(res,pReference,tags)=>{                                                                           
                if (res.IsOk) setTags(pReference, tags);
            });
        }
        void setTags(ProjectReference pReference, List<string> tags) {
            // Replaces the tag list completely with a copy of the server list, which also drops
            // tags collected locally. The same list is written to the project parameters and the
            // cache.
            if (IsOpen() && projectReference.IsCloudProject() && object.Equals(projectReference, pReference)) {
                if (project != null && !project.IsDisposed && project.Params != null)
                    project.Params.markerTags = tags;
                tagsList = new List<string>(tags);
                cache.setTags(tags);
                postOnTagsChanged();
            }
        }        
        /// <summary>
        /// Returns a copy of the list, or an empty list when no project is open.
        /// </summary>
        public void GetTags(out List<string> result) {
            if (projectReference == null)
                result = new List<string>();
            else
                result = new List<string>(tagsList);
        }
        /// <summary>
        /// Access is checked with a null marker because creating tags is a project-level right. New
        /// tags are kept only if they are in neither the current list nor earlier in the input. For
        /// example, with tagsList [a] and input [a, b, b], only [b] is added. The cache is written
        /// first, and tagsList changes only if that write succeeds. Cloud projects then start an
        /// upload.
        /// </summary>
        public ResultInfo AddTags(List<string> tags) {
            if (tags == null || tags.Count == 0) return new ResultInfo(Result.NoChanges);
            if (!IsOpen()) {
                Log.Write("AddTags: Project is closed");
                return new ResultInfo(Result.UnexpectedError, "AddTags: Project is closed");
            }

            if (!cache.IsEnable(null,Marker.OP.CreateTag)) {
                Log.Write("AddTags: AccessDenied");
                return new ResultInfo(Result.AccessDenied);
            }

            List<string> added_tags = new List<string>(tags.Count);
            foreach (var tag in tags) {
                if (!tagsList.Contains(tag) && !added_tags.Contains(tag))
                    added_tags.Add(tag);
            }
            if (added_tags.Count==0) return new ResultInfo(Result.NoChanges);

            ResultInfo r = cache.addAddedTags(added_tags);
            if (!r.IsOk) return r;

            foreach (string s in added_tags)
                tagsList.Add(s);
            postOnTagsChanged();
            if (projectReference.IsCloudProject()) uploadStep();
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Returns true if at least one tag was new. Null and empty tags are ignored.
        /// </summary>
        bool addTags(List<string> tags) {
            if (tags == null) return false;

            bool chg = false;
            foreach (string tag in tags)
                if (addTag(tag)) chg = true;

            return chg;
        }
        bool addTag (string tag) {
            if (string.IsNullOrEmpty(tag)) return false; //теги лучше не храним в базе пустыми            
            if (!tagsList.Contains(tag)) {
                tagsList.Add(tag);
                return true;
            }
            else {
                return false;
            }
        }

        public bool IsExistClashes() {
            return clashesCount>0 || rclashesCount > 0;
        }
        /// <summary>
        /// Always returns a new empty list.
        /// </summary>
        [Obsolete]
        public List<string> GetClashProps(Marker.ClashProp prop) {
            return new List<string>();
        }
        public void ResetRClashesEntitiesCache() {
            if (projectReference == null)
                return;

            foreach (var marker in markersList)
            {
                // Only markers that have an rclash are reset.
                marker.rclash?.ResetEntitiesCache();
            }
        }
        /// <summary>
        /// The valid indexes are 0 to 10. An index outside that range gives a new empty list, while
        /// a valid index gives the live sorted list itself, not a copy.
        /// </summary>
        public List<string> GetProps(Marker.PropEnum prop) {
            int i = (int)prop;
            if (i< 0 || i >= 11) return new List<string>();
            return propsLists[i];
        }
        /// <summary>
        /// propsCounts keeps a reference count for each value, and propsLists holds the distinct
        /// values in sorted order. A new value is appended and the list is re-sorted, and the event
        /// fires only when a new distinct value appears. For example, with counts {x:1} and vals
        /// [x, y], the result is {x:2, y:1}, y is added and sorted in, and one event fires.
        /// </summary>
        void addProps(Marker.PropEnum prop, List<string> vals, bool fire_events) {
            if (vals!=null && vals.Count>0) {
                bool chg=false;
                var dic = propsCounts[(int)prop];
                for (int i = 0; i < vals.Count; i++) {
                    string s = vals[i];
                    if (dic.ContainsKey(s)) {
                        dic[s] = dic[s] + 1;
                    }
                    else {
                        dic.Add(s,1);
                        propsLists[(int)prop].Add(s);
                        chg=true;
                    }
                }
                if (chg) {
                    propsLists[(int)prop].Sort();
                    if (fire_events) postOnPropChanged(prop);
                }
            }
        }
        /// <summary>
        /// The clash event fires when the combined clash count is exactly 1 after this marker is
        /// counted.
        /// </summary>
        void addProps(Marker m, bool fire_events=true) {
            if (m.IsExistClash()) clashesCount++;
            if (m.IsExistRClash()) rclashesCount++;
            if (fire_events) if ((clashesCount + rclashesCount) == 1) postOnClashesExistChanged();
            // Loops over all 11 property kinds, the same range GetProps accepts.
            for (int i=0;i<11;i++) {
                var list = m.getPropList((Marker.PropEnum)i);
                addProps((Marker.PropEnum)i,list,fire_events);
            }
        }
        /// <summary>
        /// Values that were never counted are ignored. A value leaves the list only when its count
        /// reaches zero, and removing an item keeps the list sorted, so there is no re-sort here.
        /// </summary>
        void delProps(Marker.PropEnum prop, List<string> vals, bool fire_events) {
            if (vals!=null && vals.Count>0) {
                bool chg=false;
                var dic = propsCounts[(int)prop];
                for (int i = 0; i < vals.Count; i++) {
                    string s = vals[i];
                    if (dic.ContainsKey(s)) {
                        int count = dic[s]-1;
                        if (count<=0) {
                            propsLists[(int)prop].Remove(s);
                            dic.Remove(s);
                            chg=true;
                        }
                        else {
                            dic[s] = count;
                        }
                    }
                }
                if (chg && fire_events) postOnPropChanged(prop);
            }
        }
        void delProps(Marker m, bool fire_events=true) {
            // The clash event fires only when the combined count drops from a nonzero value to
            // zero.
            int val = clashesCount + rclashesCount;
            if (m.IsExistClash()) clashesCount--;
            if (m.IsExistRClash()) rclashesCount--;
            int nVal = clashesCount + rclashesCount;
            if (fire_events)
                if ((nVal==0) && (nVal!=val))
                    postOnClashesExistChanged();
            for (int i=0;i<11;i++) {
                var list = m.getPropList((Marker.PropEnum)i);
                delProps((Marker.PropEnum)i,list,fire_events);
            }
        }
        /// <summary>
        /// getPropDiff gives the values to remove and add to move from the marker to the snapshot
        /// s. When direct is false the two lists are swapped, so the same difference is applied in
        /// the other direction.
        /// </summary>
        void changeProps(Marker m, SMarker s, bool direct, bool fire_events=true) {
            for (int i=0;i<11;i++) {
                List<string> del;
                List<string> add;
                if (m.getPropDiff(s,(Marker.PropEnum)i, out del, out add)) {
                    if (!direct) {
                        var tmp = del; del=add; add=tmp;
                    }
                    delProps((Marker.PropEnum)i,del,fire_events);
                    addProps((Marker.PropEnum)i,add,fire_events);
                }
            }
        }

        void deleteUnVisibility(bool fire_events) {

            // Markers the user can manage project rights for are always kept. Other markers are
            // removed when they are not available given the public-issue view right and ownership.
            // They are collected first, so markersList is not changed while it is being
            // enumerated.
            List<Marker> del = new List<Marker>();
            bool enableViewPublicIssue = IsEnable(null, Marker.OP.ViewPublicIssue);
            foreach (var item in markersList)
            {
                if (IsEnable(item, Marker.OP.ManageProjectRights))
                    continue;
                if (!item.isAvailable(enableViewPublicIssue, IsOwner)) {
                    del.Add(item);
                }
            }
            if (del.Count==0) return;
            List<string> db_del = null;
            List<Guid> cache_mem_del = null;
            // A memory-only cache deletes by Guid, and a database cache deletes by GUID string, so
            // only one of the two lists is created.
            if (cache.OnlyMem) cache_mem_del = new List<Guid>(del.Count); else db_del = new List<string>(del.Count);
            foreach (var m in del) {
                markersMap.Remove(m.GUID);
                markersList.Remove(m);

                if (fire_events) postOnMarkerDeleted(m);
                delProps(m, fire_events);
                db_del?.Add(m.GUID.ToString());
                cache_mem_del?.Add(m.GUID);
            }
            if (cache_mem_del != null) cache.delete(cache_mem_del);
            if (db_del != null) cache.delete(db_del);
        }
        void resetSyncTime() {
            cache.SyncSave(null);
        }
        void tryReSynk() {

            // The reference is captured so the queued action does nothing if another project has
            // been opened before it runs on the main thread, or if a list sync is already running.
            var reference = projectReference;
            MainThreadActions.Add(() => {
                if(reference == projectReference)
                {
                    if (!IsSyncingList()) {
                        deleteUnVisibility(true);
                        resetSyncTime();
                        SyncList();
                    }
                }                
            });
            
        }
        /// <summary>
        /// With events on and a sync running, a resync is only requested and nothing is removed
        /// yet. With events off, as in OpenProject, hidden markers are removed and the sync time is
        /// reset, but no sync starts.
        /// </summary>
        void updateVisibility(bool fire_events) {
            if (fire_events) {
                if (IsSyncingList()) {
                    syncList_requestResync = true;
                } else {
                    deleteUnVisibility(fire_events);
                    resetSyncTime();
                    SyncList();
                }
            } else {
                deleteUnVisibility(fire_events);
                resetSyncTime();
            }
        }

        public bool IsSyncingList() { return syncList_execute; }

        public bool IsWebMarkerOperationEnabled() {
            return web.MarkerOperationEnabled();
        }
        public bool IsUploading() {return uploading;}

        public void OnConnectionEstablished() {
            // Only open, writable cloud projects with a logged-in user react to a restored
            // connection.
            if (projectReference == null || !projectReference.IsCloudProject()) return;
            if (!UserInfo.IsLogin) return;
            if (IsReadOnly()) return;

            tagsUpdate();
            cache.setLogAllOffline();

            // SyncList is started again only when an earlier sync has finished and none is
            // running. If no sync has run yet, or one is in progress, nothing is started here.
            if (syncList_execute || !syncList_executed) {
                
            }
            else {
                SyncList();
            }
            FilterPresets.OnConnectionEstablished();
            Presets.OnConnectionEstablished();
            SearchSets.OnConnectionEstablished();
            FavoriteAttribs.OnConnectionEstablished();
            LinkPresets.OnConnectionEstablished();
            AppearSets.OnConnectionEstablished();
        }

        void doTryUploadingEvent(bool _uploading) {
            // Listeners are told only when the uploading flag actually changes.
            if (uploading!=_uploading) {
                uploading = _uploading;
                postOnUploading();
            }
        }

        void uploadStep(bool force=false) {
            // Returns while uploads are disabled, while a tag upload is waiting for its reply, or
            // while a list sync is running.
            if (uploading_disabled || uploading_tags) return;
            if (syncList_execute) return;

            // With force, the check uses MarkerWebOperationEnabled instead of
            // MarkerOperationEnabled. When there are no queued tags, or the check fails, the step
            // moves on to uploadStep_multy.
            if (cache.IsExistAddedTags() && (force?web.MarkerWebOperationEnabled():web.MarkerOperationEnabled())) {
                // The queue is taken and emptied before sending, so tags added while the request
                // runs collect in a new queue.
                List<String> tags = cache.AddedTags();
                cache.setAddedTags(new List<String>());

                SMarkerOperation operation = new SMarkerOperation();
                operation.projectReference = projectReference;
                operation.tags = tags;
                operation.code = SMarkerOperation.Code.AddTags;

                uploading_tags = true;
                web.MarkerOperationExec(CancellationToken.None, operation,force, op => {
                    // Replies for a project that is no longer current are ignored.
                    if (object.Equals(projectReference, op.projectReference)) {
                        uploading_tags = false;
                        var res = op.ResInfo;
                        // On success or a skippable error, the tags are reloaded from the server.
                        // Uploading continues only when no marker upload operations are pending.
                        if (res.IsOk || ErrorSkip(op, res)) {
                            tagsUpdate();
                            if (cache.upload_ops.Count == 0) uploadStep(force);
                        }
                        else {
                            //если возникла ошибка, то возвращаем теги в список, но согласно протоколу взаимодействия, если тег уже был на сервере, он не заносится в этот список
                            var currentTags =  cache.AddedTags();
                            foreach (var tag in tags)
                            {
                                if(!currentTags.Contains(tag)) currentTags.Add(tag);
                            }
                            cache.setAddedTags(currentTags);
                            MainThreadActions.Add(3.0, () => {
                                if(object.Equals(projectReference, op.projectReference) && cache.upload_ops.Count == 0) 
                                    uploadStep(force);
                            });
                        }
                    }
                });
            }
            else uploadStep_multy(force);
        }


        /// <summary>
        /// With test_exception set, an error is returned without touching the file. An empty file
        /// gives WrongParameters, a file over MAX_UPLOAD_SIZE gives RequestEntityTooLarge, and any
        /// exception, such as a missing or locked file, gives IOError with the exception attached.
        /// isPng is false unless checkPng is set.
        /// </summary>
        ResultInfo checkSnapshotOrAttachLength(string full_path, bool checkPng, out bool isPng, bool test_exception=false) {
            isPng = false;
            if (test_exception) return new ResultInfo(Result.UnexpectedError, "TEST EXCEPTION");
            try {
                FileInfo f = new FileInfo(full_path);
                long length = f.Length;
                if (length == 0) {
                    Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght == 0", full_path);
                    return new ResultInfo(Result.WrongParameters, string.Format("File '{0}' is empty",full_path));
                }
                if (length > web.MAX_UPLOAD_SIZE()) {
                    Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght {1} > {2}", full_path, length, web.MAX_UPLOAD_SIZE());
                    return new ResultInfo(Result.RequestEntityTooLarge, string.Format("File '{0}' lenght {1} > {2}",full_path, length, web.MAX_UPLOAD_SIZE()));
                }

                using (FileStream fis = new FileStream(full_path, FileMode.Open, FileAccess.Read)) {
                    if (checkPng) {                        
                        // The file must be longer than 4 bytes. The loop runs once and stops at
                        // the first byte that does not match the PNG signature prefix, so isPng is
                        // set only when all four bytes match.
                        if (fis.Length > 4) {
                            while (true) {
                                if (fis.ReadByte() != 0x89) break;
                                if (fis.ReadByte() != 0x50) break;
                                if (fis.ReadByte() != 0x4E) break;
                                if (fis.ReadByte() != 0x47) break;
                                isPng = true;
                                break;
                            }
                        }
                    }
                    else {
                        fis.ReadByte(); //проверяем доступен ли на чтение файл
                    }
                }
                return ResultInfo.Ok;
            }
            catch(Exception e) {
                Log.Write("{0}", e.ToString());
                return new ResultInfo(Result.IOError,e.Message,e);
            }
        }
    }
}

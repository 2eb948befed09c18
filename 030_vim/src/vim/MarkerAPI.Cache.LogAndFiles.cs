/*
 * Extends the nested Cache class with persistence helpers over a SQLite connection. It reads and
 * writes single-row blob parameters (cloud sync state, team, tags) in the ParamAsBlob table, keyed
 * by a ParamType value. It queries and prunes the operation log tables MarkerLog, MarkerLogBody
 * and MarkerLogOnline, and uses logged operations to correct in-memory read and posted flags. It
 * maps attachments, snapshots, plain files and visual-operation files to paths or streams in a
 * storage object, under folders named by marker GUID and comment GUID. Reads run inside
 * try_transaction_rollback and writes inside try_transaction_commit, and upload_ops is shared
 * state used to keep operations currently uploading out of log selection and deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        #region Cache High level operations
        public partial class Cache
        {
            /// <summary>
            /// Finds the stored marker first by row id and, if that gives nothing, by GUID string.
            /// It returns null when neither lookup matches. Otherwise it deserializes the stored
            /// blob and sets db_id to the row id actually found, so a stale nonzero db_id is
            /// replaced by the id of the GUID match.
            /// </summary>
            private SMarker get(SQLite.SQLiteConnection dbc, Guid GUID, long db_id)
            {
                dbMarker markerRec = null;

                // A db_id of 0 skips the primary-key lookup entirely and goes straight to the GUID
                // query.
                if (db_id != 0) markerRec = dbc.Find<dbMarker>(db_id);
                if (markerRec == null)
                {
                    // The guid column holds text, so the GUID is converted once and the query
                    // lambda compares against that string.
                    string GUIDstr = GUID.ToString();
                    markerRec = dbc.Table<dbMarker>().Where(rec => rec.guid == GUIDstr).FirstOrDefault();
                }

                if (markerRec == null) return null;
                else
                {
                    var s_marker = SMarker.Deserialize(markerRec.marker);
                    // The row id is not part of the serialized blob, so it is copied onto the
                    // deserialized object here.
                    s_marker.db_id = markerRec.id;
                    return s_marker;
                }
            }


            #region Cloud_sync (Offline of cloud)
            /// <summary>
            /// Reads the Sync parameter row inside a rollback transaction, since nothing is
            /// written. Returns null when the stored value is null or cannot be deserialized.
            /// </summary>
            public SMarkerCloudSync SyncLoad()
            {
                SMarkerCloudSync cloud_sync = null;
                try_transaction_rollback((dbc) =>
                {
                    // The parameter row is addressed by the fixed integer id cast from
                    // ParamType.Sync; SyncSave writes to the same id.
                    var p = dbc.Find<ParamAsBlob>((int)ParamType.Sync);
                    byte[] blob = p.value;
                    if (blob != null)
                    {
                        try
                        {
                            // A deserialization exception is caught and logged, so a bad blob
                            // yields null instead of aborting the load.
                            cloud_sync = SMarkerCloudSync.Deserialize(blob);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Open sync failed : {0}", ex.Message);
                        }
                    }
                    return ResultInfo.Ok;
                });
                return cloud_sync;
            }

            /// <summary>
            /// Overwrites the Sync parameter row. Passing null writes the row with no value
            /// assigned, which SyncLoad then reads as no stored sync state.
            /// </summary>
            public void SyncSave(SMarkerCloudSync cloud_sync)
            {
                try_transaction_commit((dbc) =>
                {
                    if (cloud_sync != null) dbc.Update(new ParamAsBlob { id = (int)ParamType.Sync, value = SMarkerCloudSync.SerializeToBytes(cloud_sync) });
                    else dbc.Update(new ParamAsBlob { id = (int)ParamType.Sync });
                    return ResultInfo.Ok;

                }, exclusive: false, mixAccess: true);
            }
            #endregion


            #region Team
            /// <summary>
            /// Never returns null. The list is empty when there is no connection (sqlc null) or no
            /// stored blob; otherwise each serialized user becomes a TeamUser, in stored order.
            /// </summary>
            public List<ralveto.Project.TeamUser> teamLoad()
            {
                List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();

                if (sqlc == null) return team;

                try_transaction_rollback((dbc) =>
                {
                    var p = dbc.Find<ParamAsBlob>((int)ParamType.Team);
                    byte[] blob = p.value;
                    if (blob != null)
                    {
                        SProjectTeam sTeam = SProjectTeam.Deserialize(blob);
                        foreach (var u in sTeam.users)
                        {
                            // Each serialized user is wrapped by the TeamUser constructor that
                            // takes the serialized form.
                            team.Add(new ralveto.Project.TeamUser(u));
                        }
                    }
                    return ResultInfo.Ok;
                });

                return team;
            }

            /// <summary>
            /// Does nothing without a connection. Otherwise it replaces the whole Team blob with
            /// the given list, so users left out of the list are removed from storage.
            /// </summary>
            public void teamSave(List<ralveto.Project.TeamUser> team)
            {
                if (sqlc == null) return;

                try_transaction_commit((dbc) =>
                {
                    var sTeam = new SProjectTeam();
                    sTeam.users = new List<SProjectTeamUser>();
                    foreach (var user in team)
                    {
                        var s_user = new SProjectTeamUser();
                        // user.to fills the new serialized object, and its return value is what
                        // gets stored.
                        sTeam.users.Add(user.to(s_user));
                    }
                    dbc.Update(new ParamAsBlob { id = (int)ParamType.Team, value = SProjectTeam.SerializeToBytes(sTeam) });
                    return ResultInfo.Ok;

                }, exclusive: false, mixAccess: true);
            }
            #endregion


            #region Tags
            /// <summary>
            /// Returns the live cached list, not a copy; changes a caller makes to it are not
            /// persisted until one of the save paths runs.
            /// </summary>
            public List<string> Tags()
            {
                return tagsList;
            }
            /// <summary>
            /// The input is copied, so later changes to the caller's list do not affect the cache.
            /// Both tag lists are then written together.
            /// </summary>
            public void setTags(List<string> tags)
            {
                tagsList = new List<string>(tags);
                saveTags();
            }
            /// <summary>
            /// Returns the live cached list, as Tags does.
            /// </summary>
            public List<string> AddedTags()
            {
                return added_tagsList;
            }
            public bool IsExistAddedTags()
            {
                return (added_tagsList.Count > 0);
            }
            /// <summary>
            /// Copies the input and persists both lists in one commit.
            /// </summary>
            public void setAddedTags(List<string> tags)
            {
                added_tagsList = new List<string>(tags);
                saveTags();
            }
            /// <summary>
            /// Appends every tag to both lists exactly as given, without the empty-or-existing
            /// checks that addTag applies. Returns the commit result of the save.
            /// </summary>
            public ResultInfo addAddedTags(List<string> tags)
            {
                foreach (string tag in tags)
                {
                    added_tagsList.Add(tag);
                    tagsList.Add(tag);
                }
                return saveTags();
            }
            /// <summary>
            /// Serializes the full tag list and the added list into one SProjectTag blob stored
            /// under ParamType.Tags. The caller supplies the connection and owns the transaction.
            /// Nothing is written when OnlyMem is set.
            /// </summary>
            private void saveTags(SQLite.SQLiteConnection dbc)
            {
                if (OnlyMem) return;

                var st = new SProjectTag();
                st.tags = tagsList;
                st.added_tags = added_tagsList;

                dbc.Update(new ParamAsBlob { id = (int)ParamType.Tags, value = SProjectTag.SerializeToBytes(st) });
            }
            /// <summary>
            /// Replaces the added list with a copy of the full list, so afterward both hold the
            /// same entries, and then writes them with the caller's connection. In OnlyMem mode it
            /// returns before copying, so the in-memory added list is left unchanged too.
            /// </summary>
            public void saveAddedTagsFromTags(SQLite.SQLiteConnection dbc)
            {
                if (OnlyMem) return;
                var st = new SProjectTag();
                added_tagsList = new List<string>(tagsList);
                st.tags = tagsList;
                st.added_tags = added_tagsList;

                dbc.Update(new ParamAsBlob { id = (int)ParamType.Tags, value = SProjectTag.SerializeToBytes(st) });
            }

            /// <summary>
            /// Runs saveTags(dbc) in its own commit transaction and returns whatever result the
            /// commit helper produces.
            /// </summary>
            private ResultInfo saveTags()
            {
                return try_transaction_commit((dbc) =>
                {
                    saveTags(dbc);
                    return ResultInfo.Ok;

                }, exclusive: false, mixAccess: true);
            }
            /// <summary>
            /// Returns true if at least one tag was actually new, and false for a null list.
            /// Nothing is persisted here; the caller must save afterward.
            /// </summary>
            private bool addTags(List<string> tags)
            {
                if (tags == null) return false;
                bool changed = false;
                foreach (var tag in tags) if (addTag(tag)) changed = true;
                return changed;
            }
            /// <summary>
            /// Skips null, empty and already-present tags. List.Contains on strings uses ordinal,
            /// case-sensitive equality: with ["A"] cached, addTag("a") adds "a" and returns true.
            /// </summary>
            private bool addTag(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;
                if (!tagsList.Contains(tag))
                {
                    tagsList.Add(tag);
                    return true;
                }
                else return false;
            }
            #endregion


            #region Operations log
            /// <summary>
            /// For debug purpose only
            /// </summary>
            /// <returns></returns>
            public LinkedList<SMarkerOperation> getLogMem()
            {
                // Returns the live in-memory list itself.
                return log_mem;
            }

            /// <summary>
            /// Operations with in_marker.GUID equals to some of upload_ops operations would be skipped
            /// </summary>
            /// <returns></returns>
            public SMarkerOperation getLogFirst()
            {
                // Picks the oldest log row (lowest id) whose marker GUID is not a key of
                // upload_ops. It loads that row's serialized operation from MarkerLogBody and
                // marks it online when a MarkerLogOnline row with the same id exists. Returns null
                // when the log is empty or every row belongs to a marker that is currently
                // uploading.
                SMarkerOperation operation = null;

                try_transaction_rollback((dbc) =>
                {
                    // An empty log ends the search before any MIN query runs.
                    var count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerLog");
                    if (count == 0) return ResultInfo.Ok;
                    long op_id = 0;
                    if (upload_ops.Count > 0)
                    {
                        // Builds a quoted, comma-separated list of uploading marker GUIDs for NOT
                        // IN; two keys g1 and g2 give 'g1', 'g2'.
                        var builder = new System.Text.StringBuilder();
                        int i = 0;
                        foreach (var key in upload_ops.Keys)
                        {
                            if (i > 0) builder.Append(", ");
                            builder.Append("'");
                            builder.Append(key.ToString());
                            builder.Append("'");
                            i++;
                        }
                        string s_marker_guids = builder.ToString();

                        // The EXISTS check ensures MIN runs only when an eligible row exists;
                        // otherwise op_id stays 0.
                        long exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid NOT IN (" + s_marker_guids + ") LIMIT 1)");
                        if (exist == 1) op_id = dbc.ExecuteScalar<long>("SELECT MIN(id) FROM MarkerLog WHERE guid NOT IN (" + s_marker_guids + ")");
                    }
                    else
                    {
                        op_id = dbc.ExecuteScalar<long>("SELECT MIN(id) FROM MarkerLog");
                    }
                    // An op_id of 0 is the marker for no eligible row.
                    if (op_id == 0) return ResultInfo.Ok;
                    // The body and online tables share the log row's id as their key, so a single
                    // id reaches all three.
                    var markerLogBody = dbc.Find<dbMarkerLogBody>(op_id);
                    operation = SMarkerOperation.Deserialize(markerLogBody.operation);
                    operation.isOnline = (dbc.Find<dbMarkerLogOnline>(op_id) != null);
                    operation.db_id = op_id;

                    // in_marker may be null, hence the null-conditional call; comments are
                    // restored through the static helper.
                    operation.in_marker?.fromStorage();
                    SMarker.fromStorage(operation.in_comments);

                    return ResultInfo.Ok;
                });
                return operation;
            }

            /// <summary>
            /// Empties all three log tables in one commit, so no body or online row is left behind
            /// after its log row is gone.
            /// </summary>
            public void logClear()
            {
                try_transaction_commit((dbc) =>
                {
                    dbc.Execute("DELETE FROM MarkerLog");
                    dbc.Execute("DELETE FROM MarkerLogBody");
                    dbc.Execute("DELETE FROM MarkerLogOnline");
                    return ResultInfo.Ok;

                }, exclusive: false, mixAccess: true);
            }
            /// <summary>
            /// Only the online markers are removed. Every operation getLogFirst returns afterward
            /// reports isOnline as false, while the operations themselves stay queued.
            /// </summary>
            public void setLogAllOffline()
            {
                try_transaction_commit((dbc) =>
                {
                    dbc.Execute("DELETE FROM MarkerLogOnline");
                    return ResultInfo.Ok;

                }, exclusive: false, mixAccess: true);
            }
            /// <summary>
            /// ORs together the field masks of every pending Change operation onto the
            /// matching in-memory markers. Markers not in the map are skipped. Existing
            /// UploadingFields bits are never cleared here.
            /// </summary>
            public void uploadingFieldsReset(Dictionary<Guid, Marker> map)
            {
                try_transaction_rollback((dbc) =>
                {
                    // Only Change rows carry field masks that matter here; Add, Delete and other
                    // codes are ignored.
                    var list = dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.Change);
                    foreach (var row in list)
                    {
                        var guid = Guid.Parse(row.guid);
                        if (map.TryGetValue(guid, out var m)) {
                            // The stored integer is cast to the Marker.Field flags enum and ORed
                            // in, so bits from several Change rows for one marker accumulate.
                            m.UploadingFields |= (Marker.Field)row.uploading_fields;
                        }
                    }
                    return ResultInfo.Ok;
                });
            }
            /// <summary>
            /// Returns the union of field masks from every pending Change operation for one
            /// marker. Returns None when there are none.
            /// </summary>
            public Marker.Field uploadingFieldsSearch(Guid GUID)
            {
                // Starting from None means a marker with no logged Change rows gets None. Example:
                // rows with masks 0b01 and 0b10 give 0b11.
                var result = Marker.Field.None;
                try_transaction_rollback((dbc) =>
                {
                    var s_guid = GUID.ToString();
                    var list = dbc.Table<dbMarkerLog>().Where(row => (row.guid == s_guid) && (row.code == (int)SMarkerOperation.Code.Change));
                    foreach (var row in list)
                    {
                        result |= (Marker.Field)row.uploading_fields;

                    }
                    return ResultInfo.Ok;
                });
                return result;
            }

            /// <summary>
            /// Unread status always should be changed by MarkerAPI methods
            /// but in case of crash, not yet uploaded A_readIssueMarker
            /// could produce erroneously Unread status
            /// This fix takes into account logged A_readIssueMarker operations
            /// </summary>
            /// <param name="m"></param>
            /// <param name="s"></param>
            public void fixUnread(Marker m, SMarker s)
            {
                // Runs inside a rollback transaction; it changes only the passed SMarker s in
                // memory, never the database.
                try_transaction_rollback((dbc) =>
                {
                    //logged MarkerReaded
                    if (!m.Unread && s.unread)
                    {
                        // Only the stored flag is cleared, and only when the in-memory marker is
                        // already read and a Readed operation is still logged.
                        if (existLogReaded(dbc, s.guid)) s.unread = false;
                    }

                    //logged ReadedComments
                    int logged_comments_count = 0;
                    int logged_comments_readed = 0;

                    // Sums the number of comments added by every logged AddComments operation for
                    // this marker.
                    var list = dbc.Table<dbMarkerLog>().Where(row => (row.guid == s.guid) && (row.code == (int)SMarkerOperation.Code.AddComments));
                    foreach (var row in list)
                    {
                        logged_comments_count += row.comments_count;
                    }
                    // The last matching row wins, so if several ReadedComments operations are
                    // logged, the count from the final one read is used.
                    list = dbc.Table<dbMarkerLog>().Where(row => (row.guid == s.guid) && (row.code == (int)SMarkerOperation.Code.ReadedComments));
                    foreach (var row in list)
                    {
                        logged_comments_readed = row.comments_readed;
                    }

                    // If added comments are logged, read count = local comment rows minus logged
                    // added comments; for example, 12 local rows with 2 logged gives 10. Otherwise
                    // a logged ReadedComments count is used directly.
                    int count_readed = 0;
                    if (logged_comments_count > 0)
                    {
                        // Counts comment rows stored locally for the marker, which can include
                        // logged comments not yet uploaded.
                        int local_comments_count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerComment WHERE marker_guid == ?", s.guid);
                        count_readed = local_comments_count - logged_comments_count;
                    }
                    else if (logged_comments_readed > 0)
                    {
                        count_readed = logged_comments_readed;
                    }
                    // Moves unread_comments so the implied read count matches. With
                    // last_order_comments 10 and unread_comments 6, the read count is 4; a
                    // count_readed of 7 gives diff 3 and unread 3. A negative diff raises
                    // unread_comments instead.
                    if (count_readed > 0)
                    {
                        int s_comments_readed = s.last_order_comments - s.unread_comments;
                        int diff = count_readed - s_comments_readed;
                        s.unread_comments -= diff;
                    }

                    return ResultInfo.Ok;
                });
            }
            /// <summary>
            /// isPosted  always should be changed by MarkerAPI methods
            /// but in case of crash, not yet uploaded markers or comments
            /// could produce erroneously isPosted  = true
            /// This fix takes into account logged operations
            /// </summary>
            /// <param name="map"></param>
            public void fixUnPosted(Dictionary<Guid, Marker> map, bool fixComments)
            {
                // Clears isPosted on every mapped marker that has a logged Add or Change
                // operation. When fixComments is true, it also clears isPosted on each comment
                // whose GUID is listed in a logged AddComments row. Markers missing from the map
                // are skipped.
                try_transaction_rollback((dbc) =>
                {
                    var list = dbc.Table<dbMarkerLog>().Where(row => (row.code == (int) SMarkerOperation.Code.Add || row.code == (int) SMarkerOperation.Code.Change));
                    foreach (var row in list)
                    {
                        // The guid column holds text, and the Guid string constructor parses it.
                        var guid = new Guid(row.guid);
                        if (map.TryGetValue(guid, out var m))
                        {
                            m.isPosted = false;
                        }
                    }

                    if (fixComments)
                    {
                        // also fix comments
                        var list2 = dbc.Table<dbMarkerLog>().Where(row => (row.code == (int)SMarkerOperation.Code.AddComments));
                        foreach (var row in list2)
                        {
                            if (row.comment_guids != null)
                            {
                                var guid = new Guid(row.guid);
                                if (map.TryGetValue(guid, out var m))
                                {
                                    // comment_guids is a packed run of 16-byte GUIDs. A 48-byte
                                    // value holds 3 of them, and integer division drops any
                                    // trailing partial bytes.
                                    int count_comments = row.comment_guids.Length / 16;
                                    // One buffer is reused for every slice; each Guid is a value
                                    // type built from the bytes at construction, so reuse does not
                                    // alter earlier GUIDs.
                                    byte[] guid_bytes = new byte[16];
                                    var ordComments = m.orderComments;
                                    for (int i = 0; i < count_comments; i++)
                                    {
                                        Array.Copy(row.comment_guids, 16 * i, guid_bytes, 0, 16);
                                        Guid g = new Guid(guid_bytes);
                                        // Linear scan of the marker's ordered comments, stopping
                                        // at the first GUID match.
                                        foreach (var c in ordComments)
                                        {
                                            if (g == c.GUID)
                                            {
                                                c.isPosted = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
            }

            /// <summary>
            /// Does the comment part of fixUnPosted for a single marker, matching against the
            /// caller-supplied comment list rather than the marker's own orderComments.
            /// </summary>
            public void fixUnPostedComments(Marker marker, List<Marker.Comment> ordComments)
            {
                try_transaction_rollback((dbc) =>
                {
                    var m_guid = marker.GUID.ToString();
                    var list = dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.AddComments && row.guid == m_guid);
                    foreach (var row in list)
                    {
                        if (row.comment_guids != null)
                        {
                            int count_comments = row.comment_guids.Length / 16;
                            byte[] guid_bytes = new byte[16];
                            for (int i = 0; i < count_comments; i++)
                            {
                                Array.Copy(row.comment_guids, 16 * i, guid_bytes, 0, 16);
                                Guid g = new Guid(guid_bytes);
                                foreach (var c in ordComments)
                                {
                                    if (g == c.GUID)
                                    {
                                        c.isPosted = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
            }






            /// <summary>
            /// Check if markers exist in log 
            /// </summary>
            /// <param name="markers"></param>
            /// <returns></returns>
            public bool existLogMarkers(List<Marker> markers)
            {
                // An empty list returns false without opening a transaction. Otherwise a single
                // EXISTS query checks whether any listed marker has a log row of any code.
                bool exist = false;
                int count = markers.Count;
                if (count == 0) return exist;

                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) builder.Append(", ");
                    builder.Append("'");
                    // Each GUID is quoted so the IN list compares against the text guid column.
                    builder.Append(markers[i].GUID.ToString());
                    builder.Append("'");
                }
                var s_marker_guids = builder.ToString();

                try_transaction_rollback((dbc) =>
                {
                    var n = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid IN (" + s_marker_guids + ") LIMIT 1)");
                    exist = (n == 1);
                    return ResultInfo.Ok;
                });
                return exist;
            }

            /// <summary>
            /// Check if log has adding or updating marker record
            /// </summary>
            /// <param name="GUID"></param>
            /// <returns></returns>
            public bool existLogMarkerChange(Guid GUID)
            {
                bool exist = false;
                try_transaction_rollback((dbc) =>
                {
                    string s_guid = GUID.ToString();
                    // True only when an Add or Change operation is
                    // logged for the GUID. Read, comment and delete operations are not counted.
                    exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == '{0}' AND (code == {1} OR code == {2}) LIMIT 1)", s_guid, (int)SMarkerOperation.Code.Add, (int)SMarkerOperation.Code.Change)) == 1;
                    return ResultInfo.Ok;
                });
                return exist;
            }


            /// <summary>
            /// Uses the caller's connection so the check can run inside a transaction the caller
            /// already holds. The public overload below wraps it in its own rollback transaction.
            /// </summary>
            private bool existLogDeleteMarker(SQLite.SQLiteConnection dbc, Guid GUID)
            {
                string s_guid = GUID.ToString();
                return dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == '{0}' AND code == {1} LIMIT 1)", s_guid, (int)SMarkerOperation.Code.Delete)) == 1;
            }

            public bool existLogDeleteMarker(Guid GUID)
            {
                bool exist = false;
                try_transaction_rollback((dbc) =>
                {
                    exist = existLogDeleteMarker(dbc, GUID);
                    return ResultInfo.Ok;
                });
                return exist;
            }

            /// <summary>
            /// Deletes every log row for the marker except the ones currently uploading. Returns
            /// whether an Add row was among those that were removable. The check runs before
            /// the delete because the rows are gone afterwards.
            /// </summary>
            private bool clearLogDeletedMarkerAndCheckAdded(SQLite.SQLiteConnection dbc, SMarker s)
            {
                // Collects the MarkerLog row ids (db_id) of the operations being uploaded, not
                // marker GUIDs. For uploading ids 5 and 9 the exclusion list becomes "5, 9".
                bool exist_op_add = false;
                var builder = new System.Text.StringBuilder();

                int i = 0;
                foreach (var op in upload_ops.Values)
                {
                    if (i > 0) builder.Append(", ");
                    builder.Append(op.db_id.ToString());
                    i++;
                }

                string s_guid = s.guid;
                if (i > 0)
                {
                    // Add existence is checked before the delete, using the same exclusion, so it
                    // reflects only the rows about to be removed.
                    exist_op_add = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {0} AND id NOT IN ({1}) LIMIT 1)", (int)SMarkerOperation.Code.Add, builder.ToString()), s_guid) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ? AND id NOT IN (" + builder.ToString() + ")", s_guid);
                }
                else
                {
                    exist_op_add = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {0} LIMIT 1)", (int)SMarkerOperation.Code.Add), s_guid) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ?", s_guid);
                }
                return exist_op_add;
            }

            /// <summary>
            /// A null excludes removes every log row for the marker. Otherwise excludes must be a
            /// ready comma-separated id list, which is inserted into NOT IN.
            /// </summary>
            private void clearLogDeletedMarker(SQLite.SQLiteConnection dbc, string s_guid, string excludes)
            {
                if (excludes != null)
                {
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ? AND id NOT IN (" + excludes + ")", s_guid);
                }
                else
                {
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ?", s_guid);
                }
            }

            /// <summary>
            /// Takes the caller's connection; fixUnread uses it inside its own transaction to see
            /// whether a Readed operation is still logged.
            /// </summary>
            public bool existLogReaded(SQLite.SQLiteConnection dbc, string guid)
            {
                return dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {0} LIMIT 1)", (int)SMarkerOperation.Code.Readed), guid) == 1;
            }
            /// <summary>
            /// Removes logged ReadedComments operations for the marker, except those currently
            /// uploading. Returns NoChanges when no row was deleted, which the commit helper
            /// receives as its result.
            /// </summary>
            public void clearLogReadedComments(SMarker s)
            {
                // The ids of uploading operations are gathered before the transaction opens, so
                // rows being sent are not deleted from under the upload.
                var builder = new System.Text.StringBuilder();

                int excludes = 0;
                foreach (var op in upload_ops.Values)
                {
                    if (excludes > 0) builder.Append(", ");
                    builder.Append(op.db_id.ToString());
                    excludes++;
                }

                try_transaction_commit((dbc) =>
                {
                    long affect_rows = 0;
                    string s_guid = s.guid;
                    if (excludes > 0)
                    {
                        affect_rows = dbc.ExecuteScalar<long>(string.Format("DELETE FROM MarkerLog WHERE guid == ? AND code == {0} AND id NOT IN ({1})", (int)SMarkerOperation.Code.ReadedComments, builder.ToString()), s_guid);
                    }
                    else
                    {
                        affect_rows = dbc.ExecuteScalar<long>(string.Format("DELETE FROM MarkerLog WHERE guid == ? AND code == {0}", (int)SMarkerOperation.Code.ReadedComments), s_guid);
                    }
                    if (affect_rows > 0) return ResultInfo.Ok;
                    else return new ResultInfo(Result.NoChanges);

                }, exclusive: false, mixAccess: true);
            }

            #endregion Operations log


            #region Operations errors
            /// <summary>
            /// When the project is alive, stores the serialized operation as a MarkerError
            /// notification and posts it. Logging happens in every case. For AddComments it writes
            /// one line per result and comment pair; otherwise it writes one line with the
            /// operation's own result, and always finishes with the whole operation as JSON.
            /// </summary>
            public void ErrorsAdd(SMarkerOperation op)
            {
                if (project != null && !project.IsDisposed)
                {
                    var db_notification = project.NotificationAdd(ralveto.db.Notification.TypeEnum.MarkerError, SMarkerOperation.SerializeToBytes(op));

                    var issue_error = new MarkerError(project, db_notification, op);
                    Marker.api.postOnMarkersAddedError(issue_error);
                }

                // op.in_marker is read without a null check, so callers pass an operation that
                // carries a marker.
                string marker_title = op.in_marker.title;
                int marker_id = op.in_marker.id;
                // Per-comment lines are written only when results and in_comments have the same
                // nonzero length, so results[i] pairs with in_comments[i]. Otherwise the single
                // summary line is used.
                if (op.code == SMarkerOperation.Code.AddComments && op.results != null && op.in_comments != null && op.results.Count == op.in_comments.Count && op.results.Count > 0)
                {
                    for (int i = 0; i < op.results.Count; i++)
                    {
                        var result = op.results[i];
                        var comment = op.in_comments[i];
                        // Null entries in either list skip that pair without stopping the loop.
                        if (result != null && comment != null)
                        {
                            Log.Write("MarkersAPI.ERROR:'{0}' OP:{1} ISSUE:{2}/{3}/{4} COMMENT:{5}", result.ResInfo.ToString(), op.code, marker_id.ToString(), op.in_marker.GUID.ToString(), marker_title, comment.type.ToString());
                        }
                    }
                }
                else
                {
                    Log.Write("MarkersAPI.ERROR:'{0}' OP:{1} ISSUE:{2}/{3}/{4}", op.ResInfo.ToString(), op.code, marker_id.ToString(), op.in_marker.GUID.ToString(), marker_title);
                }
                // The full operation is serialized with LitJson.
                Log.Write("MarkersAPI.ERROR: raw: {0}", LitJson.JsonMapper.ToJson(op));
            }
            #endregion

            #region Attachment files

            /// <summary>
            /// Copies attachment files from ByteArray to cache and clears addressable fields
            /// As result design comment by default uses small image, pdf ./.. - main file, dwf ./.., doc ./..
            /// In marker card screen should be user chance set small or main file
            /// </summary>
            /// <param name="s"></param>
            private void addAttachment(SMarker s, SMarker.Comment sc, bool disposeStream = false)
            {
                // Attachments live under markerGuid/commentGuid/, with the main and small files
                // named by attachmentShortName. Each data field is set to null after its write, so
                // the comment no longer holds the bytes. disposeStream is passed straight to
                // ReplaceEntry.
                string short_path = s.guid + "/" + sc.guid + "/";

                if (sc.data_original != null)
                {
                    storage.ReplaceEntry(short_path + sc.attachmentShortName(small: false), sc.data_original, disposeStream);
                    sc.data_original = null;
                }
                if (sc.data_small != null)
                {
                    storage.ReplaceEntry(short_path + sc.attachmentShortName(small: true), sc.data_small, disposeStream);
                    sc.data_small = null;
                }
            }
            /// <summary>
            /// Returns full path of attachment file, if main (small=false) file exist small not necessary - could be fallback by user
            /// if small file doesn't exist for comment types what could be fallback - small not necessary
            /// Case small=true and exist_small = false, used for creating design thumbnail
            /// </summary>
            /// <param name="file_name"></param>
            /// <param name="s_guid"></param>
            /// <param name="sc_guid"></param>
            /// <param name="small"></param>
            /// <param name="exist_small"></param>
            /// <returns></returns>
            private string getAttachmentFullPathShort(string file_name, string s_guid, string sc_guid, bool small, bool exist_small)
            {
                // When the small file is requested but the comment has none, the main file name is
                // used. Example: small true and exist_small false resolve to the main file.
                if (small) small = exist_small; //design type without small image - small file not necessary
                string shortFileName = SMarker.Comment.attachmentShortName(file_name, small);
                // Returns null when no short name can be derived from file_name.
                if (string.IsNullOrEmpty(shortFileName)) return null;
                string short_path = s_guid + "/" + sc_guid + "/" + shortFileName;
                // The folder path is concatenated directly, so project_folder_path must already
                // end with a separator.
                return storage.project_folder_path + short_path;
            }
            /// <summary>
            /// Returns full path of attachment file, if main (small=false) file exist small not necessary - could be fallback by user
            /// if small file doesn't exist for comment types what could be fallback - small not necessary, small=true and exist_small = false, used for creating design thumbnail
            /// </summary>
            /// <param name="file_name"></param>
            /// <param name="s_guid"></param>
            /// <param name="sc_guid"></param>
            /// <param name="small"></param>
            /// <param name="exist_small"></param>
            /// <param name="full_path"></param>
            /// <returns>true - if attachment file exists.</returns>
            private bool getAttachmentFile(string file_name, string s_guid, string sc_guid, bool small, bool exist_small, out string full_path)
            {
                full_path = null;
                // Unlike the path helper, a small request without a small file returns false here,
                // so the fallback to the main file is not reached through this method.
                if (small && !exist_small) return false;
                full_path = getAttachmentFullPathShort(file_name, s_guid, sc_guid, small, exist_small);
                try
                {
                    // GetFullPath normalizes the path. Its exceptions, such as a null path, are
                    // caught and logged, and the method then returns false with full_path left as
                    // the unnormalized value.
                    full_path = System.IO.Path.GetFullPath(full_path);
                    if (System.IO.File.Exists(full_path)) return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }
            /// <summary>
            /// Returns stream of attachment, if main (small=false) file exist small not necessary - could be fallback by user
            /// if small file doesn't exist for comment types what could be fallback - small not necessary, small=true and exist_small = false, used for creating design thumbnail
            /// </summary>
            /// <param name="file_name"></param>
            /// <param name="s_guid"></param>
            /// <param name="sc_guid"></param>
            /// <param name="small"></param>
            /// <param name="exist_small"></param>
            /// <param name="stream"></param>
            /// <returns>true - if attachment file exists.</returns>
            private bool extractAttachment(string file_name, string s_guid, string sc_guid, bool small, bool exist_small, out System.IO.Stream stream)
            {
                // Missing names or GUIDs, or a small request without a small file, return false
                // before storage is touched.
                if (
                    ((small && !exist_small)
                     || String.IsNullOrEmpty(file_name) || String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(sc_guid))
                   )
                {
                    stream = null;
                    return false;
                }
                // Storage signals a missing entry by returning null, which becomes the false
                // result.
                stream = storage.ExtractEntry(s_guid + "/" + sc_guid + "/" + SMarker.Comment.attachmentShortName(file_name, small));
                return stream != null;
            }



            /// <summary>
            /// Serialized-marker overload; whether a small file exists comes from the comment
            /// itself.
            /// </summary>
            public bool GetAttachmentFile(SMarker s, SMarker.Comment sc, bool small, out string full_path)
            {
                return getAttachmentFile(sc.filename, s.guid, sc.guid, small, sc.ExistSmall(), out full_path);
            }
            /// <summary>
            /// Live-marker overload; the GUIDs are converted to the same string form used when the
            /// files were written.
            /// </summary>
            public bool GetAttachmentFile(Marker s, Marker.BaseAttachmentComment sc, bool small, out string full_path)
            {
                return getAttachmentFile(sc.Filename, s.GUID.ToString(), sc.GUID.ToString(), small, sc.ExistSmall(), out full_path);
            }
            public bool ExtractAttachment(SMarker s, SMarker.Comment sc, bool small, out System.IO.Stream stream)
            {
                // Null-conditional access lets s or sc be null. Null values become null strings,
                // which extractAttachment rejects, returning false.
                return extractAttachment(sc?.filename, s?.guid, sc?.guid, small, sc?.ExistSmall()??false, out stream);
            }
            #endregion

            #region Snapshot files

            /// <summary>
            /// Copies snapshot files from ByteArray to cache and clears addressable fields
            /// </summary>
            /// <param name="s"></param>
            private void addSnapshot(SMarker s, bool disposeStream = false)
            {
                // Stores the marker's own snapshot; a null snapshot makes the overload return
                // without doing anything.
                addSnapshot(s, s.snapshot, disposeStream);
            }
            /// <summary>
            /// Copies snapshot files from ByteArray to cache and clears addressable fields
            /// </summary>
            /// <param name="s"></param>
            protected internal void addSnapshot(SMarker s, SMarker.Snapshot snapshot, bool disposeStream = false)
            {
                if (snapshot == null) return;

                // Snapshots sit directly under the marker folder, with the small version prefixed
                // "small_". For the file abc.png that gives guid/abc.png and guid/small_abc.png.
                string short_path = s.guid + "/";

                if (snapshot.data_original != null)
                {
                    storage.ReplaceEntry(short_path + snapshot.filename, snapshot.data_original, disposeStream);
                    snapshot.data_original = null;
                }
                if (snapshot.data_small != null)
                {
                    storage.ReplaceEntry(short_path + "small_" + snapshot.filename, snapshot.data_small, disposeStream);
                    snapshot.data_small = null;
                }
            }
            /// <summary>
            /// Returns full path of snapshot file
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="file_name"></param>
            /// <param name="small"></param>
            /// <returns></returns>
            private string getSnapshotFullPath(string s_guid, string file_name, bool small)
            {
                // A null file name yields a null path, which getSnapshotFile turns into false.
                if (file_name == null) return null;
                string short_path = s_guid + "/" + (small ? "small_" : "") + file_name;
                return storage.project_folder_path + short_path;
            }
            /// <summary>
            /// Returns full path of snapshot file
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="file_name"></param>
            /// <param name="small"></param>
            /// <param name="full_path"></param>
            /// <returns>true - if snapshot file exists.</returns>
            private bool getSnapshotFile(string s_guid, string file_name, bool small, out string full_path)
            {
                // Same existence check as for attachments: normalize, test, and log any exception
                // instead of throwing.
                full_path = getSnapshotFullPath(s_guid, file_name, small);
                if (full_path == null)
                {
                    return false;
                }
                try
                {
                    full_path = System.IO.Path.GetFullPath(full_path);
                    if (System.IO.File.Exists(full_path)) return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }
            /// <summary>
            /// Returns stream of snapshot
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="file_name"></param>
            /// <param name="small"></param>
            /// <param name="stream"></param>
            /// <returns>true - if snapshot file exists.</returns>
            private bool extractSnapshot(string s_guid, string file_name, bool small, out System.IO.Stream stream)
            {
                stream = null;
                if (
                    String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(file_name)
                   )
                    return false;

                // Uses the same "small_" prefix that addSnapshot writes with, so extraction finds
                // the stored entry.
                stream = storage.ExtractEntry(s_guid + "/" + (small ? "small_" : "") + file_name);
                return stream != null;
            }



            public bool GetSnapshotFile(SMarker s, bool small, out string full_path)
            {
                // Forwards the marker's own snapshot; a null snapshot becomes a null file name and
                // a false result.
                return GetSnapshotFile(s, s.snapshot, small, out full_path);
            }
            public bool GetSnapshotFile(SMarker s, SMarker.Snapshot snapshot, bool small, out string full_path)
            {
                return getSnapshotFile(s.guid, snapshot?.filename, small, out full_path);
            }
            public bool GetSnapshotFile(Marker s, bool small, out string full_path)
            {
                return GetSnapshotFile(s, s.snapshot, small, out full_path);
            }
            public bool GetSnapshotFile(Marker s, Marker.Snapshot snapshot, bool small, out string full_path)
            {
                return getSnapshotFile(s.GUID.ToString(), snapshot?.Filename, small, out full_path);
            }
            public bool ExtractSnapshot(SMarker s, bool small, out System.IO.Stream stream)
            {
                // s?.snapshot tolerates a null marker; the null GUID then makes extractSnapshot
                // return false.
                return ExtractSnapshot(s, s?.snapshot, small, out stream);
            }
            public bool ExtractSnapshot(SMarker s, SMarker.Snapshot snapshot, bool small, out System.IO.Stream stream)
            {
                return extractSnapshot(s?.guid, snapshot?.filename, small, out stream);
            }
            #endregion

            #region File files

            /// <summary>
            /// Copies file file from ByteArray to cache and clears addressable fields
            /// </summary>
            /// <param name="s"></param>
            private void addFile(SMarker s, string local_file_name, System.IO.Stream stream, bool disposeStream = false)
            {
                // Skips an empty name or a null stream. Otherwise it writes the stream to
                // markerGuid/local_file_name, replacing any existing entry.
                if (string.IsNullOrEmpty(local_file_name) || stream == null) return;
                string relative_path = s.guid + "/" + local_file_name;
                storage.ReplaceEntry(relative_path, stream, disposeStream);
            }
            /// <summary>
            /// Returns full path of file file
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="local_file_path"></param>
            /// <returns></returns>
            private string getFullPath(string s_guid, string local_file_path)
            {
                // An empty relative path returns null, which getFile turns into false.
                if (string.IsNullOrEmpty(local_file_path)) return null;
                string short_path = s_guid + "/" + local_file_path;
                return storage.project_folder_path + short_path;
            }

            /// <summary>
            /// Returns full path of file file
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="local_file_path"></param>
            /// <param name="full_path"></param>
            /// <returns>true - if file file exists.</returns>
            public bool getFile(string s_guid, string local_file_path, out string full_path)
            {
                // Same pattern as the snapshot check: build, normalize, test existence, and log
                // exceptions.
                full_path = getFullPath(s_guid, local_file_path);
                if (full_path == null)
                {
                    return false;
                }
                try
                {
                    full_path = System.IO.Path.GetFullPath(full_path);
                    if (System.IO.File.Exists(full_path)) return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }
            /// <summary>
            /// Returns stream of file
            /// </summary>
            /// <param name="s_guid"></param>
            /// <param name="local_file_path"></param>
            /// <param name="stream"></param>
            /// <returns>true - if file file exists.</returns>
            private bool extractFile(string s_guid, string local_file_path, out System.IO.Stream stream)
            {
                stream = null;
                if (
                    String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(local_file_path)
                   )
                    return false;

                // The entry key matches the relative path addFile writes with.
                stream = storage.ExtractEntry(s_guid + "/" + local_file_path);
                return stream != null;
            }

            public bool GetFile(SMarker s, string local_file_path, out string full_path)
            {
                return getFile(s.guid, local_file_path, out full_path);
            }
            public bool GetFile(Marker s, string local_file_path, out string full_path)
            {
                return getFile(s.GUID.ToString(), local_file_path, out full_path);
            }

            #endregion


            #region Visual operations       
            /// <summary>
            /// Copies VO file from ByteArray to cache and clears addressable fields
            /// </summary>
            /// <param name="s"></param>
            protected internal void addVOFile(SMarker s, SMarker.VisualOperations vo, System.IO.Stream stream, bool disposeStream = false)
            {
                // Visual-operation files are stored as plain marker files named by vo.file_name; a
                // null vo does nothing.
                if (vo == null) return;
                addFile(s, vo.file_name, stream, disposeStream);
            }

            /// <summary>
            /// Returns full path of VO file
            /// </summary>
            /// <param name="s"></param>
            /// <param name="vo"></param>
            /// <returns></returns>
            public string GetVOPath(SMarker s, SMarker.VisualOperations vo)
            {
                // Returns the path without checking that the file exists. It is null when vo is
                // null or its file name is empty.
                if (vo == null) return null;
                return getFullPath(s.guid, vo.file_name);
            }
            public string GetVOPath(Marker s, SMarker.VisualOperations vo)
            {
                if (vo == null) return null;
                return getFullPath(s.GUID.ToString(), vo.file_name);
            }
            #endregion

        }
        #endregion
    }
}

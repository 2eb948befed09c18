/*
 * Manages an editable layer of user attribute values that sits on top of stored revision content.
 * The layer lives in an SQLite edit database holding a Log of recorded changes and DbStorageProp
 * rows: row 1 holds a content UUID written by CommitBegin, and row 2 holds the UUID of the content
 * the edit layer was last aligned with. Update reconciles the layer with the current revision, and
 * the CommitBegin/CommitEnd pair snapshots values into a new content file and then confirms or
 * drops it. CloudToLocal, LocalToCloud and RestoreRevision rebuild rows 1 and 2, the edit tables
 * and the Log, the last by diffing two attached content databases. QuickAttrib reads one
 * attribute's value per entity through a prepared query picked by value type.
 */
namespace ralveto
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using amazon.lib;
    using SQLite;

    using ralveto.db;

    public partial class Project
    {
        public partial class Props5
        {
            public partial class DBConnection : IEntitiesFactory, IDisposable
            {
                /// <summary>
                /// Reconciles the edit layer with the project's current user content, but only on a
                /// viewer branch; any other branch type returns Ok without touching anything. When
                /// keepEdit is true, the edit database stays attached and on disk even when it
                /// turns out to hold nothing to keep.
                /// </summary>
                ResultInfo Update(bool keepEdit = false)
                {
                    if (project.currentProjectRev.branch_type == ProjectBranchType.viewer)
                    {
                        // With no edit database or no user content there is nothing to reconcile,
                        // so only the attribute scheme is refreshed with the true flag, inside a
                        // plain transaction.
                        if (!isExistEdit || !isExistUserContent)
                        {
                            return try_transaction(sqlc =>
                            {
                                fillUserAttribSheme(sqlc, true);
                                return ResultInfo.Ok;
                            });
                        }
                        // Set inside the transaction when the edit layer ends up empty or already
                        // folded into content, then read after the transaction to decide whether
                        // the edit file is removed.
                        var tryEditDelete = false;
                        var contentUUID = files.UserPropsUUID;
                        // transaction
                        var ret = try_transaction_commit(_sqlc =>
                        {
                            var existRevisionContent = false;
                            // Row 1 holds a UUID written by CommitBegin. If it equals the current
                            // content UUID, or files reports that content as existing, the pending
                            // snapshot already landed in stored content.
                            var entityAttribValue = sqlc.Find<DbStorageProp>(1);
                            var value_id = entityAttribValue?.prop;
                            if (!string.IsNullOrEmpty(value_id))
                            {
                                // Example: row 1 holds the same string as files.UserPropsUUID, so
                                // the lookup through files is skipped and the first branch below
                                // runs.
                                existRevisionContent = string.Equals(value_id, contentUUID);
                                if (!existRevisionContent)
                                {
                                    // An error from the existence check ends the transaction with
                                    // that result before any write below.
                                    var existRet = files.isExistContent(value_id, out existRevisionContent);
                                    if (!existRet.IsOk) return existRet;
                                }
                            }

                            // The committed content already holds the edits, so row 1 is cleared,
                            // row 2 records the current content, the Log and edit tables are
                            // emptied and the scheme is rebuilt with false, leaving an empty
                            // layer.
                            if (existRevisionContent)
                            {
                                sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                                sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 2, prop = contentUUID });
                                sqlc.Execute($"DELETE FROM {editShemeName}Log");
                                dropEditTables(sqlc);
                                fillUserAttribSheme(sqlc, false);

                                tryEditDelete = true;
                                return ResultInfo.Ok;
                            }
                            else
                            {
                                // Row 2 names the content the layer was last aligned with; when it
                                // matches the current content nothing underneath changed, so the
                                // scheme is only refreshed and NoChanges is returned, which is
                                // turned into Ok below.
                                var prevRevisionContent = sqlc.Find<DbStorageProp>(2)?.prop;
                                if (string.Equals(contentUUID, prevRevisionContent))
                                {
                                    fillUserAttribSheme(sqlc, true);
                                    // An empty Log means the edit file carries no changes worth
                                    // keeping.
                                    if (sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {editShemeName}Log") == 0)
                                        tryEditDelete = true;
                                    return new ResultInfo(Result.NoChanges);
                                }
                                // The base content differs, so the edit tables are dropped and
                                // rebuilt while the Log is kept, letting applayLog replay the
                                // recorded changes over the new content.
                                dropEditTables(sqlc);
                                fillUserAttribSheme(sqlc, false);
                                // With no logged changes, row 2 is left as it was and the file is
                                // marked for removal; otherwise row 2 moves to the current content
                                // before the replay.
                                if (sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {editShemeName}Log") == 0)
                                {
                                    tryEditDelete = true;
                                }
                                else
                                {
                                    sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp { id = 2, prop = contentUUID });
                                }
                                return applayLog(sqlc);
                            }

                        });
                        // NoChanges only says the base content was unchanged; callers of Update
                        // see it as success.
                        if (ret.res == Result.NoChanges) ret = ResultInfo.Ok;
                        // Removal runs after the transaction has finished. A user-only connection
                        // is closed outright, while a shared one only detaches the edit database.
                        // Every exception is swallowed, and one thrown by close or detach leaves
                        // isExistEdit true.
                        if (tryEditDelete && !keepEdit)
                        {
                            try
                            {
                                if (this.isUserOnly)
                                {
                                    close();
                                } 
                                else
                                {
                                    sqlc.Execute("DETACH DATABASE edit");
                                }
                                isExistEdit = false;
                                System.IO.File.Delete(files.EditFullPath);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        return ret;
                    }
                    else
                    {
                        return ResultInfo.Ok;
                    }
                }

                /// <summary>
                /// First half of a commit: copies the attribute tables into a brand new content
                /// database and stores its UUID in row 1 of the edit database, for CommitEnd to
                /// confirm or drop. Returns Ok without creating anything when there is no edit
                /// database or its Log is empty.
                /// </summary>
                internal ResultInfo CommitBegin()
                {
                    if (!isExistEdit)
                    {
                        return ResultInfo.Ok;
                    }
                    var log_count = 0;
                    var ret = try_transaction(_sqlc =>
                    {
                        // The Log row count decides whether there is anything to commit at all.
                        log_count = sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {editShemeName}Log");
                        return ResultInfo.Ok;
                    });
                    if (!ret.IsOk) return ret;
                    if (log_count == 0)
                    {
                        return ResultInfo.Ok;
                    }
                    // The cached attribute map supplies the Attrib objects needed to name and
                    // create each table.
                    ret = project.UserProps.GetCacheMap(out var mapAttribs);
                    if (!ret.IsOk) return ret;
                    // The N format yields 32 hex digits with no hyphens; that string is both the
                    // content UUID and, with .db appended, the file name.
                    var content_uuid = System.Guid.NewGuid().ToString("N");
                    var file_name = $"{content_uuid}.db";
                    var file_path = files.GetUserPropsFullPath(file_name);
                    // create file_path
                    try
                    {
                        // The file is created and given the user-properties schema on its own
                        // short-lived connection, which is closed before the file is attached to
                        // the main one.
                        Utils.EnsureDirectory(file_path);
                        using (var fileConnection = new SQLiteConnection(file_path, true))
                        {
                            Project.UserProperties.InitDB(fileConnection);
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Write(err.ToString());
                        return new ResultInfo(Result.IOError, err.Message, err);
                    }
                    // attach new file
                    try
                    {
                        // Attaching under the new_content alias lets one transaction on the main
                        // connection copy tables across files. A failure here returns
                        // UnexpectedError and leaves the freshly created file on disk.
                        sqlc.Execute("ATTACH DATABASE ? AS new_content", file_path);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                    }
                    ret = try_transaction_commit(sqlc =>
                    {
                        var main = "new_content.";
                        // Only attributes present in the user attribute scheme and in the cached
                        // map, and for which getTableName finds source tables, are copied.
                        foreach (var attrib_id in this.userAttribSheme.Keys)
                        {
                            if (mapAttribs.TryGetValue(attrib_id, out var attr))
                            {
                                if (getTableName(attr, out var table_rv_main, out var table_value_main))
                                {
                                    var _id = attr.id.ToString();
                                    var table_rv = $"{main}RV{_id}";
                                    // Each copied attribute gets an RV table and, when
                                    // IsNeddedValueTable is set, a Value table, both filled with
                                    // every row of their source table.
                                    createUserTableRV(sqlc, table_rv);
                                    sqlc.Execute($"INSERT INTO {table_rv} SELECT * FROM {table_rv_main}");
                                    if (attr.IsNeddedValueTable)
                                    {
                                        var table_value = $"{main}Value{_id}";
                                        createUserTableValue(sqlc, table_value);
                                        sqlc.Execute($"INSERT INTO {table_value} SELECT * FROM {table_value_main}");
                                    }
                                }
                            }
                        }
                        // Row 1 marks the new content as written but not yet confirmed; Update and
                        // CommitEnd read it back.
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp { id = 1, prop = content_uuid });
                        return ResultInfo.Ok;
                    }
                        );
                    // Detaching runs whether or not the copy succeeded; a detach failure is only
                    // logged and leaves the result unchanged.
                    try
                    {
                        sqlc.Execute("DETACH DATABASE new_content");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                    // The new content is registered with files only after a successful copy.
                    if (ret.IsOk)
                        ret = files.InsertUserContent(content_uuid, file_name);
                    return ret;
                }

                /// <summary>
                /// Second half of a commit. With ok true, the UUID in row 1 becomes the base in row
                /// 2, the Log and edit tables are cleared, and the connection is closed and the
                /// edit file deleted. With ok false, only row 1 is cleared and
                /// files.DeleteUserContent runs. Both branches return NoChanges when row 1 is
                /// empty.
                /// </summary>
                internal ResultInfo CommitEnd(bool ok)
                {
                    if (ok)
                    {
                        ResultInfo ret = try_transaction_commit(sqlc =>
                        {
                            var value_id = sqlc.Find<DbStorageProp>(1)?.prop;
                            // An empty row 1 means CommitBegin wrote no content, for instance
                            // because the Log was empty.
                            if (string.IsNullOrEmpty(value_id))
                            {
                                return new ResultInfo(Result.NoChanges);
                            }

                            sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                            sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 2, prop = value_id });
                            sqlc.Execute($"DELETE FROM {editShemeName}Log");
                            dropEditTables(sqlc);
                            return ResultInfo.Ok;
                        });
                        // Closing and deleting run even when the transaction returned NoChanges or
                        // failed; exceptions are swallowed, and isExistEdit stays true if close
                        // throws.
                        try
                        {
                            close();
                            isExistEdit = false;
                            System.IO.File.Delete(files.EditFullPath);
                        }
                        catch (Exception)
                        {
                        }
                        return ret;
                    }
                    else
                    {
                        ResultInfo ret = try_transaction_commit(sqlc =>
                        {
                            var value_id = sqlc.Find<DbStorageProp>(1)?.prop;
                            if (string.IsNullOrEmpty(value_id))
                            {
                                return new ResultInfo(Result.NoChanges);
                            }
                            // Clearing row 1 drops the pending mark while row 2 keeps the previous
                            // base.
                            sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                            return ResultInfo.Ok;
                        });
                        // Content is deleted only after row 1 was cleared; the result of
                        // DeleteUserContent is not passed back.
                        if (ret.IsOk)
                        {
                            files.DeleteUserContent();
                        }
                        return ret;
                    }
                }

                /// <summary>
                /// Resets the edit layer to an unbased state in one transaction: rows 1 and 2 are
                /// cleared, an edit table is made for each attribute in both the cached map and the
                /// user attribute scheme, and the Log is emptied. files.DeleteUserContent runs only
                /// when that transaction succeeded, and its result is returned.
                /// </summary>
                internal ResultInfo CloudToLocal()
                {
                    var ret = project.UserProps.GetCacheMap(out var mapAttribs);
                    if (!ret.IsOk) return ret;
                    ret = try_transaction_commit(sqlc =>
                    {
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 2 });
                        var editSchemeName = editShemeName;
                        foreach (var attrib_id in mapAttribs.Keys)
                        {
                            if (userAttribSheme.ContainsKey(attrib_id))
                            {
                                if (mapAttribs.TryGetValue(attrib_id, out var attr))
                                {
                                    // The table names given back by makeEditTable are not used
                                    // here.
                                    makeEditTable(sqlc, attr, out var table_rv, out var table_value);
                                }
                            }
                        }

                        sqlc.Execute($"DELETE FROM {editShemeName}Log");
                        return ResultInfo.Ok;
                    }
                    );
                    if (ret.IsOk)
                        ret = files.DeleteUserContent();
                    return ret;
                }

                /// <summary>
                /// Rebuilds a Value from one RV row. Enum, bool and atlas-key types use value_id
                /// itself as the value; the numeric types pass value_id through DoubleLongUnion as
                /// a long and read it back as a double; string, html, guid and blob types use
                /// value_id as a row key into value_table. Any other type gives null, which callers
                /// use to skip the row.
                /// </summary>
                Value getValue(SQLiteConnection sqlc, UserAttrib userAttrib, UserValue user_value, string value_table)
                {
                    Value ret = null;
                    switch (userAttrib.value_type)
                    {
                        case amazon.lib.Type.t_enum:
                        case amazon.lib.Type.t_bool:
                        case amazon.lib.Type.t_atlasKey:
                            ret = new Value((AttribBase.ValueType)userAttrib.value_type, user_value.value_id);
                            break;
                        case amazon.lib.Type.t_double:
                        case amazon.lib.Type.t_length:
                        case amazon.lib.Type.t_area:
                        case amazon.lib.Type.t_volume:
                        case amazon.lib.Type.t_angle:
                            {
                                var d = new DoubleLongUnion();
                                d.Long = user_value.value_id;
                                ret = new Value((AttribBase.ValueType)userAttrib.value_type, d.Double);
                            }
                            break;
                        case amazon.lib.Type.t_string:
                        case amazon.lib.Type.t_html:
                            {
                                // The row is found by primary key in the named table, so
                                // value_table must be the Value table paired with the RV table the
                                // row came from.
                                var str = sqlc.Find<ValueString>(user_value.value_id, value_table);
                                ret = new Value((AttribBase.ValueType)userAttrib.value_type, str.value);
                            }
                            break;
                        case amazon.lib.Type.t_guid:
                        case amazon.lib.Type.t_blob:
                            {
                                var str = sqlc.Find<ValueBlob>(user_value.value_id, value_table);
                                ret = new Value((AttribBase.ValueType)userAttrib.value_type, str.value);
                            }
                            break;
                    }
                    return ret;
                }

                /// <summary>
                /// Rewrites the Log as a full list of current values. Rows 1 and 2 and the Log are
                /// cleared, then every RV row of each attribute found in both the user attribute
                /// scheme and the cached map is logged with code 0 and its value, one entity id per
                /// entry.
                /// </summary>
                internal ResultInfo LocalToCloud()
                {
                    var ret = project.UserProps.GetCacheMap(out var mapAttribs);
                    if (!ret.IsOk) return ret;
                    return ret = try_transaction_commit(sqlc =>
                    {
                        // attrib -> USER_RV_ , USER_VALUE_
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 2 });
                        sqlc.Execute($"DELETE FROM {editShemeName}Log");
                        foreach (var attrib_id in userAttribSheme.Keys)
                        {
                            if (mapAttribs.TryGetValue(attrib_id, out var Attrib))
                            {
                                if (getTableName(Attrib, out var table_rv, out var table_value))
                                {
                                    var needValue = Attrib.IsNeddedValueTable;
                                    foreach (var value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {table_rv}"))
                                    {
                                        var v = getValue(sqlc, Attrib, value_rv, table_value);
                                        // Rows whose type getValue does not read come back null
                                        // and are left out of the Log.
                                        if (v != null) addLog(sqlc, Attrib, 0, new List<long> { value_rv.evvirel_id }, v);
                                    }
                                }
                            }
                        }

                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Removes the edit database file; when deleting fails it falls back to opening the
                /// file and emptying it, clearing rows 1 and 2, the Log and the edit tables. Every
                /// error in both steps is swallowed, so callers get no signal either way.
                /// </summary>
                void deleteEditProps()
                {
                    var file_path = files.EditFullPath;
                    var ok = false;
                    try
                    {
                        if (System.IO.File.Exists(file_path))
                            System.IO.File.Delete(file_path);
                        // ok also becomes true when no file existed, so the fallback only runs
                        // after a failed delete.
                        ok = true;
                    }
                    catch
                    { }
                    if (!ok)
                    {
                        try
                        {
                            using (var fileConnection = new SQLiteConnection(file_path, true))
                            {
                                fileConnection.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 1 });
                                fileConnection.InsertOrReplace<DbStorageProp>(new DbStorageProp() { id = 2 });
                                // Opened directly, the edit file's tables need no scheme prefix,
                                // so the interpolation yields DELETE FROM Log.
                                fileConnection.Execute($"DELETE FROM {"Log"}");
                                dropEditTables(fileConnection);
                            }
                        }
                        catch
                        { }                        
                    }
                }

                /// <summary>
                /// Moves the edit layer onto another revision. Opens or creates the edit database
                /// as the main connection and attaches the target revision's content as to_content
                /// and the current content as content. In one transaction it clears old edits, sets
                /// row 2 to the target UUID, and writes Log entries and edit values describing how
                /// the target content differs from the current one.
                /// </summary>
                internal ResultInfo RestoreRevision(ProjectRev to_rev)
                {
                    bool editCreated = false;
                    bool to_exist, exist;
                    var ret = project.UserProps.GetCacheMap(out var mapAttribs);
                    if (!ret.IsOk) return ret;
                    // No files for the target revision, or no user content on either side, leaves
                    // nothing to diff, so the edit layer is simply removed.
                    var to_files = files.GetRevision(to_rev);
                    if (to_files == null)
                    {
                        deleteEditProps();
                        return ResultInfo.Ok;
                    }
                    if (String.IsNullOrEmpty(files.UserPropsFullPath) && String.IsNullOrEmpty(to_files.UserPropsFullPath))
                    {
                        deleteEditProps();
                        return ResultInfo.Ok;
                    }

                    var sqlc = (SQLiteConnection)null;
                    var path = files.EditFullPath;
                    try
                    {
                        // An existing edit file is reopened read-write; a new one gets the
                        // user-properties schema plus the Log and DbStorageProp tables, and
                        // editCreated skips the clearing step later because it starts empty.
                        if (System.IO.File.Exists(path))
                        {
                            Log.Write($"Open edit props DB: '{path}'");
                            sqlc = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, true);
                        }
                        else
                        {
                            Utils.EnsureDirectory(path);
                            sqlc = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                            Project.UserProperties.InitDB(sqlc);
                            sqlc.CreateTable<DbLog>();
                            sqlc.CreateTable<DbStorageProp>();
                            editCreated = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"attach edit db: {path}, ex: {ex}");
                        // The half-opened connection is disposed before returning IOError, with
                        // any error from disposing ignored.
                        if (sqlc != null)
                        {
                            try
                            {
                                sqlc.Dispose();
                            }
                            catch { }
                        }
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }
                    // From here the new connection replaces the one in this.sqlc and the edit
                    // database counts as present, even if attaching below fails.
                    this.sqlc = sqlc;
                    isExistEdit = true;

                    // Example: a target revision with content and a current one without gives
                    // to_exist true and exist false, so only to_content is attached and the
                    // target-only branch below runs.
                    to_exist = !String.IsNullOrEmpty(to_files.UserPropsFullPath);
                    exist = !String.IsNullOrEmpty(files.UserPropsFullPath);
                    try
                    {
                        if (to_exist) sqlc.Execute("ATTACH DATABASE ? AS to_content", to_files.UserPropsFullPath);
                        if (exist) sqlc.Execute("ATTACH DATABASE ? AS content", files.UserPropsFullPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }


                    // The lambda parameter goes unused; every statement runs on the local
                    // connection opened above, which carries both attachments.
                    ret = try_transaction_commit(_sqlc =>
                    {
                        // A reused edit file first loses its old Log and edit tables so the diff
                        // starts from nothing.
                        if (!editCreated)
                        {
                            sqlc.Execute("DELETE FROM Log");
                            dropEditTables(sqlc);
                        }
                        // Row 1 is cleared and row 2 names the target content before any entry is
                        // written.
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp { id = 1 });
                        sqlc.InsertOrReplace<DbStorageProp>(new DbStorageProp { id = 2, prop = to_files.UserPropsUUID });

                        if (to_exist)
                        {
                            if (exist)
                            {
                                // Equal paths mean the same content file on both sides, so no
                                // entries are written.
                                if (!String.Equals(to_files.UserPropsFullPath, files.UserPropsFullPath))
                                {
                                    var content = "content.";
                                    var to_content = "to_content.";
                                    // Each call yields the attribute ids that have an RV table in
                                    // the given attached database; a null result is treated as
                                    // holding no ids.
                                    var rv_tables = getRvTables(sqlc, content);
                                    var to_rv_tables = getRvTables(sqlc, to_content);

                                    foreach (var attrib_id in mapAttribs.Keys)
                                    {
                                        var attrib = mapAttribs[attrib_id];
                                        // Each attribute in the cached map falls into one of four
                                        // cases: tables on both sides are diffed row by row,
                                        // target-only tables are copied in full, current-only
                                        // tables log code 1 for every row, and an attribute in
                                        // neither is skipped.
                                        if (to_rv_tables?.Contains(attrib_id) ?? false)
                                        {
                                            if (rv_tables?.Contains(attrib_id) ?? false)
                                            {
                                                var attr = attrib.id.ToString();
                                                var rv = $"{content}RV{attr}";
                                                var value = $"{content}Value{attr}";
                                                var to_rv = $"{to_content}RV{attr}";
                                                var to_value = $"{to_content}Value{attr}";
                                                foreach (var value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {rv}"))
                                                {
                                                    // evvirel_id is the key for looking up the same
                                                    // entity in the target RV table.
                                                    var value_to_rv = sqlc.Find<UserValue>(value_rv.evvirel_id, to_rv);
                                                    if (value_to_rv != null)
                                                    {
                                                        var _value = getValue(sqlc, attrib, value_rv, value);
                                                        var to_value_ = getValue(sqlc, attrib, value_to_rv, to_value);
                                                        // A value of a type that getValue does not read is
                                                        // skipped, as in the branches below.
                                                        if (to_value_ == null)
                                                            continue;
                                                        var evvirel_ids = new List<long> { value_rv.evvirel_id };
                                                        // Example: an entity with 2.5 in content and 3.0 in
                                                        // to_content has differing hashes, so a code 0 entry
                                                        // with 3.0 is logged; equal hashes log nothing, yet
                                                        // the target value is still written to the edit
                                                        // tables.
                                                        if (_value.Hash != to_value_.Hash)
                                                        {
                                                            addLog(sqlc, attrib, 0, evvirel_ids, to_value_);
                                                        }
                                                        insertOrReplace(sqlc, evvirel_ids, attrib, to_value_);
                                                    }
                                                    else
                                                    {
                                                        // An entity present only in the current content is
                                                        // logged with code 1 and no value.
                                                        addLog(sqlc, attrib, 1, new List<long> { value_rv.evvirel_id }, null);
                                                    }
                                                }
                                                // A second pass over the target rows catches
                                                // entities the first pass never visited because the
                                                // current content lacks them.
                                                foreach (var to_value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {to_rv}"))
                                                {
                                                    var value_rv = sqlc.Find<UserValue>(to_value_rv.evvirel_id, rv);
                                                    if (value_rv == null)
                                                    {
                                                        var to_value_ = getValue(sqlc, attrib, to_value_rv, to_value);
                                                        if (to_value_ == null)
                                                            continue;
                                                        var evvirel_ids = new List<long> { to_value_rv.evvirel_id };
                                                        addLog(sqlc, attrib, 0, evvirel_ids, to_value_);
                                                        insertOrReplace(sqlc, evvirel_ids, attrib, to_value_);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The current content has no RV table for this
                                                // attribute, so every readable target row is logged
                                                // with code 0 and written.
                                                var attr = attrib.id.ToString();
                                                var to_rv = $"{to_content}RV{attr}";
                                                var to_value = $"{to_content}Value{attr}";
                                                foreach (var to_value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {to_rv}"))
                                                {
                                                    var to_value_ = getValue(sqlc, attrib, to_value_rv, to_value);
                                                    if (to_value_ != null)
                                                    {
                                                        var evvirel_ids = new List<long> { to_value_rv.evvirel_id };
                                                        addLog(sqlc, attrib, 0, evvirel_ids, to_value_);
                                                        insertOrReplace(sqlc, evvirel_ids, attrib, to_value_);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Only the current content has this attribute, so each
                                            // of its rows is logged with code 1 and nothing is
                                            // written to the edit tables.
                                            if (rv_tables?.Contains(attrib_id) ?? false)
                                            {
                                                var attr = attrib.id.ToString();
                                                var rv = $"{content}RV{attr}";
                                                foreach (var value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {rv}"))
                                                {
                                                    addLog(sqlc, attrib, 1, new List<long> { value_rv.evvirel_id }, null);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No current content: every row of each target RV table whose
                                // attribute is in the cached map is logged with code 0 and
                                // written, just as for a target-only table above.
                                var to_content = "to_content.";
                                var to_rv_tables = getRvTables(sqlc, to_content);                              
                                if (to_rv_tables != null)
                                {
                                    foreach (var to_rv_id in to_rv_tables)
                                    {
                                        if (mapAttribs.TryGetValue(to_rv_id, out var attrib))
                                        {
                                            var attr = attrib.id.ToString();
                                            var to_rv = $"{to_content}RV{attr}";
                                            var to_value = $"{to_content}Value{attr}";
                                            foreach (var value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {to_rv}"))
                                            {
                                                var value_to_rv = getValue(sqlc, attrib, value_rv, to_value);
                                                if (value_to_rv != null)
                                                {
                                                    var evvirel_ids = new List<long> { value_rv.evvirel_id };
                                                    addLog(sqlc, attrib, 0, evvirel_ids, value_to_rv);
                                                    insertOrReplace(sqlc, evvirel_ids, attrib, value_to_rv);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No target content: every row of each current RV table with a known
                            // attribute is logged with code 1 and no value, and the edit tables
                            // receive nothing.
                            var content = "content.";
                            var rv_tables = getRvTables(sqlc, content);
                            if (rv_tables != null)
                            {
                                foreach (var rv_id in rv_tables)
                                {
                                    if (mapAttribs.TryGetValue(rv_id, out var attrib))
                                    {
                                        var attr = attrib.id.ToString();
                                        var rv = $"{content}RV{attr}";                                        
                                        foreach (var value_rv in sqlc.DeferredQuery<UserValue>($"SELECT * FROM {rv}"))
                                        {
                                            addLog(sqlc, attrib, 1, new List<long> { value_rv.evvirel_id }, null);
                                        }
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                    // Both databases stay attached to the new connection after returning.
                    return ret;
                }
                /// <summary>
                /// Discards the edit layer by removing or emptying its file, ignoring any error.
                /// </summary>
                internal void Reset()
                {
                    deleteEditProps();
                }

                /// <summary>
                /// Query templates whose {0} placeholder completes the table name, as in
                /// EntityAttribValue{0} or Value{0}, and whose ? parameter is bound to an entity id
                /// or a value id.
                /// </summary>
                private static readonly string sqlRequestEntityAttribValue_ByTableNum = "SELECT eav.entity_id AS entity_id, eav.attrib_id AS attrib_id, eav.value_id AS value_id FROM EntityAttribValue{0} AS eav WHERE eav.entity_id == ?";
                private static readonly string sqlRequestValue = "SELECT v.id AS id, v.value AS value FROM Value{0} AS v WHERE v.id == ?";
                /// <summary>
                /// Exposes a cancellation flag over a replaceable CancellationTokenSource. Setting
                /// request true cancels the current source. Setting it false installs a fresh
                /// source and disposes the old one, so tokens taken before the reset stay tied to
                /// the old source and never see later cancellations.
                /// </summary>
                public class UserCancelState
                {
                    /// <summary>
                    /// Each read returns the token of whichever source is current at that moment.
                    /// </summary>
                    public System.Threading.CancellationToken Token => cancellationTokenSource.Token;
                    public bool request
                    {
                        get => cancellationTokenSource.IsCancellationRequested;
                        set
                        {
                            if (value)
                            {
                                cancellationTokenSource.Cancel();
                            }
                            else
                            {
                                // The new source is stored before the old one is disposed, so this
                                // field never holds a disposed source.
                                var tmp = cancellationTokenSource;
                                cancellationTokenSource = new System.Threading.CancellationTokenSource();
                                tmp.Dispose();
                            }
                        }
                    }
                    private System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource();
                }
                /// <summary>
                /// Reads one attribute's value for a given entity through a query proxy built once
                /// in the constructor and chosen by value type. For a type the constructor does not
                /// handle, the proxy stays null and every getter returns null, or 0 for GetLong.
                /// </summary>
                class QuickAttrib
                {
                    public Attrib attrib;
                    QueryProxy proxy;
                    public Value GetValue(int entity_id)
                    {
                        if (proxy == null) return null;
                        switch (attrib.value_type)
                        {
                            case amazon.lib.Type.t_enum:
                            case amazon.lib.Type.t_bool:
                            case amazon.lib.Type.t_atlasKey:
                                {
                                    // The enum, bool and atlas-key group and the numeric group
                                    // share the same EntityAttribValue query; they differ only in
                                    // how value_id becomes a Value.
                                    var eav = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
                                    if (eav != null) return new Value((AttribBase.ValueType)attrib.value_type, eav.value_id);
                                }
                                break;

                            case amazon.lib.Type.t_double:
                            case amazon.lib.Type.t_length:
                            case amazon.lib.Type.t_area:
                            case amazon.lib.Type.t_volume:
                            case amazon.lib.Type.t_angle:
                                {
                                    var eav = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
                                    if (eav != null)
                                    {
                                        // As in getValue, the numeric types take value_id as a
                                        // long and read the union back as a double.
                                        var d = new DoubleLongUnion();
                                        d.Long = eav.value_id;
                                        return new Value((AttribBase.ValueType)attrib.value_type, d.Double);
                                    }
                                }
                                break;

                            case amazon.lib.Type.t_string:
                            case amazon.lib.Type.t_html:
                                {
                                    // For string and html the proxy maps rows to ValueString, with
                                    // entity_id bound as the query parameter; the first match
                                    // wins.
                                    var vs = proxy.As<ValueString>().With(entity_id).FirstOrDefault();
                                    if (vs != null) return new Value((AttribBase.ValueType)attrib.value_type, vs.value);
                                }
                                break;
                            case amazon.lib.Type.t_guid:
                            case amazon.lib.Type.t_blob:
                                {
                                    var vs = proxy.As<ValueBlob>().With(entity_id).FirstOrDefault();
                                    if (vs != null) return new Value((AttribBase.ValueType)attrib.value_type, vs.value);
                                }
                                break;
                        }
                        return null;
                    }
                    /// <summary>
                    /// Returns the string value and puts its row id in value_id; for other types,
                    /// or when no row matches, the result is null and value_id stays 0.
                    /// </summary>
                    public string GetString(int entity_id, out int value_id)
                    {
                        value_id = 0;
                        if (proxy == null) return null;
                        switch (attrib.value_type)
                        {
                            case amazon.lib.Type.t_string:
                            case amazon.lib.Type.t_html:
                                {
                                    var vs = proxy.As<ValueString>().With(entity_id).FirstOrDefault();
                                    if (vs != null)
                                    {
                                        value_id = vs.id;
                                        return vs.value;
                                    }
                                }
                                break;
                        }
                        return null;
                    }

                    public string GetString(int entity_id)
                    {
                        // Convenience overload that discards the row id.
                        return GetString(entity_id, out var _);
                    }

                    /// <summary>
                    /// Same scheme as GetString for guid and blob types: bytes plus row id, or null
                    /// and 0 when nothing is found.
                    /// </summary>
                    public byte[] GetBlob(int entity_id, out int value_id)
                    {
                        value_id = 0;
                        if (proxy == null) return null;
                        switch (attrib.value_type)
                        {
                            case amazon.lib.Type.t_guid:
                            case amazon.lib.Type.t_blob:
                                {
                                    var vs = proxy.As<ValueBlob>().With(entity_id).FirstOrDefault();
                                    if (vs != null)
                                    {
                                        value_id = vs.id;
                                        return vs.value;
                                    }
                                }
                                break;
                        }
                        return null;
                    }

                    public byte[] GetBlob(int entity_id)
                    {
                        return GetBlob(entity_id, out var _);
                    }

                    // for AtlasKeyValue
                    public long GetLong(int entity_id)
                    {
                        // Only atlas-key attributes are read; any other type, or no matching row,
                        // gives 0, which cannot be told apart from a stored 0.
                        if (proxy == null) return 0;
                        switch (attrib.value_type)
                        {
                            case amazon.lib.Type.t_atlasKey:
                                {
                                    var eav = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
                                    if (eav != null) return eav.value_id;
                                }
                                break;
                        }
                        return 0;
                    }

                    /// <summary>
                    /// Pairs the decoded value with its Attrib, or returns null when GetValue finds
                    /// nothing.
                    /// </summary>
                    public AttribValue Get(int entity_id)
                    {
                        if (proxy == null) return null;
                        var value = GetValue(entity_id);
                        if (value != null) return new AttribValue(attrib, value);
                        return null;
                    }

                    /// <summary>
                    /// Builds the prepared query once per attribute and passes
                    /// forceUseStatementsCache to each QueryWith call. Long-valued and numeric
                    /// types query EntityAttribValue through makeRequestValueLong; string and blob
                    /// types use makeRequestValueBlob, mapped to ValueString or ValueBlob.
                    /// </summary>
                    public QuickAttrib(DBConnection dbc, Attrib attrib, bool forceUseStatementsCache = true)
                    {
                        this.attrib = attrib;
                        switch (attrib.value_type)
                        {
                            case amazon.lib.Type.t_enum:
                            case amazon.lib.Type.t_bool:
                            case amazon.lib.Type.t_atlasKey:
                                this.proxy = dbc.sqlc.QueryWith<EntityAttribValue>(dbc.makeRequestValueLong(attrib), forceUseStatementsCache);
                                break;

                            case amazon.lib.Type.t_double:
                            case amazon.lib.Type.t_length:
                            case amazon.lib.Type.t_area:
                            case amazon.lib.Type.t_volume:
                            case amazon.lib.Type.t_angle:
                                this.proxy = dbc.sqlc.QueryWith<EntityAttribValue>(dbc.makeRequestValueLong(attrib), forceUseStatementsCache);
                                break;

                            case amazon.lib.Type.t_string:
                            case amazon.lib.Type.t_html:
                                this.proxy = dbc.sqlc.QueryWith<ValueString>(dbc.makeRequestValueBlob(attrib), forceUseStatementsCache);
                                break;
                            case amazon.lib.Type.t_guid:
                            case amazon.lib.Type.t_blob:
                                this.proxy = dbc.sqlc.QueryWith<ValueBlob>(dbc.makeRequestValueBlob(attrib), forceUseStatementsCache);
                                break;
                        }
                    }
                }
                public partial class CachedAttrib
                {
                    /// <summary>
                    /// Holds the owning connection alongside a QuickAttrib for one attribute.
                    /// </summary>
                    DBConnection dbc;
                    QuickAttrib quickAttrib;
                }
            }
        }
    }
}

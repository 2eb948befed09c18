/*
 * Adds document revision handling and a SQLite attribute store to the project. Document and
 * DocumentPart save, list and remove revision content through project transaction helpers, and
 * move their state in and out through a Responce snapshot. DocumentPart uses its IsPart flag to
 * choose between part-level rows (DocumentPartContent keyed by part_id) and the base Document
 * behaviour. Props5.DBConnection wraps one SQLiteConnection, runs work under a lock on it through
 * try_transaction, and builds SQL against numbered attribute-value tables. It also swaps selection
 * state arrays and reads typed attribute values for entities and user attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SQLite;
using vim;
using ralveto;
using ralveto.db;
using amazon;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        #region old
        public abstract partial class Document : IDocument
        {
            /// <summary>
            /// Удалить ревизию выгрузки
            /// </summary>
            public virtual bool RemoveViewerRevision()
            {
                // Content is removed only when the current revision is on the viewer branch. On
                // any other branch the method returns false and does not touch the database.
                if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                    return false;
                // The delete runs inside project.try_transaction_commit. UpdateAfterSynk is called
                // only when the returned result is Ok, and that same flag is the return value.
                var result = project.try_transaction_commit((dbc) =>
                {
                    var prcur = project.currentProjectRev;
                    // Only rows for this document and the current project revision match, so
                    // content stored under earlier revisions is kept.
                    var tbl_content = dbc.Table<DocumentContent>().Where(row => (row.document_id == this.id) && (row.project_revision_id == prcur.id));
                    if (tbl_content != null)
                    {
                        foreach (var row_content in tbl_content)
                        {
                            Project.Delete(dbc, row_content);
                        }
                    }
                    return ResultInfo.Ok;
                });
                if (result.IsOk)
                    UpdateAfterSynk();
                return result.IsOk;
            }
            /// <summary>
            /// Empty and virtual at this level. It is the hook that RemoveViewerRevision calls
            /// after a successful removal.
            /// </summary>
            public virtual void UpdateAfterSynk()
            {
            }

            /// <summary>
            /// The base reports 0. The property is virtual, so a derived document can report its
            /// own size.
            /// </summary>
            public virtual long FilesSize
            {
                get
                {
                    return 0;
                }
            }
            /// <summary>
            /// The getter builds a new snapshot on each read. The path, tags and desc are packed
            /// together by PathLocation.SerializeToBytes, and location is null when path is null,
            /// so in that case tags and desc are not carried either.
            /// </summary>
            public virtual Responce responce
            {
                get { return new Responce() { id = this.id, uuid = this.uuid, external_uuid = this.external_uuid, project_revision_id = this.path_revision_id, location = (this.path != null ? PathLocation.SerializeToBytes(new PathLocation() { items = this.path, tags = this.tags, desc = this.desc }) : null), sub_type = this.path_sub_type }; }
                set
                {
                    this.id = value.id;
                    this.uuid = value.uuid;
                    this.external_uuid = value.external_uuid;
                    this.path_revision_id = value.project_revision_id;
                    // When the incoming location is null, path, tags, desc and
                    // path_location_origin all keep their previous values.
                    if (value.location != null)
                    {
                        // The raw bytes are kept as loaded. DocumentPart.SaveChanges compares a
                        // fresh serialization against them to decide whether the path changed.
                        this.path_location_origin = value.location;
                        var pl = PathLocation.Deserialize(value.location);
                        this.path = pl.items;
                        this.tags = pl.tags;
                        this.desc = pl.desc;
                    }
                    this.path_sub_type = value.sub_type;
                    // Author and created are filled only while author is still null. A later
                    // assignment with a different created_project_revision_id does not replace an
                    // author already set.
                    if (author == null)
                    {
                        // The lookup shares project.sqliteConnection, so it is done under a lock
                        // on it. A failure is logged and swallowed, which leaves author null so
                        // the next assignment tries again.
                        lock (project.sqliteConnection)
                        {
                            try
                            {
                                var pr = project.sqliteConnection.Find<ProjectRev>(value.created_project_revision_id);
                                if (pr != null)
                                {
                                    author = pr.author;
                                    created = pr.created;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write(e.ToString());
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Stores the owning project, which every member above dereferences for its connection,
            /// current revision and transaction helpers.
            /// </summary>
            public Document(Project project)
            {
                this.project = project;
            }
        }

        /// <summary>
        /// A Document that may stand for a part of a document. Each override checks IsPart: when it
        /// is true, the member works on DocumentPartContent rows for part_id, and otherwise it
        /// defers to Document.
        /// </summary>
        public abstract class DocumentPart : Document
        {
            public int part_id { get; protected set; }
            public string part_uuid { get; protected set; }
            public string part_external_uuid { get; protected set; }
            public string doc_author { get; protected set; }

            public override string UUID
            {
                // For a part, the identity exposed to callers is the part's external uuid rather
                // than the document's.
                get { return IsPart ? part_external_uuid : external_uuid; }
            }

            /// <summary>
            /// Returns null without writing when the current revision is main. Otherwise the latest
            /// content row for this part and type decides between two cases. If that row already
            /// belongs to the current revision, it is updated in place. If it does not, a new row
            /// is inserted for the current revision. For example, with the latest row at revision
            /// 5: when the current revision is 5 the row is updated, and when it is 7 a new row is
            /// inserted.
            /// </summary>
            protected DocumentPartContent saveChangesDocumentPartContent(DocumentContentType content_type, Responce res)
            {
                DocumentPartContent result = null;
                if (project.CurrentProjectRevIsMain()) return result;

                project.try_transaction_commit((dbc) =>
                {
                    // The latest row is the basis for both branches. Its sub_type is copied into
                    // any new row, so the sub type carries forward across revisions.
                    var dpc_last = project.queryDocumentPartContent(part_id, content_type);
                    if (dpc_last.project_revision_id == project.currentProjectRev.id)
                    {
                        var dpc = dbc.Find<DocumentPartContent>(dpc_last.content_id);
                        Project.Update(dbc, dpc, res.location);
                        result = dpc;
                    }
                    else
                    {
                        var dpc = new DocumentPartContent()
                        {
                            type = content_type,
                            sub_type = dpc_last.sub_type,
                            document_part_id = this.part_id,
                            project_revision_id = project.currentProjectRev.id,
                        };
                        // The new row gets a fresh 32-character hex GUID (format "N", no dashes)
                        // as its uuid, and the serialized location as its content.
                        Project.Insert(dbc, dpc, Guid.NewGuid().ToString("N"), res.location);
                        result = dpc;
                        // Only the insert branch writes the new revision id and content id back
                        // into res, so the caller's snapshot points at the new row. The update
                        // branch leaves res unchanged.
                        res.project_revision_id = dpc.project_revision_id;
                        res.content_id = dpc.id;
                    }
                    return ResultInfo.Ok;
                });
                return result;
            }

            public override bool SaveChanges()
            {
                // A part saves only its path location. A document that is not a part uses the base
                // save.
                if (IsPart)
                {
                    var res = responce;
                    // Equal bytes, as judged by Utils.IsEquals, mean the path is unchanged, and
                    // false is returned without opening a transaction.
                    if (Utils.IsEquals(path_location_origin, res.location)) return false;
                    var changed = saveChangesDocumentPartContent(DocumentContentType.path, res) != null;
                    if (changed)
                    {
                        // The origin is advanced so that an immediate second call finds nothing to
                        // save. The path revision moves to the current revision, and the documents
                        // cache is told that the Path field changed.
                        path_location_origin = res.location;
                        path_revision_id = project.currentProjectRev.id;
                        project.documentsCacheChange(UUID, this, DocumentChange.Field.Path, true);
                    }
                    return changed;
                }
                else
                {
                    return base.SaveChanges();
                }
            }
            public override bool Remove()
            {
                // An already removed document reports success at once, so a repeated call does no
                // work.
                if (removed) return true;

                if (IsPart)
                    return project.removeDocumentPart(part_id, this);
                else
                    return base.Remove();
            }


            /// <summary>
            /// For a part, lists each distinct revision that holds DocumentPartContent for this
            /// part and whose number is at most the current revision's number. For example, with
            /// the current number at 4 and content at revisions 2 and 6, only revision 2 is listed.
            /// There is no ORDER BY, so the list comes back in whatever order SQLite returns.
            /// </summary>
            public override List<ProjectRev> Revisions()
            {
                if (IsPart)
                {
                    var lst = new List<ProjectRev>();
                    // The lambda only reads, and it runs through project.try_transaction_rollback.
                    project.try_transaction_rollback((dbc) =>
                    {
                        var pr_cur = project.currentProjectRev;
                        // Each column is aliased to a ProjectRev property name so that sqlite-net
                        // can map the row onto the object by column name. DISTINCT collapses
                        // revisions that hold several content rows for the part.
                        var query = dbc.Query<ProjectRev>(@"SELECT DISTINCT 
							 pr.id AS id,
							 pr.uuid AS uuid,
							 pr.branch_type AS branch_type,
							 pr.branch_folder AS branch_folder,
							 pr.number AS number,
							 pr.author AS author,
							 pr.created AS created,
							 pr.notes AS notes,
							 pr.description as description,
							 pr.project_version AS project_version,
							 pr.home_viewpoint_uuid AS home_viewpoint_uuid
						  FROM DocumentPartContent dpc 
						  INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id
						  INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id
						  WHERE pr.number <= ? AND dp.id == ? ",
                                     pr_cur.number, part_id
                            );
                        foreach (var pr in query)
                        {
                            lst.Add(pr);
                        }
                        return ResultInfo.Ok;
                    });
                    return lst;
                }
                else
                {
                    return base.Revisions();
                }
            }

            /// <summary>
            /// The same listing as Revisions(), narrowed to content rows of one
            /// DocumentContentType. The type is bound as the third parameter of the query.
            /// </summary>
            public override List<ProjectRev> Revisions(DocumentContentType documentContentType)
            {
                if (IsPart)
                {
                    var lst = new List<ProjectRev>();
                    project.try_transaction_rollback((dbc) =>
                    {
                        var pr_cur = project.currentProjectRev;
                        var query = dbc.Query<ProjectRev>(@"SELECT DISTINCT 
							 pr.id AS id,
							 pr.uuid AS uuid,
							 pr.branch_type AS branch_type,
							 pr.branch_folder AS branch_folder,
							 pr.number AS number,
							 pr.author AS author,
							 pr.created AS created,
							 pr.notes AS notes,
							 pr.description as description,
							 pr.project_version AS project_version,
							 pr.home_viewpoint_uuid AS home_viewpoint_uuid
						  FROM DocumentPartContent dpc 
						  INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id
						  INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id
						  WHERE pr.number <= ? AND dp.id == ? AND dpc.type == ? ",
                                     pr_cur.number, part_id, documentContentType
                            );
                        foreach (var pr in query)
                        {
                            lst.Add(pr);
                        }
                        return ResultInfo.Ok;
                    });
                    return lst;
                }
                else
                {
                    return base.Revisions(documentContentType);
                }
            }

            /// <summary>
            /// The part form of viewer-revision removal. It deletes only this part's
            /// DocumentPartContent rows for the current revision, and only on the viewer branch.
            /// </summary>
            public override bool RemoveViewerRevision()
            {
                if (IsPart)
                {
                    if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                        return false;

                    var result = project.try_transaction_commit((dbc) =>
                    {
                        var prcur = project.currentProjectRev;
                        var tbl_content = dbc.Table<DocumentPartContent>().Where(row => (row.document_part_id == this.part_id) && (row.project_revision_id == prcur.id));
                        if (tbl_content != null)
                        {
                            foreach (var row_content in tbl_content)
                            {
                                Project.Delete(dbc, row_content);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                    if (result.IsOk)
                        UpdateAfterSynk();
                    return result.IsOk;
                }
                else
                {
                    return base.RemoveViewerRevision();
                }
            }

            /// <summary>
            /// Extends the base snapshot with the part fields, so a round trip through the setter
            /// restores IsPart and the part identifiers.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    var res = base.responce;

                    res.isPart = this.IsPart;
                    res.part_id = this.part_id;
                    res.part_uuid = this.part_uuid;
                    res.part_external_uuid = this.part_external_uuid;

                    return res;
                }
                set
                {
                    // The base setter runs first because it may fill author, which the branch
                    // below copies into doc_author when the document is not a part.
                    base.responce = value;

                    IsPart = value.isPart;
                    part_id = value.part_id;
                    part_uuid = value.part_uuid;
                    part_external_uuid = value.part_external_uuid;

                    if (IsPart)
                    {
                        // For a part, the author of the containing document is looked up once from
                        // doc_created_project_revision_id. It is left null if the lookup fails, so
                        // a later assignment retries.
                        if (doc_author == null)
                        {
                            lock (project.sqliteConnection)
                            {
                                try
                                {
                                    var pr = project.sqliteConnection.Find<ProjectRev>(value.doc_created_project_revision_id);
                                    if (pr != null)
                                    {
                                        doc_author = pr.author;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Write(e.ToString());
                                }
                            }
                        }

                    }
                    else
                    {
                        doc_author = author;
                    }
                }
            }

            protected DocumentPart(Project project) : base(project)
            {
            }
        }


        #endregion }}}

        #region new DB format
        #region old
        /// <summary>
        /// Pairs a changed document with a bit mask of what changed. Path (1) and Body (2) combine,
        /// so a value of 3 means both changed.
        /// </summary>
        public struct DocumentChange
        {
            public IDocument doc { get; set; }
            public Field fields { get; set; }

            [Flags]
            public enum Field
            {
                None = 0,
                Path = 0x1,
                Body = 0x2,
            }
        }

        /// <summary>
        /// Holds a file together with the time it was last opened.
        /// </summary>
        public class GCLastOpenFile
        {
            public DateTime last_open;
            public FileInfo file;
        }

        /// <summary>
        /// An immutable descriptor whose fields are set only by the constructor, so one instance
        /// can be shared and passed around by value.
        /// </summary>
        protected struct ItemInfo
        {
            public readonly FileType Type;
            public readonly string Dir;
            public readonly bool IsMiscFile;
            public readonly bool NeedThumbnail;
            public readonly ChangesFlags changesFlag;
            public readonly string thumbExt;
            public readonly string Ext;
            public ItemInfo(FileType type, string dir, bool isMiscFile, bool needThumbnail, ChangesFlags changesFlag,
                string ext, string thumbExt)
            {
                Type = type;
                Dir = dir;
                IsMiscFile = isMiscFile;
                NeedThumbnail = needThumbnail;
                this.changesFlag = changesFlag;
                this.thumbExt = thumbExt;
                Ext = ext;
            }
        }


        #endregion

        // namespace Props5
        public partial class Props5
        {
            public Props5() { }

            public partial class DBConnection : IEntitiesFactory, IDisposable
            {
                /// <summary>
                /// Used as the first component of the EntityID built in GetEvvirelId, which ties
                /// the entity ids this connection hands out to this factory.
                /// </summary>
                private int entities_factory_id;
                public List<Props5.EntityID> entityFactoryPath;

                /// <summary>
                /// Turns false as soon as close clears sqlc, even if disposing the connection then
                /// fails.
                /// </summary>
                public bool IsOpen { get { return sqlc != null; } }
                public SQLiteConnection sqlc;
                private int max_table_num;
                private int ifcEnumAttrib = -1;
                private int ifcEnumFormat = -1;
                public PoolArrayStates poolArrayStates;
                private QueryProxy<Hierarhy> proxyHierarhyRight;
                private QueryProxy<Hierarhy> proxyHierarhyParent;
                private QueryProxy<Hierarhy> proxyHierarhyPath;
                /// <summary>
                /// Finds the Attrib row by category and name. First throws when no such row exists.
                /// The SQL it builds has one placeholder, the entity id, and it returns the value
                /// id with the blob value.
                /// </summary>
                public QueryProxy<ValueBlob> GetSceneNodeDataQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row => (row.category_name == EntityAttributes.EvvirelSceneNodeDataAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelSceneNodeDataAttrib.name));
                    string sql = makeRequestValueBlob(att);
                    return sqlc.QueryWith<ValueBlob>(sql, true);
                }
                /// <summary>
                /// Unlike the blob and string queries, this reads the number stored directly in
                /// eav.value_id, with no join to a Value table.
                /// </summary>
                public QueryProxy<EntityAttribValue> GetEvvirelIdQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row => (row.category_name == EntityAttributes.EvvirelIdAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelIdAttrib.name));
                    string sql = makeRequestValueLong(att);
                    return sqlc.QueryWith<EntityAttribValue>(sql, true);
                }
                /// <summary>
                /// Uses the same blob SQL as the scene node data query, but maps each row to
                /// ValueString.
                /// </summary>
                public QueryProxy<ValueString> GetEvvirelSceneUidQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row => (row.category_name == EntityAttributes.EvvirelSceneIdAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelSceneIdAttrib.name));
                    string sql = makeRequestValueBlob(att);
                    return sqlc.QueryWith<ValueString>(sql, true);
                }

                private QuickAttrib quickAttribEvvirelName;
                private QuickAttrib quickAttribItemNodeType;
                private QuickAttrib quickAttribItemEvvirelId;
                private QuickAttrib quickAttribEvvirelATID;
                private QuickAttrib quickAttribEvvirelIFC;
                private QueryProxy<EntityAttribValue> proxyIdByEvvirelId;
                private QueryProxy<EntityAttribValue> proxyIdByATID;
                private QueryProxy<EntityAttribValue> proxyIdByIFC;

                public string evvirelIdTableName;
                public bool IsAnyParentSelected;
                public ArrayStates
                    IsSelectedStates,
                    IsSelectedStatesInHierarchy
                    ;
                private bool isSavedIsSelectedStates = false;
                public ArrayStates
                    IsPostSelectedStates;

                public ArrayStates
                    IsHiddenStates,
                    IsHiddenStatesInHierarchy
                    ;
                public ArrayStates
                    IsRequiredStates,
                    IsRequiredStatesInHierarchy
                    ;
                public ArrayStates IsVisibleStates;

                public ArrayStates firstObjectStates;
                public int[] objectToEntityMap;
                public object ownerObject;

                /// <summary>
                /// Swaps the two selection arrays instead of copying them. The working selection is
                /// parked in IsSelectedStatesInHierarchy, and IsSelectedStates becomes the former
                /// hierarchy array, now reset. The flag makes a second save a no-op until
                /// RestoreIsSelectedStates runs.
                /// </summary>
                public void SaveIsSelectedStates()
                {
                    if (!isSavedIsSelectedStates)
                    {
                        isSavedIsSelectedStates = true;
                        var tmp = IsSelectedStatesInHierarchy;
                        IsSelectedStatesInHierarchy = IsSelectedStates;
                        IsSelectedStates = tmp;
                        // SearchContext holds a reference to the selection array, so it must be
                        // pointed at the swapped-in array, or searches would write into the parked
                        // one.
                        if (SearchContext != null)
                            SearchContext.result = IsSelectedStates;
                        tmp.Reset();
                        tmp.DecRevision();
                    }
                }
                /// <summary>
                /// Swaps back. The parked selection returns to IsSelectedStates, and whatever was
                /// selected between save and restore is reset and becomes the hierarchy array.
                /// Without a prior save it does nothing.
                /// </summary>
                public void RestoreIsSelectedStates()
                {
                    if (isSavedIsSelectedStates)
                    {
                        isSavedIsSelectedStates = false;
                        var tmp = IsSelectedStates;
                        IsSelectedStates = IsSelectedStatesInHierarchy;
                        IsSelectedStatesInHierarchy = tmp;
                        if (SearchContext != null)
                            SearchContext.result = IsSelectedStates;
                        tmp.Reset();
                        tmp.DecRevision();
                    }
                }

                public UserCancelState userCancelState;

                public Search.Context SearchContext;

                public bool IsRequestInterrupt
                {
                    get
                    {
                        // Returns false when no cancel state is attached, so queries run
                        // uninterrupted by default.
                        return userCancelState == null ? false : userCancelState.request;
                    }
                }
                /// <summary>
                /// The connection must be open: with sqlc null, the lock statement throws
                /// ArgumentNullException before the try begins. A transaction is started only if
                /// none is open, so a nested call joins the outer one. Even when func succeeds, a
                /// pending cancel request replaces its result with UserCancel.
                /// </summary>
                public ResultInfo try_transaction(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
                {
                    lock (sqlc)
                    {
                        bool isInTransaction = sqlc.IsInTransaction;
                        try
                        {
                            if (!isInTransaction)
                            {
                                sqlc.BeginTransaction();
                            }
                            var result = func(sqlc);
                            if (IsRequestInterrupt)
                                result = new ResultInfo(Result.UserCancel, "Interrupt", null);
                            return result;
                        }
                        catch (SQLite.SQLiteException e)
                        {
                            Log.Write(e.ToString());
                            if (isThrow)
                                throw;
                            // An interrupt raised through SQLiteConnectionInterrupt shows up here
                            // as an Interrupt result and is reported as UserCancel rather than
                            // SQLError. Every exception is logged before it is mapped or rethrown.
                            if (e.Result == SQLite3.Result.Interrupt)
                                return new ResultInfo(Result.UserCancel, e.Result.ToString(), e);
                            else
                                return new ResultInfo(Result.SQLError, e.Result.ToString(), e);
                        }
                        catch (IOException e)
                        {
                            Log.Write(e.ToString());
                            if (isThrow)
                                throw;
                            return new ResultInfo(Result.IOError, null, e);
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                            if (isThrow)
                                throw;
                            return new ResultInfo(Result.UnexpectedError, null, e);
                        }
                        finally
                        {
                            // When this call opened the transaction, it is always rolled back on
                            // exit, so nothing func writes is kept by this call. Inside an outer
                            // transaction, the outer owner decides. Errors from the rollback are
                            // ignored so they do not hide the result.
                            if (!isInTransaction)
                            {
                                try { sqlc.Rollback(); } catch { }
                            }
                        }
                    }
                }
                /// <summary>
                /// Does not take the lock, so it can be called from another thread while a query
                /// holds sqlc. SQLite aborts the running statement, which try_transaction then
                /// reports as UserCancel.
                /// </summary>
                public void SQLiteConnectionInterrupt()
                {
                    if (sqlc != null)
                        SQLite3.Interrupt(sqlc.Handle);
                }

                protected bool _disposed = false;

                public bool IsDisposed { get { return _disposed; } }
                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }
                /// <summary>
                /// _disposed is set only on the disposing path, so a call with disposing false
                /// leaves the connection and the flag untouched.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    if (_disposed)
                        return;
                    if (disposing)
                    {
                        close();
                        _disposed = true;
                    }
                }
                protected void ThrowIfDisposed()
                {
                    if (_disposed)
                        throw new ObjectDisposedException(GetType().FullName);
                }
                protected virtual void close()
                {
                    try
                    {
                        // The field is cleared before Dispose is called, so IsOpen is false even
                        // if Dispose throws. Any exception is logged rather than propagated.
                        var dbc = sqlc;
                        sqlc = null;
                        if (dbc != null)
                            dbc.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Write("Exception at DBConnection: [{0}]", e.Message);
                    }
                }

                private bool isExistEdit;
                private Files files;
                private bool isExistUserContent;
                private bool isUserOnly;
                private Project project;

                /// <summary>
                /// Cache entries are keyed by the attribute's hash for the given flags. The cache
                /// is checked even when cached is false, but a new instance is stored only when
                /// cached is true. A null attribute yields null.
                /// </summary>
                private QuickAttrib getQuickAttrib(Attrib attrib, bool cached = true, AttribBase.FlagsEnum flags = 0)
                {
                    if (attrib == null)
                        return null;
                    var hash = attrib.HashByFlags(flags);
                    QuickAttrib quickAttrib;
                    if (quickAttribCache.TryGetValue(hash, out quickAttrib))
                        return quickAttrib;
                    quickAttrib = new QuickAttrib(this, attrib, cached);
                    if (cached)
                        quickAttribCache.Add(hash, quickAttrib);
                    return quickAttrib;
                }

                /// <summary>
                /// Wraps the first attribute that Search.getAttribs finds. The result is null when
                /// none is found or the transaction fails.
                /// </summary>
                public CachedAttrib GetCachedAttrib(Attrib attrib, AttribBase.FlagsEnum flags = 0)
                {
                    CachedAttrib cachedAttrib = null;
                    try_transaction((connection) =>
                    {
                        var al = Search.getAttribs(this, attrib, (int)flags, false);
                        if (al != null && al.Count > 0)
                        {
                            cachedAttrib = new CachedAttrib(this, al[0], flags);
                        }
                        return ResultInfo.Ok;
                    });
                    return cachedAttrib;
                }

                /// <summary>
                /// Table number 0, or the useFullTableEntityAttribValue switch, selects the shared
                /// table, where several attributes live together. Otherwise the number is appended:
                /// table_num 3 gives "EntityAttribValue3", and one_attrib_in_table is true only
                /// when the stored flag equals 1.
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table)
                {
                    if (useFullTableEntityAttribValue || att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        return "EntityAttribValue";
                    }
                    one_attrib_in_table = att.one_attrib_in_table == 1;
                    return "EntityAttribValue" + att.table_num;
                }
                /// <summary>
                /// Adds the matching value table name, built the same way: 0 gives "Value" and 3
                /// gives "Value3".
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table, out string valueTableName)
                {
                    if (useFullTableEntityAttribValue || att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        valueTableName = "Value";
                        return "EntityAttribValue";
                    }
                    one_attrib_in_table = att.one_attrib_in_table == 1;
                    valueTableName = "Value" + att.table_num;
                    return "EntityAttribValue" + att.table_num;
                }
                /// <summary>
                /// Unlike the two overloads above, this one ignores useFullTableEntityAttribValue,
                /// so only table_num decides. It also names the entity-id index, so 3 gives
                /// "EAViEntityId3".
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table, out string valueTableName, out string EAViEntityIdName)
                {
                    if (att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        valueTableName = "Value";
                        EAViEntityIdName = "EAViEntityId";
                        return "EntityAttribValue";
                    }
                    one_attrib_in_table = att.one_attrib_in_table == 1;
                    valueTableName = "Value" + att.table_num;
                    EAViEntityIdName = "EAViEntityId" + att.table_num;
                    return "EntityAttribValue" + att.table_num;
                }

                /// <summary>
                /// When a table holds a single attribute, no attrib_id filter is needed. Otherwise
                /// the attribute id is written into the SQL text: for a shared table and id 42, the
                /// query filters with "eav.attrib_id = 42 AND eav.entity_id == ?". INDEXED BY makes
                /// SQLite refuse to prepare the statement if that index does not exist.
                /// </summary>
                public string makeRequestValueBlob(Attrib att)
                {
                    bool one_attrib_in_table;
                    string valueTableName;
                    string EAViEntityIdName;
                    string tableNameEAViValue = entityAttribValueTableName(att, out one_attrib_in_table, out valueTableName, out EAViEntityIdName);

                    if (one_attrib_in_table)
                        return
                            "SELECT v.id AS id, v.value AS value FROM " + tableNameEAViValue + " AS eav INDEXED BY " + EAViEntityIdName + " INNER JOIN " + valueTableName + " v ON v.id == eav.value_id WHERE eav.entity_id == ?";
                    return
                        string.Format("SELECT v.id AS id, v.value AS value FROM {0} AS eav INDEXED BY {1} INNER JOIN {2} v ON v.id == eav.value_id WHERE eav.attrib_id = {3} AND eav.entity_id == ?",
                            tableNameEAViValue, EAViEntityIdName, valueTableName, att.id);
                }
                /// <summary>
                /// Numeric values are stored in value_id itself, so the query reads that column
                /// with no join.
                /// </summary>
                private string makeRequestValueLong(Attrib att)
                {
                    bool one_attrib_in_table;
                    string valueTableName;
                    string EAViEntityIdName;
                    string tableNameEAViValue = entityAttribValueTableName(att, out one_attrib_in_table, out valueTableName, out EAViEntityIdName);

                    if (one_attrib_in_table)
                        return
                            "SELECT eav.value_id AS value_id FROM " + tableNameEAViValue + " AS eav INDEXED BY " + EAViEntityIdName + " WHERE eav.entity_id == ?";
                    else
                        return
                            string.Format("SELECT eav.value_id AS value_id FROM {0} AS eav INDEXED BY {1} WHERE eav.attrib_id = {2} AND eav.entity_id == ?",
                            tableNameEAViValue, EAViEntityIdName, att.id);
                }
                /// <summary>
                /// The reverse lookup returns the entities that hold a given value id. It carries
                /// no INDEXED BY hint, so SQLite picks its own plan.
                /// </summary>
                private string makeRequestIdByValueId(Attrib att)
                {
                    bool one_attrib_in_table;
                    string valueTableName;
                    string EAViEntityIdName;
                    string tableNameEAViValue = entityAttribValueTableName(att, out one_attrib_in_table, out valueTableName, out EAViEntityIdName);

                    if (one_attrib_in_table)
                        return
                            "SELECT eav.entity_id AS entity_id FROM " + tableNameEAViValue + " AS eav WHERE eav.value_id == ?";
                    else
                        return
                            string.Format("SELECT eav.entity_id AS entity_id FROM {0} AS eav WHERE eav.attrib_id = {1} AND eav.value_id == ?",
                            tableNameEAViValue, att.id);
                }

                /// <summary>
                /// The reverse lookup by stored value joins the value table and compares v.value
                /// with the bound parameter.
                /// </summary>
                private string makeRequestIdByValue(Attrib att)
                {
                    bool one_attrib_in_table;
                    string valueTableName;
                    string EAViEntityIdName;
                    string tableNameEAViValue = entityAttribValueTableName(att, out one_attrib_in_table, out valueTableName, out EAViEntityIdName);

                    if (one_attrib_in_table)
                        return
                            "SELECT eav.entity_id AS entity_id FROM " + tableNameEAViValue + " AS eav INNER JOIN " + valueTableName + " v ON v.id == eav.value_id WHERE v.value == ?";
                    else
                        return
                            string.Format("SELECT eav.entity_id AS entity_id FROM {0} AS eav INNER JOIN {1} v ON v.id == eav.value_id  WHERE eav.attrib_id = {2} AND v.value == ?",
                                tableNameEAViValue, valueTableName, att.id);
                }

                /// <summary>
                /// A lazy iterator, so nothing runs until it is enumerated. Table 0 maps to an
                /// empty suffix. A cancel request is checked before the query and around each row,
                /// and it ends enumeration early without an error. Rows whose attribute cannot be
                /// found are skipped, and value types not listed below yield nothing.
                /// </summary>
                private IEnumerable<AttribValue> GetAttribValuesByTableNum(SQLiteConnection dbc, int entity_id, int tableNum)
                {
                    string tableNumStr = tableNum > 0 ? tableNum.ToString() : string.Empty;
                    string req_eav = string.Format(sqlRequestEntityAttribValue_ByTableNum, tableNumStr);

                    if (IsRequestInterrupt)
                        yield break;

                    foreach (var eav in sqlc.Query<EntityAttribValue>(req_eav, entity_id))
                    {
                        if (IsRequestInterrupt)
                            break;

                        var attrib = sqlc.Find<Attrib>(eav.attrib_id);
                        if (attrib == null)
                            continue;

                        if (IsRequestInterrupt)
                            break;

                        switch (attrib.value_type)
                        {
                            // For integer, boolean and date types, the stored value_id is the
                            // value itself and is passed on unchanged.
                            case (int)AttribBase.ValueType.Int64:
                            case (int)AttribBase.ValueType.Bool:
                            case (int)AttribBase.ValueType.DateTime:
                            case (int)AttribBase.ValueType.Boolean:
                            case (int)AttribBase.ValueType.Int:
                            case (int)AttribBase.ValueType.Long:
                                {
                                    yield return new AttribValue(attrib, new Value((AttribBase.ValueType)attrib.value_type, eav.value_id));
                                }
                                break;
                            // For double and id types, the 64 bits of value_id are reread as a
                            // double through the union. For example, a value_id holding the bit
                            // pattern of 2.5 yields 2.5.
                            case (int)AttribBase.ValueType.DoubleLength:
                            case (int)AttribBase.ValueType.DoubleAngle:
                            case (int)AttribBase.ValueType.DoubleArea:
                            case (int)AttribBase.ValueType.DoubleVolume:
                            case (int)AttribBase.ValueType.Double:
                            case (int)AttribBase.ValueType.Id:
                            case (int)AttribBase.ValueType.DX_ID:
                            case (int)AttribBase.ValueType.IFC_ID:
                            case (int)AttribBase.ValueType.ABSTRACT_ID:
                                {
                                    DoubleLongUnion value;
                                    // Double is assigned first so that C# treats the local as
                                    // definitely assigned when Double is read after Long is
                                    // written.
                                    value.Double = 0;
                                    value.Long = eav.value_id;
                                    yield return new AttribValue(attrib, new Value((AttribBase.ValueType)attrib.value_type, value.Double));
                                }
                                break;
                            case (int)AttribBase.ValueType.IdentifierString:
                            case (int)AttribBase.ValueType.DisplayString:
                            case (int)AttribBase.ValueType.String:
                            case (int)AttribBase.ValueType.StringUTF8:
                                // For string types, value_id points into the Value table with the
                                // same suffix. Only the first match is used, and a missing row
                                // yields nothing for that attribute.
                                string req_v = string.Format(sqlRequestValue, tableNumStr);
                                var v_s = sqlc.Query<ValueString>(req_v, eav.value_id).FirstOrDefault();
                                if (v_s != null)
                                    yield return new AttribValue(attrib, new Value((AttribBase.ValueType)attrib.value_type, v_s.value));
                                break;
                            case (int)AttribBase.ValueType.Binary:
                            case (int)AttribBase.ValueType.Bytes:
                                // Binary types follow the same lookup as strings but map the row
                                // to ValueBlob.
                                string req_b = string.Format(sqlRequestValue, tableNumStr);
                                var v_b = sqlc.Query<ValueBlob>(req_b, eav.value_id).FirstOrDefault();
                                if (v_b != null)
                                    yield return new AttribValue(attrib, new Value((AttribBase.ValueType)attrib.value_type, v_b.value));
                                break;
                        }
                    }
                }


                public long GetEvvirelId(int entityId)
                {
                    // The entity id is combined with this connection's factory id and a third
                    // component of 0 before the lookup.
                    return GetEvvirelIdByEntityId(new EntityID(entities_factory_id, entityId, 0));
                }


                /// <summary>
                /// Starts from the project's cached list of user attributes and returns null if
                /// that list cannot be read. For each attribute it collects the distinct evvirel
                /// ids in that attribute's table, then fetches one value per id. For example, if
                /// attributes A and B are both set on id 7, then dict[7] holds two values. It
                /// returns null rather than an empty dictionary when nothing is found.
                /// </summary>
                public Dictionary<long, ICollection<AttribValue>> GetAllUserAttribValues()
                {
                    var resultInfo = project.UserProps.GetCacheList(out List<UserAttrib> userAttribs);
                    if (!resultInfo.IsOk)
                        return null;

                    Dictionary<long, ICollection<AttribValue>> dict = new Dictionary<long, ICollection<AttribValue>>();

                    foreach (var userAttrib in userAttribs)
                    {
                        getTableName(userAttrib, out string rvTable, out string rvTableIndex);

                        // Attributes without a table are skipped, and so are those whose id query
                        // fails.
                        if (string.IsNullOrEmpty(rvTable))
                            continue;


                        List<long> evvirelIds = new List<long>();
                        var result = try_transaction((connection) =>
                        {
                            // The table name comes from getTableName and is concatenated into the
                            // SQL, because table names cannot be bound as parameters.
                            string sql = "SELECT DISTINCT rv.evvirel_id AS evvirel_id from " + rvTable + " rv";
                            // DeferredQuery is lazy. AddRange enumerates it inside the lambda, so
                            // the rows are read while the transaction and the lock on sqlc are
                            // still held.
                            var query = connection.DeferredQuery<UserValue>(
                                sql).Select((uv) => uv.evvirel_id);
                            evvirelIds.AddRange(query);
                            return ResultInfo.Ok;
                        });
                        if (!result.IsOk)
                            continue;

                        foreach (var evvirelId in evvirelIds)
                        {
                            // A list is created the first time an id is seen, so values from later
                            // attributes are appended to it instead of replacing it.
                            if (!dict.ContainsKey(evvirelId))
                                dict[evvirelId] = new List<AttribValue>();

                            var value = GetValueByEvvirelId(evvirelId, userAttrib);
                            var attribValue = new AttribValue(userAttrib, value);
                            dict[evvirelId].Add(attribValue);
                        }
                    }
                    return dict.Count > 0 ? dict : null;
                }
                /// <summary>
                /// пользовательские атрибуты объекта по ИД
                /// </summary>
                public List<AttribValue> GetUserAttribValues(long evvirelId)
                {
                    // Always returns a list, never null. It is empty when the project has no user
                    // properties, when evvirelId is 0, or when the transaction fails.
                    var attribValues = new List<AttribValue>();
                    try_transaction((connection) =>
                    {
                        if (!isExistUserProps)
                            return ResultInfo.Ok;
                        if (evvirelId != 0)
                            getUserAttribValues(evvirelId, attribValues);
                        return ResultInfo.Ok;
                    });
                    return attribValues;
                }
            }
        }
        #endregion
    }
}

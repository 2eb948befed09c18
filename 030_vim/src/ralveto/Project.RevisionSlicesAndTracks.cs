/*
 * Builds, resolves and drops per-revision slice tables, which copy out the newest DocumentContent
 * and DocumentPartContent rows visible from a revision and are then kept current by triggers on
 * those base tables. Lookups fall back from a revision's own slice to the same-numbered viewer
 * revision's slice, and then to the base tables. Thumbnails and tracks are written as files on
 * local disk first, and only then recorded as content rows inside a commit transaction; tracks are
 * also kept in the document cache. User attribute values move between a Props5.DBConnection and a
 * versioned export file. Commit preparation runs across UserProps and the property database of
 * every assembly and each of its parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SQLite;
using ICSharpCode.SharpZipLib.Core;

using amazon;
using amazon.lib;
using ralveto;
using ralveto.db;
using static ralveto.Storage;


namespace ralveto
{
    // SQLite wrapper project

    public partial class Project : IDisposable
    {
        // create slice table
        protected bool revisionSliceCreate(SQLiteConnection dbc, ProjectRev revision)
        {
            // Any old slice is dropped first, so rebuilding never hits an existing table or
            // duplicate trigger. This also runs for local projects, which then end up with no
            // slice at all and get false.
            revisionSliceDrop(dbc, revision);
            if (IsLocal) return false;

            // The whole build runs inside the stopwatch's using scope, so the logged time covers
            // both tables and all triggers.
            using (new Utils.LogStopwatch("revisionSliceCreate " + revision.branch_type + " " + revision.id))
            {
                ProjectRev base_rev = revision;
                // For main, the base is the revision itself. Other branch types walk downward from
                // one below their own branch_type value and take the first ProjectRev with the
                // same number. Example: branch_type 2 tries 1, then 0. If nothing matches down to
                // 0, the method returns false with the old slice already gone.
                if (revision.branch_type != ProjectBranchType.main)
                {
                    base_rev = null;
                    int base_branch_type = (int)revision.branch_type;
                    while (base_rev == null && base_branch_type > 0)
                    {
                        base_branch_type--;
                        base_rev = dbc.Table<ProjectRev>().FirstOrDefault(row => (int)row.branch_type == base_branch_type && row.number == revision.number);
                    }
                    if (base_rev == null) return false;
                }

                // The slice keeps the source row's id as its primary key, which lets the update
                // and delete triggers find the copied row by id.
                dbc.Execute("CREATE TABLE " + revisionSliceDCName(revision) + " ('id' integer primary key, " +
                    "'document_id' integer, 'type' integer, 'sub_type' integer, 'project_revision_id' integer, 'loc_id' integer)");
                dbc.Execute("CREATE TABLE " + revisionSliceDPCName(revision) + " ('id' integer primary key, " +
                    "'document_part_id' integer, 'type' integer, 'sub_type' integer, 'project_revision_id' integer, 'loc_id' integer)");

                // insert from base_rev into table
                string cond = revision.branch_type != ProjectBranchType.import ? "AND dc.loc_id != 0 " : "";
                // The inner query groups rows from revisions visible from base_rev per
                // (document_id, type) and keeps the largest number + branch_type. Visible means
                // branch_type at or below query_branch_type(base_rev), or base_rev itself, with
                // number not above base_rev.number. The outer query keeps the rows that reach that
                // maximum. Example: rows from revisions 5 and 7 on branch 0, with base number 8,
                // give the revision-7 row. The loc_id filter applies only in the outer query, so a
                // pair whose newest row has loc_id 0 gets no row rather than an older one.
                dbc.Execute("INSERT INTO " + revisionSliceDCName(revision) + " " +
                    "SELECT dc.id as id, dc.document_id as document_id, dc.type as type, dc.sub_type as sub_type, " +
                    "dc.project_revision_id as project_revision_id, dc.loc_id as loc_id " +
                    "FROM DocumentContent dc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) as number, Tdc.document_id as dc_document_id, Tdc.type as dc_type " +
                        "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= " + (int)query_branch_type(base_rev) + " OR Tpr.id == " + base_rev.id + ") " +
                        "AND Tpr.number <= " + base_rev.number + " GROUP BY Tdc.document_id, Tdc.type) maxres " +
                        "INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                        $"WHERE (pr.branch_type <= {(int)query_branch_type(base_rev)} OR pr.id == {base_rev.id}) " +
                        $"AND pr.number <= {base_rev.number} {cond}" +
                    "AND (pr.number + pr.branch_type) = maxres.number " +
                    "AND dc.document_id = maxres.dc_document_id AND dc.type = maxres.dc_type");

                // viewer or import revision - insert self data
                if (revision.branch_type != ProjectBranchType.main)
                    dbc.Execute($"INSERT INTO {revisionSliceDCName(revision)} " +
                        $"SELECT * FROM DocumentContent dc WHERE dc.project_revision_id == " + revision.id);

                // repeat for document parts
                cond = revision.branch_type != ProjectBranchType.import ? "AND dpc.loc_id != 0 " : "";
                // Same selection as above, done per (document_part_id, type) over
                // DocumentPartContent and DocumentPart.
                dbc.Execute("INSERT INTO " + revisionSliceDPCName(revision) + " " +
                    "SELECT dpc.id as id, dpc.document_part_id as document_part_id, dpc.type as type, dpc.sub_type as sub_type, " +
                    "dpc.project_revision_id as project_revision_id, dpc.loc_id as loc_id " +
                    "FROM DocumentPartContent dpc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) as number, Tdpc.document_part_id as dpc_document_part_id, Tdpc.type as dpc_type " +
                        "FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= " + (int)query_branch_type(base_rev) + " OR Tpr.id == " + base_rev.id + ") " +
                        "AND Tpr.number <= " + base_rev.number + " GROUP BY Tdpc.document_part_id, Tdpc.type) maxres " +
                        "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                        $"WHERE (pr.branch_type <= {(int)query_branch_type(base_rev)} OR pr.id == {base_rev.id}) " +
                        $"AND pr.number <= {base_rev.number} {cond}" +
                    "AND (pr.number + pr.branch_type) = maxres.number " +
                    "AND dpc.document_part_id = maxres.dpc_document_part_id AND dpc.type = maxres.dpc_type"
                );

                // A non-main revision then appends its own rows with no loc_id filter. Its slice
                // can therefore hold both a base row and its own row for the same part and type.
                if (revision.branch_type != ProjectBranchType.main)
                    dbc.Execute($"INSERT INTO {revisionSliceDPCName(revision)} " +
                        $"SELECT * FROM DocumentPartContent dpc WHERE dpc.project_revision_id == {revision.id}");

                // create triggers for keep actual data
                dbc.Execute($"CREATE TRIGGER TIns{revisionSliceDCName(revision)} AFTER INSERT ON DocumentContent " +
                    $"WHEN new.project_revision_id == {revision.id} " +
                    $"BEGIN INSERT INTO {revisionSliceDCName(revision)} (id, document_id, type, sub_type, project_revision_id, loc_id) " +
                    $"VALUES (new.id, new.document_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END"
                );

                // The triggers only follow rows that belong to this revision; changes to rows of
                // other revisions never reach the slice. An update that moves a row into this
                // revision is copied in as a new slice row.
                dbc.Execute($"CREATE TRIGGER TUpIns{revisionSliceDCName(revision)} AFTER UPDATE ON DocumentContent " +
                    $"WHEN old.project_revision_id != new.project_revision_id AND new.project_revision_id == {revision.id} " +
                    $"BEGIN INSERT INTO {revisionSliceDCName(revision)} (id, document_id, type, sub_type, project_revision_id, loc_id) " +
                    $"VALUES (new.id, new.document_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END"
                );

                // An update that keeps the row in this revision rewrites the slice copy with the
                // same id.
                dbc.Execute($"CREATE TRIGGER TUp{revisionSliceDCName(revision)} AFTER UPDATE ON DocumentContent " +
                    $"WHEN old.project_revision_id == new.project_revision_id AND new.project_revision_id == {revision.id} " +
                    $"BEGIN UPDATE {revisionSliceDCName(revision)} SET " +
                    "document_id=new.document_id, type=new.type, sub_type=new.sub_type, project_revision_id=new.project_revision_id, loc_id=new.loc_id WHERE id==new.id; END"
                );

                // Deleting one of this revision's rows removes its copy by id.
                dbc.Execute($"CREATE TRIGGER TDel{revisionSliceDCName(revision)} AFTER DELETE ON DocumentContent " +
                    $"WHEN old.project_revision_id == {revision.id} " +
                    $"BEGIN DELETE FROM {revisionSliceDCName(revision)} WHERE id==old.id; END"
                );

                // The same four triggers are repeated for parts. Their names are the prefixes
                // TIns, TUpIns, TUp and TDel plus the slice table name, and revisionSliceDrop(int)
                // rebuilds exactly these names to remove them.
                dbc.Execute($"CREATE TRIGGER TIns{revisionSliceDPCName(revision)} AFTER INSERT ON DocumentPartContent " +
                    $"WHEN new.project_revision_id == {revision.id} " +
                    $"BEGIN INSERT INTO {revisionSliceDPCName(revision)} (id, document_part_id, type, sub_type, project_revision_id, loc_id) " +
                    $"VALUES (new.id, new.document_part_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END"
                );

                dbc.Execute($"CREATE TRIGGER TUpIns{revisionSliceDPCName(revision)} AFTER UPDATE ON DocumentPartContent " +
                    $"WHEN old.project_revision_id != new.project_revision_id AND new.project_revision_id == {revision.id} " +
                    $"BEGIN INSERT INTO {revisionSliceDPCName(revision)} (id, document_part_id, type, sub_type, project_revision_id, loc_id) " +
                    $"VALUES (new.id, new.document_part_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END"
                );

                dbc.Execute($"CREATE TRIGGER TUp{revisionSliceDPCName(revision)} AFTER UPDATE ON DocumentPartContent " +
                    $"WHEN old.project_revision_id == new.project_revision_id AND new.project_revision_id == {revision.id} " +
                    $"BEGIN UPDATE {revisionSliceDPCName(revision)} SET document_part_id=new.document_part_id, type=new.type, sub_type=new.sub_type, project_revision_id=new.project_revision_id, loc_id=new.loc_id WHERE id==new.id; END"
                );

                dbc.Execute($"CREATE TRIGGER TDel{revisionSliceDPCName(revision)} AFTER DELETE ON DocumentPartContent " +
                    $"WHEN old.project_revision_id == {revision.id} " +
                    $"BEGIN DELETE FROM {revisionSliceDPCName(revision)} WHERE id==old.id; END"
                );
            }
            // True is reached only after both tables and all eight triggers exist. A failing
            // Execute throws out of the method instead of returning false.
            return true;
        }

        /// <summary>
        /// Works from a bare id, so revisionSlicesGC can call it with ids parsed from table names.
        /// The triggers sit on DocumentContent and DocumentPartContent rather than on the slice
        /// tables, so dropping the tables alone would leave them behind; IF EXISTS lets a
        /// half-built slice be cleared too.
        /// </summary>
        private void revisionSliceDrop(SQLiteConnection dbc, int revision_id)
        {
            dbc.Execute("DROP TRIGGER IF EXISTS TIns" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUpIns" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUp" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TDel" + revisionSliceDCName(revision_id));

            dbc.Execute("DROP TRIGGER IF EXISTS TIns" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUpIns" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUp" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TDel" + revisionSliceDPCName(revision_id));

            dbc.Execute("DROP TABLE IF EXISTS " + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TABLE IF EXISTS " + revisionSliceDPCName(revision_id));
        }

        /// <summary>
        /// Whether a slice exists is judged from the DC table alone; without it, nothing is dropped
        /// here.
        /// </summary>
        protected void revisionSliceDrop(SQLiteConnection dbc, ProjectRev revision)
        {
            if (!isRevisionSliceExist(dbc, revision)) return;
            using (new Utils.LogStopwatch("revisionSliceDrop " + revision.branch_type + " " + revision.id))
            {
                revisionSliceDrop(dbc, revision.id);
            }
        }

        /// <summary>
        /// The table name comes back in Responce.author through the alias. Any returned row counts
        /// as existing.
        /// </summary>
        private bool isRevisionSliceExist(SQLiteConnection dbc, ProjectRev revision)
        {
            var r = dbc.Query<Responce>(
                "SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?",
                revisionSliceDCName(revision)
            );
            return (r != null && r.Count > 0);
        }

        /// <summary>
        /// Resolution order: the revision's own slice; then, for a main revision, the slice of the
        /// viewer revision with the same number; then the base table. Example: main 12 has no slice
        /// but viewer 12 does, so viewer 12's slice is used. The recursion ends after one step,
        /// because a viewer revision is not main.
        /// </summary>
        private string selectSliceDCName(SQLiteConnection dbc, ProjectRev revision)
        {
            string name = revisionSliceDCName(revision);
            var r = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", name);
            if (r != null && r.Count > 0) return name;

            if(revision.branch_type == ProjectBranchType.main)
            {
                ProjectRev branch_rev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer && row.number == revision.number);
                if (branch_rev != null) return selectSliceDCName(dbc, branch_rev);
            }
            return "DocumentContent";
        }

        /// <summary>
        /// Mirrors selectSliceDCName but checks the DPC table name, so each kind of content
        /// resolves on its own.
        /// </summary>
        private string selectSliceDPCName(SQLiteConnection dbc, ProjectRev revision)
        {
            string name = revisionSliceDPCName(revision);
            var r = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", name);
            if (r != null && r.Count > 0) return name;

            if (revision.branch_type == ProjectBranchType.main)
            {
                ProjectRev branch_rev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer && row.number == revision.number);
                if (branch_rev != null) return selectSliceDPCName(dbc, branch_rev);
            }
            return "DocumentPartContent";
        }

        /// <summary>
        /// Keeps only the slice of the first viewer revision found and drops every other table
        /// whose name starts with "SliceDC" and ends in an integer. With no viewer revision, every
        /// such slice is dropped. Tables whose suffix doesn't parse are left alone.
        /// </summary>
        private void revisionSlicesGC(SQLiteConnection dbc)
        {
            ProjectRev rev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer);
            string s_rev = "";
            if (rev != null) s_rev = revisionSliceDCName(rev);
            var r = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table'");
            foreach (var sqlit in r)
            {
                if (sqlit.author.StartsWith("SliceDC") && sqlit.author != s_rev)
                {
                    // The id is the text after the prefix; for example, SliceDC42 gives 42. The
                    // drop by id then removes both the DC and DPC tables and their triggers.
                    string id_str = sqlit.author.Substring("SliceDC".Length);
                    if (Int32.TryParse(id_str, out int id))
                    {
                        using (new Utils.LogStopwatch("revisionSliceDrop " + id))
                        {
                            revisionSliceDrop(dbc, id);
                        }
                    }
                }
            }
        }

        // thumbs

        public Trumb Prj4_GetTrumb()
        {
            // Other storage kinds have no thumbnail, so null is returned.
            if (!(storage is FolderStorage)) return null; // thumb - local only

            // Null comes back when there is no thumb content row or when its location is missing.
            Responce r = queryContent(ContentType.thumb, null);
            if (r == null || r.location == null) return null;

            return new Trumb(this, r);
        }

        // small_stream should be seekable, contentType - "image/jpeg", "image/png"
        public ResultInfo Prj4_UpdateTrumb(Stream small_stream, string contentType, bool dispose_stream = true)
        {
            if (small_stream == null)
                return new ResultInfo(Result.WrongParameters, null, null);

            // Writing to a main revision is refused and reported as SQLError.
            if (CurrentProjectRevIsMain())
                return new ResultInfo(Result.SQLError, null, null);

            db.Content content = new db.Content()
            {
                project_revision_id = currentProjectRev.id,
                content_type = ContentType.thumb
            };

            // A fresh uuid names the file. Only an exact "image/jpeg" gets ScreenshotExtension;
            // any other value, including null, gets ".png".
            string content_uuid = Guid.NewGuid().ToString("N");
            string file_name = (string.Equals("image/jpeg", contentType))
                ? content_uuid + ScreenshotExtension
                : content_uuid + ".png" ;

            // A one-item location holding the file name is serialized and later stored in the
            // content row. Wrapping it in a Responce with branch_folder lets Trumb work out the
            // local path before any row exists.
            vim.ItemsLocation loc = vim.ItemsLocation.CreateEmpty(1);
            loc.items[0].file_name = file_name;
            byte[] content_location = vim.ItemsLocation.SerializeToBytes(loc);

            // need for path through server
            Responce responce = new Responce()
            {
                location = content_location,
                branch_folder = currentProjectRev.branch_folder
            };
            Trumb trumb = new Trumb(this, responce);

            try
            {
                // sanity check
                if (small_stream.Length > 64 * 1024 * 1024)
                {
                    if (dispose_stream) small_stream.Dispose(); // exception before dispose
                    return new ResultInfo(Result.WrongParameters, $"Max upload size = {64 * 1024 * 1024}", null);
                }

                // copy stream
                byte[] buffer = new byte[16384];

                string local_file_name = trumb.FullLocalPath(ContentSubtype.Preview);
                Utils.EnsureDirectory(local_file_name);

                // Copying starts from the beginning even if the caller has already read from the
                // stream.
                small_stream.Position = 0;
                using (var fs = File.Create(local_file_name))
                {
                    StreamUtils.Copy(small_stream, fs, buffer);
                }
                // The stream is disposed only on this success path; the catch below leaves it
                // open.
                if (dispose_stream) small_stream.Dispose();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                // The partial file is removed, ignoring any delete error, and the database is left
                // untouched.
                try { File.Delete(trumb.FullLocalPath(ContentSubtype.Preview)); } catch { }
                return new ResultInfo(Result.UnexpectedError, e.Message, null);
            }

            // transaction block
            var ret = try_transaction_commit((dbc) =>
            {
                Responce r = queryContent(ContentType.thumb, null);

                // modify content
                if (r != null && r.location != null)
                {
                    db.Content c = dbc.Find<db.Content>(r.content_id);
                    if (c.project_revision_id == currentProjectRev.id)
                    {
                        Update(dbc, c, content_location);
                        return ResultInfo.Ok;
                    }
                }

                Insert(dbc, content, content_uuid, content_location);
                return ResultInfo.Ok;
            });

            // Runs whether or not the transaction succeeded.
            do_viewer_branch_changed(true);
        
            return ret;
        }

        public ResultInfo Prj4_UpdateTrumbUrl(string url)
        {
            // The URL is stored as a project parameter, apart from the thumb content rows.
            return ParamSet(ProjectParamType.thumb_url, url);
        }

        /// <summary>
        /// Preference order: the local thumb file when it belongs to the current revision; then a
        /// non-empty thumb_url parameter; then the local file from an older revision; otherwise
        /// null.
        /// </summary>
        public string Prj4_GetTrumbUrlOrFilePath()
        {
            if (!(storage is FolderStorage)) return null; // thumb - local only

            Trumb trumb = Prj4_GetTrumb();
            string file_path = null;

            if (trumb != null && trumb.IsLocalExist(ContentSubtype.Preview))
            {
                file_path = trumb.FullLocalPath(ContentSubtype.Preview);
                if (trumb.revision_id == currentProjectRev.id) return file_path;
            }

            string url = ParamAsString(ProjectParamType.thumb_url);
            if (!string.IsNullOrEmpty(url)) return url;

            return file_path;
        }


        // tracks

        public List<Track> GetTracks()
        {
            // Reading happens in a rollback transaction, so nothing is written even though cached
            // and new Track objects are collected.
            List<Track> lst = new List<Track>();

            ResultInfo ret = try_transaction_rollback((dbc) =>
            {
                List<Responce> range_rs = queryDocuments(DocumentType.track, DocumentContentType.path, null);
                if (range_rs != null)
                {
                    foreach (Responce path_rsp in range_rs)
                    {
                        if (path_rsp.location != null)
                        {
                            // A cached entry is reused as is; the body query and the cache insert
                            // below run only on a cache miss.
                            IDocument track_cache = documentsCacheGet(path_rsp.external_uuid);
                            if (track_cache != null)
                            {
                                lst.Add(track_cache as Track);
                                continue;
                            }

                            // A track without a body location is skipped and not cached, so it is
                            // queried again on the next call.
                            Track track = new Track(this, path_rsp);
                            Responce body_rsp = queryDocumentContent(track.id, DocumentContentType.body, null);
                            if (body_rsp != null && body_rsp.location != null)
                            {
                                track.body_responce = body_rsp;
                                lst.Add(track);

                                documentsCacheAdd(path_rsp.external_uuid, track);
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            // The list is returned whatever the transaction result was; a failure yields whatever
            // was gathered so far.
            return lst;
        }

        public Track Prj4_GetTrack(string external_uuid, ProjectRev revision = null)
        {
            // Without an explicit revision, the current revision and the document cache are used.
            // With one, the cache is bypassed and the result is not cached, so cache entries added
            // here always come from the current revision.
            var rev = currentProjectRev;
            if (revision == null)
            {
                IDocument cache_doc = documentsCacheGet(external_uuid);
                if (cache_doc != null)
                {
                    return cache_doc as Track;
                }
            }
            else
            {
                rev = revision;
            }

            Track track = null;
            ResultInfo ret = try_transaction_rollback((dbc) =>
            {
                Responce path_rsp = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
                if (path_rsp == null || path_rsp.location == null)
                    return ResultInfo.Ok;

                track = new Track(this, path_rsp);

                Responce body_rsp = queryDocumentContent(track.id, DocumentContentType.body, rev);
                if (body_rsp != null && body_rsp.location != null)
                {
                    track.body_responce = body_rsp;
                    if (revision == null)
                        documentsCacheAdd(external_uuid, track);
                }
                else
                {
                    // A path row without a body location yields null, not a half-built Track.
                    track = null;    
                }

                return ResultInfo.Ok;
            });

            return track;
        }

        public bool Prj4_AddTrack(string title, MemoryStream stream, MemoryStream small_stream, MemoryStream sound_stream)
        {
            if (string.IsNullOrEmpty(title) || stream == null || small_stream == null) return false;

            // Duration and first frame are read before the main-revision check. The stream's
            // Position is reset below before copying, so the copy still starts at byte 0.
            int duration = tryGetTrackDuration(stream, out string firstFrame);

            if (CurrentProjectRevIsMain()) return false;

            // Two separate uuids are made for the document; type is fixed at creation.
            ralveto.db.Document doc = new ralveto.db.Document()
            {
                uuid = Guid.NewGuid().ToString("N"), // used on server
                external_uuid = Guid.NewGuid().ToString("N"), // used on client
                type = DocumentType.track, // can't modify
                created_project_revision_id = currentProjectRev.id
            };

            DocumentContent path_content = new DocumentContent()
            {
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.path,
            };
            // The path location stores the title as its only item.
            byte[] path_content_location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
            {
                items = new List<string> { title }
            });

            DocumentContent body_content = new DocumentContent()
            {
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.body,
            };
            string body_content_uuid = Guid.NewGuid().ToString("N");

            // filename for server
            vim.TrackLocation trackLocation = new vim.TrackLocation()
            {
                file_name = body_content_uuid,
                durationMS = duration,
                firstFrame = firstFrame,
                items = vim.ItemLocation.CreateEmptyList(sound_stream == null ? 2 : 3)
            };
            // The item list gets 2 entries without sound and 3 with it. The body location names
            // its file by body_content_uuid, which is also the uuid of the body row inserted
            // below.
            byte[] body_content_location = vim.TrackLocation.SerializeToBytes(trackLocation);

            // need for path through server
            Responce responce = new Responce()
            {
                location = body_content_location,
                branch_folder = currentProjectRev.branch_folder
            };
            // TrackContent is used here only to compute the local paths of the track, preview and
            // sound files.
            TrackContent track_content = new TrackContent(this, responce);

            try
            {
                byte[] buffer = new byte[16384];

                string local_file_name = track_content.FullLocalPath(ContentSubtype.Track);
                Utils.EnsureDirectory(local_file_name);

                // Each stream is disposed by its using block once it has been copied, or when its
                // copy throws. Streams not reached before a failure stay open.
                using (stream)
                {
                    stream.Position = 0;
                    using (var fs = File.Create(local_file_name))
                    {
                        StreamUtils.Copy(stream, fs, buffer);
                    }
                }
                local_file_name = track_content.FullLocalPath(ContentSubtype.Preview);
                Utils.EnsureDirectory(local_file_name);

                using (small_stream)
                {
                    small_stream.Position = 0;
                    using (var fs = File.Create(local_file_name))
                    {
                        StreamUtils.Copy(small_stream, fs, buffer);
                    }
                }
                if (sound_stream != null)
                {
                    local_file_name = track_content.FullLocalPath(ContentSubtype.Sound);
                    Utils.EnsureDirectory(local_file_name);

                    using (sound_stream)
                    {
                        sound_stream.Position = 0;
                        using (var fs = File.Create(local_file_name))
                        {
                            StreamUtils.Copy(sound_stream, fs, buffer);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                // All files this call may have created are deleted, ignoring errors, and false is
                // returned before any row is inserted.
                try { File.Delete(track_content.FullLocalPath(ContentSubtype.Track)); } catch { }
                try { File.Delete(track_content.FullLocalPath(ContentSubtype.Preview)); } catch { }
                if (sound_stream != null)
                {
                    try { File.Delete(track_content.FullLocalPath(ContentSubtype.Sound)); } catch { }
                }
                return false;
            }

            Track track = null;
            // transaction block
            var ret = try_transaction_commit((dbc) =>
            {
                // insert document
                dbc.Insert(doc);

                // insert range
                path_content.document_id = doc.id;
                // doc.id is read after Insert and becomes the document_id of both content rows.
                // The path row gets its own random uuid.
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);

                // insert location
                body_content.document_id = doc.id;
                Insert(dbc, body_content, body_content_uuid, body_content_location);

                // The Track is rebuilt from the stored rows inside the same transaction, so it
                // matches what was committed.
                Responce path_rsp = queryDocumentContent(doc.id, DocumentContentType.path);
                track = new Track(this, path_rsp);

                Responce body_rsp = queryDocumentContent(track.id, DocumentContentType.body);
                track.body_responce = body_rsp;

                return ResultInfo.Ok;
            });

            // The track is cached only when the transaction callback built it.
            if (track != null) documentsCacheAdd(doc.external_uuid, track, true);

            return ret.IsOk;
        }

        // UserProperties - export

        public ResultInfo ExportUserPropertiesToLocalFiles(Document document, Props5.DBConnection dbConnection, string filename)
        {
            try
            {
                // A null result ends the export with an error that names the document's external
                // uuid; no file is written.
                var attribValues = dbConnection.GetAllUserAttribValues();
                if (attribValues == null)
                {
                    string msg = "Unable to obtain user attribute values for document with UUID " + document.external_uuid;
                    return ResultInfo.FromException(null, msg);
                }

                // A directory is created only when the file name has a directory part that doesn't
                // exist yet.
                string dir = Path.GetDirectoryName(filename);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Import accepts only this exact ident and version 1.0, so changing either here
                // needs the check in ImportUserPropertiesFromLocalFiles changed too.
                var exportFile = new vim.ExportUserAttributesFile
                {
                    Ident = ExportFileIdent,
                    VersionMajor = 1,
                    VersionMinor = 0,
                    DocumentId = document.id,
                    DocumentUuid = document.external_uuid,
                    ProjectName = Name,
                    ProjectPath = ProjectPath,
                    Attribs = attribValues.GetAttributesDto().ToList(),
                    Values = attribValues.GetValuesCollectionDTO().ToList()
                };

                // FileMode.Create overwrites an existing file from its start.
                using (var fs = File.Open(filename, FileMode.Create))
                    vim.ExportUserAttributesFile.Serialize(fs, exportFile);

                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                return ResultInfo.FromException(ex, "Something went wrong on properties exporting.");
            }
        }

        // UserProperties - import

        public ResultInfo ImportUserPropertiesFromLocalFiles(string filename, Props5.DBConnection dbConnection, 
            bool replaceWithImportedValue, out int missedEntitiesCount, out int notImportedPropertiesCount, out int importedPropertiesCount)
        {
            // The counters are zeroed before any return, including the missing-file case.
            missedEntitiesCount = 0;
            notImportedPropertiesCount = 0;
            importedPropertiesCount = 0;

            if (!File.Exists(filename))
                return ResultInfo.FromException(null, "File " + filename + " does not exist");

            try
            {
                vim.ExportUserAttributesFile exportFile;
                using (var fs = File.OpenRead(filename))
                    exportFile = vim.ExportUserAttributesFile.Deserialize(fs);

                if (!exportFile.Ident.Equals(ExportFileIdent))
                    throw new FormatException("Unknown file ident: " + exportFile.Ident);

                if (exportFile.VersionMajor != 1 || exportFile.VersionMinor != 0)
                    throw new FormatException($"Unknown file version {exportFile.VersionMajor}.{exportFile.VersionMinor}");

                // Attributes from the file are keyed by their file id. Duplicate ids throw, and
                // the error is returned by the catch.
                Dictionary<long, UserAttrib> attribsReadedFromFile = exportFile.Attribs
                    .ToDictionary(a => a.Id, a => a.ToUserAttrib());

                var readedDataCollection = exportFile.Values;

                foreach (var values_collection in readedDataCollection)
                {
                    long itemId = values_collection.EvvirelId;

                    // A missing entity is counted once, and all of its values are skipped.
                    if (!dbConnection.EntityExists(itemId))
                    {
                        missedEntitiesCount++;
                        continue;
                    }

                    foreach (var attribValue_dto in values_collection.Values)
                    {
                        // A value that points to an attribute id not in the file throws. The
                        // import stops there and reports an error, and values imported before that
                        // point stay.
                        var attrib = attribsReadedFromFile[attribValue_dto.AttribId];
                        // The file's attribute is matched against UserProps; on a hit it takes the
                        // stored id, otherwise it is inserted. Either way, attrib then refers to a
                        // stored attribute for the value calls below.
                        List<UserAttrib> attribs_db = UserProps.getAttribs(attrib, 0);
                        if (attribs_db?.Count > 0)
                            attrib.id = attribs_db.First().id;
                        else
                            UserProps.Insert(attrib);

                        // An existing value is kept unless replaceWithImportedValue is set; a kept
                        // value adds to no counter.
                        Props5.Value currentValue = dbConnection.GetValueByEvvirelId(itemId, attrib);
                        if (currentValue != null && !replaceWithImportedValue)
                            continue;

                        var importedValue = attribValue_dto.ToValue();
                        if (dbConnection.InsertOrReplace(itemId, attrib, importedValue).IsOk)
                            importedPropertiesCount++;
                        else
                            notImportedPropertiesCount++;
                    }
                }

                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                return ResultInfo.FromException(ex, "Error occurred on file " + filename + " reading.");
            }
        }

        // props - can't be in UserProps because it uses Prj4_GetCads and Prj5_GetCadParts

        protected ResultInfo UserPropsCommitBegin(ProjectRev lastUpdateRev)
        {
            // UserProps is prepared first, then each assembly's property database, followed by
            // each of that assembly's parts. Each connection is disposed right after its
            // CommitBegin. The first failure stops everything and is returned. An OpenForCommit
            // that succeeds but gives a null connection is simply skipped.
            var ret = UserProps.CommitBeginImpl(lastUpdateRev);
            if(ret.IsOk)
            {
                var assemblies = Prj4_GetCads();
                foreach (var assembly in assemblies)
                {
                    ret = Props5.DBConnection.OpenForCommit(assembly, true, out Props5.DBConnection dbc);
                    if (ret.IsOk && dbc != null)
                    {
                        ret = dbc.CommitBegin();
                        dbc.Dispose();
                    }
                    if (!ret.IsOk) break;

                    var parts = Prj5_GetCadParts(assembly.id);
                    foreach (var part in parts)
                    {
                        ret = Props5.DBConnection.OpenForCommit(part, true, out Props5.DBConnection part_dbc);
                        if (ret.IsOk && part_dbc != null)
                        {
                            ret = part_dbc.CommitBegin();
                            part_dbc.Dispose();
                        }
                        if (!ret.IsOk) break;
                    }
                    // The inner break only leaves the part loop; this check carries the failure
                    // out of the assembly loop as well.
                    if (!ret.IsOk) break;
                }
            }
            return ret;
        }
    }
}

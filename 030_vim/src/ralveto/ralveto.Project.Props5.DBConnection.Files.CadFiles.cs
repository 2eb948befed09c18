/*
 * Binds the generic user-file handling to a Cad document. Paths come from the Cad's uuid folder
 * and from the first location of its property and user-property contents. User-property content
 * rows are looked up, deleted and inserted through the project's transactions. Reads run in
 * rolled-back transactions and changes run in committed ones. InsertUserContent first checks the
 * user file on disk, then swaps the database rows within one commit. GetRevision returns the same
 * handling for the Cad at another project revision.
 */
using SQLite;

namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                private class CadFiles : Project.Props5.DBConnection.Files {
                    /// <summary>
                    /// doc cast back to Cad; the constructor only accepts a Cad, so this is the
                    /// normal case.
                    /// </summary>
                    private Project.Cad cad {
                        get {
                            return doc as Project.Cad;
                        }
                    }

                    /// <summary>
                    /// Each Cad gets its own folder under .user, named after its uuid.
                    /// </summary>
                    protected override string SubFolder {
                        get {
                            return cad.uuid;
                        }
                    }

                    public override string PropsFullPath {
                        get {
                            // Uses the first location of the Cad's property content; null when the
                            // Cad has none.
                            Project.CadContent content = cad.property;
                            return content != null ? content.FullLocalPathByIndex(0, null) : null;
                        }
                    }

                    public override string PropsPathForLog {
                        get {
                            Project.CadContent content = cad.property;
                            return content != null ? content.LocalPathByIndex(0, null) : null;
                        }
                    }

                    public override string UserPropsFullPath {
                        get {
                            Project.CadContent content = cad.user_property;
                            return content != null ? content.FullLocalPathByIndex(0, null) : null;
                        }
                    }

                    /// <summary>
                    /// Looks up the UUID row for the user-property content in a rolled-back
                    /// transaction; the transaction result is not checked, so a failed lookup
                    /// leaves contentUUID null.
                    /// </summary>
                    public override string UserPropsUUID {
                        get {
                            Project.CadContent content = cad.user_property;
                            if (content == null) return null;
                            string contentUUID = null;
                            cad.project.try_transaction_rollback(dbc => {
                                contentUUID = dbc.Find<ralveto.db.DocumentContentUUID>(content.content_id, (string)null).uuid;
                                return amazon.lib.ResultInfo.Ok;
                            });
                            return contentUUID;
                        }
                    }

                    /// <summary>
                    /// Searches main-branch revisions for user-property content with this uuid
                    /// across all documents, not only this Cad; exist becomes true if any row
                    /// matches, and the transaction's result is returned.
                    /// </summary>
                    public override amazon.lib.ResultInfo isExistContent(string uuid, out bool exist) {
                        exist = false;
                        bool isExist = false;
                        amazon.lib.ResultInfo result = cad.project.try_transaction_rollback(dbc => {
                            System.Collections.Generic.List<ralveto.db.Responce> rows = dbc.Query<ralveto.db.Responce>("SELECT dc.id AS content_id FROM DocumentContent dc INNER JOIN DocumentContentUUID dcu ON dcu.id == dc.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE dc.type == ? AND dcu.uuid == ? AND pr.branch_type == ?", ralveto.db.DocumentContentType.user_property, uuid, ralveto.db.ProjectBranchType.main);
                            if (rows != null && rows.Count > 0) isExist = true;
                            return amazon.lib.ResultInfo.Ok;
                        });
                        exist = isExist;
                        return result;
                    }

                    /// <summary>
                    /// Deletes every user-property content listed for this Cad id; both callers run
                    /// it inside a committing transaction.
                    /// </summary>
                    private void deleteUserContent(SQLite.SQLiteConnection dbc) {
                        System.Collections.Generic.List<ralveto.db.Responce> rows = cad.project.queryDocumentContent(ralveto.db.DocumentContentType.user_property, cad.id);
                        if (rows == null) return;
                        foreach (ralveto.db.Responce row in rows) {
                            ralveto.db.DocumentContent content = new ralveto.db.DocumentContent() { id = row.content_id, loc_id = row.loc_id };
                            Project.Delete(dbc, content);
                        }
                    }

                    public override amazon.lib.ResultInfo DeleteUserContent() {
                        return cad.project.try_transaction_commit(dbc => {
                            deleteUserContent(dbc);
                            return amazon.lib.ResultInfo.Ok;
                        });
                    }

                    public override amazon.lib.ResultInfo InsertUserContent(string content_uuid, string file_name) {
                        // The new row is tied to this Cad and to the project's current revision
                        // before the file on disk is checked.
                        ralveto.db.DocumentContent content = new ralveto.db.DocumentContent() { document_id = cad.id, project_revision_id = cad.project.currentProjectRev.id, type = ralveto.db.DocumentContentType.user_property };
                        byte[] content_location = null;
                        try {
                            string fullPath = GetUserPropsFullPath(file_name);
                            // A location is recorded only for an existing, non-empty file;
                            // otherwise content_location stays null and the row is still inserted.
                            if (System.IO.File.Exists(fullPath) && new System.IO.FileInfo(fullPath).Length > 0L) {
                                vim.VimedsLocation location = vim.VimedsLocation.CreateEmpty(1);
                                // The stored file_name is the path relative to the project folder,
                                // .user/<uuid>/<file_name>.
                                location.list[0].file_name = GetUserPropsLocalPath(file_name);
                                location.list[0].cloud_flags = 1;
                                content_location = vim.VimedsLocation.SerializeToBytes(location);
                            }
                        } catch (System.Exception e) {
                            amazon.lib.Log.Write(e.ToString());
                            return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e);
                        }
                        // Old user-property rows are removed and the new one inserted in the same
                        // commit, replacing earlier ones.
                        return cad.project.try_transaction_commit(dbc => {
                            deleteUserContent(dbc);
                            Project.Insert(dbc, content, content_uuid, content_location);
                            return amazon.lib.ResultInfo.Ok;
                        });
                    }

                    /// <summary>
                    /// Builds the same handling for this Cad id at another revision and passes
                    /// icu_init along; null when that revision has no such Cad.
                    /// </summary>
                    public override Project.Props5.DBConnection.Files GetRevision(ralveto.db.ProjectRev rev) {
                        Project.Cad revisionCad = cad.project.Prj5_GetCad(cad.id, rev);
                        if (revisionCad != null) return new CadFiles(revisionCad, icu_init);
                        return null;
                    }

                    public CadFiles(Project.Cad cad, System.Action<SQLite.SQLiteConnection> icu_init) {
                        doc = cad;
                        this.icu_init = icu_init;
                    }
                }
            }
        }
    }
}

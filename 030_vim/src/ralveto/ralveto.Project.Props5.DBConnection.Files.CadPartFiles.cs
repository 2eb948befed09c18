/*
 * Binds the generic user-file handling to a CadPart. Paths come from the part's part_uuid folder
 * and from the first location of its scene_props and scene_user_props contents. User-property
 * content is managed in the DocumentPartContent tables through the project's transactions. Lookups
 * run in rolled-back transactions and changes run in committed ones. Inserting checks the file on
 * disk first, then deletes and inserts the rows in one commit. GetRevision returns the part's
 * handling at another project revision.
 */
using SQLite;

namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                private class CadPartFiles : Project.Props5.DBConnection.Files {
                    /// <summary>
                    /// doc cast back to CadPart; the constructor only takes a CadPart, so this is
                    /// the expected path.
                    /// </summary>
                    private Project.CadPart cad_part {
                        get {
                            return doc as Project.CadPart;
                        }
                    }

                    /// <summary>
                    /// Each part keeps its own folder under .user, named by part_uuid.
                    /// </summary>
                    protected override string SubFolder {
                        get {
                            return cad_part.part_uuid;
                        }
                    }

                    public override string PropsFullPath {
                        get {
                            // Uses the first location of the part's scene_props content; null when
                            // absent.
                            Project.CadPartContent content = cad_part.scene_props;
                            return content != null ? content.FullLocalPathByIndex(0, null) : null;
                        }
                    }

                    public override string PropsPathForLog {
                        get {
                            // Same content as PropsFullPath, but the path is relative to the
                            // project folder.
                            Project.CadPartContent content = cad_part.scene_props;
                            return content != null ? content.LocalPathByIndex(0, null) : null;
                        }
                    }

                    public override string UserPropsFullPath {
                        get {
                            Project.CadPartContent content = cad_part.scene_user_props;
                            return content != null ? content.FullLocalPathByIndex(0, null) : null;
                        }
                    }

                    /// <summary>
                    /// Reads the part-content UUID row in a rolled-back transaction; its result is
                    /// ignored, so a failed lookup leaves contentUUID null.
                    /// </summary>
                    public override string UserPropsUUID {
                        get {
                            Project.CadPartContent content = cad_part.scene_user_props;
                            if (content == null) return null;
                            string contentUUID = null;
                            cad_part.project.try_transaction_rollback(dbc => {
                                contentUUID = dbc.Find<ralveto.db.DocumentPartContentUUID>(content.content_id, (string)null).uuid;
                                return amazon.lib.ResultInfo.Ok;
                            });
                            return contentUUID;
                        }
                    }

                    /// <summary>
                    /// Matches user-property part content with this uuid on main-branch revisions
                    /// of any part, not only this one; exist is true when at least one row comes
                    /// back, and the transaction result is returned.
                    /// </summary>
                    public override amazon.lib.ResultInfo isExistContent(string uuid, out bool exist) {
                        exist = false;
                        bool isExist = false;
                        amazon.lib.ResultInfo result = cad_part.project.try_transaction_rollback(dbc => {
                            System.Collections.Generic.List<ralveto.db.Responce> rows = dbc.Query<ralveto.db.Responce>("SELECT dpc.id AS content_id FROM DocumentPartContent dpc INNER JOIN DocumentPartContentUUID dpcu ON dpcu.id == dpc.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id WHERE dpc.type == ? AND dpcu.uuid == ? AND pr.branch_type == ?", ralveto.db.DocumentContentType.user_property, uuid, ralveto.db.ProjectBranchType.main);
                            if (rows != null && rows.Count > 0) isExist = true;
                            return amazon.lib.ResultInfo.Ok;
                        });
                        exist = isExist;
                        return result;
                    }

                    /// <summary>
                    /// Removes every user-property part content found for part_id; both callers run
                    /// it inside a committing transaction.
                    /// </summary>
                    private void deleteUserContent(SQLite.SQLiteConnection dbc) {
                        System.Collections.Generic.List<ralveto.db.Responce> rows = cad_part.project.queryDocumentPartContent(ralveto.db.DocumentContentType.user_property, cad_part.part_id);
                        if (rows == null) return;
                        foreach (ralveto.db.Responce row in rows) {
                            ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent() { id = row.content_id, loc_id = row.loc_id };
                            Project.Delete(dbc, content);
                        }
                    }

                    public override amazon.lib.ResultInfo DeleteUserContent() {
                        return cad_part.project.try_transaction_commit(dbc => {
                            deleteUserContent(dbc);
                            return amazon.lib.ResultInfo.Ok;
                        });
                    }

                    public override amazon.lib.ResultInfo InsertUserContent(string content_uuid, string file_name) {
                        // The new row references part_id and the project's current revision and is
                        // built before the file check.
                        ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent() { document_part_id = cad_part.part_id, project_revision_id = cad_part.project.currentProjectRev.id, type = ralveto.db.DocumentContentType.user_property };
                        byte[] content_location = null;
                        try {
                            string fullPath = GetUserPropsFullPath(file_name);
                            // Only an existing, non-empty file gets a location; otherwise
                            // content_location stays null and the row is inserted without one.
                            if (System.IO.File.Exists(fullPath) && new System.IO.FileInfo(fullPath).Length > 0L) {
                                vim.CadPartLocation location = vim.CadPartLocation.CreateEmpty(null, 1);
                                // Stores the project-relative path .user/<part_uuid>/<file_name>
                                // in the single location item.
                                location.items[0].file_name = GetUserPropsLocalPath(file_name);
                                location.items[0].cloud_flags = 1;
                                content_location = vim.CadPartLocation.SerializeToBytes(location);
                            }
                        } catch (System.Exception e) {
                            amazon.lib.Log.Write(e.ToString());
                            return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e);
                        }
                        // Deletion of old user-property rows and insertion of the new one share a
                        // single commit.
                        return cad_part.project.try_transaction_commit(dbc => {
                            deleteUserContent(dbc);
                            Project.Insert(dbc, content, content_uuid, content_location);
                            return amazon.lib.ResultInfo.Ok;
                        });
                    }

                    /// <summary>
                    /// Returns handling for the same part_id at the given revision, reusing
                    /// icu_init; null when the part is missing there.
                    /// </summary>
                    public override Project.Props5.DBConnection.Files GetRevision(ralveto.db.ProjectRev rev) {
                        Project.CadPart revisionPart = cad_part.project.Prj5_GetCadPart(cad_part.part_id, rev);
                        if (revisionPart != null) return new CadPartFiles(revisionPart, icu_init);
                        return null;
                    }

                    public CadPartFiles(Project.CadPart cad_part, System.Action<SQLite.SQLiteConnection> icu_init) {
                        doc = cad_part;
                        this.icu_init = icu_init;
                    }
                }
            }
        }
    }
}

/*
 * Implements the cloud-backed project on top of ralveto.Project. It resolves files for Procore,
 * Box and Forge links, and checks or rolls back viewer-branch edits against the user's
 * permissions. It commits a viewer branch by uploading changed files and posting its rows to the
 * web API, pulls server revisions into the local SQLite database, and downloads stored files
 * through shared, hash-checked requests. A commit runs RightChangesCheck, userPropsCommitBegin, a
 * diff against the last main revision, UploadContext, paged posts and the commit request, then
 * promotes the branch to main and creates a fresh viewer branch. Updates go through updateV4 into
 * _updateV5, which inserts server rows as COMMITED_AS_OLD and promotes them only at the end, so
 * update_rollback can remove a half-finished update. All instances share the static header cache
 * guarded by getHeaderLock and the in-flight download table requestsContent.
 */
using LitJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using vim;

namespace amazon.lib {
    // ClouderProject
    internal class ClouderProject : ralveto.Project
    {
        /// <summary>
        /// Holds the self-rescheduling statistics callback once PostStatisticProject has run.
        /// Non-null means a periodic report is queued, which suppresses further Open events and
        /// gives doDispose something to remove.
        /// </summary>
        System.Action postStatisticProjectAction = null;

        /// <summary>
        /// Shared by all projects and created on first use; it supplies the few seconds of jitter
        /// added to the hourly statistics delay.
        /// </summary>
        static Random statsRandom = null;

        /// <summary>
        /// Guards the static _currentHeader and _data pair that GetHeader and ClearProjectInfoCache
        /// share across every project instance.
        /// </summary>
        static object getHeaderLock = new object();

        /// <summary>
        /// Routes the download for an external-provider link to the Procore, Box or Forge module by
        /// exact, case-sensitive match on link.Provider. It adapts their six-argument callback to
        /// the three-argument answer, dropping the project, file and version values. A null answer
        /// makes the call a no-op, and a null link or unknown provider is answered at once with
        /// INVALID_PARAMETERS and no path.
        /// </summary>
        public override void RequestContent(CDELink link, ralveto.Project.CDELink.FileDownloadSrc src, int timeout, Action<ResultInfo, string, CDEsCache.FileExt> answer,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1,
            int priority = 1,
            long max_size = -1)
        {
            if(answer == null)
                return;

            if(link == null) {
                answer.Invoke(new ResultInfo(Result.INVALID_PARAMETERS, "CDELink == null"), null, null);
                return;
            }

            // The provider modules take a vim.Marker.CDELink, so a plain link is wrapped in a new
            // one built from link.create(). A link that already has that type is passed through
            // unchanged.
            vim.Marker.CDELink markerLink = link as vim.Marker.CDELink;
            if(markerLink == null)
                markerLink = new vim.Marker.CDELink(link.create());

            if(String.Equals(link.Provider, "procore"))
                Procore.RequestLinkDownload(this, markerLink, (prj, resInfo, path, file, file_version, fileExt)=> {
                    answer(resInfo, path, fileExt);
                }, src, false, timeout, progress, numAttemps, priority, max_size);
            else
            if(String.Equals(link.Provider, "box"))
                Box.RequestLinkDownload(this, markerLink, (prj, resInfo, path, file, file_version, fileExt) => {
                    answer(resInfo, path, fileExt);
                }, src, false, timeout, progress, numAttemps, priority, max_size);
            else
            if(String.Equals(link.Provider, "forge"))
                Forge.RequestLinkDownload(this, markerLink, (prj, resInfo, path, file, file_version, fileExt) => {
                    answer(resInfo, path, fileExt);
                }, src, false, timeout, progress, numAttemps, priority, max_size);
            else {
                string msg = String.Format("Unknown provider: '{0}'", link.Provider);
                answer.Invoke(new ResultInfo(Result.INVALID_PARAMETERS, msg), null, null);
            }
        }

        /// <summary>
        /// Reads the provider metadata stored in the CDE cache database and returns the file's
        /// display name. It returns null when the link is null, the provider is unknown, no row is
        /// cached, the body is empty, or the name field is absent or not a JSON string. The code
        /// only reads, so it uses a rollback transaction and ignores that transaction's result.
        /// filename is assigned from inside the lambda.
        /// </summary>
        public override string GetCachedFilename(CDELink link)
        {
            if(link == null)
                return null;

            string filename = null;
            if(link.Provider == "procore") {
                cdesCache.try_transaction_rollback(dbc => {
                    long c_id = 0;
                    long p_id = 0;
                    // Both TryParse calls run, because & does not short-circuit. The project's
                    // Procore company and project ids take over only when neither string parses.
                    if(!long.TryParse(link.CompanyId, out c_id) & !long.TryParse(link.ProjectId, out p_id)) {
                        if(Params?.ExternalLinks?.procore != null) {
                            c_id = Params.ExternalLinks.procore.externalCompanyId;
                            p_id = Params.ExternalLinks.procore.relatedId;
                        }
                    }
                    // Procore rows are keyed by numeric company, project and file ids, so the
                    // link's file id must parse as a long here.
                    long file_id = long.Parse(link.FileId);
                    var file = dbc.Table<CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && row.project_id == p_id && row.file_id == file_id)
                        .FirstOrDefault();

                    // get from cache
                    string all = file?.body;
                    if(!string.IsNullOrEmpty(all)) {
                        JToken metaJSontoken = JToken.Parse(all);
                        // Procore and Box metadata keep the name at the top level, while Forge
                        // nests it under data.attributes.displayName.
                        var metaName = metaJSontoken?["name"];
                        if(metaName != null && metaName.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            filename = metaName.Value<string>();
                    }
                    return ResultInfo.Ok;
                });
            } else
            if(link.Provider == "box") {
                cdesCache.try_transaction_rollback(dbc => {
                    // Box rows are matched by file id alone, compared as a string, with no company
                    // or project filter.
                    var file = dbc.Table<CDEsCache.boxFileInfo>().Where(row => row.file_id == link.FileId)
                        .FirstOrDefault();

                    // get from cache
                    string all = file?.body;
                    if(!string.IsNullOrEmpty(all)) {
                        JToken metaJSontoken = JToken.Parse(all);
                        var metaName = metaJSontoken?["name"];
                        if(metaName != null && metaName.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            filename = metaName.Value<string>();
                    }
                    return ResultInfo.Ok;
                });
            } else
            if(link.Provider == "forge") {
                cdesCache.try_transaction_rollback(dbc => {
                    string project_id = link.ProjectId;
                    // A link without a project id falls back to the project's own Forge link id,
                    // so items cached for this project can still be found.
                    if(string.IsNullOrEmpty(project_id) && Params != null && Params.ExternalLinks != null && Params.ExternalLinks.forge != null)
                        project_id = Params.ExternalLinks.forge.relatedIdString;

                    var file = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == project_id && row.item_id == link.FileId)
                        .FirstOrDefault();

                    // get from cache
                    string all = file?.body;
                    if(!string.IsNullOrEmpty(all)) {
                        JToken metaJSontoken = JToken.Parse(all);
                        var metaName = metaJSontoken?["data"]?["attributes"]?["displayName"];
                        if(metaName != null && metaName.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            filename = metaName.Value<string>();
                    }
                    return ResultInfo.Ok;
                });
            }
            return filename;
        }

        /// <summary>
        /// Computes where the cached copy of a provider file would live, from the metadata row in
        /// the CDE cache, without checking that the file exists. Procore and Forge names go into a
        /// per-provider subfolder of the cache folder, and Box delegates to Box.GetCachedFilePath.
        /// It returns null for a null link, an unknown provider, or when no metadata body is
        /// cached.
        /// </summary>
        public override string GetCacheFilePath(CDELink link)
        {
            if(link == null)
                return null;

            string path = null;
            if(link.Provider == "procore") {
                var cache = this.cdesCache;
                cache.try_transaction_rollback(dbc => {
                    long c_id = 0;
                    long p_id = 0;
                    if(link.CompanyId != null)
                        long.TryParse(link.CompanyId, out c_id);
                    if(link.ProjectId != null)
                        long.TryParse(link.ProjectId, out p_id);

                    // Unlike GetCachedFilename, a company or project id that is absent or
                    // unparsable (left at 0) triggers the fallback to the project's Procore link
                    // ids, which then replace both values.
                    if(c_id == 0 || p_id == 0) {
                        if(this.Params != null && this.Params.ExternalLinks != null && this.Params.ExternalLinks.procore != null) {
                            c_id = Params.ExternalLinks.procore.externalCompanyId;
                            p_id = Params.ExternalLinks.procore.relatedId;
                        }
                    }
                    long file_id = long.Parse(link.FileId);
                    var file = dbc.Table<CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && row.project_id == p_id && row.file_id == file_id)
                        .FirstOrDefault();

                    if(file != null && !string.IsNullOrEmpty(file.body)) {
                        var meta = JsonConvert.DeserializeObject<Procore.File>(file.body);
                        // The name joins the company, project, file and latest-version ids, so
                        // each file version gets its own cache file. For company 12, project 34,
                        // file 56 and version 78, the path ends in procore/12_34_56_78.
                        string file_name = String.Format("{0}_{1}_{2}_{3}", c_id, p_id, meta.id, meta.LastVersion.id);
                        var procoreDir = Path.Combine(cache.Folder, "procore");
                        path = Path.Combine(procoreDir, file_name);
                    }
                    return ResultInfo.Ok;
                });
            } else
            if(link.Provider == "box") {
                var cache = this.cdesCache;
                cache.try_transaction_rollback(dbc => {
                    var file = dbc.Table<CDEsCache.boxFileInfo>().Where(row => row.file_id == link.FileId)
                        .FirstOrDefault();

                    if(file != null && !string.IsNullOrEmpty(file.body)) {
                        var meta = JsonConvert.DeserializeObject<Box.File>(file.body);
                        path = Box.GetCachedFilePath(cache, meta.id, meta.file_version.id);
                    }
                    return ResultInfo.Ok;
                });
            } else 
            if(link.Provider == "forge") {
                var cache = this.cdesCache;
                cache.try_transaction_rollback(dbc => {
                    string project_id = link.ProjectId;
                    if(string.IsNullOrEmpty(project_id) && Params != null && Params.ExternalLinks != null && Params.ExternalLinks.forge != null)
                        project_id = Params.ExternalLinks.forge.relatedIdString;

                    var file = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == project_id && row.item_id == link.FileId)
                        .FirstOrDefault();

                    if(file != null && !string.IsNullOrEmpty(file.body)) {
                        var meta = new Forge.AnswerItemInfo(file.body);
                        string file_name = cache.ForgeFileName(project_id, meta.item.id, meta.item.version.id, false);
                        // The variable named procoreDir holds the forge subfolder here. The file
                        // name comes from cache.ForgeFileName for the project, item and item
                        // version.
                        var procoreDir = Path.Combine(cache.Folder, "forge");
                        path = Path.Combine(procoreDir, file_name);
                    }
                    return ResultInfo.Ok;
                });
            }
            return path;
        }

        /// <summary>
        /// Decides whether the current viewer branch holds only changes the user has rights for. It
        /// checks one permission group at a time and returns false at the first change that needs a
        /// missing right, logging which right it is. It returns false at once when the current
        /// revision is not a viewer branch. commitV5 calls it before uploading anything, and
        /// Prj4_RightChangesRollback undoes the same set of changes.
        /// </summary>
        public bool RightChangesCheck()
        {
            if(currentProjectRev.branch_type != ProjectBranchType.VIEWER)
                return false;

            var cur = this.currentProjectRev;

            // Without ChangeMetadata, any of these blocks the commit: a changed title, a changed
            // home viewpoint, or a thumbnail content row in this revision.
            if(!IsEnable(Marker.OP.ChangeMetadata, true)) {

                if(ParamAsBool(ProjectParamType.title_changed)) {
                    Log.Write(String.Format("No Right '{0}', title", Marker.OP.ChangeMetadata));
                    return false;
                }

                if(ParamAsBool(ProjectParamType.home_viewpoint_changed)) {
                    Log.Write(String.Format("No Right '{0}', Home Viewpoint", Marker.OP.ChangeMetadata));
                    return false;
                }

                bool right = true;
                // The thumbnail query only reads, so it runs in a rollback transaction and reports
                // through the captured right flag. The transaction's own result is not inspected.
                var res_try = try_transaction_rollback(dbc => {
                    var list = dbc.Table<ralveto.db.Content>()
                    .Where(row => row.project_revision_id == cur.id && row.content_type == ContentType.thumb);
                    if(list != null && list.Count() > 0) {
                        right = false;
                        return ResultInfo.Ok;
                    }
                    return ResultInfo.Ok;
                });
                if(!right) {
                    Log.Write(String.Format("No Right '{0}', Project Thumb", Marker.OP.ChangeMetadata));
                    return false;
                }
            }

            // Without EditVideotracks, the commit is blocked by any track with content in this
            // revision or by any track document removed in it.
            if(!IsEnable(Marker.OP.EditVideotracks, true)) {

                var tracks = this.GetTracks();
                if(tracks != null) {
                    foreach(var track in tracks) {
                        var revsIds = track.GetContentRevisionIds();
                        // GetContentRevisionIds lists the revisions that hold content for the
                        // item. Containing cur.id means the item was added or changed on this
                        // branch.
                        if(revsIds.Contains(cur.id)) {
                            return false;
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.track);
                if(docsRemoved.Count > 0) {
                    Log.Write(String.Format("No Right '{0}'", Marker.OP.EditVideotracks));
                    return false;
                }
            }

            // Without EditViewpoints, the commit is blocked by any viewpoint touched in this
            // revision, any removed view document, or any removed view part.
            if(!IsEnable(Marker.OP.EditViewpoints, true)) {
                var viewpoints = this.GetViewPoints();
                if(viewpoints != null) {
                    foreach(var viewpoint in viewpoints) {
                        var revsIds = viewpoint.GetContentRevisionIds();
                        if(revsIds.Contains(cur.id)) {
                            Log.Write(String.Format("No Right '{0}'", Marker.OP.EditViewpoints));
                            return false;
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.view);
                if(docsRemoved.Count > 0) {
                    Log.Write(String.Format("No Right '{0}', removed", Marker.OP.EditViewpoints));
                    return false;
                }

                List<DocumentPart> docPartsRemoved = getDocumentPartsRemoved(DocumentPartType.view);
                if(docPartsRemoved.Count > 0) {
                    Log.Write(String.Format("No Right '{0}', removed", Marker.OP.EditViewpoints));
                    return false;
                }
            }

            // Without Append2d, a sheet touched in this revision is still allowed when
            // IsEnableEdit grants edit on that particular sheet. Removed sheet documents and
            // removed sheet parts are held to the same rule.
            if(!IsEnable(Marker.OP.Append2d, true)) {
                var sheets = this.GetListSheets();
                if(sheets != null) {
                    foreach(var sheet in sheets) {
                        var revsIds = sheet.GetContentRevisionIds();
                        if(revsIds.Contains(cur.id) && !IsEnableEdit(sheet)) {
                            Log.Write(String.Format("No Right '{0}' || '{1}'", Marker.OP.Append2d, Marker.OP.Edit2d));
                            return false;
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.sheet);
                foreach(var sheet in docsRemoved) {
                    if(!IsEnableEdit(sheet as Sheet)) {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", Marker.OP.Append2d, Marker.OP.Edit2d));
                        return false;
                    }
                }
                var partsRem = getDocumentPartsRemoved(DocumentPartType.sheet);
                foreach(var dp in partsRem) {
                    if(!IsEnableEdit(dp as Sheet)) {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", Marker.OP.Append2d, Marker.OP.Edit2d));
                        return false;
                    }
                }
            }

            // Without Append3d, a CAD document touched in this revision and not editable passes
            // only when the inner query sets enable. That requires the document row to be created
            // in this revision and no document part of it to be created in this revision. Every
            // other case blocks the commit.
            if(!IsEnable(Marker.OP.Append3d, true)) {
                var cads = this.Prj4_GetCads();
                if(cads != null) {
                    foreach(var cad in cads) {
                        var revsIds = cad.GetContentRevisionIds();
                        if(revsIds.Contains(cur.id) && !IsEnableEdit(cad)) {
                            bool enable = false;
                            this.try_transaction_rollback(dbc => {
                                ralveto.db.Document doc = dbc.Find<ralveto.db.Document>(cad.id);
                                if(doc.created_project_revision_id != cur.id)
                                    return ResultInfo.Ok; // linked by older dwg revision and also edited on this branch revision by another user, ignore this
                                var newparts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id && row.document_id == cad.id);
                                bool findedit = newparts != null && newparts.Count() > 0;
                                if(findedit)
                                    return ResultInfo.Ok; // found new revision of layer
                                // document created on this branch, but layers not
                                enable = true;
                                return ResultInfo.Ok;
                            });
                            if(!enable) {
                                Log.Write(String.Format("No Right '{0}' || '{1}'", Marker.OP.Append3d, Marker.OP.Edit3d));
                                return false;
                            }
                        }
                    }
                }
                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.cad);
                foreach(var cad in docsRemoved) {
                    if(!IsEnableEdit(cad as Cad)) {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", Marker.OP.Append3d, Marker.OP.Edit3d));
                        return false;
                    }
                }

            }

            // Changed attribute definitions need ManageObjectProperties. Changed values are
            // allowed with either ManageObjectProperties or AssignObjectProperties, as the next
            // block shows.
            if(!IsEnable(Marker.OP.ManageObjectProperties, true)) {
                if(this.UserProps.IsChangedAttribs) {
                    Log.Write(String.Format("No Right '{0}'", Marker.OP.ManageObjectProperties));
                    return false;
                }
            }

            if(!IsEnable(Marker.OP.ManageObjectProperties, true) && !IsEnable(Marker.OP.AssignObjectProperties, true)) {
                if(this.UserProps.IsChangedValues) {
                    Log.Write(String.Format("No Right '{0}'", Marker.OP.AssignObjectProperties));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reverts the changes on the current viewer branch that RightChangesCheck would reject, so
        /// the rest can still be committed. It walks the same permission groups in the same order.
        /// It restores the title from the cloud header and the home viewpoint from the main
        /// revision with the same number, and it deletes or unlinks what this revision added. A
        /// failed removal returns DATABASE_ERROR at once, leaving earlier groups already reverted.
        /// A non-viewer branch returns INVALID_PARAMETERS before anything changes.
        /// </summary>
        public ResultInfo Prj4_RightChangesRollback(ClouderProjectInfo header)
        {
            if(currentProjectRev.branch_type != ProjectBranchType.VIEWER)
                return new ResultInfo(Result.INVALID_PARAMETERS, null);

            ResultInfo res = ResultInfo.Ok;

            var cur = this.currentProjectRev;

            if(!IsEnable(Marker.OP.ChangeMetadata, true)) {
                if(ParamAsBool(ProjectParamType.title_changed)) {
                    // The title is restored from the header passed in by the caller, which carries
                    // the server's copy of the project info.
                    ParamSet(ProjectParamType.title, header.Name);
                    ParamSet(ProjectParamType.title_changed, false);
                }

                if(ParamAsBool(ProjectParamType.home_viewpoint_changed)) {
                    res = try_transaction_commit(dbc => {
                        // The main revision with the same number as the branch is the one the
                        // viewer was created from, so its home viewpoint is the value before the
                        // user's change. When no such revision exists, the viewpoint is left as
                        // is, but the changed flag below is still cleared.
                        var like_main = dbc.Table<ProjectRev>().Where(row => row.number == cur.number && row.branch_type == ProjectBranchType.main)
                        .FirstOrDefault();
                        if(like_main != null && !String.Equals(cur.home_viewpoint_uuid, like_main.home_viewpoint_uuid, StringComparison.InvariantCultureIgnoreCase)) {
                            HomeViewPointSet(like_main.home_viewpoint_uuid);
                            opHomeViewPointChanged(true);
                        }
                        return ResultInfo.Ok;
                    });
                    if(!res.IsOk)
                        return res;
                    ParamSet(ProjectParamType.home_viewpoint_changed, false);
                }

                // NO_CHANGES only reports that no thumbnail row existed, and the check after the
                // transaction does not treat it as a failure.
                res = try_transaction_commit(dbc => {
                    bool _changed = false;

                    var list = dbc.Table<ralveto.db.Content>()
                    .Where(row => row.project_revision_id == cur.id && row.content_type == ContentType.thumb);
                    if(list != null && list.Count() > 0) {
                        foreach(var row in list) {
                            // restoring
                            Project.Delete(dbc, row);
                        }
                        _changed = true;
                    }

                    if(!_changed)
                        return new ResultInfo(Result.NO_CHANGES);

                    return ResultInfo.Ok;
                });
                if(!res.IsOk && res.res != Result.NO_CHANGES)
                    return res;

            }

            // Touched tracks are removed whole. Viewpoints and sheets below instead keep their
            // older revisions when they have any.
            if(!IsEnable(Marker.OP.EditVideotracks, true)) {

                var tracks = this.GetTracks();
                if(tracks != null) {
                    foreach(var track in tracks) {
                        var revsIds = track.GetContentRevisionIds();
                        if(revsIds.Contains(cur.id)) {
                            if(!track.Remove())
                                return new ResultInfo(Result.DATABASE_ERROR);
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.track);
                foreach(var doc in docsRemoved) {
                    if(!doc.RemoveViewerRevision())
                        return new ResultInfo(Result.DATABASE_ERROR);
                }

            }

            if(!IsEnable(Marker.OP.EditViewpoints, true)) {
                var viewpoints = this.GetViewPoints();
                if(viewpoints != null) {
                    foreach(var viewpoint in viewpoints) {
                        var revsIds = viewpoint.GetContentRevisionIds();
                        if(revsIds.Contains(cur.id)) {
                            // A viewpoint with content in other revisions existed before this
                            // branch, so only this revision's copy is dropped. One whose only
                            // content is in this revision was created here and is removed
                            // entirely.
                            if(revsIds.Exists(id => id != cur.id)) {
                                if(!viewpoint.RemoveViewerRevision())
                                    return new ResultInfo(Result.DATABASE_ERROR);
                                continue;
                            } else {
                                if(!viewpoint.Remove())
                                    return new ResultInfo(Result.DATABASE_ERROR);
                            }
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.view);
                foreach(var doc in docsRemoved) {
                    if(!doc.RemoveViewerRevision())
                        return new ResultInfo(Result.DATABASE_ERROR);
                }

                List<DocumentPart> docPartsRemoved = getDocumentPartsRemoved(DocumentPartType.view);
                foreach(var dp in docPartsRemoved) {
                    if(!dp.RemoveViewerRevision())
                        return new ResultInfo(Result.DATABASE_ERROR);
                }
            }

            if(!IsEnable(Marker.OP.Append2d, true)) {
                var sheets = this.GetListSheets();
                if(sheets != null) {
                    foreach(var sheet in sheets) {
                        // Sheets the user may edit are left untouched. Only sheets without edit
                        // right get the same keep-older-or-remove treatment as viewpoints.
                        if(!IsEnableEdit(sheet)) {
                            var revsIds = sheet.GetContentRevisionIds();
                            if(revsIds.Contains(cur.id)) {
                                if(revsIds.Exists(id => id != cur.id)) {
                                    if(!sheet.RemoveViewerRevision())
                                        return new ResultInfo(Result.DATABASE_ERROR);
                                    continue;
                                } else {
                                    if(!sheet.Remove())
                                        return new ResultInfo(Result.DATABASE_ERROR);
                                }
                            }
                        }
                    }
                }

                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.sheet);
                foreach(var doc in docsRemoved) {
                    if(!IsEnableEdit(doc as Sheet))
                        if(!doc.RemoveViewerRevision())
                            return new ResultInfo(Result.DATABASE_ERROR);
                }
                var partsRemoved = getDocumentPartsRemoved(DocumentPartType.sheet);
                foreach(var dp in partsRemoved) {
                    if(!IsEnableEdit(dp as Sheet))
                        if(!dp.RemoveViewerRevision())
                            return new ResultInfo(Result.DATABASE_ERROR);
                }
            }

            // Set to true only when Append3d is allowed. Otherwise it becomes true if any CAD
            // document or removed CAD turns out to be editable, and the scene cleanup below runs
            // only while it stays false.
            bool changesRollbacked = true;

            if(!IsEnable(Marker.OP.Append3d, true)) {
                changesRollbacked = false;
                var cads = this.Prj4_GetCads();
                if(cads != null) {
                    foreach(var cad in cads) {
                        if(!IsEnableEdit(cad)) {
                            var revsIds = cad.GetContentRevisionIds();
                            if(revsIds.Contains(cur.id)) {
                                // clean turns false when the CAD document was created in this
                                // revision. Such a document keeps its row and skips the removal
                                // below, after its layers are restored.
                                bool clean = true;
                                res = try_transaction_commit(dbc => {
                                    ralveto.db.Document doc = dbc.Find<ralveto.db.Document>(cad.id);
                                    if(doc.created_project_revision_id == cur.id)
                                        clean = false;
                                    // restore layers
                                    var responses = queryDocumentPartsRevision(DocumentPartType.cad_part, currentProjectRev);
                                    if(responses != null && responses.Count > 0) {
                                        var delDocPartRevs = new HashSet<int>();
                                        foreach(var layer in responses) {
                                            if(layer.created_project_revision_id == currentProjectRev.id) {
                                                if(!delDocPartRevs.Contains(layer.part_id))
                                                    delDocPartRevs.Add(layer.part_id);
                                            }
                                            // restoring
                                            Project.Delete(dbc, dbc.Find<DocumentPartContent>(layer.content_id));
                                        }
                                        foreach(var lrev in delDocPartRevs)
                                            dbc.Delete<ralveto.db.DocumentPart>(lrev);
                                        return ResultInfo.Ok;
                                    }
                                    return new ResultInfo(Result.CANCEL);
                                });
                                if(!res.IsOk && res.res != Result.CANCEL)
                                    return res;
                                // A document created on this branch stops here. An older document
                                // falls through to the same keep-older-or-remove choice used for
                                // viewpoints and sheets.
                                if(!clean)
                                    continue;

                                if(revsIds.Exists(id => id != cur.id)) {
                                    if(!cad.RemoveViewerRevision())
                                        return new ResultInfo(Result.DATABASE_ERROR); // restore content
                                    continue;
                                } else {
                                    if(!cad.Remove()) // restore content
                                        return new ResultInfo(Result.DATABASE_ERROR);
                                }
                            }

                        } else {
                            changesRollbacked = true;
                        }
                    }
                }
                List<Document> docsRemoved = getDocumentsRemoved(DocumentType.cad);
                foreach(var doc in docsRemoved) {
                    if(!IsEnableEdit(doc as Cad)) {
                        if(!doc.RemoveViewerRevision()) // restore content
                            return new ResultInfo(Result.DATABASE_ERROR);
                        continue;
                    }
                    changesRollbacked = true;
                }
            }

            // When no CAD was editable, every non-thumbnail content row of this revision is
            // deleted. A viewer scene change is signalled only if at least one row was actually
            // removed.
            if(!changesRollbacked) {
                bool removed = false;
                res = try_transaction_commit(dbc => {
                    var list = dbc.Table<ralveto.db.Content>()
                    .Where(row => row.project_revision_id == cur.id);
                    if(list != null && list.Count() > 0) {
                        foreach(var row in list) {
                            if(row.content_type != ContentType.thumb) {
                                // restoring
                                Project.Delete(dbc, row);
                                removed = true;
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
                if(!res.IsOk)
                    return res;
                if(removed)
                    opViewerSceneChanged(false, true); // restored scene with content
            }

            if(!IsEnable(Marker.OP.ManageObjectProperties, true)) {
                if(UserProps.IsChangedAttribs)
                    UserProps.ResetAttribs();
            }

            if(!IsEnable(Marker.OP.ManageObjectProperties, true) && !IsEnable(Marker.OP.AssignObjectProperties, true)) {
                if(UserProps.IsChangedValues)
                    UserProps.ResetValues();
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Caps the combined compressed size of uploads in flight at 100 MiB, that is 104 857 600
        /// bytes. TryStartNextUpload compares the running total of cloud_size values against it.
        /// </summary>
        const long maxUploadQueueSize = (100 * 1024 * 1024);

        /// <summary>
        /// Uploads the files of one commit. It builds one Item per distinct cloud path, hashes and
        /// compresses them on the calling thread, and runs the uploads asynchronously through the
        /// project's storage client, limited by task count and queued bytes. All Items use this
        /// object as their lock and report failures into commonResult, which keeps the first error
        /// and then cancels everything. After the uploads end, CommitUploaded records the results
        /// in the project database in one transaction.
        /// </summary>
        class UploadContext
        {
            public ClouderProject project;
            public ProjectRev branch;

            /// <summary>
            /// maxUploadTasks starts from the global config but is halved after each retried
            /// failure, down to minUploadTasks, so a struggling connection runs fewer uploads in
            /// parallel.
            /// </summary>
            int minUploadTasks = 1;
            int maxUploadTasks = ralveto.Utils.GlobalConfig.GetMaxUploadTasks();
            int maxUploadAttemps = ralveto.Utils.GlobalConfig.GetNumUploadAttemps();

            /// <summary>
            /// all_content lists the content objects whose path slots TryDo examines. progress may
            /// be null and is then created in TryDo.
            /// </summary>
            List<ralveto.Project.IContent> all_content;
            ClouderProgressArgs progress;

            ResultInfo _commonResult = ResultInfo.Ok;
            /// <summary>
            /// The setter keeps only the first failure: success values, and errors arriving after
            /// an error, are ignored. Storing that first error logs it, raises the global
            /// ClouderProgressArgs.Canceled flag, and sets cancelEvent so retry pauses wake at
            /// once.
            /// </summary>
            public ResultInfo commonResult {
                get { lock(this) return _commonResult; }
                set {
                    lock(this)
                        if(_commonResult.IsOk && !value.IsOk) {
                            Log.Write("Upload result: {0}", value);
                            if(value.ex != null)
                               Log.Write("Upload error stack: {0}", value.ex.ToString());
                            _commonResult = value;
                            // interrupt all downloads
                            if(!ClouderProgressArgs.Canceled)
                                ClouderProgressArgs.Canceled = true;
                            cancelEvent.Set();
                        }
                }
            }
            /// <summary>
            /// Set only by the commonResult setter, so after the first error every retry pause
            /// returns immediately.
            /// </summary>
            ManualResetEvent cancelEvent = new ManualResetEvent(false);

            public UploadContext(ClouderProject project, ProjectRev branch, List<ralveto.Project.IContent> all_content, ClouderProgressArgs progress)
            {
                this.project = project;
                this.branch = branch;
                this.all_content = all_content;
                this.progress = progress;
            }

            /// <summary>
            /// Tracks one unique cloud file through the upload. Init decides whether the file is
            /// already in the cloud, needs compression, or can upload as is. Compress writes the
            /// temp upload file, and StartUpload and TryUpload send it with retries. Commit writes
            /// the final location back to the content and to every duplicate path.
            /// </summary>
            class Item
            {
                // available by read: progress, contentPath, equalsPaths

                public enum State
                {
                    Init = 0,
                    ReadyForCompress,
                    ReadyForUpload,
                    Uploading,
                    Uploaded,
                    /// <summary>
                    /// ErrorUploaded ends the item after a failed or cancelled upload. OldUploaded
                    /// marks a file whose cloud path is already recorded in CloudContent, so it is
                    /// committed without being sent.
                    /// </summary>
                    ErrorUploaded,
                    OldUploaded,
                }
                /// <summary>
                /// Upload callbacks change state on other threads, so every read that drives
                /// scheduling or waiting takes the context lock.
                /// </summary>
                public State state;
                /// <summary>
                /// Captures one path slot of a content item: its location record, the local file,
                /// the file actually sent, and the cloud key.
                /// </summary>
                public struct ContentPath
                {
                    public ralveto.Project.IContent content;
                    public int index;
                    public vim.ItemLocation loc;
                    public string LocalPath;
                    public string UploadPath;
                    public string CloudPath;
                    public ContentPath(ralveto.Project.IContent content, int index, ProjectRev branch)
                    {
                        this.content = content;
                        this.index = index;
                        this.loc = content.GetLocation(index);
                        LocalPath = content.FullLocalPathByIndex(index, branch.branch_folder);
                        // Compressed files are sent from a sibling temp file with a _tmp_ suffix.
                        // Uncompressed ones are sent straight from the local file, so no temp file
                        // exists for them.
                        UploadPath = (this.loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) != 0 ? LocalPath + "_tmp_" : LocalPath;
                        CloudPath = content.CloudPathByIndex(index);
                    }
                }
                public ContentPath contentPath;
                public ClouderProgressArgs progress;

                List<ContentPath> equalsPaths;

                /// <summary>
                /// Marks the file as present in the cloud and stores its location through
                /// UpdateLocation. It then copies the file name, flags, sizes and hashes to every
                /// duplicate path, so all of them point at the one uploaded object. With
                /// commitFinger set, it inserts a CloudContent record keyed by the lower-cased
                /// cloud path if none exists, which lets later commits find the file as
                /// OldUploaded. It returns DATABASE_ERROR on the first failed update.
                /// </summary>
                public ResultInfo Commit(SQLiteConnection dbc, bool commitFinger)
                {
                    if(commitFinger) {
                        // finger
                        string cloud_path = contentPath.CloudPath;
                        string cloud_path_lower = cloud_path.ToLowerInvariant();
                        // Lower-casing first makes the fingerprint ignore case, so cloud paths
                        // that differ only in letter case share one CloudContent record. Init and
                        // registerCloudContent compute the key the same way.
                        long cloud_fingerprint = (long)Hash.Long(cloud_path_lower);
                        var cloudc = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
                        // same item not found: create record
                        if(cloudc == null) {
                            var cloud_loc = new ItemLocation()
                            {
                                file_name = cloud_path,
                                cloud_flags = contentPath.loc.cloud_flags |= (int)ItemLocation.Flags.CLOUD_EXIST,
                                cloud_hash = contentPath.loc.cloud_hash,
                                cloud_size = contentPath.loc.cloud_size,
                                hash = contentPath.loc.hash,
                                size = contentPath.loc.size
                            };
                            cloudc = new CloudContent() {
                                hash = cloud_fingerprint,
                                location = ItemLocation.SerializeToBytes(cloud_loc)
                            };
                            dbc.Insert(cloudc);
                        }
                    }

                    contentPath.loc.cloud_flags |= (int)ItemLocation.Flags.CLOUD_EXIST;
                    if(!contentPath.content.UpdateLocation(contentPath.index, contentPath.loc))
                        return new ResultInfo(Result.DATABASE_ERROR);

                    if(equalsPaths != null) {
                        foreach(var equalContentPath in equalsPaths) {
                            // loc is a reference, so these assignments change the duplicate slot's
                            // location object even though the loop variable is a struct copy.
                            // UpdateLocation then stores it.
                            equalContentPath.loc.file_name = contentPath.loc.file_name;
                            equalContentPath.loc.cloud_flags = contentPath.loc.cloud_flags;
                            equalContentPath.loc.cloud_size = contentPath.loc.cloud_size;
                            equalContentPath.loc.cloud_hash = contentPath.loc.cloud_hash;
                            equalContentPath.loc.size = contentPath.loc.size;
                            equalContentPath.loc.hash = contentPath.loc.hash;

                            if(!equalContentPath.content.UpdateLocation(equalContentPath.index, equalContentPath.loc))
                                return new ResultInfo(Result.DATABASE_ERROR);
                        }
                    }

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Starts one asynchronous upload of UploadPath to CloudPath and handles the
                /// outcome in the callback under the context lock. A completed transfer sets
                /// Uploaded or ErrorUploaded, signals endUploadEvent and, if no error is recorded,
                /// lets the scheduler start more uploads. An exception is retried while attempts
                /// remain, with an exponential pause and a reduced task limit. A cancel or the last
                /// failed attempt ends the item with an error.
                /// </summary>
                void TryUpload()
                {
                    sw = Stopwatch.StartNew();
                    context.project.client.BeginUploadFile(contentPath.CloudPath, contentPath.UploadPath,
                        new AsyncCallback((IAsyncResult ar) => {
                        try {
                            var res = context.project.client.EndUploadFile(ar);
                            Log.Write("EndUploadItem [{3}] : '{0}', {2}, time={1}", context.project.toRelPath(contentPath.LocalPath), ralveto.Utils.MillisecToString(sw.ElapsedMilliseconds), Log.appendSizeString(null, contentPath.loc.cloud_size), res);
                            lock(context) {
                                if(res == Result.OK) {
                                    state = State.Uploaded;
                                } else {
                                    state = State.ErrorUploaded;
                                    context.commonResult = new ResultInfo(res);
                                }
                                // WaitAllUpload blocks on this event for items in the Uploading
                                // state, so every path that ends an upload sets it.
                                endUploadEvent.Set();
                                if(context.commonResult.IsOk)
                                    context.TryStartNextUpload();
                            }
                        } catch(Exception ex) {
                            int numtry;
                            lock(context) {
                                // attempCount counts failures of this item. With maxUploadAttemps
                                // 3, the first three failures retry and the fourth ends the item,
                                // because the post-increment compares the old count.
                                numtry = attempCount++ < context.maxUploadAttemps ? 1 : 0;
                                if(ex is RevisionControl.UserCancelException || ClouderProgressArgs.Canceled) {
                                    numtry = 0;
                                    Log.Write("CANCELING uploading item '{0}'", context.project.toRelPath(contentPath.LocalPath));
                                    state = State.ErrorUploaded;
                                    context.commonResult = new ResultInfo(Result.CANCEL);
                                    endUploadEvent.Set();
                                } else if(numtry != 0) {
                                    Log.Write("WARN attemp {2}/{3} uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath), attempCount, context.maxUploadAttemps);

                                    // Each retried failure halves the parallel upload limit, but
                                    // never below minUploadTasks: 8 becomes 4, then 2, then 1.
                                    if(context.maxUploadTasks > context.minUploadTasks) {
                                        var _uploadTasks = context.maxUploadTasks / 2;
                                        if(_uploadTasks < context.minUploadTasks)
                                            _uploadTasks = context.minUploadTasks;
                                        context.maxUploadTasks = _uploadTasks;
                                    }
                                } else {
                                    Log.Write("ERROR uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath));
                                    state = State.ErrorUploaded;
                                    context.commonResult = new ResultInfo(Result.UNSUCCESSFUL, ex.Message, ex);
                                    endUploadEvent.Set();
                                }
                            }
                            if(numtry != 0) {
                                try {
                                    // Incrementing by minus the current value resets this item's
                                    // progress to zero, since the retry sends the file again from
                                    // the start. A throwing progress object is ignored here.
                                    progress.Increment(-progress.Value);
                                } catch { }
                                Log.Write("Upload item '{0}', decrement progress to '{1}'", progress.Message, progress.Value);
                                // The pause doubles with each failure: 2 seconds after the first,
                                // 4 after the second, 8 after the third. Waiting on cancelEvent
                                // instead of sleeping lets an error elsewhere cut the pause short.
                                int sleepsec = 1 << attempCount;
                                Log.Write("Upload item '{0}',sleeping {1} sec...", progress.Message, sleepsec);
                                context.cancelEvent.WaitOne(sleepsec * 1000);
                                // The retry is issued only if no other item has failed meanwhile.
                                // Otherwise this item ends as ErrorUploaded and releases its
                                // waiters.
                                lock(context) {
                                    if(context.commonResult.IsOk) {
                                        TryUpload();
                                    } else {
                                        state = State.ErrorUploaded;
                                        endUploadEvent.Set();
                                    }
                                }
                            }

                        }
                    }), this, this.progress);
                }

                // State.ReadyForUpload
                public void StartUpload()
                {
                    // The event is created before the state turns to Uploading. WaitAllUpload
                    // reads both under the same lock and waits on the event only once it sees
                    // Uploading.
                    this.endUploadEvent = new ManualResetEvent(false);
                    state = State.Uploading;
                    TryUpload();

                }

                /// <summary>
                /// Writes the upload temp file in the format selected by the compression bits of
                /// cloud_flags: Deflate through SharpZipLib or LZMA2 through ralveto.LZMA. It then
                /// records the hash and size of the result as cloud_hash and cloud_size and moves
                /// the item to ReadyForUpload. The shared buffer is used both for copying and for
                /// hashing, so calls must not overlap; TryDo runs them one after another. An
                /// exception becomes IO_ERROR and an unknown method becomes UNSUCCESSFUL, and both
                /// leave the state unchanged.
                /// </summary>
                public ResultInfo Compress(int counter, byte[] buff)
                {
                    using(new ralveto.Utils.LogStopwatch(String.Format("doCompess: {1} '{0}'", context.project.toRelPath(contentPath.LocalPath), Log.appendSizeString(null, contentPath.loc.size)), () => {
                        Log.Write("{0} -> {1} [{2}], numCompressTasks {3}", Log.appendSizeString(null, contentPath.loc.size), Log.appendSizeString(null, contentPath.loc.cloud_size), (ItemLocation.Flags)(contentPath.loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK), counter);
                    })) {
                        // compress to temp upload file, calculate uploadFileHash
                        var comp_flag = (ItemLocation.Flags)(contentPath.loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK);
                        try {
                            if(comp_flag == ItemLocation.Flags.NONE) {
                                ralveto.Utils.TryIO(() => {
                                    using (FileStream uploadStream = new FileStream(contentPath.UploadPath, FileMode.Create, FileAccess.Write)) {
                                        using (FileStream sourceStream = new FileStream(contentPath.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                                            bool readed = true;
                                            while(readed) {
                                                int blockSize = sourceStream.Read(buff, 0, buff.Length);
                                                if(blockSize > 0)
                                                    uploadStream.Write(buff, 0, blockSize);
                                                else
                                                    readed = false;
                                            }
                                        }
                                    }
                                }, "FileStream()");
                            } else if(comp_flag == ItemLocation.Flags.DEFLATE) {
                                ralveto.Utils.TryIO(() => {
                                    using (ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream uploadStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(new FileStream(contentPath.UploadPath, FileMode.Create, FileAccess.Write))) {
                                        using (FileStream sourceStream = new FileStream(contentPath.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                                            bool readed = true;
                                            while(readed) {
                                                int blockSize = sourceStream.Read(buff, 0, buff.Length);
                                                if(blockSize > 0)
                                                    uploadStream.Write(buff, 0, blockSize);
                                                else
                                                    readed = false;
                                            }
                                        }
                                    }
                                }, "FileStream().DEFLATE");
                            } else if(comp_flag == ItemLocation.Flags.LZMA2) {
                                ResultInfo lzma_res = ralveto.LZMA.Lzma2Compress(contentPath.LocalPath, contentPath.UploadPath);
                                if(!lzma_res.IsOk)
                                    return lzma_res;
                            } else {
                                Log.Write("doCompess unknown compress method : '{0}'", (int)comp_flag);
                                return new ResultInfo(Result.UNSUCCESSFUL, "unknown compress method");
                            }

                            contentPath.loc.cloud_hash = Hash.file(contentPath.UploadPath, -1, buff, true);
                            contentPath.loc.cloud_size = new FileInfo(contentPath.UploadPath).Length;
                            // Compression savings are removed from the progress total. A 10 MB
                            // file that compresses to 4 MB lowers the total by 6 MB.
                            ScoreCounter.DecrementTotal(contentPath.loc.size - contentPath.loc.cloud_size);
                        } catch(Exception ex) {
                            Log.Write(ex.ToString());
                            return new ResultInfo(Result.IO_ERROR, ex.Message, ex);
                        }
                        state = State.ReadyForUpload;
                        return ResultInfo.Ok;
                    }
                }

                /// <summary>
                /// Classifies the item before any upload. If CloudContent already holds the
                /// lower-cased cloud path, the stored flags, sizes and hashes are copied into the
                /// location and the state becomes OldUploaded. Otherwise the local file is hashed
                /// and measured. Files with compression bits go to ReadyForCompress with cloud size
                /// and hash cleared; the rest go to ReadyForUpload with cloud size and hash equal
                /// to the local ones. Database and IO failures are returned and stop TryDo.
                /// </summary>
                public ResultInfo Init(byte[] buff)
                {
                    string cloud_path = contentPath.CloudPath;
                    string cloud_path_lower = cloud_path.ToLowerInvariant();
                    long cloud_fingerprint = (long)Hash.Long(cloud_path_lower);
                    bool exist = false;
                    ResultInfo resInfo = context.project.try_transaction_rollback(dbc => {
                        var cloudc = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
                        exist = cloudc != null;
                        if(exist) {
                            // cloud found  : update local component
                            ItemLocation cloud_loc = ItemLocation.Deserialize(cloudc.location);
                            contentPath.loc.cloud_flags = cloud_loc.cloud_flags;
                            contentPath.loc.cloud_hash = cloud_loc.cloud_hash;
                            contentPath.loc.cloud_size = cloud_loc.cloud_size;
                            contentPath.loc.hash = cloud_loc.hash;
                            contentPath.loc.size = cloud_loc.size;
                            state = State.OldUploaded;
                        }
                        return ResultInfo.Ok;
                    });
                    if(!resInfo.IsSucceeded) {
                        Log.Write("CommitV4 Init error: " + resInfo.ToString());
                        return resInfo;
                    }

                    if(!exist) {
                        // without compressing: determine size/hash local content
                        var componentLoc = contentPath.loc;
                        try {
                            string localIOFilePath = contentPath.LocalPath;
                            ulong uploadFileHash = Hash.file(localIOFilePath, -1, buff, true);
                            long localUploadFileSize = new FileInfo(localIOFilePath).Length;
                            componentLoc.size = localUploadFileSize;
                            componentLoc.hash = uploadFileHash;
                            componentLoc.cloud_size = 0;
                            componentLoc.cloud_hash = 0;
                        } catch(Exception ex) {
                            Log.Write(ex.ToString());
                            return new ResultInfo(Result.IO_ERROR, ex.Message, ex);
                        }

                        if((componentLoc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) != 0) {
                            state = State.ReadyForCompress;
                        } else {
                            componentLoc.cloud_size = componentLoc.size;
                            componentLoc.cloud_hash = componentLoc.hash;
                            state = State.ReadyForUpload;
                        }
                    }
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Adds another content slot with the same cloud path. Commit later gives it this
                /// item's location, so one upload serves all of them.
                /// </summary>
                public void AddEquals(ContentPath c)
                {
                    if(equalsPaths == null)
                        equalsPaths = new List<ContentPath>();
                    equalsPaths.Add(c);
                }

                UploadContext context;

                Stopwatch sw;
                /// <summary>
                /// Persists across the retries of this item and drives both the attempt limit and
                /// the backoff length.
                /// </summary>
                int attempCount = 0;

                /// <summary>
                /// Created in StartUpload and null until then, which is why WaitAllUpload waits on
                /// it only in the Uploading state.
                /// </summary>
                public ManualResetEvent endUploadEvent;
                public Item(UploadContext context, ContentPath contentPath)
                {
                    this.context = context;
                    this.contentPath = contentPath;
                }
            }//Item

            List<Item> items;

            /// <summary>
            /// In one transaction, commits every Uploaded item with a new CloudContent record and
            /// every OldUploaded item without one. It also deletes the compressed temp files of
            /// items that got as far as compression, whether or not their upload succeeded. The
            /// first commit error returns from the transaction delegate. The result goes through
            /// the commonResult setter, so it is kept only if no earlier error is stored.
            /// </summary>
            void CommitUploaded() 
            {
                var res = project.try_transaction_commit(dbc => {
                    ResultInfo res0 = ResultInfo.Ok;
                    foreach(var i in items) {
                        if(i.state == Item.State.Uploaded) {
                            res0 = i.Commit(dbc, true);
                        } else if (i.state == Item.State.OldUploaded) {
                            res0 = i.Commit(dbc, false);
                        } 

                        // ReadyForUpload is included because an item can be compressed and then
                        // never started once an error stops scheduling. The compression check
                        // matters because an uncompressed item's UploadPath is the local file
                        // itself.
                        if(i.state == Item.State.Uploaded || i.state == Item.State.ErrorUploaded || i.state == Item.State.ReadyForUpload) {
                            // delete temp file
                            if((i.contentPath.loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) != 0) {
                                try {
                                    File.Delete(i.contentPath.UploadPath);
                                } catch { }
                            }
                        }
                        if(!res0.IsOk)
                            return res0;
                    }
                    return ResultInfo.Ok;
                });
                commonResult = res;
            }

            /// <summary>
            /// Walks the items in order and blocks until each one leaves the upload pipeline.
            /// Uploading items are awaited on their endUploadEvent. ReadyForUpload items are polled
            /// every 100 ms until the scheduler starts them, and are abandoned once an error is
            /// recorded. Items in any other state pass immediately. State and event are read
            /// together under the lock, so an item cannot switch to Uploading between the two
            /// reads.
            /// </summary>
            void WaitAllUpload()
            {
                using(new ralveto.Utils.LogStopwatch("Wait for uploads finished", null, false, false)) {
                    int i = 0;
                    foreach(var item in items) {
                        // wait
                        bool wait = true;
                        bool warned = false;
                        while(wait) {
                            Item.State state;
                            ManualResetEvent evt;
                            bool isok = false;
                            lock(this) {
                                state = item.state;
                                evt = item.endUploadEvent;
                                // isok is true when an error is recorded, which is the signal to
                                // stop waiting for items that were never started.
                                isok = !commonResult.IsOk;
                            }
                            switch(state) {
                                case Item.State.ReadyForUpload:
                                    if(isok) // if fail : exit all copy tasks
                                        wait = false;
                                    else {
                                        if(!warned) {
                                            warned = true;
                                            Log.Write("{0}/{1} '[{2}]' wait uploading", i, items.Count, project.toRelPath(item.contentPath.LocalPath));
                                        }
                                        Thread.Sleep(100);
                                    }
                                    break;
                                case Item.State.Uploading:
                                    Log.Write("{0}/{1} '[{2}]' uploading", i, items.Count, project.toRelPath(item.contentPath.LocalPath));
                                    evt.WaitOne();
                                    wait = false;
                                    break;
                                default:
                                    wait = false;
                                    break;
                            }
                        }
                        i++;
                    }
                }
            }//WaitAllUpload()

            /// <summary>
            /// Fills the upload pipeline under the context lock. It counts uploads in flight and
            /// their compressed bytes, then repeatedly starts the largest ReadyForUpload item that
            /// still fits under maxUploadQueueSize, until the byte cap or maxUploadTasks is
            /// reached. It runs after each compression and from each successful upload callback,
            /// and does nothing once an error is recorded.
            /// </summary>
            void TryStartNextUpload()
            {
                lock(this) {
                    var resInfo = commonResult;
                    if(!resInfo.IsOk)
                        return;

                    int numcomp = 0;
                    int numup = 0;
                    long curQueueSz = 0;
                    foreach(var item in items) {
                        if(item.state == Item.State.Uploading) {
                            numup++;
                            curQueueSz += item.contentPath.loc.cloud_size;
                        } else if(item.state == Item.State.ReadyForUpload || item.state == Item.State.ReadyForCompress) {
                            numcomp++;
                        }
                    }
                    // Example: with 70 MiB in flight and ready items of 40 MiB and 20 MiB,
                    // sizeLimit is 30 MiB, so the 20 MiB item starts. The next pass has 10 MiB
                    // left, nothing fits, and the loop stops until an upload ends.
                    while(curQueueSz < maxUploadQueueSize && numup < maxUploadTasks) {
                        Item startItem = null;
                        Item biggestItem = null;
                        long sizeLimit = maxUploadQueueSize - curQueueSz;
                        foreach(var item in items) {
                            if(item.state == Item.State.ReadyForUpload) {
                                if(item.contentPath.loc.cloud_size <= sizeLimit) {
                                    if(startItem == null) 
                                        startItem = item;
                                    else if(item.contentPath.loc.cloud_size > startItem.contentPath.loc.cloud_size)
                                        startItem = item;
                                }
                                if(biggestItem == null)
                                    biggestItem = item;
                                else if(item.contentPath.loc.cloud_size > biggestItem.contentPath.loc.cloud_size)
                                    biggestItem = item;
                            }
                        }
                        if(biggestItem == null)
                            break;

                        // When nothing is uploading, the largest ready item starts even if it
                        // alone exceeds the cap. This way a file bigger than the whole queue can
                        // still be chosen.
                        if(numup == 0)
                            startItem = biggestItem;
                        else if(startItem == null)
                            break;

                        startItem.StartUpload();
                        numup++;
                        numcomp--;
                        curQueueSz += startItem.contentPath.loc.cloud_size;
                        Log.Write("added to upload queue '{0}' (curQueueSz={1}, tasks={2}/{3})", project.toRelPath(startItem.contentPath.LocalPath), Log.appendSizeString(null, curQueueSz), numup, maxUploadTasks);
                    }
                }
            }

            /// <summary>
            /// Runs the whole upload. It collects the path slots that exist locally, are neither
            /// empty nor external links, and lack CLOUD_EXIST, merging slots with the same cloud
            /// path into one Item. It classifies each item with Init, splits the progress by size,
            /// then compresses items one by one while uploads run in the background. It returns OK
            /// with nothing done when there is no content or nothing to send. On a compression
            /// error it still waits for running uploads and commits what finished.
            /// </summary>
            ResultInfo TryDo()
            {
                if(this.all_content.Count == 0)
                    return ResultInfo.Ok;

                this.items = new List<Item>();

                // make set , reset need updates items
                var mapItems = new Dictionary<string, Item>();
                foreach(var content in this.all_content) {
                    // Here index holds the number of path slots and i walks them.
                    for(int index = content.Pathes(), i = 0; i < index; i++) {
                        var loc = content.GetLocation(i);
                        if(loc == null)
                            continue;
                        if(!content.IsEmpty(i) && !content.IsCDELinkByIndex(i)) {
                            if(!content.IsLocalExistByIndex(i, this.branch.branch_folder))
                                continue;

                            if((loc.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) == 0) {

                                var up = new Item.ContentPath(content, i, this.branch);
                                var key = up.CloudPath;

                                // The first slot seen for a cloud path owns the Item. Later slots
                                // with the same path become duplicates that are only updated in
                                // Commit.
                                if(mapItems.TryGetValue(key, out Item toAdd)) {
                                    toAdd.AddEquals(up);
                                } else {
                                    toAdd = new Item(this, up);
                                    this.items.Add(toAdd);
                                    mapItems.Add(key, toAdd);
                                }
                            }
                        }
                    }
                }

                if(this.items.Count == 0)
                    return ResultInfo.Ok;

                if(this.progress == null)
                    this.progress = new ClouderProgressArgs("uploadContents");

                int itemsToCompress = 0;
                int itemsToUpload = 0;
                long sumItemsSize = 0;
                // One 16 KiB buffer serves hashing and compression for every item; both run on
                // this thread, one item at a time.
                var buff = new byte[16384];
                foreach(var item in this.items) {
                    // Assigning through commonResult means an Init failure is logged, cancels the
                    // run and is returned. Successful results leave the stored value unchanged.
                    commonResult = item.Init(buff);
                    if(!commonResult.IsOk)
                        return commonResult;
                    
                    if(item.state == Item.State.ReadyForCompress || item.state == Item.State.ReadyForUpload) {
                        if(item.state == Item.State.ReadyForCompress)
                            itemsToCompress++;
                        itemsToUpload++;
                        sumItemsSize += item.contentPath.loc.size;
                    }
                }
                
                if(itemsToUpload > 0) {
                    Log.Write("{0} items to compress, {1} items to upload, sz<{2}", itemsToCompress, itemsToUpload, Log.appendSizeString(null, sumItemsSize));
                    //calculate compress progress task sum uploadSize in percents
                    if(ScoreCounter.InitIfNotExist(sumItemsSize, SyncOperation.Commit))
                        ScoreCounter.AddTotal(sumItemsSize);
                    foreach(var item in this.items) {
                        if(item.state == Item.State.ReadyForCompress || item.state == Item.State.ReadyForUpload) {
                            // Each item's share of the progress is its local size over the total:
                            // items of 30 MB and 70 MB get children weighted 0.3 and 0.7.
                            float itemProgressPercentSize = (float)((double)item.contentPath.loc.size / (double)sumItemsSize);
                            item.progress = progress.Child(itemProgressPercentSize, Path.GetFileName(item.contentPath.LocalPath));
                        }
                    }

                    // Items that need no compression start uploading before compression begins, so
                    // sending overlaps with compressing the rest.
                    TryStartNextUpload();

                    foreach(var item in this.items) {
                        if(item.state == Item.State.ReadyForCompress) {
                            // The pre-decrement passes the number of items still left to compress,
                            // which only appears in the log line.
                            commonResult = item.Compress(--itemsToCompress, buff);
                            if(!commonResult.IsOk) { // interrupt compress tasks
                                WaitAllUpload();
                                CommitUploaded();
                                return commonResult;
                            }
                            TryStartNextUpload();
                        }
                    }
                    WaitAllUpload();
                }

                CommitUploaded();
                return commonResult;
            }

            void OnUserCancel()
            {
                commonResult = new ResultInfo(Result.CANCEL);
            }
            /// <summary>
            /// Runs TryDo inside a timing log scope while subscribed to the global cancel event, so
            /// a user cancel stores CANCEL in commonResult. The scope's end callback unsubscribes,
            /// sets progress to 1 when the run succeeded, and logs the score counter. A throwing
            /// SetValue is treated as a user cancel.
            /// </summary>
            public ResultInfo Do()
            {
                using(new ralveto.Utils.LogStopwatch(string.Format("uploadContents to '{0}': {1} items (MaxUploadTasks={2}, NumUploadAttemps={3})"
                    , project.Params.bucketName, this.all_content.Count, maxUploadTasks, maxUploadAttemps), () => {
                        ClouderProgressArgs.OnDoCancel -= OnUserCancel;
                        if(commonResult.IsOk && progress != null) {
                            try {
                                progress.SetValue(1);
                            } catch { OnUserCancel(); }
                        }

                        Log.Write(ScoreCounter.ToString(null));
                    }, false))
                            {
                    ClouderProgressArgs.OnDoCancel += OnUserCancel;
                    return TryDo();
                }
            }
        }

        ResultInfo uploadContents2(ProjectRev branch, List<ralveto.Project.IContent> all_content, ClouderProgressArgs progress)
        {
            // A fresh context per call means upload limits reduced by retries start again from the
            // configured values on the next commit.
            var ctx = new UploadContext(this, branch, all_content, progress);
            return ctx.Do();
        }

        /// <summary>
        /// Prepares user properties for a commit. It opens them when closed, and refuses with
        /// USER_RIGHTS when changed attributes or values need a right the user lacks. It downloads
        /// the latest user properties of the last revision, then calls UserPropsCommitBegin. The
        /// permission checks run only when this method opened the store itself.
        /// </summary>
        ResultInfo userPropsCommitBegin(bool checkPermissions, ClouderProgressArgs clouder_progress)
        {
            bool userPropsOpen = UserProps.IsOpen;
            if(!userPropsOpen) {
                ResultInfo ru = UserProps.Open(this, null);
                if(!ru.IsOk)
                    return ru;

                if(checkPermissions) {
                    if(!IsEnable(Marker.OP.ManageObjectProperties, true) && UserProps.IsChangedAttribs) {
                        UserProps.Close();
                        Log.Write(String.Format("No Right '{0}'", Marker.OP.ManageObjectProperties));
                        return new ResultInfo(Result.USER_RIGHTS);
                    }

                    if(!IsEnable(Marker.OP.ManageObjectProperties, true) && !IsEnable(Marker.OP.AssignObjectProperties, true) && UserProps.IsChangedValues) {
                        UserProps.Close();
                        Log.Write(String.Format("No Right '{0}'", Marker.OP.AssignObjectProperties));
                        return new ResultInfo(Result.USER_RIGHTS);
                    }
                }
            }

            // download latest user props for currentBranch 
            var lastRev = Prj4_GetLastRevision();
            if(lastRev != null) {
                // The download signals completion through TaskEnded, so the loop below polls every
                // 10 ms and forwards a global cancel to the request. Progress values are copied to
                // clouder_progress, ignoring exceptions.
                ProgressAsync progress = new ProgressAsync(pr => {
                    try { clouder_progress.SetValue(pr.Get()); } catch { }
                }, false);
                // Holds UNSUCCESSFUL until the download callback replaces it with the real result.
                ResultInfo resDownload = new ResultInfo(Result.UNSUCCESSFUL);
                RevisionControl.requestUserProps(this, lastRev,
                    result => {
                        resDownload = result;
                        progress.TaskEnded = true;
                    }, progress);
                while(true) {
                    if(progress.TaskEnded)
                        break;
                    if(ClouderProgressArgs.Canceled)
                        progress.CancelRequest();
                    System.Threading.Thread.Sleep(10);
                }
                if(!resDownload.IsOk)
                    return resDownload; // canceled or error
            }

            // UserPropsCommitBegin receives the last revision, or null when there is none. A store
            // opened here is closed afterwards whatever it returns.
            ResultInfo res = UserPropsCommitBegin(lastRev);

            if(!userPropsOpen)
                UserProps.Close();

            return res;
        }

        /// <summary>
        /// Finishes the user-property commit started by userPropsCommitBegin, opening the store
        /// only for the duration of the call when it is closed. Exceptions are logged and not
        /// rethrown, so commitV5 returns its own result whatever happens here.
        /// </summary>
        void userPropsCommitEnd(bool ok)
        {

            bool userPropsOpen = UserProps.IsOpen;

            try {
                if(!userPropsOpen) {
                    if(!UserProps.Open(this, null).IsOk)
                        return;
                }

                UserPropsCommitEnd(ok);

            } catch(Exception ex) {
                Log.Write(ex.ToString());
            } finally {
                if(!userPropsOpen)
                    UserProps.Close();
            }
        }

        /// <summary>
        /// Commits the viewer branch as a new server revision. It checks rights, prepares user
        /// properties, keeps only content that differs from the last main revision, and uploads the
        /// new files. It then updates thumbnail and title, posts the revision and its rows in
        /// pages, and sends the commit request. On success the branch becomes a main revision and a
        /// fresh viewer branch is created. convert425bucket switches the final request to a
        /// commit-and-transfer from that old project id.
        /// </summary>
        public ResultInfo commitV5(ProjectRev branch, ClouderProgressArgs progress, bool checkPermissions = true, string convert425bucket = null, bool notArchive425 = false)
        {
            var all_content = new List<ralveto.Project.IContent>();
            ralveto.Project.IContent trumbContent = null;

            // Local helper that reports the outcome to the user-property commit before returning
            // it, so the props learn whether the commit went through.
            ResultInfo endCommit(ResultInfo _result)
            {
                userPropsCommitEnd(_result.IsOk);
                return _result;
            }

            if(branch.branch_type != ProjectBranchType.VIEWER)
                return new ResultInfo(Result.INVALID_PARAMETERS, "try commit not viewer branch");

            // Rights are checked only when asked and when the project carries a permission set; a
            // project without one commits everything.
            if(checkPermissions && Params.Permissions != null && !RightChangesCheck())
                return new ResultInfo(Result.USER_RIGHTS);

            // After the user-props step, the bar is set back to this value, so that step's 0.5
            // share does not remain in the total.
            float percentBegin = progress.Value;

            ResultInfo res = userPropsCommitBegin(checkPermissions, progress.Child(0.5f, "updateUserProps"));

            if(!res.IsOk)
                return res;


            // A throwing SetValue is treated as a user cancel.
            try {
                progress.SetValue(percentBegin);
            } catch {
                res = new ResultInfo(Result.CANCEL);
            }
            if(!res.IsOk)
                return res;

            // commit all content to prj
            res = try_transaction_commit(dbc => {
                ProjectRev last_prj_rev = null;
                int last_rev_id = Prj4_QueryLastRevision(ProjectBranchType.main);
                // When the last main revision is the branch itself, or none exists, nothing is
                // compared and every row with a location is queued for upload.
                if(last_rev_id != 0 && last_rev_id != branch.id)
                    last_prj_rev = dbc.Find<ProjectRev>(last_rev_id);
                if(last_prj_rev != null) {
                    revisionSliceCreate(dbc, last_prj_rev);
                }

                var list = dbc.Table<ralveto.db.Content>()
                    .Where(row => row.project_revision_id == branch.id);
                if(list != null) {
                    foreach(var content in list) {
                        byte[] blob = Project.ReadLocation(dbc, content);

                        // если контент не менялся от последней ревизии - удалить его
                        bool equal = false;
                        if(last_prj_rev != null) {
                            var lastContent = queryContent(content.content_type, last_prj_rev);
                            if(lastContent != null) {
                                // A row counts as unchanged when its raw location bytes match.
                                // Failing that, it counts as unchanged when its content object
                                // reports its local files equal to the old location. Unchanged
                                // rows are deleted, so the server receives only real changes.
                                if(ralveto.Utils.IsEquals(blob, lastContent.location)) {
                                    equal = true;
                                } else if(blob != null) {
                                    var _content = createContent(content, blob);
                                    if(_content != null)
                                        equal = _content.IsLocalEquals(lastContent.location);
                                }
                                if(equal) { // may be user change and back content ?
                                    Project.Delete(dbc, content);
                                }
                            }
                        }
                        if(!equal) {
                            // создать контент
                            if(blob != null) {
                                var _content = createContent(content, blob);
                                if(_content != null) {
                                    all_content.Add(_content);
                                    // The thumbnail content is kept aside for
                                    // RevisionControl.EditThumbnail after the upload.
                                    if(content.content_type == ContentType.thumb)
                                        trumbContent = _content;
                                }
                            }
                        }
                    }
                }

                var doc_contents = dbc.Table<DocumentContent>()
                    .Where(row => row.project_revision_id == branch.id);
                if(doc_contents != null) {
                    foreach(var content in doc_contents) {

                        // computationData хранится в document
                        if(content.type == DocumentContentType.COMPUTABLE_DATA) {
                            var resp = queryDocumentContent(content.document_id, content.type, null);
                            if(resp.document_type == DocumentType.cad)
                                continue;
                        }

                        bool equal = false;
                        byte[] blob = Project.ReadLocation(dbc, content);

                        if(last_prj_rev != null) {
                            var lastDocContent = queryDocumentContent(content.document_id, content.type, last_prj_rev);
                            if(lastDocContent != null) {
                                // Document contents are compared only when the sub_type matches; a
                                // different sub_type counts as changed.
                                if(content.sub_type == lastDocContent.sub_type) {
                                    if(ralveto.Utils.IsEquals(blob, lastDocContent.location)) {
                                        equal = true;
                                    } else if(blob != null) {
                                        var doc = dbc.Find<ralveto.db.Document>(content.document_id);
                                        var _content = createDocumentContent(content, doc.type, blob);
                                        if(_content != null)
                                            equal = _content.IsLocalEquals(lastDocContent.location);
                                    }
                                }
                                if(equal) { // may be user change and back content ?
                                    Project.Delete(dbc, content);
                                }
                            }
                        }
                        if(!equal) {
                            if(blob != null) {
                                var doc = dbc.Find<ralveto.db.Document>(content.document_id);
                                var _content = createDocumentContent(content, doc.type, blob);
                                if(_content != null) {
                                    all_content.Add(_content);
                                }
                            }
                        }
                    }
                }

                var doc_part_contents = dbc.Table<DocumentPartContent>()
                    .Where(row => row.project_revision_id == branch.id);
                if(doc_part_contents != null) {
                    foreach(var content in doc_part_contents) {
                        bool equal = false;

                        byte[] blob = Project.ReadLocation(dbc, content);

                        if(last_prj_rev != null) {
                            var lastDocContentPart = queryDocumentPartContent(content.document_part_id, content.type, last_prj_rev);
                            if(lastDocContentPart != null) {
                                if(content.sub_type == lastDocContentPart.sub_type
                                && ralveto.Utils.IsEquals(blob, lastDocContentPart.location)) {
                                    equal = true;
                                } else if(blob != null) {
                                    var part = dbc.Find<ralveto.db.DocumentPart>(content.document_part_id);
                                    var _content = createDocumentPartContent(content, part.type, blob);
                                    if(_content != null)
                                        equal = _content.IsLocalEquals(lastDocContentPart.location);
                                }
                                if(equal) { // may be user change and back content ?
                                    Project.Delete(dbc, content);
                                }
                            }
                        }
                        if(!equal) {
                            if(blob != null) {
                                var part = dbc.Find<ralveto.db.DocumentPart>(content.document_part_id);
                                var _content = createDocumentPartContent(content, part.type, blob);
                                if(_content != null) {
                                    all_content.Add(_content);
                                }
                            }
                        }
                    }
                }

                // delete revision slice
                if(last_prj_rev != null)
                    revisionSliceDrop(dbc, last_prj_rev);

                return new ResultInfo(Result.OK);
            });

            if(!res.IsOk)
                return endCommit(res);

            // choose compress method for new content
            var compressFlag = ItemLocation.Flags.DEFLATE;
            if(HostApp.runtime == HostApp.Runtime.PC || HostApp.runtime == HostApp.Runtime.Editor) {
                // The settings content is fetched and awaited before the scene settings are read.
                // The commit stops only when the fetch both fails and yields no path.
                using(var settingsDownloadedEvent = new ManualResetEvent(false)) {
                    ResultInfo settingsDownloadedResult = ResultInfo.Ok;
                    string settingsPath = null;
                    var settingsContent = GetContent(ContentType.e_settings, null);
                    if(settingsContent == null) {
                        settingsDownloadedEvent.Set();
                    } else {
                        RevisionControl.Prj4_RequestContentByIndex(settingsContent, 0, (resinfo, path) => {
                            settingsDownloadedResult = resinfo;
                            settingsPath = path;
                            settingsDownloadedEvent.Set();
                        }, null, -1, 1);
                    }
                    settingsDownloadedEvent.WaitOne();
                    if(string.IsNullOrEmpty(settingsPath) && !settingsDownloadedResult.IsOk)
                        return settingsDownloadedResult;
                }

                JsonData sceneSettings = Prj4_EditorSceneSettingsJson();
                // Without scene settings, LZMA2 is used. With them, lm_settings.lhOpt set to true
                // selects LZMA2; otherwise settings.compMethod decides. A missing settings block
                // or missing compMethod counts as 1, which selects LZMA2, and any other value
                // keeps DEFLATE.
                if(sceneSettings == null) {
                    compressFlag = ItemLocation.Flags.LZMA2;
                } else {
                    bool lhOpt = false;
                    if(sceneSettings.TryGetValue("lm_settings", out JsonData lmSettings))
                        lmSettings.TryGetValue("lhOpt", out lhOpt);
                    if(lhOpt) {
                        compressFlag = ItemLocation.Flags.LZMA2;
                    } else {
                        int compMethod = 1;
                        if(sceneSettings.TryGetValue("settings", out JsonData settings) && !settings.TryGetValue("compMethod", out compMethod))
                            compMethod = 1;
                        if(compMethod == 1)
                            compressFlag = ItemLocation.Flags.LZMA2;
                    }
                }
            }

            // Before upload, each local path slot not yet in the cloud gets its current file size.
            // If it is marked for compression, the chosen method replaces its old compression
            // bits. A slot found neither locally nor in the cloud aborts the commit.
            foreach(var content in all_content) {
                for(int pths = content.Pathes(), i = 0; i < pths; i++) {
                    var loc = content.GetLocation(i);
                    if(loc != null && !content.IsEmpty(i) && !content.IsCDELinkByIndex(i)) {
                        if(content.IsLocalExistByIndex(i, branch.branch_folder)) {
                            if((loc.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) == 0) {
                                loc.size = new FileInfo(content.FullLocalPathByIndex(i, branch.branch_folder)).Length;
                                if((loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) != 0)
                                    loc.cloud_flags = loc.cloud_flags & ~(int)ItemLocation.Flags.COMPRESS_MASK | (int)compressFlag;
                            }
                        } else if((loc.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) == 0) {
                            string msg = String.Format("Commit: content not found: {0}", content.FullLocalPathByIndex(i, branch.branch_folder));
                            Log.Write(msg);
                            return new ResultInfo(Result.UNSUCCESSFUL, msg);
                        }
                    }
                }
            }

            // The score counter is reset for the upload phase here, and again for the database
            // phase further down.
            ScoreCounter.Init(0, SyncOperation.Commit);
            ResultInfo uploadRes = uploadContents2(branch, all_content, progress.Child(0.95f, "uploadContents"));
            Log.Write("upload contents result: {0}", uploadRes.ToString());
            if(!uploadRes.IsSucceeded)
                return endCommit(uploadRes);

            if(ClouderProgressArgs.Canceled)
                return endCommit(new ResultInfo(Result.CANCEL));

            if(trumbContent != null) {
                var thumbProgress = progress.Child(0.01f, "uploadThumb");
                try {
                    // Thumbnail and title failures are logged and ignored, and the commit goes on
                    // without them. A successful thumbnail edit clears the header cache, so the
                    // new preview link can be read back into thumb_url.
                    Result thumbRes = RevisionControl.EditThumbnail(trumbContent.FullLocalPath(ralveto.Project.ContentSubtype.Preview, null), Params);
                    if(thumbRes != Result.OK) {
                        Log.Write("Commit Thumbnail error: {0}, ignore", thumbRes.ToString());
                    } else {
                        ClearProjectInfoCache();
                        var headerRes = GetHeader(GetProjectReference(), out ClouderProjectInfo thumbHeader);
                        if(headerRes.IsOk)
                            ParamSet(ProjectParamType.thumb_url, thumbHeader.PreviewLink);
                    }
                } catch(Exception ex) {
                    Log.Write(ex.ToString());
                }
                thumbProgress.SetValue(1f);
            }

            if(ClouderProgressArgs.Canceled)
                return endCommit(new ResultInfo(Result.CANCEL));

            if(ParamAsBool(ProjectParamType.title_changed)) {
                string title = ParamAsString(ProjectParamType.title);
                Result titleRes = RevisionControl.doProjectEditField(GetProjectReference(), "title", title);
                if(titleRes != Result.OK) {
                    Log.Write("Commit Title error: {0}, ignore", titleRes.ToString());
                } else {
                    // Clearing title_changed lets updateV4 take the title from the cloud header
                    // again.
                    ParamSet(ProjectParamType.title_changed, false);
                    ClearProjectInfoCache();
                }
            }

            if(ClouderProgressArgs.Canceled)
                return endCommit(new ResultInfo(Result.CANCEL));

            ScoreCounter.Init(0, SyncOperation.UpdateDB);

            // scene statistics into revision description
            RevisionDesc4 revDesc;
            // The revision description starts from the branch's existing description, parsed by
            // readParamsFromDesc. It is extended with the product version and with face, mesh and
            // object totals summed over every CAD node. A failure while counting is logged, and
            // the description keeps whatever was summed before it.
            readParamsFromDesc(branch.description, out revDesc);
            revDesc.productVersion = ralveto.Utils.ProductVer;
            try {
                var cads = Prj4_GetCads();
                foreach(var cad in cads) {
                    if(cad.link != null && cad.link.root != null) {
                        cad.link.root.traverseChilds(node => {
                            if(node.stats != null) {
                                if(revDesc.sceneStats == null)
                                    revDesc.sceneStats = new SceneStats();
                                revDesc.sceneStats.faces += node.stats.faces;
                                revDesc.sceneStats.meshes += node.stats.meshes;
                                revDesc.sceneStats.objects += node.stats.objects;
                            }
                        }, 99999);
                    }
                }
            } catch(Exception ex) {
                Log.WriteError("Written revDesc.sceneStats", ex);
            }

            res = try_transaction_commit(dbc => {
                branch = updateRevisionFields(dbc, branch, rev => {
                    rev.description = writeParamsToDesc(revDesc);
                    // Each commit attempt gives the branch a new uuid, which every server call
                    // below uses to name the revision.
                    rev.uuid = Guid.NewGuid().ToString("N");
                });
                return ResultInfo.Ok;
            });
            if(!res.IsOk)
                return endCommit(res);

            // Seven stepProgress calls of 0.14 each add up to 0.98 of the database child progress.
            // stepProgress reports a cancel as false and, when asked, stores CANCEL in res.
            float db_step = 0.14f;
            var dbProgress = progress.Child(0.04f, "uploadDatabase");

            bool stepProgress(bool set_res)
            {
                try {
                    dbProgress.Increment(db_step);
                    return true;
                } catch {
                    if(set_res)
                        res = new ResultInfo(Result.CANCEL);
                    return false;
                }
            }

            string project_version = branch.project_version;
            // The revision is announced with its uuid, notes, description and project version
            // before any rows are posted. The later paged posts refer to it through revision_uuid.
            res = RevisionControl.Try(() => {
                ResultInfo _res;
                Web.Request(Web.Methods.projectAddRevision, out _res,
                    Web.PROJECT_ID_TAG, this.Params.bucketName,
                    "uuid", branch.uuid,
                    "notes", branch.notes ?? "",
                    "description", branch.description ?? "",
                    "project_version", project_version);
                return _res;
            }, "AddRevision", -1, false);

            if(!res.IsSucceeded)
                return endCommit(res);

            if(!stepProgress(true)) return endCommit(res);

            // составка json контента
            var contentsJson = new List<ContentJsonTo>();
            res = try_transaction_rollback(dbc => {
                var list = dbc.Table<ralveto.db.Content>()
                    .Where(row => row.project_revision_id == branch.id);
                if(list != null) {
                    foreach(var row in list) {
                        var rowJson = new ContentJsonTo(row, dbc.Find<ContentUUID>(row.id).uuid, Project.ReadLocation(dbc, row));
                        contentsJson.Add(rowJson);
                    }
                }
                return ResultInfo.Ok;
            });
            if(!res.IsSucceeded)
                return endCommit(res);

            if(contentsJson.Count > 0) {
                // Each list is posted only when it is non-empty, and every page carries the branch
                // uuid.
                res = commitV5_PostList(Web.Methods.projectAddContents, contentsJson, branch.uuid);
                if(!res.IsSucceeded)
                    return endCommit(res);
            }

            if(!stepProgress(true)) return endCommit(res);

            // составка json документов
            var docsJson = new List<DocumentJsonTo>();
            res = try_transaction_rollback(dbc => {
                var list = dbc.Table<ralveto.db.Document>()
                    .Where(row => row.created_project_revision_id == branch.id);
                if(list != null) {
                    foreach(var row in list) {
                        var rowJson = new DocumentJsonTo(row);
                        docsJson.Add(rowJson);
                    }
                }
                return ResultInfo.Ok;
            });
            if(!res.IsSucceeded)
                return endCommit(res);

            if(docsJson.Count > 0) {
                res = commitV5_PostList(Web.Methods.projectAddDocuments, docsJson, branch.uuid);
                if(!res.IsSucceeded)
                    return endCommit(res);
            }

            if(!stepProgress(true)) return endCommit(res);

            // составка json документов контента
            var documentContentsJson = new List<DocumentContentJsonTo>();
            res = try_transaction_rollback(dbc => {
                var list = dbc.Table<DocumentContent>()
                    .Where(row => row.project_revision_id == branch.id);
                if(list != null) {
                    foreach(var row in list) {
                        var doc = dbc.Find<ralveto.db.Document>(row.document_id);
                        var rowJson = new DocumentContentJsonTo(row, dbc.Find<DocumentContentUUID>(row.id).uuid, Project.ReadLocation(dbc, row), doc.uuid);
                        documentContentsJson.Add(rowJson);
                    }
                }
                return ResultInfo.Ok;
            });
            if(!res.IsSucceeded)
                return endCommit(res);

            if(documentContentsJson.Count > 0) {
                res = commitV5_PostList(Web.Methods.projectAddDocumentContents, documentContentsJson, branch.uuid);
                if(!res.IsSucceeded)
                    return endCommit(res);
            }

            if(!stepProgress(true)) return endCommit(res);

            // составка json разделов документов
            var docPartsJson = new List<DocumentPartJsonTo>();
            res = try_transaction_rollback(dbc => {
                var list = dbc.Table<ralveto.db.DocumentPart>()
                    .Where(row => row.created_project_revision_id == branch.id);
                if(list != null) {
                    foreach(var row in list) {
                        var doc = dbc.Find<ralveto.db.Document>(row.document_id);
                        var rowJson = new DocumentPartJsonTo(row, doc.uuid);
                        docPartsJson.Add(rowJson);
                    }
                }
                return ResultInfo.Ok;
            });
            if(!res.IsSucceeded)
                return endCommit(res);

            if(docPartsJson.Count > 0) {
                res = commitV5_PostList(Web.Methods.projectAddDocumentParts, docPartsJson, branch.uuid);
                if(!res.IsSucceeded)
                    return endCommit(res);
            }

            if(!stepProgress(true)) return endCommit(res);

            // составка json документов раздела контента
            var documentPartContentsJson = new List<DocumentPartContentJsonTo>();
            res = try_transaction_rollback(dbc => {
                var list = dbc.Table<DocumentPartContent>()
                    .Where(row => row.project_revision_id == branch.id);
                if(list != null) {
                    foreach(var row in list) {
                        var part = dbc.Find<ralveto.db.DocumentPart>(row.document_part_id);
                        var rowJson = new DocumentPartContentJsonTo(row, dbc.Find<DocumentPartContentUUID>(row.id).uuid, Project.ReadLocation(dbc, row), part.uuid);
                        documentPartContentsJson.Add(rowJson);
                    }
                }
                return ResultInfo.Ok;
            });
            if(!res.IsSucceeded)
                return res;

            if(documentPartContentsJson.Count > 0) {
                res = commitV5_PostList(Web.Methods.projectAddDocumentPartContents, documentPartContentsJson, branch.uuid);
                if(!res.IsSucceeded)
                    return endCommit(res);
            }

            if(!stepProgress(true)) return endCommit(res);

            // Before the commit request, the branch is marked CURRENT_ARCHIVED and its revision
            // slice is dropped. If the request fails, the branch is set back to VIEWER.
            res = try_transaction_commit(dbc => {
                branch = updateRevisionFields(dbc, branch, rev => {
                    rev.branch_type = ProjectBranchType.CURRENT_ARCHIVED;
                });
                // delete revision slice
                revisionSliceDrop(dbc, branch);
                return ResultInfo.Ok;
            });
            if(!res.IsOk)
                return endCommit(res);

            JsonData jdata = null;
            res = RevisionControl.Try(() => {
                ResultInfo _res;
                // An empty convert425bucket means a normal commit, which also names the last local
                // revision's uuid when there is one. Otherwise it is a commit-and-transfer from
                // that old project, with notArchive sent as 1 when notArchive425 is true.
                if(string.IsNullOrEmpty(convert425bucket)) {
                    var last_prj_rev = Prj4_GetLastRevision();
                    if(last_prj_rev != null) {
                        jdata = Web.Request(Web.Methods.projectCommitRevision, out _res, 
                        Web.PROJECT_ID_TAG, this.Params.bucketName,
                        "uuid", branch.uuid,
                        "home_viewpoint_uuid", branch.home_viewpoint_uuid ?? "",
                        "last_revision_uuid", last_prj_rev.uuid
                        );  
                    } else {
                        jdata = Web.Request(Web.Methods.projectCommitRevision, out _res, 
                        Web.PROJECT_ID_TAG, this.Params.bucketName,
                        "uuid", branch.uuid,
                        "home_viewpoint_uuid", branch.home_viewpoint_uuid ?? ""
                        );
                    }
                } else {
                    if(notArchive425) {
                        jdata = Web.Request(Web.Methods.projectCommitAndTransfer, out _res, 
                        Web.PROJECT_ID_TAG, this.Params.bucketName,
                        "uuid", branch.uuid,
                        "home_viewpoint_uuid", branch.home_viewpoint_uuid ?? "",
                        "old_project_id", convert425bucket,
                        "notArchive", "1"
                        );
                    } else {
                        jdata = Web.Request(Web.Methods.projectCommitAndTransfer, out _res, 
                        Web.PROJECT_ID_TAG, this.Params.bucketName,
                        "uuid", branch.uuid,
                        "home_viewpoint_uuid", branch.home_viewpoint_uuid ?? "",
                        "old_project_id", convert425bucket
                        );
                    }
                }
                return _res;
            }, "projectCommit", -1, false);

            if(!res.IsSucceeded) {

                // rollback
                try_transaction_commit(dbc => {
                    branch = updateRevisionFields(dbc, branch, rev => {
                        rev.branch_type = ProjectBranchType.VIEWER;
                    });
                    return ResultInfo.Ok;
                });

                return endCommit(res);
            }

            // update number
            int commit_branch_number = 0;
            try {
                // The server response supplies the final revision number, the author's email and
                // the creation time, parsed with invariant culture. A missing or malformed field
                // returns UNSUCCESSFUL through endCommit.
                commit_branch_number = jdata["number"].GetInt();

                var author = (JsonData)jdata["author"];
                branch.author = author["email"].GetString();

                string date_str = jdata["created"].ToString();
                branch.created = DateTime.Parse(date_str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
            } catch(Exception ex) {
                Log.Write(ex.ToString());
                return endCommit(new ResultInfo(Result.UNSUCCESSFUL, null, ex));
            }

            // The server has accepted the commit at this point, so a cancel seen by the progress
            // step only clears the global Canceled flag instead of stopping the local finish.
            if(!stepProgress(false)) {
                ClouderProgressArgs.Canceled = false;
            }

            // Files written under the branch folder are moved to their project-level paths unless
            // a file is already there, with a copy as fallback when the move throws. The branch
            // folder is then deleted with its contents. Errors in this phase are logged and do not
            // fail the commit.
            if(!String.IsNullOrEmpty(branch.branch_folder)) {
                // move found temp content files to project
                foreach(var content in all_content) {
                    int pths = content.Pathes();
                    for(int i = 0; i < pths; i++) {
                        if(!content.IsEmpty(i) && !content.IsCDELinkByIndex(i)) {
                            string uploadFilenam = content.FullLocalPathByIndex(i, branch.branch_folder);
                            if(string.IsNullOrEmpty(uploadFilenam))
                                continue;
                            if(!File.Exists(uploadFilenam))
                                continue;

                            string newFilename = content.FullLocalPathByIndex(i, string.Empty);

                            try {
                                if(!File.Exists(newFilename)) {
                                    try {
                                        ralveto.Utils.EnsureDirectory(newFilename);
                                        File.Move(uploadFilenam, newFilename);
                                    } catch(Exception ex) {
                                        Log.Write(ex.ToString());
                                        File.Copy(uploadFilenam, newFilename, true);
                                    }
                                }
                            } catch(Exception ex) {
                                Log.Write(ex.ToString());
                            }
                        }
                    }
                }
                // if success : remove user branch folder
                try {
                    var user_prj_path = Path.Combine(Prj4_FolderPath(), branch.branch_folder);
                    if(Directory.Exists(user_prj_path))
                        Directory.Delete(user_prj_path, true);
                } catch(Exception ex) {
                    Log.Write(ex.ToString());
                }
            }

            // The final transaction turns the branch into a main revision with the server's number
            // and updates last_update_revision_number and last_revision_id. It also creates a new
            // viewer branch.
            res = try_transaction_commit(dbc => {
                branch.branch_folder = null;
                int cur_branch_number = branch.number;
                branch.number = commit_branch_number;
                branch.branch_type = ProjectBranchType.main;
                ProjectRev ex_current = dbc.Table<ProjectRev>().Where(row => row.number == cur_branch_number && row.branch_type == ProjectBranchType.main)
                    .FirstOrDefault();
                if(ex_current == null) {
                    if(branch.number != 0) {
                        var res0 = ParamSet(ProjectParamType.last_update_revision_number, -1);
                        if(!res0.IsOk)
                            return res0;
                    } else {
                        var res0 = ParamSet(ProjectParamType.last_update_revision_number, branch.number);
                        if(!res0.IsOk)
                            return res0;
                    }
                } else {
                    // last_update_revision_number moves to the new number only when it directly
                    // follows the main revision the branch was based on. A branch based on 41 and
                    // committed as 42 updates it; one committed as 44 leaves it unchanged.
                    if(ex_current.number + 1 == branch.number) {
                        var res0 = ParamSet(ProjectParamType.last_update_revision_number, branch.number);
                        if(!res0.IsOk)
                            return res0;
                    }
                }
                dbc.Update(branch);
                var res1 = ParamSet(ProjectParamType.last_revision_id, branch.id);
                if(!res1.IsOk)
                    return res1;
                // The next viewer branch is created inside this same transaction, and a failure
                // there returns DATABASE_ERROR.
                if(!CreateRevisionBranch(ProjectBranchType.VIEWER, true, true))
                    return new ResultInfo(Result.DATABASE_ERROR, "Can't create viewer branch");

                ParamSet(ProjectParamType.home_viewpoint_changed, false);
                return ResultInfo.Ok;
            });
            if(res.res != Result.OK) // rollback
                return endCommit(res);

            return endCommit(ResultInfo.Ok);
        }

        /// <summary>
        /// Posts a list to the web API in pages of 100 rows, each retried through
        /// RevisionControl.Try. Each page is serialized with LitJson under data, plus revision_uuid
        /// when one is given. A list of 250 rows goes as 100, 100 and 50. The first page that does
        /// not return OK stops the loop, and its result is returned. An empty list sends nothing
        /// and returns OK.
        /// </summary>
        ResultInfo commitV5_PostList<T>(Web.Methods method, List<T> list, string revision_uuid = null)
        {
            int pageSize = 100;
            int ind = 0;
            int count = list.Count;
            ResultInfo res = new ResultInfo(Result.OK);
            while(ind < count) {
                int sz = count - ind;
                if(sz > pageSize)
                    sz = pageSize;
                var store = new List<T>(sz);
                for(int i = 0; i < sz; i++)
                    store.Add(list[ind++]);
                Web.RequestParams requestParams = new Web.RequestParams();
                requestParams.Add("data", JsonMapper.ToJson(store));
                if(!string.IsNullOrEmpty(revision_uuid))
                    requestParams.Add("revision_uuid", revision_uuid);

                res = RevisionControl.Try(() => {
                    ResultInfo _res;
                    Web.Request(method, out _res,
                        requestParams.Get());
                    return _res;
                }, method.ToString(), -1, false);
                if(res.res != Result.OK)
                    break;
            }
            return res;
        }

        /// <summary>
        /// Returns a time-limited download URL for a cloud path. It returns null when the user for
        /// this bucket cannot be resolved or no storage client can be created. The client lives
        /// only for this call and is disposed afterwards; tryUseLocalStoragePath is passed to the
        /// client factory.
        /// </summary>
        internal string getS3PresignedUrl(string cloud_path, int lifeTimeMinutes, bool tryUseLocalStoragePath = true)
        {
            ThrowIfDisposed();

            string bucketName = this.Params.bucketName;
            User user;
            ResultInfo resInfo = User.GetUser(out user, bucketName);
            if (!resInfo.IsSucceeded)
            {
                Log.Write("getS3PresignedUrl: IdentificationFailed failed");
                return null;
            }

            using (var _client = WebStorage.ClientFactory.New(user, this, tryUseLocalStoragePath))
            {
                if (_client == null) return null;

                return _client.GetPreSignedUrl(cloud_path, lifeTimeMinutes);
            }
        }

        /// <summary>
        /// Same flow as getS3PresignedUrl, but asks the client for an upload URL instead.
        /// </summary>
        internal string getS3PresignedUploadUrl(string cloud_path, int lifeTimeMinutes, bool tryUseLocalStoragePath = true)
        {
            ThrowIfDisposed();

            string bucketName = this.Params.bucketName;
            User user;
            ResultInfo resInfo = User.GetUser(out user, bucketName);
            if(!resInfo.IsSucceeded) {
                Log.Write("getS3PresignedUploadUrl: IdentificationFailed failed");
                return null;
            }

            using(var client = WebStorage.ClientFactory.New(user, this, tryUseLocalStoragePath)) {
                if(client == null)
                    return null;

                return client.GetPreSignedUploadUrl(cloud_path, lifeTimeMinutes);
            }
        }

        /// <summary>
        /// Downloads the file for one subtype of a content item and delivers the answer on the main
        /// thread through MainThreadActions. Content from another project, a subtype the content
        /// lacks, or a slot with no location is answered at once, on the calling thread.
        /// External-link slots get no cloud or local path, so the item request resolves them
        /// through their provider.
        /// </summary>
        public void RequestContent(ralveto.Project.IContent content, ralveto.Project.ContentSubtype subtype, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if(answer == null)
                return;

            if(content.project != this) {
                answer(new ResultInfo(Result.INVALID_PARAMETERS, "content does not belong to this project"), null);
                return;
            }

            int index = content.GetIndexBySubtype(subtype);
            if(index < 0) {
                answer(new ResultInfo(Result.UNSUCCESSFUL), null);
                return;
            }

            var item = new RequestContentItem() { location = content.GetLocation(index), content = content };
            if(item.location == null) {
                answer(new ResultInfo(Result.UNSUCCESSFUL), null);
                return;
            }
            if(!content.IsCDELinkByIndex(index)) {
                item.cloudPath = content.CloudPathByIndex(index);
                item.localPath = content.FullLocalPathByIndex(index, null);
            }

            RequestContent(item, 0, (resInfo, filename) => {
                MainThreadActions.Add(() => {
                    answer(resInfo, filename);
                });
            }, progress, numAttemps, priority, false);
        }

        /// <summary>
        /// Same flow as the subtype overload, but it addresses the slot by index and rejects an
        /// empty slot first.
        /// </summary>
        public void RequestContent(ralveto.Project.IContent content, int indx, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if(answer == null)
                return;

            if(content.project != this) {
                answer(new ResultInfo(Result.INVALID_PARAMETERS, "content does not belong to this project"), null);
                return;
            }

            if(content.IsEmpty(indx)) {
                answer(new ResultInfo(Result.UNSUCCESSFUL, "RequestContent is empty"), null);
                return;
            }

            var item = new RequestContentItem() { location = content.GetLocation(indx), content = content };
            if(item.location == null) {
                answer(new ResultInfo(Result.UNSUCCESSFUL, "RequestContent location is empty"), null);
                return;
            }
            if(!content.IsCDELinkByIndex(indx)) {
                item.cloudPath = content.CloudPathByIndex(indx);
                item.localPath = content.FullLocalPathByIndex(indx, null);
            }

            RequestContent(item, 0, (resInfo, filename) => {
                MainThreadActions.Add(() => {
                    answer(resInfo, filename);
                });
            }, progress, numAttemps, priority, false);
        }

        /// <summary>
        /// Builds one request item per content for the given subtype and downloads them together.
        /// The first invalid content ends the call with a single error answer, and nothing is
        /// downloaded. skipRequest lets the caller decide, for each failed file, whether to skip
        /// it, retry it or fail the batch.
        /// </summary>
        public void RequestContent(List<ralveto.Project.IContent> contents, ralveto.Project.ContentSubtype subtype, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1,
            Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            var items = new List<RequestContentItem>(contents.Count);
            foreach(var content in contents) {
                if(content.project != this) {
                    answer(new ResultInfo(Result.INVALID_PARAMETERS, "content does not belong to this project"));
                    return;
                }

                int index = content.GetIndexBySubtype(subtype);
                if(index < 0) {
                    answer(new ResultInfo(Result.UNSUCCESSFUL));
                    return;
                }

                var item = new RequestContentItem() { location = content.GetLocation(index), content = content };
                if(item.location == null) {
                    answer(new ResultInfo(Result.UNSUCCESSFUL));
                    return;
                }
                if(!content.IsCDELinkByIndex(index)) {
                    item.cloudPath = content.CloudPathByIndex(index);
                    item.localPath = content.FullLocalPathByIndex(index, null);
                }
                items.Add(item);
            }
            RequestContent(items, answer, progress, numAttemps, priority, skipRequest);
        }

        /// <summary>
        /// Downloads every non-empty slot of every content, optionally excluding the scene.
        /// External links are always included; other slots only when they carry CLOUD_EXIST and a
        /// local path, so files never uploaded are left out. A null content list answers
        /// DATABASE_ERROR, and a slot with no location stops the whole call with UNSUCCESSFUL.
        /// </summary>
        public void RequestAllContent(Action<ResultInfo> answer, bool excludeScene = false, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1,
            Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            if(answer == null)
                return;

            var all_content = AllContent(excludeScene);
            if(all_content == null) {
                answer(new ResultInfo(Result.DATABASE_ERROR));
                return;
            }

            var items = new List<RequestContentItem>(all_content.Count);
            foreach(var content in all_content) {
                for(int pths = content.Pathes(), i = 0; i < pths; i++) {
                    if(content.IsEmpty(i))
                        continue;

                    var item = new RequestContentItem() { location = content.GetLocation(i), content = content };
                    if(item.location == null) {
                        answer(new ResultInfo(Result.UNSUCCESSFUL));
                        return;
                    }
                    if(content.IsCDELinkByIndex(i)) {
                        items.Add(item);
                    } else {
                        item.cloudPath = content.CloudPathByIndex(i);
                        item.localPath = content.FullLocalPathByIndex(i, null);
                        if((item.location.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) != 0 && !string.IsNullOrEmpty(item.localPath))
                            items.Add(item);
                    }
                }
            }
            RequestContent(items, answer, progress, numAttemps, priority, skipRequest);
        }

        internal void RequestContent(List<RequestContentItem> items, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1,
            Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            RequestContent(items, 0, answer, progress, numAttemps, priority, skipRequest);
        }

        internal void RequestContent(List<RequestContentItem> items, int timeout, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1,
            Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            if(answer == null)
                return;

            // The batch runs on the thread pool and is answered from the task continuation. If the
            // task faults, t.Result throws, the exception is logged, and answer is not called.
            Task.Run(() => {
                var task = new TaskDownloadContents(this).DoAsync(items, progress, timeout, numAttemps, priority, skipRequest);
                task.ContinueWith(t => {
                    try {
                        ResultInfo result = t.Result;
                        answer(result);
                    } catch(Exception ex) {
                        Log.Write("{0}", ex.ToString());
                    }
                });
            });
        }

        internal void RequestContent(RequestContentItem item, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestContent(item, 0, answer, progress, numAttemps, priority, true);
        }

        /// <summary>
        /// Fetches one file into its local path, merging concurrent requests for the same file so
        /// only one download runs and every caller gets its result. For non-link items, an existing
        /// local file is accepted when its hash matches the stored hash or no hash is stored; a
        /// mismatching file is deleted and fetched again. External links go to the provider
        /// download. Other files come from a presigned URL into a temp file, are hash-checked,
        /// decompressed when needed, and moved into place.
        /// </summary>
        internal void RequestContent(RequestContentItem item, int timeout, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, bool convertCDELinkResult = true)
        {
            if(answer == null)
                return;

            string keyRequest = null;
            bool isCDELink = item.location.IsCDELink;
            if(isCDELink) {
                // The request key is the provider plus file id for external links, and the
                // lower-cased local path otherwise, so case variants of one path share one
                // download.
                keyRequest = String.Format("{0}{1}", item.location.cde_provider, item.location.cde_file_id);
            } else {
                if(string.IsNullOrEmpty(item.localPath)) {
                    Log.Write("RequestContentItem.localPath == null, Cancel");
                    answer(new ResultInfo(Result.INVALID_PARAMETERS, "RequestContentItem.localPath == null"), null);
                    return;
                }
                keyRequest = item.localPath.ToLowerInvariant();
            }

            // answer all waiting requests of this key
            Action<ResultInfo, string> doAnswer = (resInfo, path) => {
                // The waiting list is taken out under the lock before any callback runs, so a
                // request arriving afterwards starts a new download instead of joining a finished
                // one. A throwing callback is logged and the remaining ones still run.
                List<Action<ResultInfo, string>> answers = null;
                lock(requestsContent) {
                    if(requestsContent.ContainsKey(keyRequest)) {
                        answers = requestsContent[keyRequest];
                        requestsContent.Remove(keyRequest);
                    }
                }
                if(answers != null) {
                    foreach(var a in answers) {
                        try {
                            a(resInfo, path);
                        } catch(Exception ex) {
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                }
            };

            // External links skip the local file check and the connection check and go straight to
            // the request table.
            if(!isCDELink) {
                if(File.Exists(item.localPath)) {
                    if(item.location.hash != 0) {
                        // The hash function depends on the project format: HashV4 for V4 projects,
                        // Hash otherwise. The post-download check below uses the same choice.
                        ulong hash = item.content.project.IsV4 ? HashV4.file(0, item.localPath, -1, null) : Hash.file(item.localPath, -1, null, false, 0);
                        if(hash == item.location.hash) {
                            if(progress != null) {
                                progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                                progress.set(1f);
                            }
                            answer(ResultInfo.Ok, item.localPath);
                            return;
                        }
                        // If another request for this file is already downloading, the stale local
                        // file is left for it to replace. This caller joins that request's answer
                        // list instead of deleting the file under it.
                        lock(requestsContent) {
                            if(requestsContent.ContainsKey(keyRequest)) {
                                requestsContent[keyRequest].Add(answer);
                                return;
                            }
                        }
                        try {
                            File.Delete(item.localPath);
                            Log.Write("Bad hash. delete file {0}", item.localPath);
                        } catch(Exception ex) {
                            Log.Write("{0}", ex.ToString());
                            answer(new ResultInfo(Result.UNSUCCESSFUL, ex.Message, ex), null);
                            return;
                        }
                    } else {
                        // With no stored hash there is nothing to verify, so any existing local
                        // file is accepted as is.
                        if(progress != null) {
                            progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                            progress.set(1f);
                        }
                        answer(ResultInfo.Ok, item.localPath);
                        return;
                    }
                }
                // The connection check comes only after the local copy has been ruled out, so
                // files already on disk still load offline.
                if(!Web.LastConnected) {
                    answer(new ResultInfo(Result.NO_CONNECTION), null);
                    return;
                }
            }

            // The first request for a key creates the answer list and goes on to download. Later
            // ones only join the list and return.
            lock(requestsContent) {
                if(requestsContent.ContainsKey(keyRequest)) {
                    requestsContent[keyRequest].Add(answer);
                    return;
                }
                var answers = new List<Action<ResultInfo, string>>();
                answers.Add(answer);
                requestsContent.Add(keyRequest, answers);
            }

            if(isCDELink) {
                var link = new CDELink(this, item.location);
                RequestContent(link, CDELink.FileDownloadSrc.Regular, timeout, (resInfo, path, fileExt) => {
                    // With convertCDELinkResult set, a provider result that still delivered a path
                    // is reported as OK.
                    if(!string.IsNullOrEmpty(path) & convertCDELinkResult)
                        resInfo.res = Result.OK;
                    doAnswer(resInfo, path);
                }, progress, numAttemps, priority, -1);
                return;
            }

            // A file without CLOUD_EXIST was never uploaded, so there is nothing to fetch.
            if((item.location.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) == 0) {
                Log.Write("RequestContentItem {0}, no CLOUD_EXIST flag, Cancel", item.localPath);
                doAnswer(new ResultInfo(Result.UNSUCCESSFUL, "RequestContent : no CLOUD_EXIST flag"), null);
                return;
            }

            // Only no compression, Deflate and LZMA2 can be decoded below. Any other bits end the
            // request as NOT_SUPPORTED before a URL is requested.
            int compress = item.location.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK;
            if(compress != 0 && compress != (int)ItemLocation.Flags.DEFLATE && compress != (int)ItemLocation.Flags.LZMA2) {
                Log.Write("RequestContentItem {0}, unknown compress method {1}, Cancel", item.localPath, compress);
                doAnswer(new ResultInfo(Result.NOT_SUPPORTED, "unknown compress method"), null);
                return;
            }

            // The URL has to outlive the transfer. A timeout in milliseconds becomes whole minutes
            // plus one, so 90 000 ms gives 2 minutes. A timeout of zero or less means 120 minutes
            // and a download timeout of 7 200 000 ms.
            int lifeTimeMinutes = 120;
            if(timeout > 0) {
                lifeTimeMinutes = timeout / 60 / 1000;
                lifeTimeMinutes++;
            } else {
                timeout = lifeTimeMinutes * 60 * 1000;
            }

            // The URL comes from a storage client created for this call. A null URL, for example
            // when the user cannot be resolved, fails the request and answers every waiter.
            string url = getS3PresignedUrl(item.cloudPath, lifeTimeMinutes, true);
            if(url == null) {
                doAnswer(new ResultInfo(Result.UNSUCCESSFUL, "RequestContent : empty getS3PresignedUrl"), null);
                return;
            }

            // Downloads land in a _tmp_ sibling first, so the final path only ever receives a
            // finished, checked file.
            string downloadPath = item.localPath + "_tmp_";
            Web.DownloadFileTry(url, downloadPath, timeout, (resInfo, headers, sync) => {
                if(resInfo.res != Result.OK) {
                    // An IO error while a local storage folder is configured but the bucket folder
                    // is absent is reported as LOCAL_STORAGE_NOT_FOUND. This tells the caller the
                    // storage folder is gone, not the file.
                    if(resInfo.res == Result.IO_ERROR && Params != null && !string.IsNullOrEmpty(Params.GetLocalStoragePath())) {
                        string bucketPath = Path.Combine(Params.GetLocalStoragePath(), Params.bucketName);
                        if(!Directory.Exists(bucketPath))
                            resInfo.res = Result.LOCAL_STORAGE_NOT_FOUND;
                    }
                    doAnswer(resInfo, null);
                    return;
                }

                // A nonzero cloud_hash enables verification. A file matching the plain hash was
                // stored uncompressed, so the compression bits are cleared on this location and
                // decompression is skipped. A file matching neither hash is deleted and reported
                // as a CRC error.
                if(item.location.cloud_hash != 0) {
                    ulong hash = item.content.project.IsV4 ? HashV4.file(0, downloadPath, -1, null) : Hash.file(downloadPath, -1, null, false, 0);
                    if(hash == item.location.hash) {
                        item.location.cloud_flags &= ~(int)ItemLocation.Flags.COMPRESS_MASK;
                    } else if(hash != item.location.cloud_hash) {
                        try {
                            File.Delete(downloadPath);
                        } catch { }
                        Log.Write("RequestContentItem {0}, crc error, Cancel", item.localPath);
                        doAnswer(new ResultInfo(Result.IO_ERROR, "download file crc error"), null);
                        return;
                    }
                }

                // Moves the finished file into place and answers all waiters. On failure, both the
                // target and the temp file are deleted and IO_ERROR is reported.
                Action<string> end = downloadedPath => {
                    try {
                        File.Move(downloadedPath, item.localPath);
                    } catch(Exception ex) {
                        Log.Write("Bad move. delete file {0}", item.localPath);
                        try {
                            File.Delete(item.localPath);
                        } catch { }
                        try {
                            File.Delete(downloadedPath);
                        } catch { }
                        doAnswer(new ResultInfo(Result.IO_ERROR, ex.Message, null), null);
                        return;
                    }
                    doAnswer(ResultInfo.Ok, item.localPath);
                };

                // Deflate is decoded synchronously on this callback into a _tm2_ file, while LZMA2
                // is handed to ralveto.LZMA, which calls back when done. Both delete the
                // downloaded file after success and both temp files after failure.
                int downloadedCompress = item.location.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK;
                if(downloadedCompress != 0) {
                    string downloadPath2 = item.localPath + "_tm2_";
                    if(downloadedCompress == (int)ItemLocation.Flags.DEFLATE) {
                        try {
                            using(FileStream src = File.OpenRead(downloadPath)) {
                                using(FileStream dst = File.Create(downloadPath2)) {
                                    ralveto.Utils.Decompress2Stream(src, null, dst);
                                }
                            }
                            File.Delete(downloadPath);
                        } catch(Exception ex) {
                            try {
                                File.Delete(downloadPath2);
                            } catch { }
                            try {
                                File.Delete(downloadPath);
                            } catch { }
                            Log.Write("{0}", ex.ToString());
                            Log.Write("RequestContentItem {0}, decompress exeption, Cancel", item.localPath);
                            doAnswer(new ResultInfo(Result.IO_ERROR, ex.Message, null), null);
                            return;
                        }
                        end(downloadPath2);
                        return;
                    }
                    if(downloadedCompress == (int)ItemLocation.Flags.LZMA2) {
                        ralveto.LZMA.RequestLzma2Uncompress(downloadPath, downloadPath2, res => {
                            if(res.IsOk) {
                                try {
                                    File.Delete(downloadPath);
                                } catch { }
                                end(downloadPath2);
                                return;
                            }
                            try {
                                File.Delete(downloadPath2);
                            } catch { }
                            try {
                                File.Delete(downloadPath);
                            } catch { }
                            Log.Write("RequestContentItem {0}, decompress lzma error {1}, Cancel", item.localPath, res);
                            doAnswer(res, null);
                        }, null, false);
                        return;
                    }
                } else {
                    end(downloadPath);
                }
            }, progress, numAttemps, priority);
        }

        /// <summary>
        /// Sends a project statistics event and keeps a Continue event going about once an hour on
        /// the main thread. Disposed projects send nothing, and an Open event is dropped once
        /// reporting is already scheduled. The delay is 3600 seconds plus a random offset from -5
        /// to 4, since Random.Next excludes its upper bound. Each run schedules the next, so the
        /// chain lasts until doDispose removes it.
        /// </summary>
        internal void PostStatisticProject(StatisticProjectEvent event_id, DateTime dateTime)
        {
            if(IsDisposed)
                return;

            if(postStatisticProjectAction != null && event_id == StatisticProjectEvent.Open)
                return;

            // The request's callback ignores the response, so a failed delivery is not reported to
            // anyone.
            Web.RequestTry(Web.Methods.projectStatistic, (resInfo, jdata, CompletedSynchronously) => { },
                Web.PROJECT_ID_TAG, GetProjectReference().BucketName,
                "event_id", ((int)event_id).ToString(),
                "datetime", RevisionControl.ConvertToUnixTimestamp(dateTime).ToString());

            postStatisticProjectAction = postStatisticProject;
            if(statsRandom == null)
                statsRandom = new Random();
            MainThreadActions.Add(3600d + statsRandom.Next(-5, 5), postStatisticProjectAction);
        }

        /// <summary>
        /// Removes the pending statistics callback before the base class disposes the project,
        /// which ends the hourly chain.
        /// </summary>
        protected override void doDispose()
        {
            if(postStatisticProjectAction != null) {
                MainThreadActions.Rem(postStatisticProjectAction);
                postStatisticProjectAction = null;
            }
            base.doDispose();
        }

        void postStatisticProject()
        {
            PostStatisticProject(StatisticProjectEvent.Continue, DateTime.UtcNow);
        }

        /// <summary>
        /// Only the static factories below create instances, and each one pairs construction with
        /// opening the folder storage.
        /// </summary>
        private ClouderProject(string path) : base(path)
        {
        }

        /// <summary>
        /// Sets IsV4 before the storage is opened. Exceptions reach the caller, unlike TryOpen.
        /// </summary>
        public static ClouderProject OpenOrCreate(string pathOrName, string bucketName = null, bool asV4 = false)
        {
            ClouderProject prj = new ClouderProject(pathOrName);
            prj.IsV4 = asV4;
            prj.openOrCreateFolderStorage(bucketName);
            return prj;
        }

        /// <summary>
        /// Opens like Open without the V4 flag, but any exception is logged and turned into a null
        /// result.
        /// </summary>
        public static ClouderProject TryOpen(string pathOrName, string bucketName = null, bool readOnly = false)
        {
            try {
                ClouderProject prj = new ClouderProject(pathOrName);
                prj.openFolderStorage(bucketName, readOnly);
                return prj;
            } catch(Exception ex) {
                Log.Write("{0}", ex.ToString());
                return null;
            }
        }

        public static ClouderProject Open(string pathOrName, string bucketName = null, bool readOnly = false, bool asV4 = false)
        {
            ClouderProject prj = new ClouderProject(pathOrName);
            prj.IsV4 = asV4;
            prj.openFolderStorage(bucketName, readOnly);
            return prj;
        }

        /// <summary>
        /// Overload for callers that do not need the raw JSON.
        /// </summary>
        internal static ResultInfo GetHeader(ProjectReference reference, out ClouderProjectInfo header)
        {
            JsonData data;
            return GetHeader(reference, out header, out data);
        }

        /// <summary>
        /// Drops the shared header cache, so the next GetHeader asks the server. commitV5 calls it
        /// after a thumbnail or title change.
        /// </summary>
        internal static void ClearProjectInfoCache()
        {
            lock(getHeaderLock) {
                _currentHeader = null;
                _data = null;
            }
        }

        /// <summary>
        /// Returns the project header for a bucket from a single static cache shared by all
        /// projects. The cache is used only for the same bucket and user token, and only with more
        /// than 100 minutes left before Expired. Otherwise it requests projectGet and parses title,
        /// previews, access, license, permissions, tags and external links into a new cached
        /// header. On other failures, a header with access NONE is cached. Unless the error was
        /// USER_RIGHTS or 502, that header's access level comes from the cached team list entry
        /// matching the current user's email.
        /// </summary>
        internal static ResultInfo GetHeader(ProjectReference reference, out ClouderProjectInfo header, out JsonData data)
        {
            string bucketName = reference.BucketName;
            data = null;

            if(String.IsNullOrEmpty(bucketName)) {
                header = new ClouderProjectInfo(null, null);
                return new ResultInfo(Result.NO_OBJECT, "projectId is empty");
            }

            lock(getHeaderLock) {
                if(_currentHeader != null) {
                    TimeSpan remaind = _currentHeader.Expired - DateTime.Now;
                    if(remaind.TotalMinutes > 100
                        && UserInfo.IsLogin
                        && _currentHeader.UserToken == UserInfo.CurrentUser.Token
                        && _currentHeader.bucketName == bucketName) {
                        // The cached JSON is handed out as a deep copy made by a
                        // serialize-and-parse round trip, so callers cannot change the cached
                        // tree.
                        data = _data == null ? null : JsonMapper.ToObject(JsonMapper.ToJson(_data));
                        header = _currentHeader;
                        return new ResultInfo(Result.OK);
                    }
                }
                using(var stopwatch = new ralveto.Utils.LogStopwatch("GetHeader", null, true, false, 10)) {
                    _currentHeader = null;
                    _data = null;
                    header = null;

                    if(!UserInfo.IsLogin) {
                        header = new ClouderProjectInfo(null, null) { bucketName = bucketName };
                        header = _currentHeader;
                        return new ResultInfo(Result.USER_NOT_LOGIN);
                    }

                    Web.RequestParams requestParams = new Web.RequestParams();
                    requestParams.Add(Web.PROJECT_ID_TAG, bucketName);

                    data = null;
                    ResultInfo res;
                    // Three attempts at most. A 501 response is retried after 500 ms, and after
                    // the third try a plain CLOUD_RESPONSE_501 is returned. A 404 returns at once
                    // without caching anything.
                    for(int j = 0, jMax = 3; ; ) {
                        try {
                            data = Web.Request(Web.Methods.projectGet, out res, requestParams.Get());
                        } catch(Exception ex) {
                            Log.Write(ex.ToString());
                            res = RevisionControl.processUnknownExceptionInfo(ex, "GetAuth2faTicket");
                        }
                        if(res.res == Result.OK)
                            break;
                        if(res.res != Result.CLOUD_RESPONSE_501) {
                            if(res.res == Result.CLOUD_RESPONSE_404) {// project not found
                                return res;
                            }
                            _currentHeader = new ClouderProjectInfo(null, null) { bucketName = bucketName, accessLevel = ProjectAccess.NONE };
                            if(res.res != Result.CLOUD_RESPONSE_404 && res.res != Result.USER_RIGHTS && res.res != Result.CLOUD_RESPONSE_502) {
                                var users = MarkerAPI.Cache.TeamLoad(reference);
                                if(users != null) {
                                    foreach(var u in users) {
                                        if(UserInfo.IsUserEmailSameAsCurrent(u.EMail)) {
                                            _currentHeader.accessLevel = (ProjectAccess)u.AccessLevel;
                                            break;
                                        }
                                    }
                                }
                            }
                            header = _currentHeader;
                            return res;
                        }
                        if(++j >= jMax)
                            return new ResultInfo(Result.CLOUD_RESPONSE_501);
                        System.Threading.Thread.Sleep(500);
                    }

                    // A copy of the raw response is cached before parsing, so later cache hits can
                    // return it too.
                    _data = JsonMapper.ToObject(JsonMapper.ToJson(data));
                    JsonData author = null;
                    JsonData metaProject = data["revision"];
                    int metaRevNum = 0;
                    long project_size = 0;
                    ProjectAccess accessLevel = ProjectAccess.NONE;

                    // A response without revision data is treated as project-not-found, and no
                    // header is cached in that case.
                    if(metaProject != null) {
                        author = (JsonData)metaProject["author"];
                        metaRevNum = (int)metaProject["number"];
                        project_size = (long)metaProject["size"];
                    } else
                        return new ResultInfo(Result.CLOUD_RESPONSE_404,"No revision data");
                    accessLevel = User.readAccessLevel(data, "accessLevel");
                    var preview = data["preview"];
                    string srcBig = preview != null ? (string)preview : null;
                    preview = data["smallPreview"];
                    string srcSmall = preview != null ? (string)preview : null;

                    // Projects on local storage report isLocal and the folder in localPath, which
                    // becomes header.localStorage.
                    bool isLocal;
                    data.TryGetValue("isLocal", out isLocal);
                    string localPath = null;
                    if(isLocal)
                        data.TryGetValue("localPath", out localPath);

                    header = new ClouderProjectInfo(srcBig, srcSmall) {
                        bucketName = data["id"].ToString(),
                        Name = (string)data["title"],
                        accessLevel = accessLevel,
                        localStorage = localPath
                    };
                    data.TryGetValue("uuid", out header.uuid);
                    data.TryGetValue("abbreviate", out header.abbreviate);
                    data.TryGetValue("frozen", out header.suspended);
                    data.TryGetValue("archived", out header.archived);
                    // -1 marks an absent viewpoint. memberLicenseId is set to -1 only when a
                    // member license exists without an id; with no member license at all it keeps
                    // its default.
                    if(!data.TryGetValue("viewpoint", out header.viewpoint))
                        header.viewpoint = -1;

                    {
                        JsonData member, licenseData;
                        if(data.TryGetValue("member", out member) && member.TryGetValue("license", out licenseData) && !licenseData.TryGetValue("id", out header.memberLicenseId))
                            header.memberLicenseId = -1;
                        data.TryGetValue("license_id", out header.license_id);
                        int license_role = 0;
                        if(data.TryGetValue("licenseRole", out license_role))
                            header.license_role = (UserInfo.UserRole)license_role;
                        int disableRegularIssueCreation;
                        if(data.TryGetValue("disableRegularIssueCreation", out disableRegularIssueCreation)) {
                            header.RegularIssuesCreationDisabled = disableRegularIssueCreation != 0;
                        }
                        if(data.TryGetValue("owner", out JsonData owner))
                            owner.TryGetValue("fullname", out header.ownerFullName);


                        var revision = header.revision;
                        revision.number = (int)metaProject["number"];
                        revision.author.fullName = User.GetFullName(author);
                        revision.author.id = (int)author["id"];
                        revision.description = (string)metaProject["description"];
                        revision.projectVersion = (string)metaProject["project_version"];
                        readParamsFromDesc(revision.description, out revision.desc4);
                        revision.date = RevisionControl.getDate(metaProject["created"]);

                        _currentHeader = header;
                        stopwatch.ExtInfo = string.Format("access = {0}", _currentHeader.accessLevel);

                        // Permissions start as 78 entries that allow author and assigned and deny
                        // user. The JSON then overrides these defaults, and the email ties the
                        // result to the current user.
                        if(data.TryGetValue("permissions", out JsonData permissions)) {
                            var p = new SPermissions {
                                ops = new List<SPermission>(78),
                            };
                            for(int i = 0; i < 78; i++)
                                p.ops.Add(new SPermission { author = true, assigned = true, user = false });
                            p.email = UserInfo.CurrentUserEMail;
                            SMarker.PermissionsFromJson(permissions, p);
                            header.Permisions = p;
                        }
                        if(data.TryGetValue("issueTags", out JsonData issueTags) && issueTags != null) {
                            header.markerTags = JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(issueTags));
                        }
                        if(data.TryGetValue("externalLinks", out JsonData linksData) && linksData != null) {
                            header.ExternalLinks = AccountManager.ProjectExternalLinksFromJson(linksData);
                            if(header.ExternalLinks != null)
                                header.ExternalLinks.email = UserInfo.CurrentUserEMail;
                        }
                    }
                }
            }

            return new ResultInfo(Result.OK);
        }

        /// <summary>
        /// A description is an asterisk followed by the LitJson form of RevisionDesc4, and
        /// readParamsFromDesc strips that first character again.
        /// </summary>
        static string writeParamsToDesc(RevisionDesc4 desc)
        {
            return "*" + JsonMapper.ToJson(desc);
        }

        /// <summary>
        /// Returns false with a default value for null, empty or one-character input and for
        /// anything that fails to parse. The first character is skipped without being checked.
        /// </summary>
        internal static bool readParamsFromDesc(string desc, out RevisionDesc4 revDesc)
        {
            try {
                if(String.IsNullOrEmpty(desc) || desc.Length < 2) {
                    revDesc = default;
                    return false;
                }
                revDesc = JsonMapper.ToObject<RevisionDesc4>(desc.Substring(1));

            } catch {
                revDesc = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Static, so downloads are merged across all project instances. Each key maps to the
        /// answers waiting for that file, and every access to the dictionary holds its own lock.
        /// </summary>
        private static Dictionary<string, List<System.Action<ResultInfo, string>>> requestsContent = new Dictionary<string, List<System.Action<ResultInfo, string>>>();

        // a project with no cloud bucket (made and opened on this machine) is local, as the viewer's callers read it
        public override bool IsLocal => string.IsNullOrEmpty(Params?.bucketName);

        /// <summary>
        /// The single cached header and raw JSON shared by every project, both guarded by
        /// getHeaderLock.
        /// </summary>
        static ClouderProjectInfo _currentHeader;
        static JsonData _data;

        /// <summary>
        /// Downloads a batch of request items at once and waits for all of them on one thread.
        /// Completions, progress ticks and user cancels all arrive through a blocking queue. The
        /// first failure becomes the batch result and cancels the remaining requests, unless the
        /// optional skip callback chooses to skip or retry that file. tcs_current and
        /// cancel_request coordinate a pending skip question with a user cancel.
        /// </summary>
        internal class TaskDownloadContents
        {
            ClouderProject project;
            Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> requestSkip;
            ProgressAsyncInterface progress;
            bool cancel_request;
            TaskCompletionSource<bool?> tcs_current;
            object tcs_access = new object();

            class QueueItem
            {
                public enum Op
                {
                    Progress = 0,
                    UserCancel,
                    End,
                }
                public Op op;
                public ResultInfo resInfo;
                public int indx = -1;
            }

            class ListItem
            {
                public RequestContentItem request_item;
                public ProgressAsync progress;
                public bool ended;
            }

            public TaskDownloadContents(ClouderProject project)
            {
                this.project = project;
            }

            /// <summary>
            /// Asks the caller's skip callback about one failed file and returns its answer as a
            /// task: true skips, false fails, null retries. Only one question is pending at a time,
            /// in tcs_current. A cancel resolves it with false, and an answer arriving after that
            /// is dropped because the task is no longer current. After a cancel, new questions
            /// resolve to false immediately.
            /// </summary>
            Task<bool?> requestSkipAsync(ralveto.Project.IContent content, ItemLocation item_location, ResultInfo resInfo)
            {
                var tcs = new TaskCompletionSource<bool?>();
                lock(tcs_access) {
                    if(cancel_request) {
                        tcs.SetResult(false);
                        return tcs.Task;
                    }
                    tcs_current = tcs;
                }
                requestSkip(project, content, item_location, resInfo, skip => {
                    lock(tcs_access) {
                        if(tcs_current == tcs) {
                            tcs_current = null;
                            tcs.TrySetResult(skip);
                        }
                    }
                });
                return tcs.Task;
            }

            /// <summary>
            /// Starts every request immediately, then takes queue events until every item has
            /// ended. End events record results, Progress events recompute the combined progress,
            /// and UserCancel sets the result to CANCEL and cancels every item's progress. An empty
            /// list returns OK without touching the progress.
            /// </summary>
            public async Task<ResultInfo> DoAsync(List<RequestContentItem> request_items, ProgressAsyncInterface _progress = null, int timeout = 0, int numAttemps = -1, int priority = 1,
                Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> _requestSkip = null)
            {
                requestSkip = _requestSkip;
                progress = _progress;
                ResultInfo result = ResultInfo.Ok;

                int count = request_items.Count;
                if(count == 0)
                    return result;

                // Each item weighs the same in the combined progress, for example 0.25 with four
                // items, whatever the file sizes.
                float itemPart = 1f / count;
                var items = new List<ListItem>(count);

                using(var queue = new BlockingCollection<QueueItem>()) {
                    if(progress != null) {
                        progress.set(0f);
                        // A user cancel first resolves any pending skip question with false, then
                        // queues UserCancel. The Add is wrapped because the listener can fire
                        // after the queue has been disposed.
                        progress.AddCancelRequestListener(() => {
                            lock(tcs_access) {
                                cancel_request = true;
                                if(tcs_current != null) {
                                    tcs_current.TrySetResult(false);
                                    tcs_current = null;
                                }
                            }
                            try {
                                queue.Add(new QueueItem() { op = QueueItem.Op.UserCancel });
                            } catch { }
                        });
                    }

                    int index = 0;
                    foreach(var request_item in request_items) {
                        int indx = index;
                        items.Add(new ListItem() {
                            request_item = request_item,
                            progress = new ProgressAsync(pr => {
                                queue.Add(new QueueItem() { op = QueueItem.Op.Progress, indx = indx });
                            }, false)
                        });
                        index++;
                    }

                    for(int i = 0; i < items.Count; i++) {
                        int indx = i;
                        var listItem = items[indx];
                        project.RequestContent(listItem.request_item, timeout, (_resInfo, filename) => {
                            queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo });
                        }, listItem.progress, numAttemps, priority, true);
                    }

                    bool wait = true;
                    while(wait) {
                        var queueItem = queue.Take();
                        switch(queueItem.op) {
                            case QueueItem.Op.End: {
                                var listItem = items[queueItem.indx];
                                listItem.ended = true;
                                if(queueItem.resInfo.IsOk) {
                                    listItem.progress.set(1f);
                                } else {
                                    // CANCEL results are not offered for skipping. For other
                                    // failures the skip answer decides: true turns the failure
                                    // into success, null clears ended and sends the request again,
                                    // and false keeps the failure.
                                    if(queueItem.resInfo.res != Result.CANCEL && requestSkip != null) {
                                        bool? skip = await requestSkipAsync(listItem.request_item.content, listItem.request_item.location, queueItem.resInfo);
                                        if(skip == true) {
                                            queueItem.resInfo = ResultInfo.Ok;
                                            listItem.progress.set(1f);
                                        } else if(!skip.HasValue) {
                                            // retry
                                            int indx = queueItem.indx;
                                            listItem.ended = false;
                                            listItem.progress.set(0f);
                                            listItem.progress.TaskEnded = false;
                                            project.RequestContent(listItem.request_item, timeout, (_resInfo, filename) => {
                                                queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo });
                                            }, listItem.progress, numAttemps, priority, true);
                                        }
                                    }
                                    // Only the first failure becomes the batch result, and it
                                    // cancels every item's progress so the other downloads stop. A
                                    // retried item is not ended and does not set the result.
                                    if(listItem.ended && result.IsOk) {
                                        result = queueItem.resInfo;
                                        if(!result.IsOk) {
                                            foreach(var item in items)
                                                item.progress.CancelRequest();
                                        }
                                    }
                                }

                                int ended = 0;
                                foreach(var item in items) {
                                    if(item.ended)
                                        ended++;
                                }
                                // The loop ends only when every item has ended, so cancelled
                                // requests still have to report End before DoAsync returns.
                                if(ended == items.Count)
                                    wait = false;
                                break;
                            }
                            case QueueItem.Op.Progress: {
                                if(!result.IsOk || progress == null)
                                    break;
                                // Combined progress is the mean of item progresses: four items at
                                // 1, 0.5, 0 and 0 give 1.5 × 0.25 = 0.375. Byte counts are summed
                                // as well, and the parent is updated only when the value moves by
                                // more than 0.01. Nothing is updated after a failure.
                                float sum = 0f;
                                long done = 0;
                                long total = 0;
                                int operation = progress.GetOperation(out long opDone, out long opTotal);
                                foreach(var item in items) {
                                    sum += item.progress.Get();
                                    item.progress.GetOperation(out long itemDone, out long itemTotal);
                                    done += itemDone;
                                    total += itemTotal;
                                }
                                sum *= itemPart;
                                if(Math.Abs(progress.Get() - sum) > 0.01f) {
                                    progress.setOperation(operation, done, total);
                                    progress.set(sum);
                                }
                                break;
                            }
                            case QueueItem.Op.UserCancel: {
                                if(!result.IsOk)
                                    break;
                                result = new ResultInfo(Result.CANCEL);
                                foreach(var item in items)
                                    item.progress.CancelRequest();
                                break;
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Pulls one kind of record for a revision range from a paged web method and inserts each
        /// page through insert, with up to ten page requests in flight. Do retries the whole step
        /// with smaller pages when the server reports CLOUD_ERROR_UPDATE_FAILED, calling rollback
        /// first to remove what the failed attempt inserted. When enabled, progress moves from its
        /// value at construction to progress_end in proportion to pages loaded.
        /// </summary>
        internal class UpdateV5Step<T>
        {
            string bucketName;
            Web.Methods method;
            int from;
            int to;
            Func<List<T>, ResultInfo> insert;
            Func<ResultInfo> rollback;

            ProgressAsyncInterface progress;
            float progress_begin;
            float progress_end;

            /// <summary>
            /// Linear interpolation: starting at 0.1 with progress_end 0.15, two of four pages
            /// loaded gives 0.125. A progress_end of 0 or less disables updates, which is how
            /// callers switch progress off.
            /// </summary>
            void progressUpdate(int pages_all, int pages_loaded)
            {
                if(progress_end > 0 && pages_all > 0 && progress != null) {
                    progress.set(progress_begin + (float)pages_loaded / (float)pages_all * (progress_end - progress_begin));
                }
            }

            /// <summary>
            /// Requests page 0 alone to learn the page count, then keeps up to ten requests in
            /// flight until all pages are requested, taking one result from the queue per pass.
            /// Each page's data array is deserialized and passed to insert inside the web callback.
            /// The first failed page becomes the result, cancels outstanding requests through
            /// progressCancel, and stops new ones. For the duration of the call, a cancel on the
            /// outer progress is forwarded to progressCancel.
            /// </summary>
            ResultInfo try_do(int limit)
            {
                ResultInfo res = ResultInfo.Ok;
                int req_page = 0;
                int pages = 0;

                int req_in_cnt = 0;
                int pages_loaded = 0;

                ProgressAsync progressCancel = new ProgressAsync(null, true);
                Action progressCancelAction = new Action(() => {
                    progressCancel.CancelRequest();
                });
                if(this.progress != null)
                    this.progress.AddCancelRequestListener(progressCancelAction);

                using(var queue = new BlockingCollection<ResultInfo>()) {
                    do {
                        // req_page == 0 lets the first request through before the page count is
                        // known; after that, pages bounds the requests.
                        while((req_in_cnt < 10) && (req_page == 0 || req_page < pages) && res.IsOk) {
                            int requestPage = req_page;

                            var progressItem = new ProgressAsync(null, true);
                            Action cancelAction = new Action(() => {
                                progressItem.CancelRequest();
                            });
                            progressCancel.AddCancelRequestListener(cancelAction);
                            Web.SendRequestAsyncArgs args = new Web.SendRequestAsyncArgs(true) {
                                progress = progressCancel
                            };
                            Web.RequestTry(method, args, (resInfo, jdata, sync) => {
                                progressCancel.RemCancelRequestListener(cancelAction);
                                if(resInfo.IsOk) {
                                    if(requestPage == 0)
                                        jdata.TryGetValue("pages", out pages);
                                    if(jdata.TryGetValue("data", out JsonData pageData) && pageData.IsArray && pageData.Count > 0) {
                                        try {
                                            var list = JsonMapper.ToObject<List<T>>(pageData.ToJson());
                                            resInfo = insert(list);
                                        } catch(Exception ex) {
                                            Log.Write(ex.ToString());
                                            resInfo = new ResultInfo(Result.UNSUCCESSFUL, null, ex);
                                        }
                                    }
                                }
                                queue.Add(resInfo);
                            }, Web.PROJECT_ID_TAG, bucketName, "from", from.ToString(), "to", to.ToString(),
                                       "page", req_page.ToString(), "limit", limit.ToString());
                            req_in_cnt++;
                            // Only page 0 goes out on the first pass. Its callback fills in pages
                            // before adding its result, so the count is known when the Take below
                            // returns.
                            if(++req_page == 1) break; // wait for page 0 having data: gives us `pages` !
                        }
                        // Each Take waits for one page. The loop continues while requests are
                        // outstanding, or right after page 0 when more pages remain. With five
                        // pages: page 0 alone, then pages 1 to 4 together, then four more Takes.
                        ResultInfo res_page = queue.Take();
                        req_in_cnt--;
                        pages_loaded++;
                        if(res.IsOk) {
                            res = res_page;
                            if(!res.IsOk)
                                progressCancel.CancelRequest();
                        }
                        progressUpdate(pages, pages_loaded);
                    } while((req_in_cnt > 0 || (req_page <= 1 && pages > 1)));
                }
                if(this.progress != null)
                    this.progress.RemCancelRequestListener(progressCancelAction);
                return res;
            }

            /// <summary>
            /// Page size shrinks to two thirds after each update failure, but not below 100: 1000,
            /// 666, 444, 296, 197, 131, then 100. A failure at 100 is returned. Success, user
            /// cancel and any other error return at once without rollback. Progress is reset to its
            /// start value before each retry.
            /// </summary>
            public ResultInfo Do()
            {
                int attemp_limit = 1000;
                while(true) {
                    ResultInfo result = try_do(attemp_limit);
                    if(result.IsOk || result.IsUserCancel || result.res != Result.CLOUD_ERROR_UPDATE_FAILED)
                        return result;  // result is valid

                    ResultInfo rollbackResult = rollback();
                    if(!rollbackResult.IsOk)
                        return rollbackResult;

                    // limit too big ? something goes wrong
                    if(attemp_limit == 100) {
                        return result;
                    }

                    attemp_limit = (attemp_limit * 2) / 3;
                    if(attemp_limit < 100)
                        attemp_limit = 100;
                    Log.Write(String.Format("UpdateV5Step records in page changed to {0}", attemp_limit));

                    if(progress_end > 0)
                        if(progress != null)
                            progress.set(progress_begin);
                }
            }

            public UpdateV5Step(string bucketName, Web.Methods method, int from, int to, ProgressAsyncInterface progress, float progress_end,
                Func<List<T>, ResultInfo> insert, Func<ResultInfo> rollback)
            {
                this.bucketName = bucketName;
                this.method = method;
                this.from = from;
                this.to = to;
                this.insert = insert;
                this.rollback = rollback;
                this.progress = progress;
                // The current progress value becomes the start of this step's range.
                if(progress != null)
                    progress_begin = progress.Get();
                this.progress_end = progress_end;
            }
        };

        /// <summary>
        /// Records every cloud path of a content received from the server in CloudContent, keyed
        /// like Item.Init and Item.Commit by the fingerprint of the lower-cased path. A later
        /// commit then treats those files as already uploaded. Existing records are kept, and
        /// external links and slots without a cloud path are skipped.
        /// </summary>
        void registerCloudContent(SQLiteConnection dbc, ralveto.Project.IContent content)
        {
            if(content == null)
                return;

            for(int pths = content.Pathes(), i = 0; i < pths; i++) {
                if(content.IsCDELinkByIndex(i))
                    continue;
                string cloud_path = content.CloudPathByIndex(i);
                if(string.IsNullOrEmpty(cloud_path))
                    continue;
                string cloud_path_lower = cloud_path.ToLowerInvariant();
                long cloud_fingerprint = (long)Hash.Long(cloud_path_lower);
                var cloudc = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
                if(cloudc == null) {
                    var loc = content.GetLocation(i);
                    var cloud_loc = new ItemLocation() {
                        file_name = cloud_path,
                        cloud_flags = loc.cloud_flags,
                        cloud_hash = loc.cloud_hash,
                        cloud_size = loc.cloud_size,
                        hash = loc.hash,
                        size = loc.size
                    };
                    cloudc = new CloudContent() {
                        hash = cloud_fingerprint,
                        location = ItemLocation.SerializeToBytes(cloud_loc)
                    };
                    dbc.Insert(cloudc);
                }
            }
        }

        /// <summary>
        /// Brings a revision range from the server into the local database in six UpdateV5Step
        /// passes: revisions, contents, documents, document contents, document parts and part
        /// contents. New revisions are inserted as COMMITED_AS_OLD and promoted to main only in the
        /// final transaction, so any failure or cancel can call update_rollback to remove the
        /// partial update. A range where from exceeds to returns OK at once.
        /// </summary>
        ResultInfo _updateV5(int fromRevisionNum, int toRevisionNum, ProgressAsyncInterface progress, bool updateProgress)
        {
            ResultInfo res = ResultInfo.Ok;

            if(fromRevisionNum > toRevisionNum)
                return res;

            // если часть контента была обновлена - удалить обновленный
            if(!update_rollback()) {
                return new ResultInfo(Result.DATABASE_ERROR);
            }

            // Rolls back and returns true when the last step failed or the progress requested a
            // cancel; a cancel is stored as CANCEL in res. It runs after every step.
            Func<bool> checkError = () => {
                if(!res.IsOk) {
                    update_rollback(); // local database updated
                    return true;
                }
                if(progress.isCancelRequest()) {
                    res = new ResultInfo(Result.CANCEL);
                    update_rollback();
                    return true;
                }
                return false;
            };

            // The step order matters. Each later step finds its parent rows by uuid with First(),
            // which throws when a revision, document or part from an earlier step is absent.
            if(updateProgress)
                progress.set(0.1f);

            // обновить ревизии
            res = new UpdateV5Step<ProjectRevJson>(this.Params.bucketName, Web.Methods.projectGetRevisions, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.15f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            // If the local viewer branch carries the uuid of an incoming revision,
                            // the viewer first gets a new uuid, since later steps look revisions
                            // up by uuid.
                            ProjectRev likebranch = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.VIEWER).FirstOrDefault();
                            foreach(var item in list) {
                                var rev = item.get();
                                rev.branch_type = ProjectBranchType.COMMITED_AS_OLD;
                                if(likebranch != null) {
                                    if(String.Equals(likebranch.uuid, rev.uuid)) {
                                        // viewer branch has the uuid of a received revision - give the viewer a new uuid
                                        updateRevisionFields(dbc, likebranch, r => {
                                            r.uuid = Guid.NewGuid().ToString("N");
                                        });
                                    }
                                }

                                dbc.Insert(rev);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    // Rollback deletes only COMMITED_AS_OLD rows in the range and leaves main
                    // revisions alone.
                    return try_transaction_commit(dbc => {
                        var revs = dbc.Table<ProjectRev>()
                            .Where(row => row.number >= fromRevisionNum && row.number <= toRevisionNum && row.branch_type == ProjectBranchType.COMMITED_AS_OLD);
                        if(revs != null) {
                            foreach(var rev in revs) {
                                dbc.Delete(rev);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // обновить контент
            res = new UpdateV5Step<ContentJson>(this.Params.bucketName, Web.Methods.projectGetContents, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.20f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            foreach(var item in list) {
                                var cnt = item.get(out var location_name, out byte[] location_data);
                                var ext_rev = dbc.Table<ProjectRev>().Where(row => row.uuid == item.revision_uuid).First();
                                cnt.project_revision_id = ext_rev.id;
                                Project.Insert(dbc, cnt, location_name, location_data);

                                // Contents with location data also register their cloud files, so
                                // files that arrived from the server are not uploaded again by a
                                // later commit.
                                if(location_data != null)
                                    registerCloudContent(dbc, createContent(cnt, location_data));
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    return try_transaction_commit(dbc => {
                        // если часть контента была обновлена и создан crash : удалить все контенты с этим номером ревизии
                        for(int num = fromRevisionNum; num <= toRevisionNum; num++) {
                            ProjectRev ologRev = dbc.Table<ProjectRev>().
                                Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD && row.number == num)
                                .FirstOrDefault();
                            if(ologRev != null) {
                                var contents = dbc.Table<ralveto.db.Content>()
                                .Where(row => row.project_revision_id == ologRev.id);
                                if(contents != null) {
                                    foreach(var content in contents) {
                                        Project.Delete(dbc, content);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // обновить документы
            res = new UpdateV5Step<DocumentJson>(this.Params.bucketName, Web.Methods.projectGetDocuments, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.35f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            foreach(var item in list) {
                                var doc = item.get();
                                var ext_rev = dbc.Table<ProjectRev>().Where(row => row.uuid == item.revision_uuid).First();
                                doc.created_project_revision_id = ext_rev.id;
                                dbc.Insert(doc);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    return try_transaction_commit(dbc => {
                        // если часть контента была обновлена и создан crash : удалить все контенты с этим номером ревизии
                        for(int num = fromRevisionNum; num <= toRevisionNum; num++) {
                            ProjectRev ologRev = dbc.Table<ProjectRev>().
                                Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD && row.number == num)
                                .FirstOrDefault();
                            if(ologRev != null) {
                                var docs = dbc.Table<ralveto.db.Document>()
                                .Where(row => row.created_project_revision_id == ologRev.id);
                                if(docs != null) {
                                    foreach(var doc in docs) {
                                        dbc.Delete(doc);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // обновить контент документов
            res = new UpdateV5Step<DocumentContentJson>(this.Params.bucketName, Web.Methods.projectGetDocumentContents, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.55f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            foreach(var item in list) {
                                var cnt = item.get(out var location_name, out byte[] location_data);
                                var doc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == item.document_uuid).First();
                                var ext_rev = dbc.Table<ProjectRev>().Where(row => row.uuid == item.revision_uuid).First();
                                cnt.document_id = doc.id;
                                cnt.project_revision_id = ext_rev.id;
                                Project.Insert(dbc, cnt, location_name, location_data);
                                if(location_data != null)
                                    registerCloudContent(dbc, createDocumentContent(cnt, doc.type, location_data));
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    return try_transaction_commit(dbc => {
                        // если часть контента была обновлена и создан crash : удалить все контенты с этим номером ревизии
                        for(int num = fromRevisionNum; num <= toRevisionNum; num++) {
                            ProjectRev ologRev = dbc.Table<ProjectRev>().
                                Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD && row.number == num)
                                .FirstOrDefault();
                            if(ologRev != null) {
                                var cnts = dbc.Table<DocumentContent>()
                                .Where(row => row.project_revision_id == ologRev.id);
                                if(cnts != null) {
                                    foreach(var cnt in cnts) {
                                        Project.Delete(dbc, cnt);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // обновить разделы документов
            res = new UpdateV5Step<DocumentPartJson>(this.Params.bucketName, Web.Methods.projectGetDocumentParts, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.60f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            foreach(var item in list) {
                                var doc = item.get();
                                var ext_doc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == item.document_uuid).First();
                                var ext_rev = dbc.Table<ProjectRev>().Where(row => row.uuid == item.revision_uuid).First();
                                doc.document_id = ext_doc.id;
                                doc.created_project_revision_id = ext_rev.id;
                                dbc.Insert(doc);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    return try_transaction_commit(dbc => {
                        // если часть контента была обновлена и создан crash : удалить все контенты с этим номером ревизии
                        for(int num = fromRevisionNum; num <= toRevisionNum; num++) {
                            ProjectRev ologRev = dbc.Table<ProjectRev>().
                                Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD && row.number == num)
                                .FirstOrDefault();
                            if(ologRev != null) {
                                var parts = dbc.Table<ralveto.db.DocumentPart>()
                                .Where(row => row.created_project_revision_id == ologRev.id);
                                if(parts != null) {
                                    foreach(var part in parts) {
                                        dbc.Delete(part);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // обновить контент разделов документов
            res = new UpdateV5Step<DocumentPartContentJson>(this.Params.bucketName, Web.Methods.projectGetDocumentPartContents, fromRevisionNum, toRevisionNum, progress, updateProgress ? 0.99f : -1,
                list => {
                    ResultInfo _res = ResultInfo.Ok;
                    if(list != null) {
                        _res = try_transaction_commit(dbc => {
                            foreach(var item in list) {
                                var cnt = item.get(out var location_name, out byte[] location_data);
                                var doc = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.uuid == item.document_part_uuid).First();
                                var ext_rev = dbc.Table<ProjectRev>().Where(row => row.uuid == item.revision_uuid).First();
                                cnt.document_part_id = doc.id;
                                cnt.project_revision_id = ext_rev.id;
                                Project.Insert(dbc, cnt, location_name, location_data);
                                if(location_data != null)
                                    registerCloudContent(dbc, createDocumentPartContent(cnt, doc.type, location_data));
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return _res;
                },
                () => {
                    return try_transaction_commit(dbc => {
                        // если часть контента была обновлена и создан crash : удалить все контенты с этим номером ревизии
                        for(int num = fromRevisionNum; num <= toRevisionNum; num++) {
                            ProjectRev ologRev = dbc.Table<ProjectRev>().
                                Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD && row.number == num)
                                .FirstOrDefault();
                            if(ologRev != null) {
                                var cnts = dbc.Table<DocumentPartContent>()
                                .Where(row => row.project_revision_id == ologRev.id);
                                if(cnts != null) {
                                    foreach(var cnt in cnts) {
                                        Project.Delete(dbc, cnt);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }).Do();
            if(checkError())
                return res;

            // The final transaction promotes every COMMITED_AS_OLD revision to main. It moves
            // last_update_revision_number to the highest promoted number above its current value.
            // updatedRev is that highest revision, or null when none is newer.
            res = try_transaction_commit(dbc => {
                int lastRevNum = this.ParamAsInt(ProjectParamType.last_update_revision_number);
                var revs = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD);
                ProjectRev updatedRev = null;
                foreach(var rev in revs) {
                    rev.branch_type = ProjectBranchType.main;
                    dbc.Update(rev);
                    if(lastRevNum < rev.number) {
                        lastRevNum = rev.number;
                        updatedRev = rev;
                    }
                }

                // ограничение выбранной ревизии при update проекта
                if(updatedRev != null && !this.ParamAsBool(ProjectParamType.home_viewpoint_changed)) {

                    // The home viewpoint follows the newest revision only when the user has not
                    // changed it. With a current viewer on a non-empty project this goes through
                    // HomeViewPointSet; otherwise the viewer row is updated directly. In both
                    // cases it applies only when the new revision is at least as new as the
                    // viewer's.
                    if(!this.Prj4_IsEmpty() && this.currentProjectRev.branch_type == ProjectBranchType.VIEWER) {
                        if(updatedRev.number >= this.currentProjectRev.number)
                            HomeViewPointSet(updatedRev.home_viewpoint_uuid);
                            
                    } else {
                        var current = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.VIEWER)
                                .FirstOrDefault();
                        if(current != null && updatedRev.number >= current.number) {
                            if(!String.Equals(updatedRev.home_viewpoint_uuid, current.home_viewpoint_uuid)) {
                                current.home_viewpoint_uuid = updatedRev.home_viewpoint_uuid;
                                dbc.Update(current);
                            }
                        }
                    }
                }

                return ParamSet(ProjectParamType.last_update_revision_number, lastRevNum);
            });
            // A failure here leaves COMMITED_AS_OLD rows behind, which update_rollback deletes.
            if(res.res != Result.OK) {
                update_rollback();
                return res;
            }

            if(updateProgress)
                progress.set(1.0f);

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Initializes the parameters of a freshly downloaded project from the cloud header and the
        /// license in one transaction, stopping at the first failed write. It then replaces any
        /// viewer branch with a new one and creates a revision slice for it. Returns DATABASE_ERROR
        /// when there is no last revision.
        /// </summary>
        internal ResultInfo fillProjectProps(ClouderProjectInfo clouderProjectInfo, UserInfo.License lic)
        {
            return try_transaction_commit(dbc => {
                Responce last_rev_resp = queryLastRevision();
                if(last_rev_resp == null)
                    return new ResultInfo(Result.DATABASE_ERROR);

                ResultInfo res = ParamSet(ProjectParamType.project_created, true);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.bucket_name, clouderProjectInfo.bucketName);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.uuid, clouderProjectInfo.uuid);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.license_id, clouderProjectInfo.license_id);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.regularIssuesCreationDisabled, clouderProjectInfo.RegularIssuesCreationDisabled);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.ownerFullName, clouderProjectInfo.ownerFullName);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.clashAutomation, lic.clashAutomation);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.allowClashBCFExport, lic.allowClashBCFExport);
                if(!res.IsOk)
                    return res;


                if(UserInfo.CurrentUser.ServerRegion != null) {
                    res = ParamSet(ProjectParamType.region, UserInfo.CurrentUser.ServerRegion.id);
                    if(!res.IsOk)
                        return res;
                }

                res = ParamSet(ProjectParamType.title, clouderProjectInfo.Name);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.abbreviate, clouderProjectInfo.abbreviate);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.cloud_storage_api, this.Params.cloudStorage == null ? null : this.Params.cloudStorage.api);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.cloud_storage_local_dir, this.Params.GetLocalStoragePath());
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.last_revision_id, last_rev_resp.id);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.last_update_revision_number, last_rev_resp.number);
                if(!res.IsOk)
                    return res;

                if(clouderProjectInfo.Permisions != null) {
                    res = ParamSet(ProjectParamType.permissions, SPermissions.SerializeToBytes(clouderProjectInfo.Permisions));
                    if(!res.IsOk)
                        return res;
                }

                if(clouderProjectInfo.ExternalLinks != null) {
                    res = ParamSet(ProjectParamType.external_links, ProjectExternalLinks.SerializeToBytes(clouderProjectInfo.ExternalLinks));
                    if(!res.IsOk)
                        return res;
                }

                ProjectRev g0 = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.VIEWER)
                                .FirstOrDefault();
                if(g0 != null) {
                    dbc.Delete(g0);
                }
                ProjectRev viewer = dbc.Find<ProjectRev>(last_rev_resp.id);
                // The new viewer copies the number, project version and home viewpoint of the last
                // revision. It gets a fresh uuid, the current user as author, and the current UTC
                // time.
                var v0 = new ProjectRev() {
                    uuid = Guid.NewGuid().ToString("N"),
                    branch_type = ProjectBranchType.VIEWER,
                    branch_folder = null,
                    author = UserInfo.CurrentUserEMail,
                    created = DateTime.Now.ToUniversalTime(),
                    project_version = viewer.project_version,
                    home_viewpoint_uuid = viewer.home_viewpoint_uuid,
                    number = viewer.number
                };
                dbc.Insert(v0);

                revisionSliceCreate(dbc, v0);

                return new ResultInfo(Result.OK);
            });
        }

        /// <summary>
        /// Points last_revision_id at the newest revision; updateV4 calls it when it skips a
        /// revision that is already local.
        /// </summary>
        internal ResultInfo updateProjectParamLastRevision()
        {
            var result = try_transaction_commit(dbc => {
                Responce last_rev_resp = queryLastRevision();
                if(last_rev_resp == null)
                    return new ResultInfo(Result.DATABASE_ERROR);
                return ParamSet(ProjectParamType.last_revision_id, last_rev_resp.id);
            });
            return result;
        }

        // project params already updated actual
        internal ResultInfo updateNewProjectParams()
        {
            // update project params
            projectReference = null;
            // projectReference is cleared above, so it is built again from the new parameters.
            // Bucket name, uuid, license, region and cloud storage settings are then written from
            // Params, with the storage settings skipped when Params has none.
            var result = try_transaction_commit(dbc => {

                ResultInfo res = ParamSet(ProjectParamType.bucket_name, this.Params.bucketName);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.uuid, this.Params.uuid);
                if(!res.IsOk)
                    return res;

                res = ParamSet(ProjectParamType.license_id, this.Params.license_id);
                if(!res.IsOk)
                    return res;

                if(UserInfo.CurrentUser.ServerRegion != null) {
                    res = ParamSet(ProjectParamType.region, UserInfo.CurrentUser.ServerRegion.id);
                    if(!res.IsOk)
                        return res;
                }

                if(this.Params.cloudStorage != null) {
                    res = ParamSet(ProjectParamType.cloud_storage_api, this.Params.cloudStorage.api);
                    if(!res.IsOk)
                        return res;

                    res = ParamSet(ProjectParamType.cloud_storage_local_dir, this.Params.cloudStorage.localDir);
                    if(!res.IsOk)
                        return res;
                }

                return ResultInfo.Ok;
            });
            return result;
        }

        /// <summary>
        /// Storage client used by the upload code; the getter hides a disposed client by returning
        /// null.
        /// </summary>
        amazon.lib.WebStorage.Client _client;

        internal amazon.lib.WebStorage.Client client {
            get {
                if(_client != null) {
                    if(!_client.IsDisposed)
                        return _client;
                    return null;
                }
                return null;
            }
            set {
                _client = value;
            }
        }

        /// <summary>
        /// Writes a new local storage folder only when it differs from the stored one, and ignores
        /// null or empty paths.
        /// </summary>
        internal void tryUpdateLocalStoragePath(string path)
        {
            if(string.IsNullOrEmpty(path))
                return;

            string localPath = ParamAsString(ProjectParamType.cloud_storage_local_dir);
            if(!string.Equals(localPath, path))
                ParamSet(ProjectParamType.cloud_storage_local_dir, path);
        }

        /// <summary>
        /// Deletes every COMMITED_AS_OLD revision left by an unfinished update through
        /// DeleteBranch, in one transaction. Returns false when any deletion fails or the
        /// transaction does not end OK.
        /// </summary>
        internal bool update_rollback()
        {
            return this.try_transaction_commit(dbc => {
                var revs = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.COMMITED_AS_OLD);
                if(revs != null) {
                    foreach(var rev in revs) {
                        if(!DeleteBranch(rev, true))
                            return new ResultInfo(Result.DATABASE_ERROR);
                    }
                }
                return new ResultInfo(Result.OK);
            }).res == Result.OK;
        }

        /// <summary>
        /// Updates the project from the server for revisions fromRevisionNum to toRevisionNum. It
        /// first refreshes the title, unless the user changed it, and the preview link from the
        /// cloud header. It then skips revisions already present as local main revisions and runs
        /// _updateV5 with progress for the rest. Ranges below an existing local main revision are
        /// updated without progress.
        /// </summary>
        internal ResultInfo updateV4(int fromRevisionNum, int toRevisionNum, ProgressAsyncInterface progress)
        {
            // update title, if project name changed at cloud
            if(!Prj4_IsEmpty() && !this.ParamAsBool(ProjectParamType.title_changed)) {
                var cres = GetHeader(this.GetProjectReference(), out var header);
                if(cres.IsOk) {
                    var title = header.Name;
                    var title0 = ParamAsString(ProjectParamType.title);
                    if(!String.Equals(title0, title))
                        Prj4_UpdateTitle(title, false); // commit title immediatelly
                }
            }

            // update current viewpoint image
            var curHeader = GetHeader(this.GetProjectReference(), out var curClouderHeader);
            if(curHeader.IsOk) {
                // The small preview link is stored as thumb_url, written only when it differs.
                var bigsrc = curClouderHeader.SmallPreviewLink;
                var preview0 = ParamAsString(ProjectParamType.thumb_url);
                if(!String.Equals(preview0, bigsrc)) {
                    ParamSet(ProjectParamType.thumb_url, bigsrc);
                }
            }

            // Example: fetching 5 to 10 while the last local main revision is 7 first updates 5 to
            // 6. If 7 remains the last main revision, it equals fromRevisionNum, so its number is
            // recorded and the range moves on to 8. Then 7 is below 8, the loop ends, and 8 to 10
            // are updated with progress. A local revision newer than toRevisionNum also ends the
            // loop.
            while(true) {
                ProjectRev last_main_rev = null;
                this.try_transaction_rollback(dbc => {
                    int last_main_id = this.Prj4_QueryLastRevision(ProjectBranchType.main);
                    if(last_main_id != 0)
                        last_main_rev = dbc.Find<ProjectRev>(last_main_id);
                    return ResultInfo.Ok;
                });
                if(last_main_rev == null || last_main_rev.number < fromRevisionNum)
                    break;
                if(fromRevisionNum == last_main_rev.number) {
                    var res = try_transaction_commit(dbc => {
                        var res0 = ParamSet(ProjectParamType.last_update_revision_number, last_main_rev.number);
                        if(!res0.IsOk)
                            return res0;
                        return updateProjectParamLastRevision();
                   });
                    if(!res.IsOk)
                        return res;
                    fromRevisionNum++;
                } else if(last_main_rev.number > toRevisionNum)
                    break;
                else {
                    int _toRevisionNum = last_main_rev.number - 1;
                    var res = _updateV5(fromRevisionNum, _toRevisionNum, progress, false);
                    if(!res.IsOk)
                        return res;
                    fromRevisionNum = _toRevisionNum + 1;
                }
            }

            return _updateV5(fromRevisionNum, toRevisionNum, progress, true);
        }

        /// <summary>
        /// Cleans the project's local storage. It stops when gc_branches fails, passes all content
        /// and the excluded names .cde, .markers and .clashes to gc_folders, and can unload closed
        /// issue content. It lets the Procore, Box and Forge modules collect their caches, trims
        /// the provider files they report to the configured size, and finally cleans the CDE temp
        /// folder.
        /// </summary>
        public override void Prj4_GC()
        {
            vim.LoadFullCahceAndGCSettings autoSettings;

            if(!gc_branches())
                return;

            var all_content = this.AllContent(false);

            var excludeNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            excludeNames.Add(".cde");
            excludeNames.Add(".markers");
            excludeNames.Add(".clashes");

            gc_folders(all_content, excludeNames);

            autoSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
            if(autoSettings.UnloadClosedIssuesContent) {
                Marker.api.UnloadClosedIssuesContent();
            }

            var procore_last_gcopen = Procore.GC(this, Marker.api, autoSettings, all_content);
            // The Box and Forge lists are appended to the Procore list, which is changed in place.
            var lastGCOpenItems = procore_last_gcopen;
            var box_last_gcopen = Box.GC(this, Marker.api, autoSettings, all_content);
            foreach(var r in box_last_gcopen)
                lastGCOpenItems.Add(r);
            var forge_last_gcopen = Forge.GC(this, Marker.api, autoSettings, all_content);
            foreach(var r in forge_last_gcopen)
                lastGCOpenItems.Add(r);

            // remove old storage files
            if(lastGCOpenItems.Count > 0 && autoSettings.cde.EnableMaxTempSize) {
                // The limit is converted from megabytes to bytes: 500 MB gives 524 288 000 bytes.
                long totalLengthLimit = autoSettings.cde.MaxTempSizeMB * 1024L * 1024L;

                // remove oldest files
                lastGCOpenItems.Sort((f0, f1) => {
                    // The comparison puts the most recently opened files first.
                    var cmp = (f1.last_open - f0.last_open).Ticks; 
                    if(cmp < 0)
                        return -1;
                    else if(cmp == 0)
                        return 0;
                    return 1;
                });
                long totalCacheLength = 0;
                // Sizes are added newest first, and every file from the one that crosses the limit
                // onward is deleted; deleted files still count toward the total. With a 100 MB
                // limit and files of 60, 50 and 30 MB, the totals 60, 110 and 140 keep the first
                // file and delete the other two.
                foreach(var f in lastGCOpenItems) {
                    totalCacheLength += f.file.Length;
                    if(totalCacheLength > totalLengthLimit) {
                        try {
                            f.file.Delete();
                        } catch(Exception ex) {
                            Log.Write(ex.ToString());
                        }
                    }
                }
            }
            
            vim.CDETmp.Clean();
        }
    }
}

/*
 * Manages a project's local SQLite data. CloudToLocal detaches a cloud project: in one committed
 * transaction it moves every content row it keeps onto a single revision, deletes the rest, and
 * resets the cloud parameters. ClearCloudFlags clears the cloud marks on content locations,
 * RenameGuids regenerates uuids, and a family of getters builds Cad objects from cad document rows
 * and their contents. Nearly every method runs its database work through try_transaction_commit or
 * try_transaction_rollback, which hand a SQLiteConnection to a lambda. clearDB can save
 * ImportLocal rows into ImportLocalSave before wiping tables and sets project_cleared, and
 * tryRestoreImportLocals merges the saved rows back and lowers that flag again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using static ralveto.Utils;
using ralveto.db;
using System.Linq.Expressions;
using amazon.lib;
using vim;
using SQLite;
using System.Data;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		/// <summary>
		/// Selects the revision first; a negative revision keeps the current viewer revision. It
		/// then rewrites the database in one committed transaction and runs VACUUM last. It returns
		/// WrongParameters without touching the database when the selected revision does not match
		/// the request, and otherwise returns the transaction result.
		/// </summary>
		public amazon.lib.ResultInfo CloudToLocal(int revision)
		{
			Int32 curViewRev = this.Prj4_selectViewerRevision();
			// SelectRevisonByNumber's return value is checked again below, so a request it cannot
			// satisfy stops the method before any row changes.
			if (revision >= 0 && curViewRev != revision)
				curViewRev = this.SelectRevisonByNumber(revision, true);

			if (revision >= 0 && curViewRev != revision)
				return new ResultInfo(Result.WrongParameters);

			// cur is captured before the transaction. Every kept row is stamped with cur.id, and
			// cur is the only ProjectRev row left at the end.
			ProjectRev cur = this._currentProjectRev;
			// Zeroes the cloud hash and size of every location and clears only the flag bit of
			// value 2, so flags 7 become 5. Each location is written back through UpdateLocation;
			// null content and null locations are skipped.
			Action<IContent> clearCloudFlag = (cnt) =>
			{
				if (cnt != null)
				{
					int pathes = cnt.Pathes();
					for (int j = 0; j < pathes; ++j)
					{
						ItemLocation location = cnt.GetLocation(j);
						if (location != null)
						{
							location.cloud_hash = 0;
							location.cloud_size = 0;
							location.cloud_flags &= ~2;
							cnt.UpdateLocation(j, location);
						}
					}
				}
			};

			ResultInfo res = ResultInfo.Ok;

			res = try_transaction_commit(
				(dbc) =>
				{
					revisionSliceCreate(dbc, cur);

					//CDE
					var sceneDefinition = queryContent(ContentType.v_scene_definition, null);
					if (sceneDefinition == null || sceneDefinition.location == null)
						foreach (ContentType ct in new ContentType[] { ContentType.ana_cde, ContentType.iam_cde, ContentType.spa_cde, ContentType.v_scene, ContentType.v_model, ContentType.xlsx_cde, ContentType.v_scene_definition })
						{
							var resCnt = queryContent(ct);
							if (resCnt != null && resCnt.project_revision_id == cur.id)
							{
								Delete(dbc, dbc.Find<db.Content>(resCnt.content_id));
							}
						}
					else
					{
						// With a located scene definition, a row is deleted only when it has no
						// location and already belongs to cur. Every other row, including a
						// location-less row from an older revision, is moved to cur and has its
						// cloud marks cleared.
						foreach (ContentType ct in new ContentType[] { ContentType.ana_cde, ContentType.iam_cde, ContentType.spa_cde, ContentType.v_scene, ContentType.v_model, ContentType.xlsx_cde, ContentType.v_scene_definition })
						{
							var resCnt = queryContent(ct);
							if (resCnt != null)
							{
								if (resCnt.location == null && resCnt.project_revision_id == cur.id)
								{
									Delete(dbc, dbc.Find<db.Content>(resCnt.content_id));
								}
								else
								{
									var cnt = dbc.Find<db.Content>(resCnt.content_id);
									cnt.project_revision_id = cur.id;
									dbc.Update(cnt);
									clearCloudFlag(createContent(cnt, ReadLocation(dbc, cnt)));
								}
							}
						}
					}

					// delete deleted content from new revision
					foreach (ContentType ct in new ContentType[] { ContentType.cad_model, ContentType.cad_model_item_caches, ContentType.camera, ContentType.csv, ContentType.viewpoints, ContentType.images, ContentType.glb_model })
					{
						var resCnt = queryContent(ct);
						if (resCnt != null)
						{
							if (resCnt.location == null && resCnt.project_revision_id == cur.id)
							{
								Delete(dbc, dbc.Find<db.Content>(resCnt.content_id));
							}
							else
							{
								var cnt = dbc.Find<db.Content>(resCnt.content_id);
								cnt.project_revision_id = cur.id;
								dbc.Update(cnt);
								clearCloudFlag(createContent(cnt, ReadLocation(dbc, cnt)));
							}
						}
					}


					// delete content from old revision
					var cnts = dbc.Table<db.Content>().Where(row => row.project_revision_id != cur.id);
					if (cnts != null)
						foreach (db.Content cnt in cnts)
						{
							Delete(dbc, cnt);
						}

					// delete user_props content
					var userPropCnts = dbc.Table<db.Content>().Where(row => row.content_type == ContentType.user_props);
					if (userPropCnts != null)
						foreach (db.Content cnt in userPropCnts)
						{
							Delete(dbc, cnt);
						}

					// delete document parts without path
					foreach (ralveto.db.DocumentPart db in dbc.Table<ralveto.db.DocumentPart>())
					{
						var path = queryDocumentPartContent(db.id, DocumentContentType.path);
						if (path == null || path.location == null)
						{
							// delete all contents
							foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
							{
								var resCnt = queryDocumentPartContent(db.id, ct);
								if (resCnt != null && resCnt.project_revision_id == cur.id)
									Delete(dbc, dbc.Find<DocumentPartContent>(resCnt.content_id));

							}
							dbc.Delete<ralveto.db.DocumentPart>(db.id);
						}
						else
						{
							foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
							{
								var resCnt = queryDocumentPartContent(db.id, ct);
								if (resCnt != null)
								{
									if (resCnt.location == null && resCnt.project_revision_id == cur.id)
									{
										Delete(dbc, dbc.Find<DocumentPartContent>(resCnt.content_id));
									}
									else
									{
										var cnt = dbc.Find<DocumentPartContent>(resCnt.content_id);
										cnt.project_revision_id = cur.id;
										dbc.Update(cnt);
										clearCloudFlag(createDocumentPartContent(cnt, db.type, resCnt.location));
									}
								}
							}

							// The kept part is marked as created in cur, because cur is the only
							// revision that survives.
							db.created_project_revision_id = cur.id;
							dbc.Update(db);
						}


					}


					// delete content from old revision
					var cntsOld = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id != cur.id);
					if (cntsOld != null)
						foreach (DocumentPartContent cnt in cntsOld)
						{
							Delete(dbc, cnt);
						}

					// delete document content without path
					foreach (db.Document doc in dbc.Table<db.Document>())
					{
						var path = queryDocumentContent(doc.id, DocumentContentType.path);
						if (path == null || path.location == null)
						{
							// delete all contents
							bool deleteDocument = (doc.type != DocumentType.cad);
							if (!deleteDocument)
							{
								var row1 = dbc.Table<db.DocumentPart>().Where(row => row.document_id != doc.id).FirstOrDefault();
								deleteDocument = (row1 == null);

								var rows2 = dbc.Table<ImportLocal>().Where(row => row.document_id == doc.id);
								if (rows2 != null)
									foreach (var row2 in rows2)
									{
										dbc.Delete<ImportLocal>(row2.id);
									}
							}

							foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
							{
								var resCnt = queryDocumentContent(doc.id, ct);
								if (resCnt != null)
								{
									// When a cad document is kept, its path row survives and is
									// moved to cur even without a location. Every other content
									// type owned by cur is deleted, and rows of older revisions
									// are left for the sweep after the loop.
									if (!deleteDocument && ct == DocumentContentType.path)
									{
										if (resCnt.project_revision_id != cur.id)
										{
											var cnt = dbc.Find<DocumentContent>(resCnt.content_id);
											cnt.project_revision_id = cur.id;
											dbc.Update(cnt);
										}
									}
									else
										if (resCnt.project_revision_id == cur.id)
										Delete(dbc, dbc.Find<DocumentContent>(resCnt.content_id));
								}
							}

							// A kept document is re-assigned to cur so that the revision deletion
							// below does not orphan it.
							if (deleteDocument)
								dbc.Delete<db.Document>(doc.id);
							else
							{
								doc.created_project_revision_id = cur.id;
								dbc.Update(doc);
							}
						}
						else
						{
							// A document with a located path follows the general rule:
							// location-less rows owned by cur are deleted, and the rest move to
							// cur with their cloud marks cleared.
							foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
							{
								var resCnt = queryDocumentContent(doc.id, ct);
								if (resCnt != null)
								{
									if (resCnt.location == null && resCnt.project_revision_id == cur.id)
									{
										Delete(dbc, dbc.Find<DocumentContent>(resCnt.content_id));
									}
									else
									{
										var cnt = dbc.Find<DocumentContent>(resCnt.content_id);
										cnt.project_revision_id = cur.id;
										dbc.Update(cnt);
										clearCloudFlag(createDocumentContent(cnt, doc.type, resCnt.location));
									}
								}
							}

							doc.created_project_revision_id = cur.id;
							dbc.Update(doc);
						}

					}


					// delete content from old revision
					var docCntsOld = dbc.Table<DocumentContent>().Where(row => row.project_revision_id != cur.id);

					if (docCntsOld != null)
						foreach (DocumentContent cnt in docCntsOld)
						{
							Delete(dbc, cnt);
						}

					// delete cloud content
					foreach (CloudContent cnt in dbc.Table<CloudContent>())
					{
						dbc.Delete(cnt);
					}

					// delete project_rev without cur
					var project_revs = dbc.Table<ProjectRev>().Where(row => row.id != cur.id);
					if (project_revs != null)
						foreach (ralveto.db.ProjectRev pr in project_revs)
						{
							dbc.Delete<ProjectRev>(pr.id);
						}

					// The surviving revision is renumbered to 0 both in the database and in the
					// captured cur, so the in-memory object and the row agree.
					var fix_cur = dbc.Find<ProjectRev>(cur.id);
					fix_cur.number = 0;
					cur.number = 0;

					dbc.Update(fix_cur);

					// Cloud identity and detach parameters are reset: the string parameters to
					// null, and the license id and revision counters to 0.
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.bucket_name, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.uuid, value = null });
					dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.license_id, value = 0 });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.ownerFullName, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.region, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_api, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_local_dir, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.revisionBeforeDetaching, value = null });
					dbc.Update(new ProjectParamAsString() { id = ProjectParamType.bucketNameBeforeDetaching, value = null });

					dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.last_revision_id, value = 0 });
					dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.last_update_revision_number, value = 0 });

					return ResultInfo.Ok;
				});

			// VACUUM runs after the commit because SQLite refuses it inside a transaction. A
			// failure is only logged and does not change the returned result.
			using (var lsw = new LogStopwatch("prj4_cloud_to_local.VACUUM", time_measurement_threshold: 10))
			{
				try
				{
					sqliteConnection.Execute("VACUUM");
				}
				catch (Exception ex)
				{
					Log.Write("{0}", ex.ToString());
				}
			}

			return res;
		}

		/// <summary>
		/// Clears cloud hash, size and flag bit 2 on every location of the listed scene content
		/// types and of every document and part content, in one commit. No row is moved to another
		/// revision or deleted.
		/// </summary>
		public amazon.lib.ResultInfo ClearCloudFlags()
		{
			// Same location-clearing lambda as in CloudToLocal.
			Action<IContent> clearCloudFlag = (cnt) =>
			{
				if (cnt != null)
				{
					int pathes = cnt.Pathes();
					for (int j = 0; j < pathes; ++j)
					{
						ItemLocation location = cnt.GetLocation(j);
						if (location != null)
						{
							location.cloud_hash = 0;
							location.cloud_size = 0;
							location.cloud_flags &= ~2;
							cnt.UpdateLocation(j, location);
						}
					}
				}
			};

			return try_transaction_commit(
			(dbc) =>
		{
			//CDE
			foreach (ContentType ct in new ContentType[] { ContentType.ana_cde, ContentType.iam_cde, ContentType.spa_cde, ContentType.v_model, ContentType.v_scene, ContentType.xlsx_cde })
			{
				var resCnt = queryContent(ct);
				if (resCnt != null)
				{
					var cnt = dbc.Find<db.Content>(resCnt.content_id);
					dbc.Update(cnt);
					clearCloudFlag(createContent(cnt, ReadLocation(dbc, cnt)));
				}
			}

			foreach (ralveto.db.DocumentPart db in dbc.Table<ralveto.db.DocumentPart>())
			{
				foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
				{
					var resCnt = queryDocumentPartContent(db.id, ct);
					if (resCnt != null)
					{
						var cnt = dbc.Find<DocumentPartContent>(resCnt.content_id);
						dbc.Update(cnt);
						clearCloudFlag(createDocumentPartContent(cnt, db.type, resCnt.location));
					}
				}
			}

			foreach (db.Document doc in dbc.Table<db.Document>())
			{
				foreach (DocumentContentType ct in Enum.GetValues(typeof(DocumentContentType)))
				{
					var resCnt = queryDocumentContent(doc.id, ct);
					if (resCnt != null)
					{
						var cnt = dbc.Find<DocumentContent>(resCnt.content_id);
						dbc.Update(cnt);
						clearCloudFlag(createDocumentContent(cnt, doc.type, resCnt.location));
					}
				}
			}

			return ResultInfo.Ok;
		});
		}

		/// <summary>
		/// Gives every revision, content, document and part a new uuid, so the copy does not collide
		/// with the original. Document and part user folders move to their new uuid names.
		/// </summary>
		public amazon.lib.ResultInfo RenameGuids()
		{
			// User folders live under ".user" inside the project folder, and removeFolders entries
			// are names relative to it.
			string userPropsFolder = Path.Combine(Prj4_FolderPath(), ".user");
			var hashSetUserDirs = new System.Collections.Generic.HashSet<string>();
			var removeFolders = new System.Collections.Generic.List<string>();

			// The uuids are regenerated by UuidRegenerator, which fills removeFolders with the
			// user folders it copied under new names.
			var regenerator = new UuidRegenerator() { project = this, userPropsFolder = userPropsFolder, hashSetUserDirs = hashSetUserDirs, removeFolders = removeFolders };
			// All uuids are regenerated inside a single committed transaction.
			var res = try_transaction_commit(regenerator.RegenerateUuids);

			// Old folders are deleted only after a successful commit. Errors from Directory.Delete
			// are swallowed, so one locked folder neither stops the loop nor changes the result.
			if (res.IsOk)
			{
				foreach (string folder in removeFolders)
				{
					string path_folder = Path.Combine(userPropsFolder, folder);
					try
					{
						Directory.Delete(path_folder, true);
					}
					catch
					{
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Reports whether any cad document has a path with a location. It runs in a rollback
		/// transaction because it only reads, and the early return inside the lambda stops the scan
		/// at the first match.
		/// </summary>
		public bool IsExistScene()
		{
			var res = false;

			var ri = this.try_transaction_rollback(
				(dbc) =>
				{
					var cadRows = this.queryDocuments(DocumentType.cad, DocumentContentType.path);
					if (cadRows != null)
					{
						foreach (Responce fi in cadRows)
						{
							if (fi.location != null)
							{
								res = true;
								return ResultInfo.Ok;
							}
						}
					}

					return ResultInfo.Ok; 
				});
			return res;
		}

		/// <summary>
		/// Always returns an empty list.
		/// </summary>
		[Obsolete]
		public List<Cad> Prj4_ListRemovingCadsForBake()
		{
			List<Cad> lst = new List<Cad>();

			return lst;
		}

		/// <summary>
		/// Builds the Cad through CreateCadCommon. For non-V4 projects that have a property
		/// content, it then loads the scene hierarchy from the property file into cad.link. A
		/// failed load yields null, while a missing file is simply skipped.
		/// </summary>
		private Cad Prj4_CreateCad(Responce path_responce, ProjectRev projectRev = null)
		{
			Cad cad = CreateCadCommon(path_responce, projectRev);


			if (cad != null)
			{
				if (!this.IsV4) //03.06.2019 - cad.property бывает null, URUM-2469
				{
					if (cad.property != null)
					{
						// The local path of the first property location, resolved under the branch
						// folder of projectRev.
						var prop_path = cad.property.FullLocalPathByIndex(0, this.CurrentBranchFolderPath(projectRev));
						if (File.Exists(prop_path))
						{
							if (!Cad.prj5_LoadSceneHierarchy(prop_path, cad.link, Utils.GlobalConfig.WorkingFolder))
							{
								return null;
							}
						}
					}
				}

				// When the link has a root but an empty roots list, the root is added, so roots is
				// non-empty whenever root is set.
				if (cad.link != null && cad.link.root != null && cad.link.roots.Count == 0)
					cad.link.roots.Add(cad.link.root);
			}

			return cad;

		}


		/// <summary>
		/// Same as CreateCadCommon, without loading the scene hierarchy or filling link.roots.
		/// </summary>
		private Cad Prj5_CreateCadImportOnly(Responce path_responce, ProjectRev projectRev = null)
		{
			Cad cad = this.CreateCadCommon(path_responce, projectRev);

			return cad;

		}

		/// <summary>
		/// Returns null when the path response or its location is missing, or when the rollback
		/// transaction fails. Otherwise it builds the Cad from the path, applies any stored
		/// ImportLocal location, and attaches only those body, property, user property and link
		/// responses that have a location.
		/// </summary>
		Cad CreateCadCommon(Responce path_responce, ralveto.db.ProjectRev projectRev = null)
		{
			if (path_responce == null || path_responce.location == null) return null;

			Cad cad = null;
			ResultInfo ri = this.try_transaction_rollback(
				(dbc) =>
				{
                    cad = new Cad(this, path_responce);
					var impl = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == cad.id);
					if (impl != null)
						if (impl.location != null)
							cad.ImportLocalUpdate(ImportLocalLocation.Deserialize(impl.location), false);

					Responce resp = this.queryDocumentContent(cad.id, DocumentContentType.body, projectRev);
					if (resp != null)
					{
						if (resp.location != null)
						{
							cad.body_responce = resp;
						}
					}

					resp = this.queryDocumentContent(cad.id, DocumentContentType.property, projectRev);
					if (resp != null)
					{
						if (resp.location != null)
						{
							cad.property_responce = resp;
						}
					}

					// V4 and local projects read the user property straight from projectRev.
					// Otherwise the main-branch revision with the same number is looked up first,
					// and the user property is read only if that revision exists.
					if (this.IsV4 || IsLocal)
					{
						resp = this.queryDocumentContent(cad.id, DocumentContentType.user_property, projectRev);
						if (resp != null)
						{
							if (resp.location != null)
								cad.user_property_responce = resp;
						}
					}
					else
					{
						// A null projectRev falls back to currentProjectRev.
						var prj5Rev = projectRev ?? currentProjectRev;
						if (prj5Rev.branch_type != ProjectBranchType.main)
							prj5Rev = GetRevision(ProjectBranchType.main, prj5Rev.number);

						if (prj5Rev != null)
						{
							resp = this.queryDocumentContent(cad.id, DocumentContentType.user_property, projectRev);
							if (resp != null)
							{
								if (resp.location != null)
									cad.user_property_responce = resp;
							}
						}
					}


					resp = this.queryDocumentContent(cad.id, DocumentContentType.link, projectRev);
					if (resp != null)
					{
						if (resp.location != null)
						{
							cad.link_responce = resp;
						}
					}

					return ResultInfo.Ok;
				});


			if (!ri.IsOk)
				return null;

			return cad;
		}

		/// <summary>
		/// Looks up the cad by its external uuid. The result is null when no path exists or the Cad
		/// cannot be built, and the transaction result is not returned.
		/// </summary>
		public Cad Prj4_GetCad(string UUID, ralveto.db.ProjectRev projectRev = null)
		{
			Cad cad = null;

			var ri = this.try_transaction_rollback(
				(dbc) =>
				{
					Responce path_responce = this.queryDocumentContentExternal(UUID, DocumentContentType.path, projectRev);

					cad = Prj4_CreateCad(path_responce, projectRev);

					return ResultInfo.Ok;
				});

			return cad;
		}

        /// <summary>
        /// The path is read for projectRev, but the Cad itself is built with a null revision.
        /// </summary>
        public Cad Prj5_GetCad(int docId, ralveto.db.ProjectRev projectRev = null)
        {
            Cad cad = null;

            var ri = this.try_transaction_rollback(
                (dbc) =>
                {
                    Responce path_responce = this.queryDocumentContent(docId, DocumentContentType.path, projectRev);

                    cad = Prj4_CreateCad(path_responce, null);

                    return ResultInfo.Ok;
                });

            return cad;
        }

        /// <summary>
        /// Like Prj5_GetCad, but it builds the Cad through the import-only path, without loading
        /// the scene hierarchy.
        /// </summary>
        public Cad Prj5_GetCadImportOnly(int docId, ralveto.db.ProjectRev projectRev = null)
        {
            Cad cad = null;

            var ri = this.try_transaction_rollback(
                (dbc) =>
                {
                    Responce path_responce = this.queryDocumentContent(docId, DocumentContentType.path, projectRev);

                    cad = Prj5_CreateCadImportOnly(path_responce, null);

                    return ResultInfo.Ok;
                });

            return cad;

        }

        /// <summary>
        /// Builds a Cad for every cad document whose path has a location. A Cad that fails to build
        /// is logged by external uuid and left out of the list.
        /// </summary>
        public List<Cad> Prj4_GetCads(ralveto.db.ProjectRev projectRev = null)
		{
			List<Cad> lst = new List<Cad>();

			var ri = this.try_transaction_rollback(
				(dbc) =>
				{
					var cadRows = this.queryDocuments(DocumentType.cad, DocumentContentType.path, projectRev);
					if (cadRows != null)
					{
						foreach (Responce fi in cadRows)
						{
							if (fi.location != null)
							{
								Cad cad = Prj4_CreateCad(fi, projectRev);

								if (cad != null)
								{
									lst.Add(cad);
								}
								else
									Log.Write("Cad uuid: " + fi.external_uuid + " not loaded");
							}
						}
					}

					return ResultInfo.Ok;
				});

			return lst;
		}

        /// <summary>
        /// Here it is path rows without a location that are logged, while Cads that fail to build
        /// are dropped without a log entry.
        /// </summary>
        public List<Cad> Prj5_GetCadsImportOnly(ralveto.db.ProjectRev projectRev = null)
        {
            List<Cad> lst = new List<Cad>();

            var ri = this.try_transaction_rollback(
                (dbc) =>
                {
                    var cadRows = this.queryDocuments(DocumentType.cad, DocumentContentType.path, projectRev);
                    if (cadRows != null)
                    {
                        foreach (Responce fi in cadRows)
                        {
                            if (fi.location != null)
                            {
                                Cad cad = Prj5_CreateCadImportOnly(fi, projectRev);

                                if (cad != null)
                                    lst.Add(cad);
                            }
                            else
                                Log.Write("Cad uuid: " + fi.external_uuid + " not loaded");
                        }
                    }

                    return ResultInfo.Ok;
                });

            return lst;
        }

        /// <summary>
        /// A lazy sequence: the path query runs when enumeration starts, and each Cad is built only
        /// when it is requested. Each build opens its own rollback transaction through
        /// CreateCadImportOnly.
        /// </summary>
        public IEnumerable<Cad> Prj5_GetCadsImportOnlyEnumerator(SQLiteConnection dbc, ProjectRev projectRev = null)
        {
            var responces = this.queryDocuments(DocumentType.cad, DocumentContentType.path, projectRev);
            if (responces != null)
            {
                foreach (Responce responce in responces)
                {
                    Cad cad = Prj5_CreateCadImportOnly(responce, projectRev);
                    if (cad != null)
                        yield return cad;
                }
            }
        }

        /// <summary>
        /// Collects the root nodes from every link content of the document. Null nodes and nodes
        /// whose unique_id is 0 are skipped.
        /// </summary>
        public List<VimedTreeNode> Prj4_GetCadRevisions46(int doc_id)
		{
			List<VimedTreeNode> lst = new List<VimedTreeNode>();

			var ri = this.try_transaction_rollback(
				(dbc) =>
				{
					var linkRows = this.queryDocumentContentAllLinks(doc_id, false);
					if (linkRows != null)
					{
						foreach (Responce fi in linkRows)
						{
							// Each row's location is deserialized as a LinkLocation, and its roots
							// list may be null.
							LinkLocation loc = LinkLocation.Deserialize(fi.location);
							if (loc.roots != null)
							{
								foreach (VimedTreeNode node in loc.roots)
								{
									if (node != null && node.unique_id != 0)
										lst.Add(node);
								}
							}
						}
					}

					return ResultInfo.Ok;
				});

			return lst;
		}

		/// <summary>
		/// Returns null for a null or empty path list and when the current revision is main.
		/// Otherwise it creates a cad document with fresh 32-hex-digit uuids and a path content,
		/// and returns a Cad read back from the new path row.
		/// </summary>
		public Cad Prj4_AddCad(List<string> path, string model_name = null)
		{

			if (path == null || path.Count == 0) return null;

			if (this.CurrentProjectRevIsMain()) return null;

			db.Document doc = new db.Document()
			{
				uuid = Guid.NewGuid().ToString("N"),
				external_uuid = Guid.NewGuid().ToString("N"),
				type = DocumentType.cad,

				// redundant
				created_project_revision_id = this.currentProjectRev.id,
			};

			PathLocation path_loc = new PathLocation() { items = path };
			// The optional model name is stored as a "Model Name" description on the path
			// location.
			if (model_name != null)
				path_loc.desc = new ObjectDescripData() { descriptions = new List<EntryStringString>() { new EntryStringString() { key = "Model Name", value = model_name } } };

			DocumentContent path_content = new DocumentContent()
			{
				project_revision_id = this.currentProjectRev.id,
				type = DocumentContentType.path,
			};

			// The path is serialized before the transaction, so only inserts run inside it.
			byte[] path_content_location = PathLocation.SerializeToBytes(path_loc);

			Cad cad = null;

			amazon.lib.ResultInfo ri = this.try_transaction_commit(
				(dbc) =>
				{
					dbc.Insert(doc);
					// path_content takes doc.id only after dbc.Insert(doc) has run, so the two
					// steps must stay in this order.
					path_content.document_id = doc.id;
					Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);

					Responce resp = this.queryDocumentContent(doc.id, DocumentContentType.path);

					cad = new Cad(this, resp);

					return ResultInfo.Ok;
				});


			return cad;
		}

		/// <summary>
		/// Adds a cad document with a path content and a link content in one commit and returns the
		/// transaction result. The link content holds a VimedsLocation wrapping only
		/// scenePropsItemLocation, and unlike Prj4_AddCad there is no main-branch check.
		/// </summary>
		public amazon.lib.ResultInfo Prj5_AddConverted425Cad(PathLocation pathLoc, ItemLocation scenePropsItemLocation)
		{
			db.Document doc = new db.Document()
			{
				uuid = Guid.NewGuid().ToString("N"),
				external_uuid = Guid.NewGuid().ToString("N"),
				type = DocumentType.cad,

				// redundant
				created_project_revision_id = this.currentProjectRev.id,
			};

			var linkProps = new VimedsLocation() { list = new List<ItemLocation>() { scenePropsItemLocation } };

			return this.try_transaction_commit(
				(dbc) =>
				{
					dbc.Insert(doc);


					DocumentContent path_content = new DocumentContent()
					{
						document_id = doc.id,
						project_revision_id = this.currentProjectRev.id,
						type = DocumentContentType.path,
					};
					Insert(dbc, path_content, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(pathLoc));

					DocumentContent link_content = new DocumentContent()
					{
						document_id = doc.id,
						project_revision_id = this.currentProjectRev.id,
						type = DocumentContentType.link,
					};
					Insert(dbc, link_content, Guid.NewGuid().ToString("N"), VimedsLocation.SerializeToBytes(linkProps));

					return ResultInfo.Ok;
				});



		}

		/// <summary>
		/// The base implementation answers at once with AccessDenied, "Not cloud project", and null
		/// file data. A null answer callback turns the call into a no-op.
		/// </summary>
		public virtual void RequestContent(CDELink link, CDELink.FileDownloadSrc src, int timeout, Action<amazon.lib.ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			if (answer == null) return;

			answer(new ResultInfo(Result.AccessDenied, "Not cloud project"), null, null);
		}

		/// <summary>
		/// Forwards with a timeout of 0.
		/// </summary>
		public void RequestContent(CDELink link, CDELink.FileDownloadSrc src, Action<amazon.lib.ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			RequestContent(link, src, 0, answer, progress, numAttemps, priority, max_size);
		}

		/// <summary>
		/// The base class has no file cache, so it returns null.
		/// </summary>
		public virtual string GetCacheFilePath(CDELink link)
		{
			return null;
		}

		/// <summary>
		/// Also returns null in the base class.
		/// </summary>
		public virtual string GetCachedFilename(CDELink link)
		{
			return null;
		}



		/// <summary>
		/// Created on first access and reused on every later access.
		/// </summary>
		public CDEsCache cdesCache
		{
			get
			{
				if (this._cdesCache == null)
				{
					this._cdesCache = new CDEsCache(this);
				}
				return this._cdesCache;
			}
		}

		/// <summary>
		/// Acts only when project_created is set and project_cleared is not; otherwise it returns
		/// Ok without any change. It deletes the viewer branch and returns SQLError when
		/// DeleteBranch fails.
		/// </summary>
		public ResultInfo clearViewerRevision()
		{
			if (ParamAsBool(ProjectParamType.project_created) && this.ParamAsBool(ProjectParamType.project_cleared) == false)
			{
				var ri = try_transaction_commit(
				(dbc) =>
				{
					// First() requires a viewer revision row to exist.
					var vievewRev = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).First();
					if (!DeleteBranch(vievewRev, false))
						return new ResultInfo(Result.SQLError);

					return ResultInfo.Ok;
				});

				return ri;
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Removes all ImportLocal rows, under the same created-and-not-cleared guard.
		/// </summary>
		public ResultInfo clearImportLocals()
		{
			if (ParamAsBool(ProjectParamType.project_created) && this.ParamAsBool(ProjectParamType.project_cleared) == false)
			{
				var ri = try_transaction_commit(
				(dbc) =>
				{
					dbc.DeleteAll<ImportLocal>();
					return ResultInfo.Ok;
				});

				return ri;
			}

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Under the same guard, it optionally saves import locals, resets the listed parameters,
		/// sets project_cleared so later calls return Ok without acting, and deletes the storage
		/// tables. VACUUM runs only after a successful commit.
		/// </summary>
		public ResultInfo clearDB(bool keepImportLocals)
		{
			if (ParamAsBool(ProjectParamType.project_created) && this.ParamAsBool(ProjectParamType.project_cleared) == false)
			{
				var ri = try_transaction_commit(
				(dbc) =>
				{
					if (keepImportLocals)
					{
						dbc.CreateTable<ImportLocalSave>();

						foreach (var iml in dbc.Table<ImportLocal>())
						{
							var doc = dbc.Find<db.Document>(iml.document_id);
							if (doc != null)
							{
								// Saved rows are keyed by document uuid instead of the numeric id.
								// ImportLocal rows whose document no longer exists are not saved.
								var implSave = new ImportLocalSave() { document_uuid = doc.uuid, location = iml.location };
								dbc.Insert(implSave);
							}
						}
					}

					ParamSet(ProjectParamType.title_changed, false);
					ParamSet(ProjectParamType.last_revision_id, 0);
					ParamSet(ProjectParamType.last_update_revision_number, 0);
					ParamSet(ProjectParamType.revisionBeforeDetaching, (string)null);
					ParamSet(ProjectParamType.bucketNameBeforeDetaching, (string)null);
					ParamSet(ProjectParamType.home_viewpoint_changed, false);
					ParamSet(ProjectParamType.permissions, (byte[])null);
					ParamSet(ProjectParamType.thumb_url, (string)null);

					ParamSet(ProjectParamType.prefs, (byte[])null);
					ParamSet(ProjectParamType.abbreviate, (string)null);
					ParamSet(ProjectParamType.external_links, (byte[])null);
					ParamSet(ProjectParamType.lastDateLoadFullCache, DateTime.MinValue);
					ParamSet(ProjectParamType.lastDateUpdateDB, DateTime.MinValue);

					ParamSet(ProjectParamType.project_cleared, true);

					// The cast requires storage to be a FolderStorage.
					var storageFolder = (this.storage as FolderStorage);
					storageFolder.deleteDbTables();

					return ResultInfo.Ok;
				});

				if (ri.IsOk)
				{
					sqliteConnection.Execute("VACUUM");
				}

				return ri;
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Merges the saved import locals back from the database file. It then clears
		/// project_cleared whatever the transaction result, which re-enables the clear methods.
		/// </summary>
		public void tryRestoreImportLocals()
		{
			this.try_transaction_commit(
				(dbc) =>
				{
					return (this.storage as FolderStorage).prj4_MergeImportLocalFromDbFile(dbc, this.Prj4_FolderPath());
				});

			ParamSet(ProjectParamType.project_cleared, false);
		}
	}
}

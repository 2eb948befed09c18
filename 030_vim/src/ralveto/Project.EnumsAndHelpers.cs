/*
 * Declares the enums the Project uses for file kinds, change flags and content subtypes, plus a
 * set of private worker classes. Each worker carries its inputs in public fields and does its work
 * in one method that takes an open SQLiteConnection and returns a ResultInfo. A caller fills the
 * fields and hands that method to a database wrapper such as try_transaction_commit, as AddSheet
 * does for sheet import. The workers read through the Project query helpers (queryContent,
 * queryDocumentContent, queryDocumentPartContent and related), write rows directly through the
 * connection, and pass each kept content on as an IContent, either to a callback or into a list.
 * Together they cover detaching from cloud storage, clearing cloud flags, regenerating uuids,
 * inserting documents, thumbnails and imported sheets, and collecting the located content of the
 * current revision.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using amazon.lib;

namespace ralveto
{
    public partial class Project : IDisposable
	{
		/// <summary>
		/// Values are fixed explicitly from 0 to 7, and Unknown is 0, so an uninitialised FileType
		/// reads as Unknown.
		/// </summary>
		public enum FileType
		{
			Unknown = 0,
			VimTable = 1,
			Screenshot = 2,
			Marker = 3,
			Track = 4,
			Sound = 5,
			Sheets = 6,
			Views = 7
		}

		/// <summary>
		/// Each member is a distinct bit, so changes combine with bitwise or; for example SCENE |
		/// MARKERS is 2 + 16 = 18. NONE is 0, so a default value means nothing changed.
		/// </summary>
		[Flags]
		public enum ChangesFlags
		{
			NONE = 0,
			INFO = 1,
			SCENE = 2,
			MOVIES = 4,
			SCREENSHOTS = 8,
			MARKERS = 16,
			SHEETS = 32,
			VIEWS = 64,
			PARAMS = 128,
			UNKNOWN = 256
		}

		/// <summary>
		/// Preview through Meta are the six stored subtypes 0 to 5, which is what NumElems = 6
		/// counts, while AllContent = 7 lies past that count. TilesLayout and CDE are aliases of
		/// Sheet (4), so they compare equal to Sheet and use the same slot; printing the value 4
		/// may give any of the three names.
		/// </summary>
		public enum ContentSubtype
		{
			Preview = 0,
			Image = 1,
			Track = 2,
			Sound = 3,
			Sheet = 4,
			Meta = 5,
			NumElems = 6,
			// 031: every content of an item at once (a request, never stored)
			AllContent = 7,
			// 028: the layout of a tiled sheet's tiles, kept in the sheet slot (.sheets/.tiles)
			TilesLayout = Sheet,
			// the Revit plug-in's name of a sheet's CDE link slot
			CDE = Sheet
		}

        public interface ICad425Converter
        {
			/// <summary>
			/// Receives two open projects, named prjV4 and prjV5, and reports the outcome as a
			/// ResultInfo; the token lets the caller cancel the work.
			/// </summary>
			Task<ResultInfo> ConvertAsync(Project prjV4, Project prjV5, CancellationToken token);
        }

		private sealed partial class CloudDetacher
		{
			/// <summary>
			/// Source of the query and createContent helpers; its tables are changed only through
			/// the dbc passed to DetachFromCloud.
			/// </summary>
			public Project project;
			/// <summary>
			/// The one revision that survives detaching: every kept row is rebound to it, and its
			/// number is reset to 0 in memory and in the database.
			/// </summary>
			public ralveto.db.ProjectRev cur;
			/// <summary>
			/// Called once for each content that is kept, with the IContent built from that row and
			/// its location.
			/// </summary>
			public Action<IContent> clearCloudFlag;

			/// <summary>
			/// Rebinds the content worth keeping to cur and deletes everything else, then drops all
			/// CloudContent rows and every other revision, and blanks the cloud-related project
			/// parameters. The order matters: each sweep of rows outside cur runs only after the
			/// kept rows of that table have been moved to cur, and parts are handled before
			/// documents.
			/// </summary>
			internal ResultInfo DetachFromCloud(SQLiteConnection dbc)
			{
				project.revisionSliceCreate(dbc, cur);

				// When the scene definition has no location, content types 0 to 6 are dropped.
				// Only cur's rows are deleted here; rows of those types from older revisions go in
				// the sweep of non-cur rows further down.
				ralveto.db.Responce scene = project.queryContent(ralveto.db.ContentType.v_scene_definition, null);
				if (scene == null || scene.location == null)
				{
					for (int i = 0; i < 7; i++)
					{
						ralveto.db.Responce r = project.queryContent((ralveto.db.ContentType)i, null);
						if (r != null && r.project_revision_id == cur.id)
							Project.Delete(dbc, dbc.Find<ralveto.db.Content>(r.content_id));
					}
				}
				else
				{
					for (int i = 0; i < 7; i++)
						KeepContent(dbc, (ralveto.db.ContentType)i);
				}
				// Types 7 to 13 are kept whatever the scene state.
				for (int i = 7; i < 14; i++)
					KeepContent(dbc, (ralveto.db.ContentType)i);

				// Everything not rebound to cur by KeepContent is removed here. user_props rows
				// are then removed even when they belong to cur.
				foreach (ralveto.db.Content c in dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id != cur.id))
					Project.Delete(dbc, c);
				foreach (ralveto.db.Content c in dbc.Table<ralveto.db.Content>().Where(row => row.content_type == ralveto.db.ContentType.user_props))
					Project.Delete(dbc, c);

				// A part whose path has no location loses its cur contents and its own row; its
				// contents from older revisions go in the sweep after this loop. A part with a
				// located path keeps its contents under the same rule as KeepContent.
				foreach (ralveto.db.DocumentPart part in dbc.Table<ralveto.db.DocumentPart>())
				{
					ralveto.db.Responce partPath = project.queryDocumentPartContent(part.id, ralveto.db.DocumentContentType.path, null);
					if (partPath == null || partPath.location == null)
					{
						// Queries DocumentContentType values 0 to 12.
						for (int i = 0; i < 13; i++)
						{
							ralveto.db.Responce r = project.queryDocumentPartContent(part.id, (ralveto.db.DocumentContentType)i, null);
							if (r != null && r.project_revision_id == cur.id)
								Project.Delete(dbc, dbc.Find<ralveto.db.DocumentPartContent>(r.content_id));
						}
						dbc.Delete<ralveto.db.DocumentPart>(part.id);
					}
					else
					{
						for (int i = 0; i < 13; i++)
						{
							ralveto.db.Responce r = project.queryDocumentPartContent(part.id, (ralveto.db.DocumentContentType)i, null);
							if (r == null)
								continue;
							if (r.location == null && r.project_revision_id == cur.id)
							{
								Project.Delete(dbc, dbc.Find<ralveto.db.DocumentPartContent>(r.content_id));
							}
							else
							{
								ralveto.db.DocumentPartContent partContent = dbc.Find<ralveto.db.DocumentPartContent>(r.content_id);
								partContent.project_revision_id = cur.id;
								dbc.Update<ralveto.db.DocumentPartContent>(partContent);
								clearCloudFlag(project.createDocumentPartContent(partContent, part.type, r.location));
							}
						}
						// The kept part is marked as created in cur, because the revision it was
						// created in is deleted below.
						part.created_project_revision_id = cur.id;
						dbc.Update<ralveto.db.DocumentPart>(part);
					}
				}
				// Sweeps part contents still tied to an older revision, including those of parts
				// deleted above.
				foreach (ralveto.db.DocumentPartContent c in dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id != cur.id))
					Project.Delete(dbc, c);

				// A document with no located path is removed unless it is a cad document that
				// still has at least one part. Parts without a path were already deleted above, so
				// a cad document whose parts were all dropped is removed as well.
				foreach (ralveto.db.Document doc in dbc.Table<ralveto.db.Document>())
				{
					ralveto.db.Responce docPath = project.queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path, null);
					if (docPath == null || docPath.location == null)
					{
						bool remove = doc.type != ralveto.db.DocumentType.cad;
						if (!remove)
						{
							remove = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.document_id == doc.id).FirstOrDefault() == null;
							// Any cad document without a path loses its ImportLocal rows, whether
							// or not the document itself is kept.
							foreach (ralveto.db.ImportLocal local in dbc.Table<ralveto.db.ImportLocal>().Where(row => row.document_id == doc.id))
								dbc.Delete<ralveto.db.ImportLocal>(local.id);
						}
						for (int i = 0; i < 13; i++)
						{
							ralveto.db.Responce r = project.queryDocumentContent(doc.id, (ralveto.db.DocumentContentType)i, null);
							if (r == null)
								continue;
							// For a kept cad document, only content type 0 survives: it is moved
							// to cur if it belongs to another revision. Any other content of cur
							// is deleted, and older content is left for the sweep.
							if (!remove && i == 0)
							{
								if (r.project_revision_id != cur.id)
								{
									ralveto.db.DocumentContent docContent = dbc.Find<ralveto.db.DocumentContent>(r.content_id);
									docContent.project_revision_id = cur.id;
									dbc.Update<ralveto.db.DocumentContent>(docContent);
								}
							}
							else if (r.project_revision_id == cur.id)
							{
								Project.Delete(dbc, dbc.Find<ralveto.db.DocumentContent>(r.content_id));
							}
						}
						if (remove)
						{
							dbc.Delete<ralveto.db.Document>(doc.id);
						}
						else
						{
							doc.created_project_revision_id = cur.id;
							dbc.Update<ralveto.db.Document>(doc);
						}
					}
					else
					{
						// Same rule as KeepContent: cur rows without a location are deleted, and
						// every other row is moved to cur and reported through clearCloudFlag.
						for (int i = 0; i < 13; i++)
						{
							ralveto.db.Responce r = project.queryDocumentContent(doc.id, (ralveto.db.DocumentContentType)i, null);
							if (r == null)
								continue;
							if (r.location == null && r.project_revision_id == cur.id)
							{
								Project.Delete(dbc, dbc.Find<ralveto.db.DocumentContent>(r.content_id));
							}
							else
							{
								ralveto.db.DocumentContent docContent = dbc.Find<ralveto.db.DocumentContent>(r.content_id);
								docContent.project_revision_id = cur.id;
								dbc.Update<ralveto.db.DocumentContent>(docContent);
								clearCloudFlag(project.createDocumentContent(docContent, doc.type, r.location));
							}
						}
						doc.created_project_revision_id = cur.id;
						dbc.Update<ralveto.db.Document>(doc);
					}
				}
				// Removes document contents not rebound to cur, including those of documents
				// deleted above.
				foreach (ralveto.db.DocumentContent c in dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id != cur.id))
					Project.Delete(dbc, c);

				// All cloud bookkeeping rows go, because nothing in the detached project refers to
				// cloud storage anymore.
				foreach (ralveto.db.CloudContent cloudContent in dbc.Table<ralveto.db.CloudContent>())
					dbc.Delete(cloudContent);

				foreach (ralveto.db.ProjectRev rev in dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id != cur.id))
					dbc.Delete<ralveto.db.ProjectRev>(rev.id);

				// Both the stored row and the in-memory cur are reset, so the caller's object
				// agrees with the database.
				ralveto.db.ProjectRev stored = dbc.Find<ralveto.db.ProjectRev>(cur.id);
				stored.number = 0;
				cur.number = 0;
				dbc.Update<ralveto.db.ProjectRev>(stored);

				// String parameters become null and integer ones 0. Each reset is an update by id,
				// so it changes only a parameter row that already exists.
				ClearStringParam(dbc, ralveto.db.ProjectParamType.bucket_name);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.uuid);
				ClearIntParam(dbc, ralveto.db.ProjectParamType.license_id);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.ownerFullName);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.region);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.cloud_storage_api);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.cloud_storage_local_dir);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.revisionBeforeDetaching);
				ClearStringParam(dbc, ralveto.db.ProjectParamType.bucketNameBeforeDetaching);
				ClearIntParam(dbc, ralveto.db.ProjectParamType.last_revision_id);
				ClearIntParam(dbc, ralveto.db.ProjectParamType.last_update_revision_number);

				return ResultInfo.Ok;
			}

			/// <summary>
			/// Example: if the row found is cur's and has no location, it is deleted. If it belongs
			/// to an older revision, it is moved to cur and reported through clearCloudFlag even
			/// when its location is null, because the delete branch needs both conditions.
			/// </summary>
			private void KeepContent(SQLiteConnection dbc, ralveto.db.ContentType type)
			{
				ralveto.db.Responce r = project.queryContent(type, null);
				if (r == null)
					return;
				if (r.location == null && r.project_revision_id == cur.id)
				{
					Project.Delete(dbc, dbc.Find<ralveto.db.Content>(r.content_id));
				}
				else
				{
					ralveto.db.Content content = dbc.Find<ralveto.db.Content>(r.content_id);
					content.project_revision_id = cur.id;
					dbc.Update<ralveto.db.Content>(content);
					clearCloudFlag(project.createContent(content, Project.ReadLocation(dbc, content)));
				}
			}

			/// <summary>
			/// Writes a row with the parameter's id and a null value.
			/// </summary>
			private static void ClearStringParam(SQLiteConnection dbc, ralveto.db.ProjectParamType type)
			{
				dbc.Update<ralveto.db.ProjectParamAsString>(new ralveto.db.ProjectParamAsString { id = type, value = null });
			}

			/// <summary>
			/// Writes a row with the parameter's id and the value 0.
			/// </summary>
			private static void ClearIntParam(SQLiteConnection dbc, ralveto.db.ProjectParamType type)
			{
				dbc.Update<ralveto.db.ProjectParamAsInt>(new ralveto.db.ProjectParamAsInt { id = type, value = 0 });
			}
		}

		/// <summary>
		/// Reports every located content to clearCloudFlag and then empties CloudContent. Unlike
		/// CloudDetacher, it changes no revisions, parameters or content rows.
		/// </summary>
		private sealed class CloudFlagClearer
		{
			public Project project;
			public Action<IContent> clearCloudFlag;

			internal ResultInfo ClearCloudFlags(SQLiteConnection dbc)
			{
				// Visits all fourteen project content types, 0 to 13. Types without a located row
				// are skipped.
				for (int i = 0; i < 14; i++)
				{
					ralveto.db.Responce r = project.queryContent((ralveto.db.ContentType)i, null);
					if (r != null && r.location != null)
					{
						ralveto.db.Content content = dbc.Find<ralveto.db.Content>(r.content_id);
						clearCloudFlag(project.createContent(content, Project.ReadLocation(dbc, content)));
					}
				}

				// Documents without a located path are skipped entirely, so none of their contents
				// are reported.
				foreach (ralveto.db.Document doc in dbc.Table<ralveto.db.Document>())
				{
					ralveto.db.Responce docPath = project.queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path, null);
					if (docPath == null || docPath.location == null)
						continue;
					for (int i = 0; i < 13; i++)
					{
						ralveto.db.Responce r = project.queryDocumentContent(doc.id, (ralveto.db.DocumentContentType)i, null);
						if (r != null && r.location != null)
						{
							ralveto.db.DocumentContent docContent = dbc.Find<ralveto.db.DocumentContent>(r.content_id);
							clearCloudFlag(project.createDocumentContent(docContent, doc.type, r.location));
						}
					}
				}

				// Parts follow the same rule as documents: only parts with a located path have
				// their contents reported.
				foreach (ralveto.db.DocumentPart part in dbc.Table<ralveto.db.DocumentPart>())
				{
					ralveto.db.Responce partPath = project.queryDocumentPartContent(part.id, ralveto.db.DocumentContentType.path, null);
					if (partPath == null || partPath.location == null)
						continue;
					for (int i = 0; i < 13; i++)
					{
						ralveto.db.Responce r = project.queryDocumentPartContent(part.id, (ralveto.db.DocumentContentType)i, null);
						if (r != null && r.location != null)
						{
							ralveto.db.DocumentPartContent partContent = dbc.Find<ralveto.db.DocumentPartContent>(r.content_id);
							clearCloudFlag(project.createDocumentPartContent(partContent, part.type, r.location));
						}
					}
				}

				// Runs after every flag has been reported through the callback.
				foreach (ralveto.db.CloudContent cloudContent in dbc.Table<ralveto.db.CloudContent>())
					dbc.Delete(cloudContent);

				return new ResultInfo(Result.Ok, null, null);
			}
		}

		/// <summary>
		/// Gives new 32-hex-digit uuids (Guid format "N", no hyphens) to revisions, documents,
		/// parts and the three content uuid tables. For documents and parts that own a folder under
		/// userPropsFolder, the folder is copied to the new uuid's name.
		/// </summary>
		private sealed class UuidRegenerator
		{
			/// <summary>
			/// Must be a non-null set before RegenerateUuids runs; it is filled with the names of
			/// the folders under userPropsFolder.
			/// </summary>
			public HashSet<string> hashSetUserDirs;
			/// <summary>
			/// Collects the old folder names that were copied. This class never deletes them.
			/// </summary>
			public List<string> removeFolders;
			public string userPropsFolder;
			public Project project;

			/// <summary>
			/// Copies only when a folder named from exists. The old name is recorded before the
			/// copy, so it is listed even if the copy fails. Example: a document with uuid a1 and a
			/// folder userPropsFolder/a1 has that folder copied to userPropsFolder/&lt;new
			/// uuid&gt;.
			/// </summary>
			internal ResultInfo CopyUserDir(string from, string to)
			{
				if (!hashSetUserDirs.Contains(from))
					return ResultInfo.Ok;
				removeFolders.Add(from);
				return Utils.DirectoryCopy(Path.Combine(userPropsFolder, from), Path.Combine(userPropsFolder, to), false, null, null, null);
			}

			internal ResultInfo RegenerateUuids(SQLiteConnection dbc)
			{
				// A missing folder leaves the set empty, so no copies are made.
				if (Directory.Exists(userPropsFolder))
				{
					foreach (string dir in Directory.GetDirectories(userPropsFolder))
						hashSetUserDirs.Add(new DirectoryInfo(dir).Name);
				}

				foreach (ralveto.db.ProjectRev rev in dbc.Table<ralveto.db.ProjectRev>())
				{
					rev.uuid = Guid.NewGuid().ToString("N");
					dbc.Update<ralveto.db.ProjectRev>(rev);
				}
				foreach (ralveto.db.ContentUUID contentUuid in dbc.Table<ralveto.db.ContentUUID>())
				{
					contentUuid.uuid = Guid.NewGuid().ToString("N");
					dbc.Update<ralveto.db.ContentUUID>(contentUuid);
				}
				foreach (ralveto.db.Document doc in dbc.Table<ralveto.db.Document>())
				{
					string uuid = Guid.NewGuid().ToString("N");
					// The folder is copied before the row gets its new uuid. On a copy failure the
					// method returns at once, leaving this document and all later rows with their
					// old uuids.
					ResultInfo result = CopyUserDir(doc.uuid, uuid);
					if (!result.IsOk)
						return result;
					doc.uuid = uuid;
					dbc.Update<ralveto.db.Document>(doc);
				}
				foreach (ralveto.db.DocumentContentUUID docContentUuid in dbc.Table<ralveto.db.DocumentContentUUID>())
				{
					docContentUuid.uuid = Guid.NewGuid().ToString("N");
					dbc.Update<ralveto.db.DocumentContentUUID>(docContentUuid);
				}
				foreach (ralveto.db.DocumentPart part in dbc.Table<ralveto.db.DocumentPart>())
				{
					string uuid = Guid.NewGuid().ToString("N");
					ResultInfo result = CopyUserDir(part.uuid, uuid);
					if (!result.IsOk)
						return result;
					part.uuid = uuid;
					dbc.Update<ralveto.db.DocumentPart>(part);
				}
				foreach (ralveto.db.DocumentPartContentUUID partContentUuid in dbc.Table<ralveto.db.DocumentPartContentUUID>())
				{
					partContentUuid.uuid = Guid.NewGuid().ToString("N");
					dbc.Update<ralveto.db.DocumentPartContentUUID>(partContentUuid);
				}

				// Reloads the cached current revision so it carries the new uuid written above.
				if (project.__currentProjectRev != null)
					project.__currentProjectRev = dbc.Find<ralveto.db.ProjectRev>(project.__currentProjectRev.id);
				return new ResultInfo(Result.Ok, null, null);
			}
		}

		/// <summary>
		/// Inserts doc and then its path, link and property contents, all tied to the current
		/// revision.
		/// </summary>
		private sealed class DocumentInserter
		{
			public Project project;
			public ralveto.db.Document doc;
			public vim.PathLocation pathLoc;
			public vim.VimedsLocation linkProps;

			internal void InsertContent(SQLiteConnection dbc, int docId, ralveto.db.DocumentContentType docContentType, byte[] data)
			{
				// Each content gets a fresh uuid and stores data as its location bytes.
				ralveto.db.DocumentContent content = new ralveto.db.DocumentContent { project_revision_id = project.currentProjectRev.id, type = docContentType, document_id = docId };
				Project.Insert(dbc, content, Guid.NewGuid().ToString("N"), data);
			}

			internal ResultInfo InsertDocument(SQLiteConnection dbc)
			{
				// doc.id is read right after this insert, so the code relies on the insert filling
				// in the new key.
				dbc.Insert<ralveto.db.Document>(doc);
				InsertContent(dbc, doc.id, ralveto.db.DocumentContentType.path, vim.PathLocation.SerializeToBytes(pathLoc));
				// The link slot always starts from an empty LinkLocation.
				InsertContent(dbc, doc.id, ralveto.db.DocumentContentType.link, vim.LinkLocation.SerializeToBytes(new vim.LinkLocation()));
				InsertContent(dbc, doc.id, ralveto.db.DocumentContentType.property, vim.VimedsLocation.SerializeToBytes(linkProps));
				return ResultInfo.Ok;
			}
		}

		/// <summary>
		/// Fills all_content with every located content of the current revision, for project
		/// contents, documents and document parts. all_content must already exist; items are
		/// appended, never cleared.
		/// </summary>
		private sealed class ContentCollector
		{
			public Project project;
			public List<IContent> all_content;
			public bool excludeScene;

			internal ResultInfo Collect(SQLiteConnection dbc)
			{
				// On a non-main branch, mainRev becomes the main revision with the same number. On
				// main it is null, so those queries run with null like the others.
				ralveto.db.ProjectRev mainRev = project.currentProjectRev;
				if (mainRev.branch_type != ralveto.db.ProjectBranchType.main)
					mainRev = project.GetRevision(ralveto.db.ProjectBranchType.main, mainRev.number);
				else
					mainRev = null;

				ralveto.db.Responce scene = project.queryContent(ralveto.db.ContentType.v_scene_definition, null);
				// Types 0 to 6 are collected only when the scene definition has a location.
				if (scene != null && scene.location != null)
				{
					for (int i = 0; i < 7; i++)
						AddContent((ralveto.db.ContentType)i, null);
				}
				// Only type 7 is read from mainRev; types 8 to 13 use null.
				for (int i = 7; i < 14; i++)
					AddContent((ralveto.db.ContentType)i, i == 7 ? mainRev : null);

				// Document types 0 to 4 are covered, and excludeScene skips type 3.
				for (int t = 0; t < 5; t++)
				{
					if (excludeScene && t == 3)
						continue;
					ralveto.db.DocumentType docType = (ralveto.db.DocumentType)t;
					List<ralveto.db.Responce> paths = project.queryDocuments(docType, ralveto.db.DocumentContentType.path, null);
					if (paths == null)
						continue;
					// Holds the ids of documents whose path has a location; contents of any other
					// document are ignored.
					HashSet<int> ids = new HashSet<int>();
					foreach (ralveto.db.Responce r in paths)
					{
						if (r.location != null)
							ids.Add(r.id);
					}
					for (int ch = 0; ch < 13; ch++)
					{
						ralveto.db.DocumentContentType contentType = (ralveto.db.DocumentContentType)ch;
						if (!project.isContainsDocumentContent(docType, contentType))
							continue;
						// Only content 3 of document type 3 is read from mainRev, and only when
						// the project is not V4.
						ralveto.db.ProjectRev rev = !project.IsV4 && t == 3 && ch == 3 ? mainRev : null;
						foreach (ralveto.db.Responce r in project.queryDocuments(docType, contentType, rev))
						{
							if (r.location != null && ids.Contains(r.id))
							{
								IContent content = project.createDocumentContent(r.content_id, docType, contentType, r.sub_type, r.location, r.project_revision_id);
								if (content != null)
									all_content.Add(content);
							}
						}
					}
				}

				// Part types 0 to 3 are covered, and excludeScene skips types 2 and 3.
				for (int p = 0; p < 4; p++)
				{
					if (excludeScene && (p == 2 || p == 3))
						continue;
					ralveto.db.DocumentPartType partType = (ralveto.db.DocumentPartType)p;
					List<ralveto.db.Responce> paths = project.queryDocumentParts(partType, ralveto.db.DocumentContentType.path, null);
					if (paths == null)
						continue;
					// Keyed by part_id rather than id, unlike the document loop.
					HashSet<int> partIds = new HashSet<int>();
					foreach (ralveto.db.Responce r in paths)
					{
						if (r.location != null)
							partIds.Add(r.part_id);
					}
					for (int ch = 0; ch < 13; ch++)
					{
						ralveto.db.DocumentContentType contentType = (ralveto.db.DocumentContentType)ch;
						if (!project.isContainsDocumentPartContent(partType, contentType))
							continue;
						// For parts, content 3 of every part type is read from mainRev, whatever
						// the version.
						ralveto.db.ProjectRev rev = ch == 3 ? mainRev : null;
						foreach (ralveto.db.Responce r in project.queryDocumentParts(partType, contentType, rev))
						{
							if (r.location != null && partIds.Contains(r.part_id))
							{
								IContent content = project.createDocumentPartContent(r.content_id, partType, contentType, r.sub_type, r.location, r.project_revision_id);
								if (content != null)
									all_content.Add(content);
							}
						}
					}
				}

				return new ResultInfo(Result.Ok, null, null);
			}

			private void AddContent(ralveto.db.ContentType type, ralveto.db.ProjectRev rev)
			{
				ralveto.db.Responce r = project.queryContent(type, rev);
				if (r != null && r.location != null)
				{
					// createContent may return null, and such results are not added.
					IContent content = project.createContent(r.content_id, type, r.location, r.project_revision_id, (string)null);
					if (content != null)
						all_content.Add(content);
				}
			}
		}

		/// <summary>
		/// Stores the thumbnail bytes in content_location. A located thumb that belongs to the
		/// current revision is updated in place; otherwise content is inserted as a new row with
		/// content_uuid, and an older revision's thumb stays untouched.
		/// </summary>
		private sealed class ThumbWriter
		{
			public Project project;
			public byte[] content_location;
			public ralveto.db.Content content;
			public string content_uuid;

			internal ResultInfo Write(SQLiteConnection dbc)
			{
				ralveto.db.Responce thumb = project.queryContent(ralveto.db.ContentType.thumb, null);
				if (thumb != null && thumb.location != null)
				{
					ralveto.db.Content existing = dbc.Find<ralveto.db.Content>(thumb.content_id);
					if (existing.project_revision_id == project.currentProjectRev.id)
					{
						Project.Update(dbc, existing, content_location);
						return ResultInfo.Ok;
					}
				}
				Project.Insert(dbc, content, content_uuid, content_location);
				return ResultInfo.Ok;
			}
		}

		/// <summary>
		/// Stores a sheet an exporter collected (vimexp.Project.SaveViewpointsAndSheets): the path, the
		/// sheet body with its source file (sheetPath), thumbnail and, when present, meta file.
		/// </summary>
		public ResultInfo AddSheet(vim.SSheetImport sSheetImport, List<string> path, string sheetPath, string thumbPath, string metaPath)
		{
			// Copies the arguments into a SheetImporter, with sheetPath as sourceFilePath, and
			// runs its Import inside try_transaction_commit.
			return try_transaction_commit(dbc => new SheetImporter { project = this, sSheetImport = sSheetImport, path = path, sourceFilePath = sheetPath, thumbPath = thumbPath, metaPath = metaPath }.Import(dbc));
		}

		private sealed class SheetImporter
		{
			public Project project;
			public vim.SSheetImport sSheetImport;
			public List<string> path;
			public string sourceFilePath;
			public string metaPath;
			public string thumbPath;

			/// <summary>
			/// Finds the document by its external guid through the path content. Example: a second
			/// import of the same sheet guid reuses the first document's id, while a new guid
			/// creates a sheet document with a fresh uuid in the current revision.
			/// </summary>
			internal int GetOrCreateDocumentId(SQLiteConnection dbc, string guid)
			{
				ralveto.db.Responce existing = project.queryDocumentContentExternal(guid, ralveto.db.DocumentContentType.path, null);
				if (existing != null)
					return existing.id;
				ralveto.db.Document doc = new ralveto.db.Document
				{
					uuid = Guid.NewGuid().ToString("N"),
					external_uuid = guid,
					type = ralveto.db.DocumentType.sheet,
					created_project_revision_id = project.currentProjectRev.id
				};
				dbc.Insert<ralveto.db.Document>(doc);
				return doc.id;
			}

			/// <summary>
			/// Keeps the existing sheet's description, but follows renames. A title still equal to
			/// the old sheet name takes the imported name; a title the user changed is left as is.
			/// A missing description, or one without a title entry, gets the imported name as its
			/// title.
			/// </summary>
			internal vim.ObjectDescripData BuildDescription(Sheet existingSheet)
			{
				int titleIndex = -1;
				vim.ObjectDescripData desc = null;
				// A description whose descriptions list is null is treated as absent and rebuilt.
				if (existingSheet?.desc?.descriptions != null)
				{
					titleIndex = existingSheet.desc.descriptions.FindIndex(d => d.key == "descriptionTitle");
					desc = existingSheet.desc;
				}
				if (desc == null)
				{
					desc = new vim.ObjectDescripData();
					desc.SetDesc("descriptionTitle", sSheetImport.name);
				}
				else if (titleIndex == -1)
				{
					desc.SetDesc("descriptionTitle", sSheetImport.name);
				}
				else if (existingSheet.sheet != null)
				{
					if (desc.descriptions[titleIndex].value == existingSheet.sheet.name)
						desc.descriptions[titleIndex].value = sSheetImport.name;
					// Changes the caller's path list in place. Example: path [Sheets, A101] with
					// old number A101 and imported number A102 becomes [Sheets, A102].
					if (existingSheet.sheet.number == path[path.Count - 1])
						path[path.Count - 1] = sSheetImport.number;
				}
				else
				{
					// Logs the case and returns the existing description unchanged.
					Log.Write("existingSheet.sheet is null : [{0}]", new object[] { existingSheet.ToString() });
				}
				return desc;
			}

			internal vim.PathLocation BuildPathLocation(Sheet existingSheet)
			{
				// Tags come from the existing sheet and are null for a new one.
				return new vim.PathLocation { items = path, desc = BuildDescription(existingSheet), tags = existingSheet?.tags };
			}

			/// <summary>
			/// Only builds the row and its bytes; Import does the insert.
			/// </summary>
			internal void CreatePathContent(int documentId, Sheet sheet, out ralveto.db.DocumentContent pathContent, out byte[] pathContentLocation)
			{
				pathContent = new ralveto.db.DocumentContent { document_id = documentId, project_revision_id = project.currentProjectRev.id, type = ralveto.db.DocumentContentType.path };
				pathContentLocation = vim.PathLocation.SerializeToBytes(BuildPathLocation(sheet));
			}

			internal void CreateBodyContent(int documentId, Sheet sheet, out ralveto.db.DocumentContent bodyContent, out byte[] bodyContentLocation)
			{
				// The copy keeps the existing sheet's source name if it has one. Entries under
				// Sheet.descKey are removed before sourceNameWriter updates the copy from the
				// importing file name.
				vim.SSheet newSheet = Project.CopySheet(sSheetImport);
				string sourceName = sheet?.sheet?.GetSourceName();
				if (sourceName != null)
					newSheet.SetSourceName(sourceName);
				newSheet.desc?.descriptions?.RemoveAll(d => d.key == Sheet.descKey);
				Project.sourceNameWriter.UpdateOnImportFromCad(newSheet, sSheetImport.OwningFilename);

				bodyContent = new ralveto.db.DocumentContent
				{
					document_id = documentId,
					project_revision_id = project.currentProjectRev.id,
					type = ralveto.db.DocumentContentType.body,
					sub_type = Sheet.SubType(sourceFilePath)
				};
				// The location holds the thumb at index 0, the source at 1 and, when a meta file
				// exists for a non-tiled sheet, the meta at 2. For example, a non-tiled sheet with
				// an existing meta file gets 3 items; a tiled one always gets 2.
				bool isTiles = bodyContent.sub_type == ralveto.db.DocumentContentSubType.sheet_tiles;
				bool hasMeta = !isTiles && !string.IsNullOrEmpty(metaPath) && File.Exists(metaPath);
				vim.SheetLocation location = new vim.SheetLocation { sheet = newSheet, items = vim.ItemLocation.CreateEmptyList(hasMeta ? 3 : 2), fts = true };

				if (!string.IsNullOrEmpty(sourceFilePath))
				{
					// All stored paths are made relative to the current branch folder.
					string branchFolder = project.CurrentBranchFolderPath(null);
					string relativeSource = Utils.SafeMakeRelativePath(branchFolder, sourceFilePath);
					if (isTiles)
					{
						// A tiled sheet stores only the source file's name, not its full relative
						// location.
						location.items[1].file_name = Path.GetFileName(relativeSource);
					}
					else
					{
						Utils.UpdateItemLocation(location.items[1], relativeSource, branchFolder, false, true);
						if (hasMeta)
						{
							string relativeMeta = Utils.SafeMakeRelativePath(branchFolder, metaPath);
							location.items[2] = Utils.LocalItemLocation(relativeMeta, branchFolder, null, true);
							location.items[2].cloud_flags = 0;
						}
					}
					// Local items are written with cloud_flags 0.
					location.items[1].cloud_flags = 0;
					string relativeThumb = Utils.SafeMakeRelativePath(branchFolder, thumbPath);
					location.items[0] = Utils.LocalItemLocation(relativeThumb, branchFolder, null, true);
					location.items[0].cloud_flags = 0;
				}
				else
				{
					// Without a source path, the thumb name is emptied too, even if thumbPath was
					// given.
					location.items[0].file_name = string.Empty;
					location.items[1].file_name = string.Empty;
				}
				bodyContentLocation = vim.SheetLocation.SerializeToBytes(location);
			}

			internal ResultInfo Import(SQLiteConnection dbc)
			{
				// The document id comes first because both content rows need it. The existing
				// sheet is read before any new row is inserted, so its old name, number,
				// description and tags drive the new ones.
				int documentId = GetOrCreateDocumentId(dbc, sSheetImport.guid);
				Sheet existingSheet = project.GetSheet(sSheetImport.guid, null);
				ralveto.db.DocumentContent pathContent;
				byte[] pathContentLocation;
				CreatePathContent(documentId, existingSheet, out pathContent, out pathContentLocation);
				ralveto.db.DocumentContent bodyContent;
				byte[] bodyContentLocation;
				CreateBodyContent(documentId, existingSheet, out bodyContent, out bodyContentLocation);
				// The body row is inserted before the path row, and each gets its own fresh uuid.
				Project.Insert(dbc, bodyContent, Guid.NewGuid().ToString("N"), bodyContentLocation);
				Project.Insert(dbc, pathContent, Guid.NewGuid().ToString("N"), pathContentLocation);
				return ResultInfo.Ok;
			}
		}
    }
}

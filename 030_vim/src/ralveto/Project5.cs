/*
 * Adds stored documents to a project database and reads CAD parts back, and moves an imported
 * revision into a viewer revision. Writes run inside try_transaction_commit and reads inside
 * try_transaction_rollback; each delegate queries or inserts rows and hands results out through
 * captured locals. A CAD part is one DocumentPart row with one content row per
 * DocumentContentType, and its path content decides whether the part exists at all.
 * MoveImportToViewerLogic runs an ordered series of steps in one transaction, then refreshes the
 * project's document cache and raises change notifications. Bind3D converts coordinates between
 * world and viewer space through a single project offset transform.
 */
using amazon.lib;
using log = amazon.lib.Log;
using SQLite;
using IOPATH = System.IO.Path;
using ralveto.db;
using vim;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using vim.Switchback;
using Result = amazon.lib.Result;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		/// <summary>
		/// Creates a view Document with a path row and a body row and returns the resulting
		/// ViewPoint. Any missing argument, or a current revision that is the main one, gives
		/// WrongParameters with no database work.
		/// </summary>
		public ResultInfo AddUserViewPoint(string guid, List<string> path, int viewOrder, vim.SViewPoint5 sViewPoint5, out ViewPoint newViewPoint)
		{
			newViewPoint = null;
			if (sViewPoint5 == null || String.IsNullOrEmpty(guid) || path is null || path.Count == 0 || CurrentProjectRevIsMain())
				return new ResultInfo(Result.WrongParameters, null, null);

			// Both uuid values are fresh 32-character hex strings from the "N" format. The
			// caller's guid is kept as external_uuid, which is also the cache key used on success.
			ralveto.db.Document doc = new db.Document
			{
				uuid = Guid.NewGuid().ToString("N"),
				external_uuid = guid,
				type = DocumentType.view,
				created_project_revision_id = currentProjectRev.id,
			};
			// The view order is not a column; it travels as a "ViewOrder" key/value pair inside
			// the path content's description.
			vim.ObjectDescripData obj_descrip_data = new vim.ObjectDescripData();
			obj_descrip_data.descriptions = new List<EntryStringString>();
			obj_descrip_data.descriptions.Add(new EntryStringString() { key = "ViewOrder", value = viewOrder.ToString() });
			DocumentContent path_content = new DocumentContent
			{
				project_revision_id = currentProjectRev.id,
				type = DocumentContentType.path,
			};
			var path_content_location = PathLocation.SerializeToBytes(new PathLocation { items = path, desc = obj_descrip_data });
			DocumentContent body_content = new DocumentContent
			{
				project_revision_id = currentProjectRev.id,
				type = DocumentContentType.body,
			};
			// The body is wrapped twice: the view point is serialized, and those bytes become the
			// storage of a ViewPointLocation with format 1.
			var body_content_location = ViewPointLocation.SerializeToBytes(new ViewPointLocation { format = 1, storage = vim.SViewPoint5.SerializeToBytes(sViewPoint5) });

			// The value returned here replaces the body bytes, so whatever TrySaveToFile hands
			// back is what goes into the body row.
			body_content_location = ViewPointContent.TrySaveToFile(this, body_content_location);
			
			ViewPoint viewPoint = null;
			ResultInfo res = try_transaction_commit(delegate (SQLiteConnection dbc)
			{
				// Checks the freshly generated uuid. If a row already has it, the method returns
				// UnexpectedError before inserting, and the out value stays null.
				var res = dbc.Table<db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();
				if (res != null)
				{
					string msg = string.Format("ViewPoint NOT added - guid:{0} already exist", doc.uuid);
					log.Write(msg);
					return new ResultInfo(Result.UnexpectedError, msg);
				}

				// The contents are inserted after the Document because they need doc.id, which is
				// only known once the insert has run.
				dbc.Insert(doc);

				path_content.document_id = doc.id;
				Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);

				body_content.document_id = doc.id;
				Insert(dbc, body_content, Guid.NewGuid().ToString("N"), body_content_location);

				// The ViewPoint is built from the rows just written and read back through the
				// normal queries, not from the in-memory objects.
				var path_responce = queryDocumentContent(doc.id, DocumentContentType.path);
				var body_responce = queryDocumentContent(doc.id, DocumentContentType.body);
				var newViewPointTemp = new ViewPoint(this, path_responce, body_responce);
				viewPoint = newViewPointTemp as ViewPoint;

				return ResultInfo.Ok;
			});

			// The cache is only updated on success, so a failed commit leaves no cached view point
			// behind.
			if (res.res == Result.Ok)
				documentsCacheAdd(doc.external_uuid, viewPoint, true);

			newViewPoint = viewPoint;
			return res;
		}

		/// <summary>
		/// Creates or updates the CAD part with the given external uuid in the current document of
		/// an import revision. Failure is reported by throwing, not by a result value.
		/// </summary>
		public void Prj5_AddCadPart(string externalUUID, List<string> path, vim.CadPartLocation loc_props, vim.CadPartLocation loc_definition, vim.CadPartLocation loc_items, vim.CadPartLocation loc_texs, vim.CadPartLocation loc_texs_dxt, vim.CadPartLocation loc_texs_pvrtc, vim.CadPartLocation loc_texs_hires, vim.CadPartLocation loc_texs_dxt_hires, bool clean = false)
		{
			// Both the document context and the import branch are checked before the transaction
			// starts, so a wrong state throws InvalidOperationException and nothing is written.
			if (this.data == null || this.data.CurrentDocumentId == 0)
				throw new System.InvalidOperationException("Invalid data or CurrentDocumentId");
			if (this.currentProjectRev.branch_type != ralveto.db.ProjectBranchType.import)
				throw new System.InvalidOperationException("Invalid branch type");


			ResultInfo res = try_transaction_commit(delegate (SQLiteConnection dbc)
			{
				int document_part_id = 0;
				// The lookup is limited to the current document. A match reuses its part id, so
				// calling again with the same externalUUID updates that part and adds no second
				// one.
				var res = queryDocumentPartContentExternal(this.data.CurrentDocumentId, externalUUID, DocumentContentType.path);
				if (res != null)
				{
					document_part_id = res.part_id;
				}
				else
				{
					var newDocPart = new db.DocumentPart
					{
						uuid = Guid.NewGuid().ToString("N"),
						external_uuid = externalUUID,
						document_id = this.data.CurrentDocumentId,
						type = DocumentPartType.cad_part,
						created_project_revision_id = this.currentProjectRev.id,
					};
					dbc.Insert(newDocPart);
					// The new part's id is read back from the object after Insert; the content
					// rows below refer to it.
					document_part_id = newDocPart.id;
				}

				// Writes one content kind for the part. A null loc gives null bytes, which stores
				// an empty content of that kind.
				System.Action<object, DocumentContentType> updateContent = (loc, documentContentType) =>
				{
					var res = queryDocumentPartContent(document_part_id, documentContentType);
					byte[] bytes = null;
					if (loc != null)
					{
						switch (documentContentType)
						{
							case DocumentContentType.path:
								bytes = PathLocation.SerializeToBytes(loc as PathLocation);
								break;
							case DocumentContentType.property:
							case DocumentContentType.cad_part_scene_definition:
							case DocumentContentType.cad_part_scene_items:
							case DocumentContentType.cad_part_scene_texs:
							case DocumentContentType.cad_part_scene_texs_dxt:
							case DocumentContentType.cad_part_scene_texs_pvrtc:
							case DocumentContentType.cad_part_scene_texs_hires:
							case DocumentContentType.cad_part_scene_texs_dxt_hires:
								bytes = CadPartLocation.SerializeToBytes(loc as CadPartLocation);
								break;
							default:
								throw new System.ArgumentException("Unknown documentContentType : " + documentContentType);
						}
					}
					// Rows are kept per revision. If the part has no content of this kind, or the
					// newest one belongs to another revision, a new row is added for the current
					// revision and the older row is left as it was. Only a row that already
					// belongs to the current revision is overwritten in place.
					if (res == null || res.project_revision_id != this.currentProjectRev.id)
					{
						DocumentPartContent content = new DocumentPartContent
						{
							document_part_id = document_part_id,
							project_revision_id = this.currentProjectRev.id,
							type = documentContentType,
						};
						Insert(dbc, content, Guid.NewGuid().ToString("N"), bytes);
						log.Write("insert content : " + documentContentType + (bytes == null ? " (null)" : ""));
					}
					else
					{
						var content = dbc.Find<ralveto.db.DocumentPartContent>(res.content_id);
						Update(dbc, content, bytes);
					}
				};

				// The path content is always written. It carries only the path items and no
				// description.
				var path_location = new PathLocation() { items = path };
				updateContent(path_location, DocumentContentType.path);
				// A kind is written when its location is given or when clean is set. Example:
				// clean=true with loc_texs null writes null bytes for cad_part_scene_texs and
				// empties that content; clean=false with loc_texs null leaves it untouched.
				if (loc_props != null | clean) updateContent(loc_props, DocumentContentType.property);
				if (loc_definition != null | clean) updateContent(loc_definition, DocumentContentType.cad_part_scene_definition);
				if (loc_items != null | clean) updateContent(loc_items, DocumentContentType.cad_part_scene_items);
				if (loc_texs != null | clean) updateContent(loc_texs, DocumentContentType.cad_part_scene_texs);
				if (loc_texs_dxt != null | clean) updateContent(loc_texs_dxt, DocumentContentType.cad_part_scene_texs_dxt);
				if (loc_texs_pvrtc != null | clean) updateContent(loc_texs_pvrtc, DocumentContentType.cad_part_scene_texs_pvrtc);
				if (loc_texs_hires != null | clean) updateContent(loc_texs_hires, DocumentContentType.cad_part_scene_texs_hires);
				if (loc_texs_dxt_hires != null | clean) updateContent(loc_texs_dxt_hires, DocumentContentType.cad_part_scene_texs_dxt_hires);

				return ResultInfo.Ok;
			});

			// The throw turns any transaction failure into an exception, with the result text in
			// the message.
			if (!res.IsSucceeded)
				throw new System.Exception("Prj5_AddCadPart:" + res.ToString());
		}

		/// <summary>
		/// Builds a CadPart from its path response and fills in the other contents. It returns null
		/// when the path response or its location is null.
		/// </summary>
		private CadPart Prj5_CreateCadPart(Responce path_responce, ProjectRev projectRev = null)
		{
			CadPart cadPart = null;
			if (path_responce != null && path_responce.location != null)
			{
				var res = try_transaction_rollback(delegate (SQLiteConnection dbc)
				{
					cadPart = new CadPart(this, path_responce);
					ProjectRev propsRev = projectRev;
					if (propsRev == null)
						propsRev = currentProjectRev;
					// User properties are read from a main revision unless the project is local.
					// Example: for a viewer revision with number 7 in a non-local project, the
					// main revision with number 7 is used. If none is found, propsRev becomes null
					// and user properties stay unset.
					if (!IsLocal && propsRev.branch_type != ProjectBranchType.main)
						propsRev = this.GetRevision(ProjectBranchType.main, propsRev.number); // must be only main

					if (propsRev != null)
					{
						var props_responce = queryDocumentPartContent(cadPart.part_id, DocumentContentType.user_property, propsRev);
						if (props_responce != null && props_responce.location != null)
						{
							cadPart.scene_user_props_responce = props_responce;
						}
					}

					// The other contents use projectRev exactly as passed, not propsRev, so they
					// can come from another branch than the user properties.
					List<ralveto.db.Responce> contents = queryDocumentPartContents(cadPart.part_id, projectRev);
					foreach (Responce responce in contents)
					{
						// Responses whose location is null are skipped, so a content written as
						// null leaves its field on the CadPart unset. Content types without a
						// field here are ignored.
						if (responce.location != null)
						{
							switch (responce.content_type)
							{
								case DocumentContentType.property:
									cadPart.scene_props_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_definition:
									cadPart.scene_definition_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_items:
									cadPart.scene_items_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_texs:
									cadPart.scene_texs_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_texs_dxt:
									cadPart.scene_texs_dxt_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_texs_pvrtc:
									cadPart.scene_texs_pvrtc_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_texs_hires:
									cadPart.scene_texs_hires_responce = responce;
									break;
								case DocumentContentType.cad_part_scene_texs_dxt_hires:
									cadPart.scene_texs_dxt_hires_responce = responce;
									break;
								default:
									break;
							}
						}
					}

					return ResultInfo.Ok;
				});
			}

			return cadPart;
		}

		/// <summary>
		/// Returns every CAD part of document doc_id that has path content in the given revision.
		/// The list is empty when nothing matches, and parts whose path location is null are left
		/// out.
		/// </summary>
		public List<CadPart> Prj5_GetCadParts(int doc_id, ProjectRev projectRev = null)
		{
			List<CadPart> lst = new List<CadPart>();
			var res = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				var list_path_responce = queryDocumentParts(doc_id, DocumentPartType.cad_part, content_type: DocumentContentType.path, projectRev: projectRev);
				if (list_path_responce != null)
				{
					foreach (Responce path_responce in list_path_responce)
					{
						var cadPart = Prj5_CreateCadPart(path_responce, projectRev);
						if (cadPart != null)
							lst.Add(cadPart);
					}
				}
				return ResultInfo.Ok;
			});
			return lst;
		}

		public CadPart Prj5_GetCadPart(string external_uuid, ProjectRev projectRev = null)
		{
			CadPart cadPart = null;
			var res = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				// This lookup is by external uuid alone, with no document id, unlike the one in
				// Prj5_AddCadPart.
				var part_path_responce = queryDocumentPartContentExternal(external_uuid, DocumentContentType.path, projectRev);
				if (part_path_responce != null)
				{
					cadPart = Prj5_CreateCadPart(part_path_responce, projectRev);
				}
				return ResultInfo.Ok;
			});
			return cadPart;
		}

		/// <summary>
		/// Returns the external uuids of the document's CAD parts whose path content has a
		/// location, so parts whose path was written as null are excluded.
		/// </summary>
		public IEnumerable<string> ExistingCadPartExternalUuids(int documentId, ProjectRev projectRev = null)
		{
			List<Responce> responce = null;
			var res = try_transaction_rollback(dbc =>
			{
				responce = queryDocumentParts(documentId, DocumentPartType.cad_part, content_type: DocumentContentType.path, projectRev: projectRev);
				return ResultInfo.Ok;
			});

			var ret = responce.Where(item => item?.location != null).Select(item => item.part_external_uuid);
			return ret;
		}

		/// <summary>
		/// A part counts as present only when its path content exists and has a non-null location.
		/// A part whose path was stored as null reports false.
		/// </summary>
		public bool IsCadPartExist(string externalUuid, ProjectRev projectRev = null)
		{
			bool cadPartExists = false;
			var res = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				ralveto.db.Responce part_path_responce = queryDocumentPartContentExternal(externalUuid, DocumentContentType.path, projectRev);
				if (part_path_responce?.location != null)
				{
					cadPartExists = true;
				}
				return ResultInfo.Ok;
			});
			return cadPartExists;
		}

		/// <summary>
		/// Same as the external-uuid overload, except the path content is found through the part's
		/// database id.
		/// </summary>
		public CadPart Prj5_GetCadPart(int part_id, ProjectRev projectRev = null)
		{
			CadPart cadPart = null;
			var res = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				Responce part_path_responce = queryDocumentPartContent(part_id, DocumentContentType.path, projectRev);
				if (part_path_responce != null)
				{
					cadPart = Prj5_CreateCadPart(part_path_responce, projectRev);
				}
				return ResultInfo.Ok;
			});
			return cadPart;
		}

		/// <summary>
		/// One entry per FileType, each pairing a suffix with a ChangesFlags value and further
		/// flags and extensions. Sheets take their image extension from SSheet.IMAGE_EXT.
		/// </summary>
		protected static readonly ItemInfo[] ItemsInfo = {
			new ItemInfo(FileType.Unknown, "", false, false, ChangesFlags.NONE, "", ""),
			new ItemInfo(FileType.VimTable, ".vims", false, false, Project.ChangesFlags.SCENE, "", ""),
			new ItemInfo(FileType.Screenshot, ".screenshots", true, true, Project.ChangesFlags.SCREENSHOTS, ".jpg", ".jpg"),
			new ItemInfo(FileType.Marker, ".markers", true, false, Project.ChangesFlags.MARKERS, "", ""),
			new ItemInfo(FileType.Track, ".tracks", true, true, ChangesFlags.MOVIES, "", ""),
			new ItemInfo(FileType.Sound, ".sounds", false, false, ChangesFlags.UNKNOWN, "", ""),
			new ItemInfo(FileType.Sheets, ".sheets",true ,true , ChangesFlags.SHEETS, "", vim.SSheet.IMAGE_EXT),
			new ItemInfo(FileType.Views, ".views", true, false, ChangesFlags.VIEWS, "", "")
		};

		/// <summary>
		/// Reads the saved_heads_loaded project parameter. It returns null when the parameter is
		/// unset or cannot be deserialized; in the second case the exception is logged, not thrown.
		/// </summary>
		public vim.SavedHeadsLoaded GetSavedHeadsLoaded()
		{
			byte[] blob = ParamAsBlob(ProjectParamType.saved_heads_loaded);

			if (blob != null)
			{
				try
				{
					return vim.SavedHeadsLoaded.Deserialize(blob);
				}
				catch(Exception ex)
				{
					log.Write(ex.ToString());
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A null argument stores a null blob, which makes the getter return null afterwards.
		/// </summary>
		public void SetSavedHeadsLoaded(vim.SavedHeadsLoaded saved)
		{
			if (saved == null)
			{
				ParamSet(ProjectParamType.saved_heads_loaded, (byte[])null);
			}
			else
			{
				ParamSet(ProjectParamType.saved_heads_loaded, vim.SavedHeadsLoaded.SerializeToBytes(saved));
			}
		}

		private static bool viewer_branch_changed = false;

		/// <summary>
		/// The extension comparison is exact and case-sensitive. Example: "part.vim" gives ".vim"
		/// and true, while "part.VIM" gives false.
		/// </summary>
		public static bool IsVimEntry(string entryName)
		{
			string ext = IOPATH.GetExtension(entryName);
			return ext == ".vim" || ext == ".vimed";
		}

		private static KeyValuePair<string, ulong> _sheetHash = new KeyValuePair<string, ulong>(null, 0);

		private static readonly SourceNameWriter sourceNameWriter = new SourceNameWriter();

		/// <summary>
		/// Copies the sheet by serializing and deserializing it, so the copy shares no serialized
		/// object with the original.
		/// </summary>
		internal static SSheet CopySheet(SSheet toCopy)
		{
			var bytes = vim.SSheet.SerializeToBytes(toCopy);
			SSheet cp = vim.SSheet.Deserialize(bytes);
			return cp;
		}

		/// <summary>
		/// Sequential layout with Pack = 4 puts the long first and then the two ints, 16 bytes in
		/// all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct PermanentInstanceCadPartId
		{
			public long sceneBindUniqueId;
			public int cad_id;
			public int instance_cad_part_id;

			/// <summary>
			/// cad_id is ignored, so a value with only cad_id set still counts as empty.
			/// </summary>
			public bool IsEmpty()
			{
				return this.sceneBindUniqueId == 0 && this.instance_cad_part_id == 0;
			}

			/// <summary>
			/// Converts the result of Hash.Int for the cad uuid to an int.
			/// </summary>
			public static int GetCadId(string cadUuid) => (int)Hash.Int(cadUuid);

			/// <summary>
			/// Keeps only the low 32 bits of evvirelId and leaves cad_id at 0. Example: evvirelId
			/// 0x100000005 gives instance_cad_part_id 5.
			/// </summary>
			public static PermanentInstanceCadPartId Create(ulong evvirelId, long uniqueId)
			{
				return new PermanentInstanceCadPartId()
				{
					sceneBindUniqueId = uniqueId,
					instance_cad_part_id = (int)(evvirelId & 0xFFFFFFFF),
				};
			}
		}

		/// <summary>
		/// Base binding between CAD ids and scene entities. Every lookup here reports not found,
		/// and projectOffset starts as identity. Subclasses can set the offset and override the
		/// lookups; the conversion methods are not virtual and always go through projectOffset.
		/// </summary>
		public class Bind3D
		{
			public Transform_d projectOffset { get; protected set; }

			public Bind3D()
			{
				projectOffset = Transform_d.CreateIdentity();
			}

			public virtual bool Find(PermanentInstanceCadPartId permanentLinkId, out Props5.EntityID entityId)
			{
				entityId = Props5.EntityID.Empty;
				return false;
			}

			public virtual bool Find(Props5.EntityID entityId, out PermanentInstanceCadPartId permanentLinkId)
			{
				permanentLinkId = new PermanentInstanceCadPartId();
				return false;
			}

			public virtual long GetCadHostAppId(Props5.EntityID entityId)
			{
				return 0;
			}

			public virtual bool GetTransform(Props5.EntityID instanceCadPartEntityId, out Transform_d transformWorldToViewer, bool virt)
			{
				transformWorldToViewer = null;
				return false;
			}

			public virtual bool GetTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
			{
				transformLocalToWorld = null;
				return false;
			}

			public virtual bool GetUserTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
			{
				transformLocalToWorld = null;
				return false;
			}

			/// <summary>
			/// A null transform is treated as identity, so the result is the offset applied
			/// relative, through AbsToRel.
			/// </summary>
			public Transform_d ConvertWorldToViewer(Transform_d transformLocalToWorld)
			{
				if (transformLocalToWorld == null)
					transformLocalToWorld = vim.Transform_d.CreateIdentity();
				return Transform_d.AbsToRel(this.projectOffset, transformLocalToWorld);
			}

			public Transform_d ConvertViewerToWorld(Transform_d transformViewer)
			{
				return Transform_d.RelToAbs(this.projectOffset, transformViewer);
			}

			/// <summary>
			/// World to viewer applies the inverse of projectOffset, and viewer to world applies
			/// projectOffset itself. The same pairing holds for points, planes and cameras below.
			/// </summary>
			public Vector3d ConvertWorldToViewer(Vector3d worldCoordinates)
			{
				return this.projectOffset.TransformPointInv(worldCoordinates);
			}

			public Vector3d ConvertViewerToWorld(Vector3d viewerCoordinates)
			{
				return this.projectOffset.TransformPoint(viewerCoordinates);
			}

			public Vector3 ConvertWorldToViewer(Vector3 worldCoordinates)
			{
				return this.projectOffset.TransformPointInv(worldCoordinates);
			}

			public Vector3 ConvertViewerToWorld(Vector3 viewerCoordinates)
			{
				return this.projectOffset.TransformPoint(viewerCoordinates);
			}

			public SMarker.Plane ConvertWorldToViewer(SMarker.Plane worldCoordinates)
			{
				return this.projectOffset.TransformPlaneInv(worldCoordinates);
			}

			public SMarker.Plane ConvertViewerToWorld(SMarker.Plane viewerCoordinates)
			{
				return this.projectOffset.TransformPlane(viewerCoordinates);
			}

			public SPlane5 ConvertWorldToViewer(SPlane5 worldCoordinates)
			{
				return this.projectOffset.TransformPlaneInv(worldCoordinates);
			}

			public SPlane5 ConvertViewerToWorld(SPlane5 viewerCoordinates)
			{
				return this.projectOffset.TransformPlane(viewerCoordinates);
			}

			public CameraSwitchback ConvertWorldToViewer(CameraSwitchback worldCoordinates)
			{
				return this.projectOffset.TransformCameraInv(worldCoordinates);
			}

			public CameraSwitchback ConvertViewerToWorld(CameraSwitchback viewerCoordinates)
			{
				return this.projectOffset.TransformCamera(viewerCoordinates);
			}
		}

		/// <summary>
		/// Counters of how content rows were handled during a move.
		/// </summary>
		struct contentNumInfo
		{
			internal int skipped_empty, skipped_cde, moved, exists;
			/// <summary>
			/// Only non-zero counters are printed, so all zeros give an empty string. Example:
			/// moved=3 alone gives " moved: 3" with a leading space, because only skipped_empty has
			/// no separator.
			/// </summary>
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				if (this.skipped_empty > 0) { sb.Append("skipped_empty: "); sb.Append(this.skipped_empty); }
				if (this.skipped_cde > 0) { sb.Append(" skipped_cde: "); sb.Append(this.skipped_cde); }
				if (this.moved > 0) { sb.Append(" moved: "); sb.Append(this.moved); }
				if (this.exists > 0) { sb.Append(" exists: "); sb.Append(this.exists); }
				return sb.ToString();
			}
		}

		protected partial class MoveImportToViewerLogic
		{
			/// <summary>
			/// Runs the full move. Anything other than an import source and a viewer target returns
			/// WrongParameters and builds nothing.
			/// </summary>
			public static ResultInfo Execute(Project project, ProjectRev from, ProjectRev to, MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene)
			{
				if (from.branch_type != ProjectBranchType.import || to.branch_type != ProjectBranchType.viewer)
					return new ResultInfo(Result.WrongParameters);
				var importLogic = new MoveImportToViewerLogic(project, from, to, moveImportToViewerArgs, updateScene);
				return importLogic.Execute();
			}

			public static ResultInfo SaveSchedulerSettings(Project project, ProjectRev from, ProjectRev to, MoveImportToViewerArgs moveImportToViewerArgs)
			{
				if (from.branch_type != ProjectBranchType.import || to.branch_type != ProjectBranchType.viewer)
					return new ResultInfo(Result.WrongParameters);
				// The scene flag is passed as true, but the SaveSchedulerSettings path shown below
				// does not read it.
				var importLogic = new MoveImportToViewerLogic(project, from, to, moveImportToViewerArgs, true);
				return importLogic.SaveSchedulerSettings();
			}

			private readonly Project project;
			private readonly ProjectRev fromRevision;
			private readonly ProjectRev toRevision;
			private readonly MoveImportToViewerArgs moveImportToViewerArgs;
			private readonly bool updateScene;

			private bool editorSettingsChanged;
			private bool viewerSceneChanged;
			private readonly Project.ViewPoint prevHomeViewPoint;
			/// <summary>
			/// changes is created, and the previous home view point captured, only when
			/// HostApp.runtime has the Unity flag. When it is null, Execute takes its simpler path
			/// after the commit and AddChangedDocument records nothing.
			/// </summary>
			private readonly Dictionary<string, IDocument> changes;
			private readonly Dictionary<string, IDocument> removes = new Dictionary<string, IDocument>();

			private readonly List<IContent> move_contents = new List<IContent>();

			private MoveImportToViewerLogic(Project project, ProjectRev fromRevision, ProjectRev toRevision, MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene = true)
			{
				this.project = project;
				this.fromRevision = fromRevision;
				this.toRevision = toRevision;
				this.moveImportToViewerArgs = moveImportToViewerArgs;
				this.updateScene = updateScene;

				// The home view point is captured before any change, so Execute can compare it
				// with the one present after the move.
				if ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) != 0)
				{
					changes = new Dictionary<string, IDocument>();
					prevHomeViewPoint = project.HomeViewPoint;
				}
			}

			/// <summary>
			/// True when the pending import-local record matches the new one: same host app id,
			/// same cad id, and the same file path or model name, ignoring case. No pending record
			/// gives false.
			/// </summary>
			private bool NeedUpdatePositioning(SQLiteConnection dbc)
			{
				var existing = Cad.GetTmpImportLocal(dbc);
				if (existing?.cad_host_app_id == moveImportToViewerArgs.import_local.cad_host_app_id &&
					string.Equals(existing.cad_id, moveImportToViewerArgs.import_local.cad_id) &&
					(string.Equals(existing.cad_file_path, moveImportToViewerArgs.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase) ||
					 string.Equals(existing.model_name, moveImportToViewerArgs.import_local.model_name, StringComparison.InvariantCultureIgnoreCase)))
					return true;
				return false;
			}

			private ResultInfo Execute()
			{
				// The document cache is turned off for the whole transaction and restored to its
				// earlier value once try_transaction_commit returns.
				var _documents_cache_enabled = project.documents_cache_enabled;
				project.documents_cache_enabled = false;

				bool needUpdatePositioning = false;

				var res = project.try_transaction_commit(delegate (SQLiteConnection dbc)
				{
					// These steps run in this order inside one transaction, each on the same
					// connection. The source revision's slice is dropped and its row deleted only
					// after all of them.
					ProcessCad(dbc);
					ProcessContent(dbc);
					DeleteNotUpdatedDocumentCadParts(dbc);
					DocPartContentsRemove(dbc);
					DocContentsRemove(dbc);
					RemoveDuplicateSheetDocuments(dbc);
					KeepCdeLinksInSheets(dbc);
					ProcessDocuments(dbc);
					RemoveDuplicateDocumentParts(dbc);
					ProcessDocumentParts(dbc);
					ProcessHomeViewpoint(dbc);

					project.revisionSliceDrop(dbc, fromRevision);
					dbc.Delete(fromRevision);

					if (this.moveImportToViewerArgs.import_local != null &&
						this.moveImportToViewerArgs.imported_cad_id != 0)
					{
						// Must run before importLocalUpdate and importLocalClearTmp, because it
						// reads the pending import-local record that those calls replace and
						// clear.
						needUpdatePositioning = NeedUpdatePositioning(dbc);

						Cad.importLocalUpdate(project, dbc, this.moveImportToViewerArgs.imported_cad_id, this.moveImportToViewerArgs.import_local);
						Cad.importLocalClearTmp(dbc);
					}
					// The result of MoveContentFiles is the delegate's result, so it decides res.
					ResultInfo res = MoveContentFiles();
					return res;
				});
				project.documents_cache_enabled = _documents_cache_enabled;
				if (res.IsOk)
				{
					// The transform update is done only after a successful commit, loading the
					// imported Cad again by id. It copies positioning, units, origin and rotation
					// from the export parameters.
					if (needUpdatePositioning)
					{
						Cad importedCad = project.Prj5_GetCad(moveImportToViewerArgs.imported_cad_id);
						Cad.TransformData exprtTransformSettings = new Cad.TransformData
						{
							PositioningType = moveImportToViewerArgs.import_local.export_params.positioning_type,
							PositioningName = moveImportToViewerArgs.import_local.export_params.positioning_name,
							Units = (vim.Units)moveImportToViewerArgs.import_local.export_params.units,
							OriginVector = moveImportToViewerArgs.import_local.export_params.origin_position,
							RotationAngle = moveImportToViewerArgs.import_local.export_params.origin_angle,
							RotationVector = moveImportToViewerArgs.import_local.export_params.rotationVector,
						};
						importedCad?.TryUpdateTransformData(exprtTransformSettings);
					}
					// Cache upkeep after the move: changed documents are refreshed, removed ones
					// leave the cache, the sheet and view point caches are marked invalid, and the
					// lists are reloaded before the home view point is compared.
					if (this.changes != null)
					{
						if (this.editorSettingsChanged) project.opEditorSettingsChanged(true);
						if (updateScene && this.viewerSceneChanged) project.opViewerSceneChanged(false, true);
						foreach (var d in changes)
						{
							d.Value.UpdateAfterSynk();
						}
						foreach (var x in removes)
						{
							string uuid = x.Key;
							IDocument prev = x.Value;
							if (prev != null)
								project.documentsCacheRemove(uuid, prev, false);
						}
						project.documents_cache_sheets_valid = false;
						project.documents_cache_viewpoints_valid = false;

						project.GetFolders(); //  Sync Folders now issue VIM-1357
						project.GetViewPoints();
						project.GetListSheets();
						project.GetTracks();

						Project.ViewPoint newHomeViewPoint = project.HomeViewPoint;

						// Compared with the view point captured in the constructor; only a
						// difference raises opHomeViewPointChanged.
						if (newHomeViewPoint != prevHomeViewPoint)
						{
							project.opHomeViewPointChanged(true);
						}
					}
					else
					{
						if (updateScene && this.viewerSceneChanged) project.opScene3dStateChange(toRevision);
					}
				}

				return res.IsOk ? ResultInfo.Ok : res;
			}

			/// <summary>
			/// A shorter form of Execute: only documents are processed, and the source revision row
			/// is deleted without dropping its slice. The transform update after the commit sets
			/// only positioning type and name.
			/// </summary>
			private ResultInfo SaveSchedulerSettings()
			{
				var _documents_cache_enabled = project.documents_cache_enabled;
				project.documents_cache_enabled = false;

				bool needUpdatePositioning = false;

				var res = project.try_transaction_commit(delegate (SQLiteConnection dbc)
				{
					ProcessDocuments(dbc);

					dbc.Delete(fromRevision);

					if (this.moveImportToViewerArgs.import_local != null &&
						this.moveImportToViewerArgs.imported_cad_id != 0)
					{
						needUpdatePositioning = NeedUpdatePositioning(dbc);

						Cad.importLocalUpdate(project, dbc, this.moveImportToViewerArgs.imported_cad_id, this.moveImportToViewerArgs.import_local);
						Cad.importLocalClearTmp(dbc);
					}
					return ResultInfo.Ok;
				});
				project.documents_cache_enabled = _documents_cache_enabled;
				if (res.IsOk && needUpdatePositioning)
				{
					Cad importedCad = project.Prj5_GetCad(moveImportToViewerArgs.imported_cad_id);
					Cad.TransformData exprtTransformSettings = new Cad.TransformData
					{
						PositioningType = moveImportToViewerArgs.import_local.export_params.positioning_type,
						PositioningName = moveImportToViewerArgs.import_local.export_params.positioning_name,
					};
					importedCad?.TryUpdateTransformData(exprtTransformSettings);
				}
				return res.IsOk ? ResultInfo.Ok : res;
			}

			/// <summary>
			/// Sorts by number, highest first. Example: left 3 and right 5 gives 2, so 5 comes
			/// before 3.
			/// </summary>
			private int DescendingSortCompareResponceNumber(Responce left, Responce right)
			{
				return right.number - left.number;
			}

			/// <summary>
			/// Records a document for UpdateAfterSynk after the commit. Only documents already in
			/// documents_cache are recorded, the first record for a uuid is kept, and nothing is
			/// recorded when changes is null.
			/// </summary>
			private void AddChangedDocument(string uuid)
			{
				IDocument o;
				if (changes != null)
				{
					if (!changes.ContainsKey(uuid))
					{
						if (project.documents_cache.TryGetValue(uuid, out o))
							changes.Add(uuid, o);
					}
				}
			}
		}
	}
}

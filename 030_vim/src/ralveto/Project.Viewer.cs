/*
 * Manages the sheet documents of a project: each sheet's body content keeps up to three file slots
 * (preview thumbnail, sheet file, meta file), and their serialized location is stored in a
 * database content row. SheetContent turns those slots into relative paths under ".sheets". Its
 * responce property converts between the in-memory location and the stored bytes, writing the
 * current sheet back into the location before serializing. Sheet owns one SheetContent. Its update
 * methods hash the source files and copy them under hash-based names into the branch folder. They
 * then insert or overwrite a body row inside project.try_transaction_commit and rebuild the body
 * from the new row. Binding, restore and sync paths then recompute the cached transform and notify
 * the documents cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using amazon.lib;
using IO = System.IO;

namespace ralveto
{
	public partial class Project
	{
        #region ViewerSceneProps
        
        /// <summary>
        /// Класс, содержащий вспомогательные параметры организации отображения сцены
        /// </summary>
        public partial class ViewerSceneProps : IDisposable
        {
            /// <summary>
            /// Accepts content but stores nothing from it.
            /// </summary>
            [Obsolete]
            public ViewerSceneProps(ViewerScenePropsContent content)
            {
            }


            #region IDisposable

            /// <summary>
            /// Освободить все управляемые и неуправляемые ресурсы
            /// </summary>
            /// <param name="disposing">освобождать управляемые ресурсы</param>
            /// <remarks>Метод вызывается в двух случаях:
            /// 1) явном вызове кодом клиента
            /// 2) из финализатора при неявном вызове сборщиком мусора
            /// </remarks>
            protected virtual void Dispose(bool disposing)
            {
                // A second call returns at once; a call with disposing false leaves the flag
                // untouched.
                if (_disposed) return;
                if (disposing)
                {
                    _disposed = true;
                }
            }

            /// <summary>
            /// Бросать исключение, если объект уже освобожден
            /// </summary>
            protected void ThrowIfDisposed()
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);
            }
            
            #endregion IDisposable

        }
        
        #endregion ViewerSceneProps
        
		public class SheetContent : Project.Content
		{
            public const int SheetLocationVersion = 1;

            /// <summary>
            /// Resolves a slot index through the same fixed table as ContentSubTypeByIndex, so the
            /// two stay consistent.
            /// </summary>
            protected override ContentSubtype contentSubtypeByIndx(int indx) { return ContentSubTypeByIndex(indx); }

			/// <summary>
			/// Assigned through setLocation or the responce setter, both of which also refresh
			/// sheet from it.
			/// </summary>
			public vim.SheetLocation location { get; protected set; } 

            public vim.SSheet sheet { get; private set; }  

			/// <summary>
			/// Replaces only the in-memory sheet; location.sheet picks it up the next time the
			/// responce getter serializes.
			/// </summary>
			public void _setSSheet(vim.SSheet newSheet) {
				sheet = newSheet;
			} 

			public ralveto.Project.Sheet.BodyTypeEnum BodyType { get; private set; } 
 
            public override int GetIndexBySubtype(ContentSubtype subtype)
            {
			    // Looks up the table filled in the static constructor: Preview gives 0, Sheet 1,
			    // Meta 2, and any other subtype with a slot in the table gives -1.
			    return (int)_indexByContentSubType[(int)subtype];
            }

            // paths
            public override int Pathes() { return SheetContent.PathsCount; } 

            /// <summary>
            /// Indexed by the numeric value of ContentSubtype and holding the slot index, or -1 for
            /// subtypes that have no slot.
            /// </summary>
            private static readonly int[] _indexByContentSubType;

            /// <summary>
            /// Fixed slot order of the location items: 0 is the preview, 1 the sheet file, 2 the
            /// meta file; any other index maps to NumElems.
            /// </summary>
            public static ContentSubtype ContentSubTypeByIndex(int idx)
            {
                switch (idx)
				{
					case 0:
						return ContentSubtype.Preview;
					case 1:
						return ContentSubtype.Sheet;
					case 2:
						return ContentSubtype.Meta;
					default:
						return ContentSubtype.NumElems;
				}
            }

			/// <summary>
			/// Returns null instead of throwing when there is no location or the index is outside
			/// the item list.
			/// </summary>
			public override vim.ItemLocation GetLocation(int indx) {
				return indx >= 0 && location?.items != null && indx < location.items.Count ? location.items[indx] : null;
			}
            
            /// <summary>
            /// Number of slots; the static constructor maps only indices 0..2.
            /// </summary>
            public const int PathsCount = 3;
			
			/// <summary>
			/// Keeps sheet in step with the new location; a null location also clears sheet.
			/// </summary>
			public void setLocation(vim.SheetLocation location) {
				this.location = location;
				sheet = location?.sheet;
			}

            /// <summary>
			/// На случай, когда ContentDescription модифицировался при отсутсвующем subType, который был до этого
            /// </summary>
            protected override string commonPath(ContentSubtype subtype)
			{
                // Returns null when the slot is past the end of the items or its file name is
                // empty, so callers get no path for content that is not stored locally.
                var idx = GetIndexBySubtype(subtype);
				if (location?.items == null || idx >= location.items.Count) {
					return null;
				}

				var itemFile = location.items[idx].file_name;
				if (string.IsNullOrEmpty(itemFile)) {
					return null;
				}

				string path;
				switch (subtype) {
					case ContentSubtype.Preview:
						// For example, a preview item named "42.png" becomes
						// ".sheets/.thumbnails/42.png" before normalising.
						path = IO.Path.Combine(".sheets", ".thumbnails", itemFile);
						break;
					case ContentSubtype.Sheet:
						// Tiled sheets keep their body files in a separate ".tiles" subfolder; PDF
						// and DWF files sit directly in ".sheets".
						path = BodyType == Project.Sheet.BodyTypeEnum.Tiles
							? IO.Path.Combine(".sheets/.tiles", itemFile)
							: IO.Path.Combine(".sheets/", itemFile);
						break;
					case ContentSubtype.Meta:
						path = IO.Path.Combine(".sheets", MetaFolder, itemFile);
						break;
					default:
						return null;
				}
				
                return Utils.PathNormalise(path);
			}
			/// <summary>
			/// Used by GetThumbnailFileName; commonPath spells out the same folder name.
			/// </summary>
			public const string ThumbnailsFolder = ".thumbnails";
			public const string MetaFolder = ".meta";
			public const string MetaFileExtension = ".bin";

            public string CommonPath(ContentSubtype subtype)
            {
                return commonPath(subtype);
            }

			/// <summary>
			/// Requires location with at least two items, since it indexes slot 1 directly. Unlike
			/// commonPath, it always uses ".sheets/" whatever the body type, then turns the result
			/// into a full local path.
			/// </summary>
			public string GetPathToSourceImage()
			{
				var idx = GetIndexBySubtype(ContentSubtype.Sheet);
				var itemFile = location.items[idx].file_name;
                var path = IO.Path.Combine(".sheets/", itemFile);
				return fullLocalPath(localPath(path));
			}
			
			/// <summary>
			/// Returns false without touching the database when the index is out of range.
			/// Otherwise it replaces the item in memory and rewrites the stored row with the
			/// freshly serialized location. The result is true only when the commit returns Ok.
			/// </summary>
			public override bool UpdateLocation(int indx, vim.ItemLocation location) {
				if (indx < 0 || this.location?.items == null || indx >= this.location.items.Count) {
					return false;
				}
				this.location.items[indx] = location;
                return project.try_transaction_commit(dbc =>
                {
                    // Reading responce reserializes location, so the replaced item is part of the
                    // bytes written below.
                    var respModel = responce; 
                    var new_doc_cont = dbc.Find<ralveto.db.DocumentContent>(content_id);
                    Project.Update(dbc, new_doc_cont, respModel.location); 
                    return ResultInfo.Ok;
                }).res == Result.Ok;
			} 

			//. временный хелпер для получения размера файлов листа
			public override long FilesSize { get { return location?.FilesSize ?? 0; } }
			
			/// <summary>
			/// Assigning through the overridden responce setter deserializes the stored bytes into
			/// location and sheet.
			/// </summary>
			public SheetContent(Project project, Sheet.BodyTypeEnum bodyType, ralveto.db.Responce responce) : this(project, bodyType) { 
                this.responce = responce;
			}
 
            // default
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType) : base(project) {
				BodyType = bodyType;
			}

            /// <summary>
            /// Fills every slot of the table with -1, then records the slot index of each of the
            /// three mapped subtypes, e.g. table[(int)Meta] = 2.
            /// </summary>
            static SheetContent() {
			    _indexByContentSubType = new int[6];
			    for (int i = 0; i < _indexByContentSubType.Length; ++i)
			    {
				    _indexByContentSubType[i] = -1;
			    }
			    for (int i = 0; i < PathsCount; ++i)
			    {
				    var n = ContentSubTypeByIndex(i);
				    _indexByContentSubType[(int)n] = i;
			    }
            }
            
			/// <summary>
			/// The getter copies sheet into location and serializes it into the responce returned
			/// by the base, so stored bytes always reflect the latest sheet. It requires location
			/// to be set.
			/// </summary>
			public override ralveto.db.Responce responce {
				get { 
                    var resp = base.responce;
                    location.sheet = sheet;
					resp.location = vim.SheetLocation.SerializeToBytes(location);
					return resp;
				}
				// The setter stores the row, then rebuilds location and sheet from its bytes; a
				// row without valid location bytes cannot be loaded here.
				set { 
					base.responce = value;
					location = vim.SheetLocation.Deserialize(value.location);
					sheet = location.sheet;
				}
			}

       		/// <summary>
       		/// Null input is compared as a null location. Bytes that fail to deserialize are logged
       		/// and treated as not equal.
       		/// </summary>
       		public override bool IsLocalEquals(byte[] otherLocation)
			{
				vim.SheetLocation val = null;
                if(otherLocation != null)
                {
				    try
				    {
					   val = vim.SheetLocation.Deserialize(otherLocation);
				    }
				    catch (Exception ex)
				    {
					   Log.Write(ex.ToString());
					   return false;
				    }
                }
				return vim.SheetLocation.IsLocalEquals(location, val);
			} 
            
            /// <summary>
            /// Out-of-range slots count as empty. A CDE-linked slot counts as filled even when it
            /// has no local file name.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
	            if (indx < 0 || location?.items == null || indx >= location.items.Count) {
		            return true;
	            }
	            
	            if (IsCDELinkByIndex(indx)) {
		            return false; // cle link
	            }
	            
	            return string.IsNullOrEmpty(location.items[indx].file_name);
            } 
            
            /// <summary>
            /// For example, "plan.pdf" becomes ".thumbnails/plan.png", joined with the platform
            /// separator.
            /// </summary>
            public static string GetThumbnailFileName(string sheetDocFileName)
            {
                return IO.Path.Combine(ThumbnailsFolder, IO.Path.ChangeExtension(sheetDocFileName, ".png"));
            }

            /// <summary>
            /// For example, "plan.pdf" becomes ".meta/plan.bin".
            /// </summary>
            public static string GetMetaFileName(string sheetDocFileName)
            {
                return IO.Path.Combine(MetaFolder, IO.Path.ChangeExtension(sheetDocFileName, MetaFileExtension));   
            }

			/// <summary>
			/// Range-checked like GetLocation, so an out-of-range index gives false rather than an
			/// exception.
			/// </summary>
			public override bool IsCDELinkByIndex(int indx)
			{
                return indx >= 0 && location?.items != null && indx < location.items.Count && location.items[indx].IsCDELink;
			}

            /// <summary>
            /// Returns null for an out-of-range index; otherwise the item builds the link against
            /// this project.
            /// </summary>
            public override CDELink GetCDELinkByIndex(int indx)
            {
                return indx >= 0 && location?.items != null && indx < location.items.Count ? location.items[indx].GetCDELink(project) : null;
            }

            public override string ToString() { return sheet == null ? "Unknown sheet" : sheet.GetName(); }

		}
		
		public sealed partial class Sheet : DocumentPart
		{
			/// <summary>
			/// Converts the stored body type to the sheet-model type; anything other than Tiles,
			/// PDF or DWF becomes UNKNOWN.
			/// </summary>
			public static vim.SSheet.SheetType SSheetType(BodyTypeEnum bodyType)
			{
				switch (bodyType) {
					case BodyTypeEnum.Tiles: return vim.SSheet.SheetType.Tiles;
					case BodyTypeEnum.PDF:   return vim.SSheet.SheetType.Pdf;
					case BodyTypeEnum.DWF:   return vim.SSheet.SheetType.Dwf;
					default:                 return vim.SSheet.SheetType.UNKNOWN;
				}	
			}
			
			public SheetContent body { get; private set; } 
            
            /// <summary>
            /// Exposes the same SheetContent through the IContent interface.
            /// </summary>
            public override IContent Body { get { return body; } }
            
            /// <summary>
            /// Reads the CDE fields from the sheet slot (index 1); it is null when there is no
            /// body.
            /// </summary>
            public string CdeProvider { get { return body?.GetLocation(body.GetIndexBySubtype(ContentSubtype.Sheet)).cde_provider; } }
            
            public string CdeFileId { get { return body?.GetLocation(body.GetIndexBySubtype(ContentSubtype.Sheet)).cde_file_id; } }

			/// <summary>
			/// Decides the subtype from the file extension in a case-insensitive way, e.g. "A.PDF"
			/// gives sheet_pdf and ".xps" gives sheet_dwf. Null, empty or unknown extensions give
			/// _default.
			/// </summary>
			public static ralveto.db.DocumentContentSubType SubType(string path)
			{
				if (string.IsNullOrEmpty(path)) return ralveto.db.DocumentContentSubType._default;

				switch (IO.Path.GetExtension(path).ToLower()) {
					case ".png": return ralveto.db.DocumentContentSubType.sheet_tiles;
					case ".pdf": return ralveto.db.DocumentContentSubType.sheet_pdf;
					case ".dwf":
					case ".dwfx":
					case ".xps": return ralveto.db.DocumentContentSubType.sheet_dwf;
				}

				return ralveto.db.DocumentContentSubType._default;
			} //SubType() 
            
            /// <summary>
            /// Adds the body's revision id to those collected by the base, so body changes are
            /// counted too.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                var ids = base.getContentRevisionIds();
                
                if (Body != null) ids.Add(Body.revision_id);
                
                return ids;
            }
			
			public override IDocument SelectRevision(ralveto.db.ProjectRev revision)
			{
				return project.GetSheet(UUID, revision);
			}
			
			/// <summary>
			/// Copies the path and body rows of an older revision forward into the current one. It
			/// runs inside a single commit and works on a revision slice that is created first and
			/// dropped at the end.
			/// </summary>
			public override bool RestoreRevision(db.ProjectRev revision)
			{
				if (!base.RestoreRevision(revision)) return false;

				var res = true;
                ResultInfo rc = ResultInfo.Ok;
				rc = project.try_transaction_commit(dbc => {
					project.revisionSliceCreate(dbc, revision);
					var pathsResp = project.queryDocumentContent(id, ralveto.db.DocumentContentType.path, revision);
					// A missing row at that revision makes the method return false. The
					// transaction still reports Ok, so the slice work is committed.
					if (pathsResp?.location == null)
					{
						res = false;
						return ResultInfo.Ok;
					} 
					var bodyResp = project.queryDocumentContent(id, ralveto.db.DocumentContentType.body, revision);
					if (bodyResp?.location == null) 
					{
						res = false;
						return ResultInfo.Ok;
					}
					var pathLatest = project.queryDocumentContent(id, ralveto.db.DocumentContentType.path, null);
					// A write happens only when the ids differ and the stored bytes also differ;
					// equal bytes under another id leave the latest row as it is.
					if (pathsResp.content_id != pathLatest.content_id && !Utils.IsEquals(pathsResp.location, pathLatest.location)) 
					{
						// Rows that belong to another revision are left unchanged and the current
						// revision gets a new row. A row that already belongs to the current
						// revision is overwritten in place.
						if (pathLatest.project_revision_id != project.currentProjectRev.id)
						{
							Project.Insert(dbc, new ralveto.db.DocumentContent 
							{
								document_id = this.id,
								project_revision_id = project.currentProjectRev.id,
								type = ralveto.db.DocumentContentType.path,
							}, Guid.NewGuid().ToString("N"), pathsResp.location);
						}
						else 
						{
							var doc_content = dbc.Find<ralveto.db.DocumentContent>(pathLatest.content_id);
							Project.Update(dbc, doc_content, pathsResp.location);
						}
						
					}
					var bodyLatest = project.queryDocumentContent(id, ralveto.db.DocumentContentType.body, null);

					if (bodyResp.content_id != bodyLatest.content_id && !Utils.IsEquals(bodyResp.location, bodyLatest.location))
					{
						if (bodyLatest.project_revision_id != project.currentProjectRev.id)
						{
							Project.Insert(dbc, new ralveto.db.DocumentContent
							{
								document_id = this.id,
								project_revision_id = project.currentProjectRev.id,
								type = ralveto.db.DocumentContentType.body,
								sub_type = bodyResp.sub_type,
							}, Guid.NewGuid().ToString("N"), bodyResp.location);
						}
						else
						{
							var doc_content = dbc.Find<ralveto.db.DocumentContent>(bodyLatest.content_id);
							// The body subtype is copied as well, because it decides the body type
							// on reload.
							doc_content.sub_type = bodyResp.sub_type;
							Project.Update(dbc, doc_content, bodyResp.location);
						}
					} // body 
					project.revisionSliceDrop(dbc, revision);
					return ResultInfo.Ok;
				});

				// The in-memory state is refreshed only when the rows existed and the commit
				// succeeded.
				res = res && rc.IsOk;
				if (res) UpdateAfterSynk();
				return res;
			} 

			/// <summary>
			/// Brings the in-memory sheet in line with the latest path and body rows. If the path
			/// row is gone, the sheet is removed from the documents cache. Otherwise it collects
			/// which fields changed and reports them in one documentsCacheChange call.
			/// </summary>
			public override void UpdateAfterSynk() 
			{
				project.try_transaction_rollback(dbc => 
				{
					var pathLatest = project.queryDocumentContent(id, ralveto.db.DocumentContentType.path, null);
					if (pathLatest?.location == null)
					{
						project.documentsCacheRemove(this.external_uuid, this, true);
						return ResultInfo.Ok;
					}

					var changeFields = DocumentChange.Field.None;
					// change path
					if (!Utils.IsEquals(pathLatest.location, responce.location))
					{
						changeFields |= DocumentChange.Field.Path;
						// Assigning the newer row reloads the path data through the responce
						// setter.
						responce = pathLatest;
					}

					// change body
					var bodyLatest = project.queryDocumentContent(id, ralveto.db.DocumentContentType.body, null);
					// The body is reloaded when either the subtype or the stored bytes differ from
					// the current body.
					if( bodyLatest != null &&
					    ( bodyLatest.sub_type != subtype_sheet ||
					     !Utils.IsEquals(bodyLatest.location, body_responce.location)
					     )
						) 
					{
						changeFields |= DocumentChange.Field.Body;
							
						// Order matters: setting subtype_sheet replaces body with an empty
						// SheetContent of the new type, and makeBody then loads the row into it.
						// The transform is recomputed from the reloaded sheet.
						subtype_sheet = (ralveto.db.DocumentContentSubType)bodyLatest.sub_type;
						makeBody(bodyLatest);
						UpdateTransform();
					} 
					if (changeFields != DocumentChange.Field.None) project.documentsCacheChange(UUID, this, changeFields, true);
					return ResultInfo.Ok;
				});
			}

            /// <summary>
            /// Reading serializes the body's current location; writing deserializes into the
            /// existing body, so body must not be null.
            /// </summary>
            public ralveto.db.Responce body_responce 
			{
				get => body.responce;
				set => body.responce = value;
			}

			private void makeBody(ralveto.db.Responce responce_body)
			{
                body_responce = responce_body;
			}
			/// <summary>
			/// Page and rotation come straight from the loaded location; both need a body with a
			/// location.
			/// </summary>
			public int PageNumber { get => body.location.page_num; }
			public int Rotation { get => body.location.rotation; }
            public BodyTypeEnum BodyType { get => body.BodyType; }

			/// <summary>
			/// Slot 1 is the sheet file; a null result means no body or a sheet that is not
			/// CDE-linked.
			/// </summary>
			public CDEsCache.FileExt GetBodyCDELinkCacheFileExt()
			{
				if (body == null || !body.IsCDELinkByIndex(1)) {
					return null;
				}
				return project.cdesCache.GetFileExt(body.GetCDELinkByIndex(1));
			}
			public vim.SSheet sheet { get => body.sheet; }

			public bool IsValid()
			{
				// Needs at least the preview and sheet slots; the meta slot is optional.
				if (body?.location?.items != null && body.location.items.Count >= 2) {
					return true; 
				} 
				
                Log.Write("Sheet content is invalid: ignore");
				return false;
			}
			
			/// <summary>
			/// Cached by the transform getter and recomputed by UpdateTransform after binding or
			/// body changes.
			/// </summary>
			vim.Transform_d _transform; 
			
			public const string descKey = "descriptionTitle";

			public vim.Transform_d transform
			{
				get
				{
					if (_transform != null) return _transform;

					UpdateTransform();
					return _transform;
				}
			}

			/// <summary>
			/// &amp;&amp; binds tighter than ||: the sheet is bound when both cad ids are non-zero,
			/// or when the scene id alone is non-zero. For example, cad_id 5 with instance id 0 and
			/// scene id 0 gives false.
			/// </summary>
			public bool HasBinding => sheet != null 
			                          && 
			                          (sheet.cad_id != 0 
			                           && sheet.instance_cad_part_id != 0 
			                           || sheet.sceneBindUniqueId != 0 
			                          );

            /// <summary>
            /// Built from the current sheet each time, so sheet must be non-null; the unsigned
            /// scene id is cast to long.
            /// </summary>
            private PermanentInstanceCadPartId BindPermanentId => new PermanentInstanceCadPartId( ) {
                cad_id = sheet.cad_id,
                instance_cad_part_id = sheet.instance_cad_part_id,
                sceneBindUniqueId = (long)sheet.sceneBindUniqueId
            };

			/// <summary>
			/// A bound sheet takes its absolute transform from bind3D. Otherwise, or when that
			/// lookup fails, the sheet's rel_to_abs is converted from world to viewer coordinates.
			/// </summary>
			internal void UpdateTransform()
			{
				if (HasBinding && project.bind3D.GetTransform(BindPermanentId, out var abs, true)) { 
					_transform = new vim.Transform_d(abs);
					Log.Write(Utils.GlobalConfig.LogFlag.Content, $"sheet has binding. transform={_transform}");
				} else {
					var sheetTransform = sheet?.rel_to_abs;
					_transform = project.bind3D.ConvertWorldToViewer(sheetTransform);
					Log.Write(Utils.GlobalConfig.LogFlag.Content, $"sheet has no binding. transform: real: {sheetTransform} -> virt: {_transform}");
				}
			}

			public Dictionary<string, string> GetDescriptions()
			{
				return sheet?.GetDesc();
			}

			/// <summary>
			/// Does nothing without viewports, with an empty bind id, when already bound, or when
			/// the target cannot be found or has no transform. Otherwise each crop box transform is
			/// made relative to the target's absolute transform. The ids are stored and the sheet
			/// is persisted through UpdateSSheet.
			/// </summary>
			public void SetBinding(Props5.EntityID bind)
			{
				var viewPorts = sheet?.viewPorts;
				if (viewPorts == null || viewPorts.Count == 0) return;
				if (bind.IsEmpty) return;
				if (HasBinding) return;
				if (!project.bind3D.Find(bind, out var bind3D) || !project.bind3D.GetTransform(bind, out var abs, false)) {
					Log.Write("Trying to bind sheet to nonexistent instance cad part!");
					return;
				}
                foreach (var viewport in viewPorts)
                    viewport.cropBox.transform = vim.Transform_d.AbsToRel(abs, viewport.cropBox.transform);
                    
                sheet.cad_id = bind3D.cad_id;
				sheet.instance_cad_part_id = bind3D.instance_cad_part_id;
				sheet.sceneBindUniqueId = (ulong)bind3D.sceneBindUniqueId;
 
				// Because the ids are now set, UpdateSSheet takes its bound branch and sets
				// rel_to_abs from the same binding.
				UpdateSSheet(sheet);
			}

			/// <summary>
			/// Snapshots the current body row, installs the new sheet, and reads responce again so
			/// the new sheet is serialized. On success the row is stamped with the current
			/// revision. On failure the snapshot is assigned back and an SQLError result makes the
			/// commit fail.
			/// </summary>
			private bool StoreSSheet(vim.SSheet newSheet)
			{
                return project.try_transaction_commit(dbc => {

                    var prev_doc_content = body_responce;

                    body._setSSheet(newSheet);

                    var new_doc_content = body_responce;
                    bool isOkSaveChanges = saveChangesDocumentContent(db.DocumentContentType.body, new_doc_content) != null;

                    if(isOkSaveChanges)
                    {
                        new_doc_content.project_revision_id = project.currentProjectRev.id;
                        body_responce = new_doc_content;
                    }
                    else 
                    {
                        body_responce = prev_doc_content;
                        return new ResultInfo(Result.SQLError, null, null);
                    }

                    return ResultInfo.Ok;
                }
				).IsOk;
			}

			/// <summary>
			/// Three cases: a sheet without viewports has its binding dropped. A bound sheet gets
			/// rel_to_abs from the bind transform, or a log entry if that fails. An unbound sheet
			/// gets the identity. BindPermanentId reads the current sheet, not newSheet.
			/// </summary>
			public bool UpdateSSheet(vim.SSheet newSheet)
			{
				if (newSheet.viewPorts == null || newSheet.viewPorts.Count == 0) {
					newSheet.DropBinding();
				} else if (!BindPermanentId.IsEmpty()) { 
					if (project.bind3D.GetTransform(BindPermanentId, out var abs, false)) {
						var prevLocation = newSheet.rel_to_abs;
						newSheet.rel_to_abs = abs;
						Log.Write(Utils.GlobalConfig.LogFlag.Content, $"Updating sheet transform: viewer: {prevLocation} -> world: {abs}");
					} else
						Log.Write("Ignore update rel_to_abs for sheet bound to nonexistent instance cad part");
				} else {
					newSheet.rel_to_abs = vim.Transform_d.CreateIdentity();
				}

				var success = StoreSSheet(newSheet);

				// Only a successful save recomputes the transform and notifies the documents
				// cache.
				if (success)
				{
					UpdateTransform();
					project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, true);
				}
                return success;
			}

            /// <summary>
            /// Local-file import: source names are taken from sheetPath, and only success or
            /// failure is returned.
            /// </summary>
            public bool Update(string thumbPath, string sheetPath, string metaPath, ralveto.db.DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision, bool useHashCache = false)
            {
                var resultInfo = UpdateRegular(thumbPath, sheetPath, metaPath, subType, pageNumber, rotation, ssheet, revision, useHashCache, true);
                return resultInfo.IsOk;
            }

            /// <summary>
            /// Refused on the main revision and for subtypes other than PDF and DWF. It builds a
            /// new location whose slot files are named by content hash and copies the source files
            /// into the branch folder. It then writes the body row and swaps in a new body loaded
            /// from that row.
            /// </summary>
            public ResultInfo UpdateRegular(string thumbPath, string sheetPath, string metaPath, ralveto.db.DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision, bool useHashCache = false, bool sourceNameFromPath = false)
            {
				if (project.CurrentProjectRevIsMain()) {
                    return new ResultInfo(Result.UnexpectedError, "Current revizion is Main", null);
                }
                
                if (subType != ralveto.db.DocumentContentSubType.sheet_pdf && subType != ralveto.db.DocumentContentSubType.sheet_dwf)
                {
                    return new ResultInfo(Result.WrongParameters, "Unknown DocumentContentSubType", null);
                }
                // make new
                ssheet = ssheet != null
					         ? vim.SSheet.Deserialize(vim.SSheet.SerializeToBytes(ssheet))
					         : vim.SSheet.Create(path[path.Count - 1], UUID);
				if (ssheet != null) {
					if (!string.IsNullOrEmpty(revision)) ssheet.SetRevision(revision);

					if (sourceNameFromPath) {
						sourceNameWriter.UpdateOnImportFromFile(ssheet, sheetPath);
					} else {
						sourceNameWriter.UpdateOnDisconnectFromIntegration(sheet, ssheet);
					}
				}

				var hasMetaFile = !string.IsNullOrEmpty(metaPath) && IO.File.Exists(metaPath);
				// The meta slot is requested only when the meta file exists on disk.
				var newLocation = AddSheetHelper.GetSheetLocation(pageNumber, rotation, ssheet, hasMetaFile);
                
                // hash thumb
                if (!string.IsNullOrEmpty(thumbPath)) {  
                    ulong hash = vim.Hash.file( thumbPath );
                    // For example, a thumbnail hashing to 42 is stored as "42.png"; no thumbnail
                    // leaves the slot name empty.
                    newLocation.items[0].file_name = $"{hash}.png";
                }
                else {
                    newLocation.items[0].file_name = string.Empty;
                }
                
                if (hasMetaFile) { 
                    ulong metaHash = vim.Hash.file(metaPath);
                    newLocation.items[2].file_name = metaHash + SheetContent.MetaFileExtension;
                    newLocation.items[2].hash = metaHash;
                }
                
                // hash doc
                if (!string.IsNullOrEmpty(sheetPath)) {
                    ulong hash;
                    // One remembered path and hash pair; with useHashCache a repeat call for the
                    // same path skips rehashing.
                    if (useHashCache && _sheetHash.Key == sheetPath) {
                        hash = _sheetHash.Value;
                    } else { 
                        hash = vim.Hash.file(sheetPath);
                        _sheetHash = new KeyValuePair<string, ulong>(sheetPath, hash);
                    }
                    // For example, "a.PDF" hashing to 7 becomes "7.pdf".
                    newLocation.items[1].file_name =
                        hash + IO.Path.GetExtension(sheetPath).ToLower();
                    newLocation.items[1].hash = hash;
                }
                else {
                    newLocation.items[1].file_name = string.Empty;
                }
                
				// A temporary body that only supplies destination paths; it hides the body
				// property in this method.
				var body = new SheetContent(project, (BodyTypeEnum)subType);
                body.setLocation(newLocation);

                try {
                    if (!string.IsNullOrEmpty(thumbPath)) {
                        var thumb = body.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
                        // Names come from content hashes, so an existing file with that name is
                        // kept and the copy is skipped.
                        if (!IO.File.Exists(thumb)) {
                            Utils.EnsureDirectory(thumb);
                            IO.File.Copy(thumbPath, thumb);
                        }
                    }

                    if (!string.IsNullOrEmpty(sheetPath)) { 
                        var physical = body.FullLocalPath(ContentSubtype.Sheet, project.currentProjectRev.branch_folder);
                        if (!IO.File.Exists(physical)) {
                            Utils.EnsureDirectory(physical);
                            IO.File.Copy(sheetPath, physical);
                        }
                    }
                    if (hasMetaFile) { 
                        var meta = body.FullLocalPath(ContentSubtype.Meta, project.currentProjectRev.branch_folder);
                        if (!IO.File.Exists(meta)) {
                            Utils.EnsureDirectory(meta);
                            IO.File.Copy(metaPath, meta);
                        }
                    }
                } catch (Exception ex) {
	                Log.Write("{0}", ex.ToString());
					return new ResultInfo(Result.IOError, ex.Message, ex);
                } 

				var bodyContent = new ralveto.db.DocumentContent {
					project_revision_id = project.currentProjectRev.id,
					type = ralveto.db.DocumentContentType.body,
					sub_type = subType
				};
                var body_content_location = vim.SheetLocation.SerializeToBytes(newLocation);
                
                return project.try_transaction_commit(dbc => {
					// An existing body row of the current revision is overwritten; otherwise a new
					// row is inserted for this document, which keeps older revisions unchanged.
					var found_body_content = dbc.Find<ralveto.db.DocumentContent>(Body.content_id);
					if (found_body_content != null &&
					    found_body_content.project_revision_id == project.currentProjectRev.id) {
						found_body_content.sub_type = subType;
						Project.Update(dbc, found_body_content, body_content_location);
						bodyContent = found_body_content;
					} else {
						bodyContent.document_id = this.id;
						Project.Insert(dbc, bodyContent, Guid.NewGuid().ToString("N"), body_content_location);
					}
					var responceBody = new ralveto.db.Responce {
						content_id = bodyContent.id,
						project_revision_id = project.currentProjectRev.id,
						location = body_content_location,
						branch_folder = project.currentProjectRev.branch_folder,
						isPart = this.IsPart
					};

					// A fresh body of the new type; the body_responce setter then deserializes the
					// stored location into it.
					this.body = new SheetContent(project, (BodyTypeEnum)subType);
                    body_responce = responceBody;

					project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, true);
					return ResultInfo.Ok;
				});
            }

			/// <summary>
			/// CDE variant: the sheet slot keeps the last path element with the provider and file
			/// id instead of a local file, and only the thumbnail is copied. It returns false on
			/// the main revision, on a wrong subtype, on a copy failure or when the commit fails.
			/// </summary>
			public bool Update(string thumbPath, string cdeProvider, string cdeFileId, ralveto.db.DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision)
			{
				if (project.CurrentProjectRevIsMain()) {
					return false;
				}

				if (subType != ralveto.db.DocumentContentSubType.sheet_pdf && subType != ralveto.db.DocumentContentSubType.sheet_dwf) {
					return false;
				}

				ssheet = ssheet != null
					         ? vim.SSheet.Deserialize(vim.SSheet.SerializeToBytes(ssheet))
					         : vim.SSheet.Create(path[path.Count - 1], UUID);
				if (ssheet != null) {
					if (!string.IsNullOrEmpty(revision)) ssheet.SetRevision(revision);
					sourceNameWriter.UpdateOnConnectToIngegration(ssheet,
					                                              new CDELink(project, cdeProvider, cdeFileId),
					                                              cde => project.GetCachedFilename(cde));
				}

				// hash thumb if any
				var newLocation = AddSheetHelper.GetSheetLocation(pageNumber, rotation, ssheet, false);
                if (!string.IsNullOrEmpty(thumbPath)) {  
                    ulong hash = vim.Hash.file( thumbPath );
                    newLocation.items[0].file_name = hash + ".png";
                }
                else {
                    newLocation.items[0].file_name = string.Empty;
                }
                
                // The sheet slot gets no hash here, since its file lives with the CDE provider.
                newLocation.items[1].file_name = path[path.Count - 1];
                newLocation.items[1].cde_provider = cdeProvider;
                newLocation.items[1].cde_file_id = cdeFileId;
                
                var body = new SheetContent(project, (BodyTypeEnum)subType);
                body.setLocation(newLocation);
                
                if (!string.IsNullOrEmpty(thumbPath)) {
                    try {
                        var thumb = body.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
                        if (!IO.File.Exists(thumb)) {
                            Utils.EnsureDirectory(thumb);
                            IO.File.Copy(thumbPath, thumb);
                        }
                    } catch (Exception ex) {
	                    Log.Write("{0}", ex.ToString());
	                    return false;
                    } 
                }

				var bodyContent = new ralveto.db.DocumentContent {
					project_revision_id = project.currentProjectRev.id,
					type = ralveto.db.DocumentContentType.body,
					sub_type = subType
				};
                var body_content_location = vim.SheetLocation.SerializeToBytes(newLocation);
                
                var res = project.try_transaction_commit(dbc => {
					
					var found_body_content = dbc.Find<ralveto.db.DocumentContent>(Body.content_id);
					if (found_body_content != null &&
					    found_body_content.project_revision_id == project.currentProjectRev.id) {
						found_body_content.sub_type = subType;
						Project.Update(dbc, found_body_content, body_content_location);
						bodyContent = found_body_content;
					} else {
						bodyContent.document_id = this.id;
						Project.Insert(dbc, bodyContent, Guid.NewGuid().ToString("N"), body_content_location);
					}
					var responceBody = new ralveto.db.Responce {
						content_id = bodyContent.id,
						project_revision_id = project.currentProjectRev.id,
						location = body_content_location,
						branch_folder = project.currentProjectRev.branch_folder,
						isPart = this.IsPart,
					};
					this.body = new SheetContent(project, (BodyTypeEnum)subType);
					// finally
                    body_responce = responceBody;

					project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, true);
					return ResultInfo.Ok;
				});

                return res.res == Result.Ok;
			}

			/**
			Меняет метаинформацию листа. Текущая проблема заключается в том, что у листа теперь имеет более двух контентов для одной ревизции.
			Отдельный тип контента добавить не получается, так как старые клиенты прервут связь с БД.
			 */
			public void CreateMeta(string metaPath)
			{
				// Runs once per body: the fts flag blocks later calls and is set even when
				// metaPath is empty. The meta item is appended when the location has fewer than
				// three items, otherwise it replaces the meta slot. The file is copied under its
				// hash name and the body row is saved for the current revision.
				if (project.CurrentProjectRevIsMain()) {
					return;
				}

				if (body.location.fts) {
					Log.Write("Trying to create meta over existing one");
					return;
				}

				body.location.fts = true;

				if (!string.IsNullOrEmpty(metaPath)) {
					ulong hash = vim.Hash.file(metaPath);
					var ti = new vim.ItemLocation
					{
						file_name = hash + SheetContent.MetaFileExtension,
						hash = hash
					};
					if (body.location.items.Count < 3) {
						body.location.items.Add(ti);
					}
					else {
						body.location.items[body.GetIndexBySubtype(ContentSubtype.Meta)] = ti;
					} 
                    
					var sourceLocalPath = body.FullLocalPath(ContentSubtype.Meta, project.currentProjectRev.branch_folder);
					if (!IO.File.Exists(sourceLocalPath)) {
						Utils.EnsureDirectory(sourceLocalPath);
						IO.File.Copy(metaPath, sourceLocalPath);
					}
				}


				// Reading body_responce serializes the location with the fts flag and the new meta
				// item, so the saved row includes them.
				var bodyResponce = body_responce;
				saveChangesDocumentContent(db.DocumentContentType.body, bodyResponce);
				bodyResponce.project_revision_id = project.currentProjectRev.id;
				body_responce = bodyResponce;
				project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, true);
			} 

            /// <summary>
            /// Only the path row is loaded here; body stays unset until a body row is supplied.
            /// </summary>
            public Sheet(Project project, ralveto.db.Responce responce_path) : base(project) { 
				this.responce = responce_path;
			}
			public Sheet(Project project, ralveto.db.Responce responce_path, ralveto.db.Responce responce_body) : this(project, responce_path) { 
				// The stored subtype is cast straight to the body type, so the two enums are used
				// as interchangeable numeric values; makeBody then loads the row.
				body = new SheetContent(project, (BodyTypeEnum)responce_body.sub_type);
                this.makeBody(responce_body);
			}

			/// <summary>
			/// Converts an older sheet into this model. It rebuilds the body location and copies
			/// each local slot file to its new path, skipping CDE links, missing sources, identical
			/// paths and files already present. It then carries over path, tags, description and
			/// uuid.
			/// </summary>
			public static Sheet Upgrade(Sheet4 sheet4, Project project4, Project project) {
				var po = new ConversionContext { 
					 sheet4 = sheet4,
					project4 = project4,  
				};
				var body = new SheetContent(project, ToBodyType(po.sheet4.body.BodyType));	
				body.setLocation(ToSheetLocation(po.sheet4.body, ref po));

				// migrate files. 4 always gives local versions
				for (var indx = 0; indx < po.sheet4.body.location.items.Count; indx++)
				{
					if (po.sheet4.body.IsCDELinkByIndex(indx))
					{
						continue;
					}
					var srcFile = po.sheet4.body.FullLocalPathByIndex(indx);
					var dstFile = body.FullLocalPathByIndex(indx);
					if (srcFile is null || string.Equals(srcFile, dstFile) || IO.File.Exists(dstFile))
                    {
                        continue;
                    }

					Utils.EnsureDirectory(dstFile);
					IO.File.Copy(srcFile, dstFile);
				}
                 
				// The body is assigned directly rather than loaded from a row, so it holds the
				// converted location in memory only.
				var sheet = new Sheet(project, po.sheet4.responce);
				sheet.body = body;
				sheet.path = po.sheet4.path;
				sheet.tags = po.sheet4.tags;
				sheet.desc = po.sheet4.desc;
				sheet.external_uuid = po.sheet4.UUID;
				
				return sheet;
			} //Upgrade()

			
			
			
			#region Convenience 
			
			/// <summary>
			/// Локальный путь к листу, включая имя файла.
			/// Если сам лист не загружен то null
			/// </summary>
			public string LocalPath
			{
				// Returns the full sheet file path only when it exists locally; otherwise it logs
				// and returns null.
				get
				{
					if (Body.IsLocalExist(ContentSubtype.Sheet))
					{
						return Body.FullLocalPath(ContentSubtype.Sheet);
					}
					else
					{
						Log.Write("Trying to access missing local sheet content.");
						return null;
					}
				}
			}

			#endregion Convenience 

			/// <summary>
			/// Falls back from the sheet's own text to the last path element, then to an empty
			/// string.
			/// </summary>
			public override string ToString() { return sheet != null ? sheet.ToString() : path != null && path.Count > 0 ? path[path.Count - 1] : ""; }

            /// <summary>
            /// Reading gives the current body type as a subtype. Writing replaces body with an
            /// empty SheetContent of that type, which must be filled afterwards as UpdateAfterSynk
            /// does.
            /// </summary>
            private ralveto.db.DocumentContentSubType subtype_sheet
            {
                get => (ralveto.db.DocumentContentSubType)BodyType;
                set => body = new SheetContent(project, (BodyTypeEnum)value);
            }
        }
	}
}

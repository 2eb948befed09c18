/*
 * Defines the project's scene description, folder, sheet and viewer scene content and document
 * types. Most of them keep a parsed metadata object in step with the serialized location bytes of
 * their database response. Setting responce deserializes the bytes into a typed field, and reading
 * responce serializes that field back. In-memory edits therefore reach the database only when the
 * getter's result is stored. Sheet4 pairs a path response with a SheetContent4 body and computes a
 * placement transform from link trees, scene bindings and the project scene description.
 * ViewerSceneContent maps item indexes to files under a cache subfolder, and
 * ViewerScenePropsContent drops that subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using amazon.lib;

namespace ralveto
{
	using db;

	public partial class Project : IDisposable
	{
		/// <summary>
		/// Holds a scene description parsed from location bytes. Equality re-serializes the parsed
		/// data through the responce getter and compares bytes, so two descriptions match only when
		/// they serialize identically.
		/// </summary>
		public class SceneDesc : Content
		{
			#region MetaData
			private vim.SceneDescContent data;
			public vim.SceneDescContent Data { get { return data; } }
			#endregion

			public override bool IsLocalEquals(byte[] otherLocation)
			{
				return Utils.IsEquals(responce.location, otherLocation);
			}

			public override Responce responce
			{
				get
				{
					Responce r = base.responce;
					// When nothing was parsed, the base response's bytes pass through unchanged.
					if (data != null)
						r.location = vim.SceneDescContent.SerializeToBytes(data);
					return r;
				}
				set
				{
					base.responce = value;
					// Null location bytes leave any previously parsed data in place rather than
					// clearing it.
					if (value.location != null)
						data = vim.SceneDescContent.Deserialize(value.location);
				}
			}

			public SceneDesc(Project project, ralveto.db.Responce responce) : this(project)
			{
				// Assigns through the property setter so the description is parsed during
				// construction.
				this.responce = responce;
			}

			public SceneDesc(Project project) : base(project) { }
		}

		/// <summary>
		/// A document part that carries only a path; it has no revision history: SelectRevision
		/// returns null and RestoreRevision returns false.
		/// </summary>
		public class Folder : DocumentPart
		{
			public enum SubTypeEnum
			{
				View,
				Sheet,
			};

			public SubTypeEnum SubType
			{
				get
				{
					// Only sheet_tiles maps to Sheet; every other subtype, _default included, maps
					// to View.
					switch (path_sub_type)
					{
						case DocumentContentSubType.sheet_tiles:
							return SubTypeEnum.Sheet;
						default:
							return SubTypeEnum.View;
					}
				}
			}
			/// <summary>
			/// Read-only whenever IsPart is false.
			/// </summary>
			public bool IsReadOnly { get { return !IsPart; } }

			public override bool SaveChanges()
			{
				//prohibit state changing if CurrentProjectRevIsMain
				if (project.CurrentProjectRevIsMain())
					return false;

				// Returns false on the main-revision guard or when the commit wrapper fails; an
				// unchanged folder still runs the callback, which returns Ok.
				return project.try_transaction_commit(dbc =>
				{
					if (IsChanged())
					{
						// A failed base save is handed to the transaction wrapper as an SQLError
						// result.
						if (!base.SaveChanges())
							return new ResultInfo(Result.SQLError);
					}
					return ResultInfo.Ok;
				}).IsOk;
			}

			public override IDocument SelectRevision(ProjectRev revision)
			{
				return null;
			}

			public override bool RestoreRevision(ProjectRev revision)
			{
				return false;
			}

			/// <summary>
			/// Rereads the path content after a sync, from the part query or the document query
			/// depending on IsPart. A missing row or null location removes this folder from the
			/// documents cache. Changed bytes replace the response and report a Path change to the
			/// cache.
			/// </summary>
			public override void UpdateAfterSynk()
			{
				project.try_transaction_rollback(dbc =>
				{
					Responce r = null;
					if (IsPart)
						r = project.queryDocumentPartContent(part_id, DocumentContentType.path);
					else
						r = project.queryDocumentContent(id, DocumentContentType.path);
					if (r == null || r.location == null)
					{
						project.documentsCacheRemove(external_uuid, this, true);
						return ResultInfo.Ok;
					}
					DocumentChange.Field fields = DocumentChange.Field.None;
					if (!Utils.IsEquals(r.location, responce.location))
					{
						fields |= DocumentChange.Field.Path;
						responce.isPart = IsPart;
						responce = r;
					}
					if (fields != DocumentChange.Field.None)
						project.documentsCacheChange(UUID, this, fields, true);
					return ResultInfo.Ok;
				}
				);
			}
			#region Constructors
			public Folder(Project project, ralveto.db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			private Folder(Project project) : base(project) { }

			#endregion
		}

		#region sheet content
		/// <summary>
		/// Sheet body with exactly two slots, index 0 for the preview and index 1 for the sheet
		/// file. It is backed by a SheetLocation4 whose embedded sheet metadata is mirrored in the
		/// sheet property.
		/// </summary>
		public class SheetContent4 : Content
            {
			public vim.SheetLocation4 location { get; protected set; }
			public vim.SSheet4 sheet { get; private set; }
            /// <summary>
            /// Replaces sheet without touching location; the responce getter copies sheet into
            /// location.sheet before serializing, so the change is stored the next time responce is
            /// read and saved.
            /// </summary>
            public void _setSSheet(vim.SSheet4 newSheet)
            {
                sheet = newSheet;
            }
			public Sheet4.BodyTypeEnum BodyType { get; private set; }

			public override int Pathes() { return 2; }
			
			protected override ContentSubtype contentSubtypeByIndx(int indx)
			{
				switch(indx)
				{
					case 0: return ContentSubtype.Preview;
					case 1: return ContentSubtype.Sheet;
				}
				// Any index other than 0 or 1 yields NumElems.
				return ContentSubtype.NumElems;
			}

			public override vim.ItemLocation GetLocation(int indx)
			{
				// Valid indexes require location to be set.
				if (indx < 0 || indx > 1)
					return null;
				return location.items[indx];
			}

			/// <summary>
			/// Keeps sheet equal to location.sheet; null clears both.
			/// </summary>
			public void setLocation(vim.SheetLocation4 location)
			{
				this.location = location;
				if (location != null)
					sheet = location.sheet;
				else
					sheet = null;
			}

			/// <summary>
			/// Deserialization failures are logged and count as not equal; null bytes are compared
			/// as a null location.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				vim.SheetLocation4 sl = null;
				if (otherLocation != null)
				{
					try
					{
						sl = vim.SheetLocation4.Deserialize(otherLocation);
					}
					catch (Exception e)
					{
						amazon.lib.Log.Write(e.ToString());
						return false;
					}
				}
				return vim.SheetLocation4.IsLocalEquals(location, sl);
			}

			#region Other

			/// <summary>
			/// A slot is empty only when it is not a CDE link and both the shared file_name and the
			/// item's own file_name are empty. For example, an empty shared name with item name
			/// "s.pdf" is not empty.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				if (indx < 0 || indx > 1)
					return true;
				if(IsCDELinkByIndex(indx))
					return false;
				bool isempty = string.IsNullOrEmpty(location.file_name);
				if (isempty)
					isempty = string.IsNullOrEmpty(location.items[indx].file_name);
				return isempty;
			}

			/// <summary>
			/// Builds the relative cache path for a subtype. With a shared file_name, an item's own
			/// name is used as is; otherwise a name is derived. For shared name "s1", Preview gives
			/// .sheets/.thumbnails/s1.png, PDF gives .sheets/s1.pdf, DWF gives .sheets/s1.dwf and
			/// Tiles gives the folder .sheets/.tiles/s1. Without a shared name, the item name goes
			/// under .sheets/.thumbnails, .sheets/.pdfs or .sheets/.dwfs, with every non-PDF body
			/// type going to .dwfs. An UNKNOWN body type or any other subtype yields null.
			/// </summary>
			protected override string commonPath(ContentSubtype subtype)
			{
				string path = null;
				int indx = GetIndexBySubtype(subtype);
				if (!string.IsNullOrEmpty(location.file_name))
				{
					if (!string.IsNullOrEmpty(location.items[indx].file_name))
					{
						path = location.items[indx].file_name;
					}
					else
					{
						if (string.IsNullOrEmpty(location.file_name))
							return null;
						switch (subtype)
						{
							case ContentSubtype.Preview:
								path = Path.Combine(".sheets/.thumbnails", $"{location.file_name}.png");
								break;
							case ContentSubtype.Sheet:
								switch (BodyType)
								{
									case Sheet4.BodyTypeEnum.Tiles:
										path = Path.Combine(".sheets/.tiles", location.file_name);
										break;
									case Sheet4.BodyTypeEnum.PDF:
										path = Path.Combine(".sheets", $"{location.file_name}.pdf");
										break;
									case Sheet4.BodyTypeEnum.DWF:
										path = Path.Combine(".sheets", $"{location.file_name}.dwf");
										break;
									default:
										return null;
								}
								break;
							default:
								return null;
						}
					}
				}
				else
				{
					if (string.IsNullOrEmpty(location.items[indx].file_name))
						return null;
					else
					{
						switch (subtype)
						{
							case ContentSubtype.Preview:
								path = Path.Combine(".sheets/.thumbnails", location.items[indx].file_name);
								break;
							case ContentSubtype.Sheet:
								if (BodyType == Sheet4.BodyTypeEnum.PDF)
									path = Path.Combine(".sheets/.pdfs", location.items[indx].file_name);
								else
									path = Path.Combine(".sheets/.dwfs", location.items[indx].file_name);
								break;
							default:
								return null;
						}
					}
				}
				return Utils.PathNormalise(path);
			}
			#endregion

			#region Responce
			public override long FilesSize
			{
				// Zero when no location is loaded.
				get { return location?.FilesSize ?? 0; }
			}

			public override Responce responce
			{
				// Requires location to be set; the current sheet is written into it before
				// serialization.
				get
				{
					Responce r = base.responce;
					location.sheet = this.sheet;
					r.location = vim.SheetLocation4.SerializeToBytes(location);
					return r;
				}
				set
				{
					base.responce = value;
					// Deserializes without a null check and replaces both location and sheet.
					location = vim.SheetLocation4.Deserialize(value.location);
					sheet = location.sheet;
				}
			}
			#endregion

			#region Constructors
			public SheetContent4(Project project, Sheet4.BodyTypeEnum bodyType, ralveto.db.Responce responce) : this(project, bodyType)
			{
				this.responce = responce;
			}

			/// <summary>
			/// BodyType is set only here, so it stays fixed for the object's lifetime.
			/// </summary>
			public SheetContent4(Project project, Sheet4.BodyTypeEnum bodyType) : base(project)
			{
				BodyType = bodyType;
			}
			#endregion

			public override bool IsCDELinkByIndex(int indx)
			{
				// Out-of-range indexes give false; Sheet4 queries only index 1, the sheet file.
				if (indx < 0 || indx > 1)
					return false;
				return location.items[indx].IsCDELink;
			}

			public override CDELink GetCDELinkByIndex(int indx)
			{
				if (indx < 0 || indx > 1)
					return null;
				return location.items[indx].GetCDELink(project);
			}

			#region Object overloads
			public override string ToString()
			{
				return sheet == null ? "Unknown sheet" : sheet.GetName();
			}
			#endregion
		}
		#endregion


		#region sheet document
		/// <summary>
		/// Sheet document whose path response goes to the base document and whose body response
		/// goes to a SheetContent4. Page, rotation, sheet metadata and body type are all read
		/// through that body.
		/// </summary>
		public class Sheet4 : DocumentPart
		{
			#region enum
			public enum BodyTypeEnum
			{
				UNKNOWN,
				Tiles,
				PDF,
				DWF,
			}

			/// <summary>
			/// Maps the body type to the sheet-metadata enum; UNKNOWN and any unmapped value give
			/// UNKNOWN.
			/// </summary>
			static public vim.SSheet4.SheetType SSheetType(BodyTypeEnum bodyType)
			{
				switch (bodyType)
				{
					case BodyTypeEnum.Tiles:
						return vim.SSheet4.SheetType.Tiles;
					case BodyTypeEnum.PDF:
						return vim.SSheet4.SheetType.Pdf;
					case BodyTypeEnum.DWF:
						return vim.SSheet4.SheetType.Dwf;
					default:
						return vim.SSheet4.SheetType.UNKNOWN;
				}
			}

			/// <summary>
			/// Classifies a file by extension, case-insensitively. For example, "a/b.DWFX" lowers
			/// to ".dwfx" and yields sheet_dwf, while a null, empty or extensionless path gives
			/// _default.
			/// </summary>
			static public DocumentContentSubType SubType(string path)
			{
				if (string.IsNullOrEmpty(path))
					return DocumentContentSubType._default;
				switch (Path.GetExtension(path).ToLower())
				{
					case ".png":
						return DocumentContentSubType.sheet_tiles;
					case ".pdf":
						return DocumentContentSubType.sheet_pdf;
					case ".dwf":
					case ".dwfx":
					case ".xps":
						return DocumentContentSubType.sheet_dwf;
					default:
						return DocumentContentSubType._default;
				}
			}

			#endregion

			#region Body and Preview
			public SheetContent4 body { get; protected set; }
			public override IContent Body { get { return body; } }
			#endregion

			#region Responce
			public override long FilesSize
			{
				get
				{
					// Only the body contributes to the size; zero without a body.
					long size = 0;
					size += body?.FilesSize ?? 0;
					return size;
				}
			}

			public Responce body_responce
			{
				get { return body.responce; }
				set { body.responce = value; }
			}

			internal void makeBody(Responce responce_body)
			{
				body_responce = responce_body;
			}
			#endregion

			/// <summary>
			/// These accessors require body and its location to be set.
			/// </summary>
			public int PageNumber { get { return body.location.page_num; } }
			public string PageOCR { get { return body.location.page_ocr; } }
			public int Rotation	{ get { return body.location.rotation; } }
			public BodyTypeEnum BodyType { get { return body.BodyType; } }

			/// <summary>
			/// Will return NULL if there is no body or the body of this sheet is not a CDE link.
			/// </summary>
			public CDEsCache.FileExt GetBodyCDELinkCacheFileExt()
			{
				if ((body == null) || !body.IsCDELinkByIndex(1))
					return null;
				return project.cdesCache.GetFileExt(body.GetCDELinkByIndex(1));
			}

			public vim.SSheet4 sheet { get { return body.sheet; } }

			public vim.Transform_d transform { get; private set; }
			/// <summary>
			/// Searches the roots in order and returns the first match found in any subtree, or
			/// null.
			/// </summary>
			private vim.Transform_d traverseVisibleVimeds(List<vim.VimedTreeNode> roots, string docId)
			{
				foreach (var item in roots)
				{
					vim.Transform_d res = traverseVisibleVimeds(item, docId);
					if (res != null)
						return res;
				}
				return null;
			}
			/// <summary>
			/// Depth-first search for the first visible node whose SceneName equals docId. An
			/// invisible node is skipped itself, but its children are still searched.
			/// </summary>
			private vim.Transform_d traverseVisibleVimeds(vim.VimedTreeNode node, string docId)
			{
				if (node == null)
					return null;

				if (!node.invisible)
					if (node.SceneName == docId)
						return node.transform;

				if (node.childs != null)
					foreach (var item in node.childs)
					{
						vim.Transform_d res = traverseVisibleVimeds(item, docId);
						if (res != null)
							return res;
					}
				return null;
			}
			/// <summary>
			/// Chooses a base transform in priority order: a visible node in the link tree matching
			/// docId, then the 3D bind registered under a non-zero sceneBind, then identity. The
			/// project location offset is then applied. With apply_project_location true and
			/// existBind false, the oldest description's offset is applied with false and then the
			/// current one's with true. With apply_project_location false and existBind true, only
			/// the current one's is applied. With both false, nothing is applied.
			/// </summary>
			private vim.Transform_d GetLinkTransform(vim.LinkLocation link, bool existBind, ulong sceneBind, string docId)
			{
				vim.Transform_d res = null;
				if (link != null)
				{
					var trans = traverseVisibleVimeds(link.roots, docId);
					if (trans != null)
						res = new vim.Transform_d(trans);
				}
				if (res == null && sceneBind != 0)
				{
					var bind3d = project.Prj4_GetBind3d(sceneBind);
					if (bind3d != null)
						res = new vim.Transform_d(bind3d.transform);
				}

				if (res == null)
					res = vim.Transform_d.CreateIdentity();

				var descr = project.Prj4_GetSceneDesc();
				if (descr != null)
				{
					if (descr.Data.apply_project_location && !existBind)
					{
						var oldDescr = project.Prj4_GetOldestSceneDesc();
						oldDescr?.Data.ApplyProjectLocationAsFarOffset(res, false);
					}
					if (descr.Data.apply_project_location || existBind)
						descr.Data.ApplyProjectLocationAsFarOffset(res, true);
				}
				return res;
			}
			public bool HasBinding
			{
				// True for a non-zero sceneBind or a non-empty owningSourceId; false when sheet is
				// null.
				get => (sheet != null && sheet.sceneBind != 0) || !string.IsNullOrEmpty(sheet?.owningSourceId);
			}

			/// <summary>
			/// Recomputes transform. Without sheet metadata the result is identity; otherwise
			/// owningSourceId is the scene name searched for in the link tree.
			/// </summary>
			public void SetLink(Responce responce)
			{
				if (sheet == null)
				{
					transform = vim.Transform_d.CreateIdentity();
				}
				else
				{
					var link = project.GetLinkLocation(responce);
					transform = GetLinkTransform(link, sheet.existBind, sheet.sceneBind, sheet.owningSourceId);
				}
			}

			//metadata
			public Dictionary<string,string> GetDescriptions()
			{
				return sheet?.GetDesc();
			}

			#region Constructors
			public Sheet4(Project project, Responce responce_path, Responce responce_body) : base(project)
			{
				this.responce = responce_path;
				// The body type is cast from the body response's sub_type, so stored values must
				// follow the enum order: 0 UNKNOWN, 1 Tiles, 2 PDF, 3 DWF.
				this.body = new SheetContent4(project, (BodyTypeEnum)responce_body.sub_type);
				makeBody(responce_body);
			}

			#endregion

			#region Content overloads
			// get
			/// <summary>
			/// read-only!
			/// </summary>
			public string LocalPath
			{
				get
				{
					// Returns the absolute sheet path only when the file exists locally; otherwise
					// it logs and returns null.
					if (Body.IsLocalExist(ContentSubtype.Sheet))
					{
						return Body.FullLocalPath(ContentSubtype.Sheet);
					}
					else
					{
						amazon.lib.Log.Write("Trying to access missing local sheet content.");
						return null;
					}
				}
			}
			#endregion

			#region IFile overloads
			public override string ToString()
			{
				// Prefers the sheet metadata text, then the last path segment, and otherwise an
				// empty string.
				return sheet != null ? sheet.ToString() :
						path != null && path.Count > 0 ? path[path.Count - 1] :
															""
				;
			}
			#endregion
		}
		#endregion
		#region ViewerSceneContent
		/// <summary>
		/// Content with one file per entry in location.items. Relative paths are prefixed with
		/// sub_folder before the base resolves them, and the cloud path is that same relative path
		/// resolved with no branch folder.
		/// </summary>
		public class ViewerSceneContent : Content
		{
			#region MetaData
			private vim.ItemsLocation location;
			#endregion

			#region private
			private vim.ItemLocation getPart(int indx)
			{
				int countPart = Pathes();
				// With no location, Pathes is 0, so every index is out of range and only logged.
				if (indx < 0 || indx >= countPart)
				{					
					amazon.lib.Log.Write("ViewerSceneContent.getPart : indx {0} not in range [0,{1}]", indx, countPart);
					return null;
				}

				return location.items[indx];
			}
			/// <summary>
			/// WARNING: THIS CHANGES EXSISTING CACHE FORMAT.
			/// </summary>
			protected virtual string sub_folder
			{
				// Subclasses override this value; an empty value sends item names to the base
				// unprefixed.
				get { return ".scene/viewer"; }
			}
			#endregion

			public override int Pathes() { return location != null ? location.items.Count : 0; }
			#region Overrides
			protected override string localPath(string path, string branchFolder = null)
			{
				if (path == null)
					return null;
				if(string.IsNullOrEmpty(sub_folder))
					return base.localPath(path, branchFolder);
				// Example: item "a.bin" becomes .scene/viewer/a.bin before the base adds its own
				// root.
				return base.localPath(Path.Combine(sub_folder, path), branchFolder);
			}
			
			public override string LocalPathByIndex(int indx, string branchFolder = null)
			{
				vim.ItemLocation part = getPart(indx);
				if (part == null)
					return null;
				return localPath(part.file_name, branchFolder);
			}

			public override string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override Stream GetStreamByIndex(int indx, string branchFolder = null) //WARNING: need to close later on stream
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			public override string CloudPathByIndex(int indx)
			{
				// Same relative path as the local one for the default branch, sub_folder included.
				return LocalPathByIndex(indx);
			}
			#endregion

			public override vim.ItemLocation GetLocation(int indx)
			{
				return getPart(indx);
			}

			public override bool IsEmpty(int indx)
			{
				vim.ItemLocation l = GetLocation(indx);
				if (l == null)
					return true;
				return string.IsNullOrEmpty(l.file_name);
			}

			/// <summary>
			/// Replaces the in-memory item before the transaction runs, so it stays replaced
			/// whatever the commit returns.
			/// </summary>
			public override bool UpdateLocation(int indx, vim.ItemLocation location)
			{
				int countPart = Pathes();
				if (indx < 0 || indx >= countPart)
					return false;

				this.location.items[indx] = location;
				return project.try_transaction_commit(dbc =>
				{
					// Reading responce re-serializes the whole location, new item included, and
					// those bytes are written to the Content row found by content_id.
					Responce resp = responce;
					ralveto.db.Content cont = dbc.Find<ralveto.db.Content>(content_id);
					Project.Update(dbc, cont, resp.location);
					return ResultInfo.Ok;
				}).IsOk;
			}

			#region Object overloads
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				vim.ItemsLocation iloc = null;
				if (otherLocation != null)
				{
					try
					{
						iloc = vim.ItemsLocation.Deserialize(otherLocation);
					}
					catch (Exception e)
					{
						amazon.lib.Log.Write(e.ToString());
						return false;
					}
				}
				return vim.ItemsLocation.IsLocalEquals(location, iloc);
			}
			#endregion

			#region Responce
			public override long FilesSize
			{
				get { return location?.FilesSize ?? 0; }
			}

			public override Responce responce
			{
				get
				{
					Responce r = base.responce;
					if (location != null)
						r.location = vim.ItemsLocation.SerializeToBytes(location);
					return r;
				}
				set
				{
					base.responce = value;
					// Null bytes keep the previous location.
					if (value.location != null)
						location = vim.ItemsLocation.Deserialize(value.location);
				}
			}
			#endregion

			public ViewerSceneContent(Project project, ralveto.db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			public ViewerSceneContent(Project project) : base(project) { }
		}

		/// <summary>
		/// Same as ViewerSceneContent but with no sub_folder, so item names go to the base
		/// localPath directly.
		/// </summary>
		public class ViewerScenePropsContent : ViewerSceneContent
		{
			protected override string sub_folder
			{
				get { return string.Empty; } //WARNING: old cache format
			}

			#region Constructors
			public ViewerScenePropsContent(Project project, ralveto.db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			public ViewerScenePropsContent(Project project) : base(project) { }
			#endregion
		}

		public partial class ViewerSceneProps : IDisposable
		{
			#region MetaData

			protected bool _disposed = false;

			[Obsolete]
			static public int MAX_RELATIVES //~ see vim.ViewerSceneProps.MAX_RELATIVES
			{
				get {
					// 16 on the IPad and Android runtimes, 1024 on every other runtime.
					return (vim.HostApp.runtime == vim.HostApp.Runtime.IPad ||
						vim.HostApp.runtime == vim.HostApp.Runtime.Android) ? 16 : 1024;
				}
			}

			/// <summary>
			/// This and the other obsolete members below return fixed false, null or Guid.Empty
			/// results and change no fields.
			/// </summary>
			[Obsolete]
			public bool GetProperties(vim.ObjectPropertyDef obj, vim.ObjectDescripData data, bool hier)
			{
				return false;
			}

			[Obsolete]
			public List<long> GetRelatives(string authoring_tool_id) 
			{
				return null;
			}

			[Obsolete]
			public string GetAuthoringToolId(vim.ObjectPropertyDef obj) 
			{
				return null;
			}

			[Obsolete]
			public List<long> GetRelatives(vim.ObjectPropertyDef obj)
			{
				return null;
			}

			[Obsolete]
			public bool CheckInstancing(vim.ObjectPropertyDef obj, List<long> instances)
			{
				return false;
			}

			[Obsolete]
			public Guid GetIfcGuid(long unique_evvirel_id, string authoring_tool_id)
			{
				return Guid.Empty;
			}

			#region IfcGUID
			[Obsolete]
			public bool BeginGetIfcGuid()
			{
				return false;
			}

			[Obsolete]
			public bool IsBeginedGetIfcGuid { get; private set; }

			[Obsolete]
			public bool FindByIfcGuid(Guid IfcGUID, out long unique_evvirel_id, out string authoring_tool_id)
			{
				unique_evvirel_id = 0;
				authoring_tool_id = null;
				return false;
			}

			[Obsolete]
			public bool BeginFindByIfcGuid()
			{
				return false;
			}

			[Obsolete]
			public void EndIfcGuid()
			{}

			#endregion

			public bool IsDisposed
			{
				get { return _disposed; }
			}
			#endregion
			#region IDisposable.Members

			public void Dispose()
			{
				// Runs the Dispose(bool) overload and then suppresses finalization.
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}
			#endregion
		}
		#endregion
	}
}

/*
 * Clears a project's on-disk cache folder, declares the SQLite record shapes kept in that cache,
 * and maps document content to files under the project folder. `CDEsCache.Clear` removes the
 * cache's database files, its other files, or both, and reports the two outcomes separately.
 * `Content` turns a content subtype or path index into a relative path, a full path, a stream or
 * an existence check. `ItemContent` narrows that to a single file described by a serialized
 * `vim.ItemLocation`. The `DB` helper and the `Document` base write document and content rows for
 * the current project revision and read revision history back through the project's SQLite
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ralveto
{
	/// <summary>
	/// Проект конструкторской документации
	/// </summary>
	public partial class Project : IDisposable
	{
		#region class CDEsCache

		public partial class CDEsCache
		{
			/// <summary>
			/// Both out results start as Ok and stay Ok on every early return, so a caller sees
			/// success when there is nothing to clear. Each result becomes an IOError `ResultInfo`
			/// only when a deletion for that mode throws.
			/// </summary>
			public static void Clear(ProjectReference projectReference, bool isClearDb, bool isClearContent, out amazon.lib.ResultInfo resClearDb, out amazon.lib.ResultInfo resClearContent)
			{
				resClearDb = amazon.lib.ResultInfo.Ok;
				resClearContent = amazon.lib.ResultInfo.Ok;
				if (!isClearDb && !isClearContent) return;

				try
				{
					// A missing folder name or a missing cache folder counts as nothing to clear,
					// not as an error.
					if (string.IsNullOrEmpty(projectReference.FolderName)) return;
					var cde_folder = Path.Combine(ProjectReference.MakeProjectDir(projectReference.FolderName), sub_folder);

					if (!Directory.Exists(cde_folder)) return;

					amazon.lib.Log.Write("CDEsCache.Clear {0}/{1}: {2}", isClearDb, isClearContent, cde_folder);

					// When both parts are to be cleared, the whole cache folder is removed in one
					// recursive delete and no per-file sorting is needed.
					if (isClearDb & isClearContent)
					{
						Directory.Delete(cde_folder, true);
					}
					else
					{
						// Holds lowercased full paths of the database files. It is filled after
						// the closure is defined but before the closure first runs, so every
						// lookup inside the walk sees all four entries.
						var db_path_files = new HashSet<string>();
						var _resClearDb = amazon.lib.ResultInfo.Ok;
						var _resClearContent = amazon.lib.ResultInfo.Ok;
						// The delegate is assigned null first so the anonymous method below can
						// call itself through `clear` for each subfolder.
						Func<DirectoryInfo, bool> clear = null;

						// Walks one folder depth-first and returns true only when every file and
						// subfolder in it was removed, which tells the caller that the folder is
						// now empty and can itself be deleted.
						clear = delegate (DirectoryInfo folder)
						{
							bool isDeleteFolder = true;
							var files = folder.GetFiles();
							
							if(files != null)
							{
								foreach (var subFile in files)
								{
									var subFile_name = subFile.Name;
									if (".".Equals(subFile_name) || "..".Equals(subFile_name)) continue;
									// Paths are compared lowercased, so the match ignores case.
									// Only files lying directly in the cache folder can match,
									// because the set holds just the four paths built there.
									var subFile_path = Path.GetFullPath(subFile.FullName).ToLowerInvariant();
									bool isDb = db_path_files.Contains(subFile_path);

									// Content mode keeps the database files and deletes everything
									// else, while database mode does the reverse. For example,
									// clearing only content leaves `.db` and `.db-wal` in place
									// and marks their folder as not deletable.
									if (isClearContent)
									{
										if (isDb)
										{
											isDeleteFolder = false;
											continue;
										}
									}
									else if (isClearDb)
									{
										if (!isDb)
										{
											isDeleteFolder = false;
											continue;
										}
									}
									try
									{
										// `FileInfo.Delete` throws on a read-only file, so the
										// flag is cleared first.
										if (subFile.IsReadOnly) subFile.IsReadOnly = false;
										subFile.Delete();
									}
									catch (Exception ex)
									{
										amazon.lib.Log.Write(ex.ToString());
										// The error goes to the result of the mode being run, and
										// a later failure overwrites an earlier one. The walk
										// carries on with the remaining files.
										var resErr = new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex);
										if (isClearContent) _resClearContent = resErr;
										else if (isClearDb) _resClearDb = resErr;
										isDeleteFolder = false;
									}
								}
							}
							var subFolders = folder.GetDirectories();
							if (subFolders != null)
							{
								foreach (var subFolder in subFolders)
								{
									var subFolder_name = subFolder.Name;
									if (".".Equals(subFolder_name) || "..".Equals(subFolder_name)) continue;
									// A subfolder is deleted only after the recursive call emptied
									// it. The non-recursive `Delete` throws if anything is left
									// inside it.
									if (clear(subFolder))
									{
										try
										{
											subFolder.Delete();
										}
										catch (Exception ex)
										{
											amazon.lib.Log.Write(ex.ToString());
											var resErr = new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex);
											if (isClearContent) _resClearContent = resErr;
											else if (isClearDb) _resClearDb = resErr;
											isDeleteFolder = false;
										}
									}
									else
										isDeleteFolder = false;
								}
							}
							return isDeleteFolder;
						};

						db_path_files.Add(Path.GetFullPath(Path.Combine(cde_folder, ".db")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cde_folder, ".db-shm")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cde_folder, ".db-wal")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cde_folder, ".db-journal")).ToLowerInvariant());
						
						// The root's own return value is ignored, so the cache folder itself
						// survives a partial clear.
						clear(new DirectoryInfo(cde_folder));
						resClearDb = _resClearDb;
						resClearContent = _resClearContent;

						if (isClearDb && !isClearContent)
						{
							var folder = Path.Combine(cde_folder, SubFolderForge);
							try
							{
								if (Directory.Exists(folder)) Directory.Delete(cde_folder, true);
							}
							catch (Exception ex)
							{
								amazon.lib.Log.Write(ex.ToString());
								var resErr = new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex);
								resClearDb = resErr;
								resClearContent = resErr;
							}
						}
						
					}
				}
				catch(Exception ex)
				{
					// Any failure outside the per-entry handlers, such as building the folder
					// path, sets both results to the same error.
					amazon.lib.Log.Write(ex.ToString());
					var resErr = new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex);
					resClearDb = resErr;
					resClearContent = resErr;
				}
			}

			#region class FolderExt

			/// <summary>
			/// Unlike the record classes below, `FolderExt` and `FileExt` carry no SQLite
			/// attributes.
			/// </summary>
			public class FolderExt
			{
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class FileExt

			public class FileExt
			{
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
				public DateTime synced_at { get; set; }
				public DateTime opened_at { get; set; }
			}
			#endregion

			#region class procoreFolderInfo

			/// <summary>
			/// `id` is an auto-increment key, so the table can hold several rows with the same
			/// `company_id`, `project_id` and `folder_id`. The `body` string carries the cached
			/// payload.
			/// </summary>
			public class procoreFolderInfo
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public Int64 company_id { get; set; }
				public Int64 project_id { get; set; }
				public Int64 folder_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class procoreFileInfo

			public class procoreFileInfo
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public Int64 company_id { get; set; }
				public Int64 project_id { get; set; }
				public Int64 file_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
				public DateTime synced_at { get; set; }
				public DateTime opened_at { get; set; }
			}

			#endregion

			#region class boxFolderInfo

			/// <summary>
			/// This class is keyed by the string `folder_id` itself with no auto-increment, so a
			/// second insert with the same id conflicts on the primary key.
			/// </summary>
			public class boxFolderInfo
			{
				[SQLite.PrimaryKey]
				public string folder_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
			}
			#endregion

			#region class boxFileInfo

			public class boxFileInfo
			{
				[SQLite.PrimaryKey]
				public string file_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
				public DateTime synced_at { get; set; }
				public DateTime opened_at { get; set; }
			}
			#endregion

			#region class boxFileVersions

			public class boxFileVersions
			{
				[SQLite.PrimaryKey]
				public string file_id { get; set; }
				public string body { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class forgeTopFolders

			/// <summary>
			/// The top folders are cached per `hub_id` and `project_id` pair, again behind an
			/// auto-increment `id`.
			/// </summary>
			public class forgeTopFolders
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string hub_id { get; set; }
				public string project_id { get; set; }
				public string body { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class forgeFolderInfo

			public class forgeFolderInfo
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string project_id { get; set; }
				public string folder_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class forgeFolderContents

			public class forgeFolderContents
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string project_id { get; set; }
				public string folder_id { get; set; }
				public string body { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class forgeItemInfo

			public class forgeItemInfo
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string project_id { get; set; }
				public string item_id { get; set; }
				public string body { get; set; }
				public bool mao { get; set; }
				public DateTime updated_at { get; set; }
				public DateTime synced_at { get; set; }
				public DateTime opened_at { get; set; }
				public DateTime thumbnail_opened_at { get; set; }
			}
			#endregion

			#region class forgeItemVersions

			public class forgeItemVersions
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string project_id { get; set; }
				public string item_id { get; set; }
				public string body { get; set; }
				public DateTime updated_at { get; set; }
			}

			#endregion

			#region class forgeFileName

			/// <summary>
			/// This class links an item and version to a row. The `thumbnail` flag separates
			/// thumbnail entries from the main file entries.
			/// </summary>
			public class forgeFileName
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public int id { get; set; }
				public string project_id { get; set; }
				public string item_id { get; set; }
				public string version_id { get; set; }
				public bool thumbnail { get; set; }
			}

			#endregion
		}

		#endregion

		#region class Content

		/// <summary>
		/// The base class answers every path query through two hooks: `commonPath` maps a subtype
		/// to a relative path, and `contentSubtypeByIndx` with `Pathes` enumerates the subtypes.
		/// The index-based methods are built on the subtype-based ones, so a subclass that
		/// overrides only the hooks gets every method working.
		/// </summary>
		public abstract class Content : IContent
		{
			public Project project { get; protected set; }
			public int revision_id { get; set; }
			public int content_id { get; protected set; }
			public bool isPart { get; protected set; }
			/// <summary>
			/// This stored branch folder is used whenever a caller passes no `branchFolder`. It is
			/// set only through the `responce` setter.
			/// </summary>
			protected string branch_folder = null;
			
			public Content(Project project)
			{
				this.project = project;
			}

			/// <summary>
			/// The base returns null, so every path method here yields null, false or a null stream
			/// until a subclass maps subtypes.
			/// </summary>
			protected virtual string commonPath(ContentSubtype subtype) { return null; }
			/// <summary>
			/// An explicit `branchFolder` wins over the stored one. For example, with path "a/b",
			/// no argument and stored "br1", the result is the normalised "br1/a/b". Passing ""
			/// skips the stored folder, because `Path.Combine("", p)` returns p.
			/// </summary>
			protected virtual string localPath(string path, string branchFolder = null)
			{
				if (string.IsNullOrEmpty(path)) return null;
				if (branchFolder != null) path = Path.Combine(branchFolder, path);
				else if (!string.IsNullOrEmpty(branch_folder)) path = Path.Combine(branch_folder, path);
				return Utils.PathNormalise(path);
			}
			protected virtual string fullLocalPath(string localPath)
			{
				if (string.IsNullOrEmpty(localPath)) return null;
				// The relative path is joined to the project folder. `Path.Combine` returns
				// `localPath` unchanged if `localPath` is already rooted.
				return Path.Combine(project.Prj4_FolderPath(), localPath);
			}
			protected virtual bool isLocalExist(string fullLocalPath)
			{
				if (string.IsNullOrEmpty(fullLocalPath)) return false;
				return File.Exists(fullLocalPath);
			}
			protected virtual Stream getStream(string fullLocalPath)
			{
				if (string.IsNullOrEmpty(fullLocalPath)) return null;
				// The file is opened read-only and shares read access only, so writers are blocked
				// while the caller holds the stream. The caller owns and must dispose it.
				return new FileStream(fullLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			public virtual string LocalPath(ContentSubtype subtype, string branchFolder = null)
			{
				return localPath(commonPath(subtype), branchFolder);
			}
			public virtual string FullLocalPath(ContentSubtype subtype, string branchFolder = null)
			{
				return fullLocalPath(LocalPath(subtype, branchFolder));
			}
			public virtual string CloudPath(ContentSubtype subtype)
			{
				return commonPath(subtype);
			}
			public virtual bool IsLocalExist(ContentSubtype subtype, string branchFolder = null)
			{
				return isLocalExist(FullLocalPath(subtype, branchFolder));
			}
			public virtual Stream GetStream(ContentSubtype subtype, string branchFolder = null)
			{
				return getStream(FullLocalPath(subtype, branchFolder));
			}
			/// <summary>
			/// `NumElems` is the sentinel for "no subtype at this index". The ByIndex methods below
			/// return null or false when they get it.
			/// </summary>
			protected virtual ContentSubtype contentSubtypeByIndx(int indx)
			{
				return ContentSubtype.NumElems;
			}
			/// <summary>
			/// This is a linear scan over `0..Pathes()-1` that returns the first matching index, or
			/// -1 when the subtype is absent.
			/// </summary>
			public virtual int GetIndexBySubtype(ContentSubtype subtype)
			{
				int count = Pathes();
				for (int i = 0; i < count; i++)
				{
					if (subtype == contentSubtypeByIndx(i)) return i;
				}
				return -1;
			}
			public virtual int Pathes() { return 0; }
			public virtual string LocalPathByIndex(int indx, string branchFolder = null)
			{
				var subtype = contentSubtypeByIndx(indx);
				if (subtype == ContentSubtype.NumElems) return null;
				return LocalPath(subtype, branchFolder);
			}
			public virtual string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				var subtype = contentSubtypeByIndx(indx);
				if (subtype == ContentSubtype.NumElems) return null;
				return FullLocalPath(subtype, branchFolder);
			}
			public virtual bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				var subtype = contentSubtypeByIndx(indx);
				if (subtype == ContentSubtype.NumElems) return false;
				return IsLocalExist(subtype, branchFolder);
			}
			public virtual Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				var subtype = contentSubtypeByIndx(indx);
				if (subtype == ContentSubtype.NumElems) return null;
				return GetStream(subtype, branchFolder);
			}
			public virtual string CloudPathByIndex(int indx)
			{
				var subtype = contentSubtypeByIndx(indx);
				if (subtype == ContentSubtype.NumElems) return null;
				return CloudPath(subtype);
			}
			public virtual vim.ItemLocation GetLocation(int indx)
			{
				return null;
			}
			public virtual bool IsEmpty(int indx)
			{
				return false;
			}
			public virtual bool UpdateLocation(int indx, vim.ItemLocation location)
			{
				return false;
			}
			public virtual bool IsLocalEquals(byte[] otherLocation)
			{
				return false;
			}
			/// <summary>
			/// An absent subtype gives index -1, which the base `IsCDELinkByIndex` treats as no
			/// link.
			/// </summary>
			public virtual bool IsCDELink(ContentSubtype subtype)
			{
				return IsCDELinkByIndex(GetIndexBySubtype(subtype));
			}
			public virtual bool IsCDELinkByIndex(int indx)
			{
				return false;
			}
			public virtual CDELink GetCDELink(ContentSubtype subtype)
			{
				return GetCDELinkByIndex(GetIndexBySubtype(subtype));
			}
			public virtual CDELink GetCDELinkByIndex(int indx)
			{
				return null;
			}
			/// <summary>
			/// Only files owned by this content are deleted: empty slots and CDE links are skipped.
			/// Each failure is logged, and the loop moves on to the next index.
			/// </summary>
			public virtual void Delete(string branchFolder = null)
			{
				int count = Pathes();
				for (int i = 0; i < count; i++)
				{
					if (IsEmpty(i) || IsCDELinkByIndex(i)) continue;
					try
					{
						System.IO.File.Delete(FullLocalPathByIndex(i, branchFolder));
					}
					catch (Exception ex) { amazon.lib.Log.Write(ex.ToString()); }
				}
			}
			public virtual long FilesSize { get { return 0; } }
			/// <summary>
			/// The getter builds a fresh `db.Responce` on every read, so changing the returned
			/// object does not change this content until it is assigned back through the setter.
			/// </summary>
			public virtual db.Responce responce 
			{ 
				get 
				{
					db.Responce responce = new db.Responce();
					responce.project_revision_id = revision_id;
					responce.content_id = content_id;
					responce.branch_folder = branch_folder;
					responce.isPart = isPart;
					return responce;
				} 
				set 
				{
					revision_id = value.project_revision_id;
					content_id = value.content_id;
					branch_folder = value.branch_folder;
					isPart = value.isPart;
				} 
			}
		}

		#endregion

		#region class RequestContentItem

		public class RequestContentItem
		{
			public string cloudPath;
			public string localPath;
			public vim.ItemLocation location;
			public IContent content;
		}

		#endregion

		#region class ItemContent

		/// <summary>
		/// This content has exactly one path, index 0, whose file name comes from the deserialized
		/// `vim.ItemLocation`. Every index other than 0 is empty and yields null.
		/// </summary>
		public class ItemContent : Content
		{
			vim.ItemLocation location;
			string folder_prefix;

			public ItemContent(Project project, string folder_prefix = null) : base(project)
			{
				this.folder_prefix = folder_prefix;
			}

			public ItemContent(Project project, db.Responce responce, string folder_prefix = null) : this(project, folder_prefix)
			{
				this.responce = responce;
			}

			public override int Pathes() { return 1; }

			/// <summary>
			/// Index 0 is empty when the location has no file name.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				if (indx != 0) return true;
				return string.IsNullOrEmpty(location.file_name);
			}

			/// <summary>
			/// The folder prefix goes in before the branch folder. For example, prefix "items",
			/// file "x.bin" and branch "b" give "b/items/x.bin".
			/// </summary>
			protected override string localPath(string path, string branchFolder = null)
			{
				if (path == null) return null;
				var _path = path;
				if (!string.IsNullOrEmpty(folder_prefix)) _path = Path.Combine(folder_prefix, path);
				return base.localPath(_path, branchFolder);
			}

			public override string LocalPathByIndex(int indx, string branchFolder = null)
			{
				if (indx != 0) return null;
				return localPath(location.file_name, branchFolder);
			}

			public override string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			/// <summary>
			/// The cloud path is the local path built with no explicit branch, so it still includes
			/// the stored `branch_folder` and the prefix.
			/// </summary>
			public override string CloudPathByIndex(int indx)
			{
				return LocalPathByIndex(indx, null);
			}

			public override vim.ItemLocation GetLocation(int indx)
			{
				if (indx != 0) return null;
				return location;
			}
			
			/// <summary>
			/// The field is replaced before the transaction, so the `responce` read inside
			/// serializes the new location. The field keeps that value whether or not the commit
			/// succeeds. The method returns true only when the transaction result is Ok.
			/// </summary>
			public override bool UpdateLocation(int indx, vim.ItemLocation location)
			{
				if (indx != 0) return false;
				this.location = location;
				return project.try_transaction_commit((dbc) =>
				{
					var responce_location = this.responce;
					var dbc_content = dbc.Find<db.Content>(this.content_id);
					Update(dbc, dbc_content, responce_location.location);
					return amazon.lib.ResultInfo.Ok;
				}).res == amazon.lib.Result.Ok;
			}

			/// <summary>
			/// A null byte array is compared as a null location. Bytes that fail to deserialize are
			/// logged and count as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				vim.ItemLocation _otherLocation = null;
				if (otherLocation != null)
				{
					try
					{
						_otherLocation = vim.ItemLocation.Deserialize(otherLocation);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write(ex.ToString());
						return false;
					}
				}
				return vim.ItemLocation.IsLocalEquals(location, _otherLocation);
			}

			public override long FilesSize { get { return (location == null) ? 0 : location.size; } }

			/// <summary>
			/// Extends the base snapshot with the serialized location. The setter leaves the
			/// current location unchanged when the incoming bytes are null.
			/// </summary>
			public override db.Responce responce 
			{ 
				get 
				{
					var responce = base.responce;
					if (location != null) responce.location = vim.ItemLocation.SerializeToBytes(location);
					return responce;
				} 
				set 
				{
					base.responce = value;
					if (value.location != null) location = vim.ItemLocation.Deserialize(value.location);
				} 
			}
		}

		#endregion

		public class DBNotFoundException : Exception
		{
			public DBNotFoundException(string message) : base(message) { }
		}

		#region class DB

		/// <summary>
		/// Writes document and content rows for one current CAD document through the project's
		/// SQLite connection and the current project revision. `SetCurrentDocument` or `InsertDoc`
		/// sets which document is current, and `InsertDocContent` then writes that document's
		/// content.
		/// </summary>
		protected class DB
		{
			/// <summary>
			/// The link location is created lazily with a root node whose `vimed_id` is a new GUID,
			/// until a caller replaces it with the current CAD's link.
			/// </summary>
			public vim.LinkLocation linkLoc
			{
				get
				{
					if (_linkLoc == null)
					{
						_linkLoc = new vim.LinkLocation()
						{
							root = new vim.VimedTreeNode()
							{
								vimed_id = Guid.NewGuid().ToString()
							}
						};
					}
					return _linkLoc;
				}
				set { _linkLoc = value; }
			}
			private vim.LinkLocation _linkLoc;

			/// <summary>
			/// The property location list is created lazily. It is only appended to, never reset.
			/// </summary>
			public vim.VimedsLocation propsLocs
			{
				get
				{
					if (_propsLocs == null)
					{
						_propsLocs = new vim.VimedsLocation()
						{
							list = new List<vim.ItemLocation>()
						};
					}
					return _propsLocs;
				}
			}
			private vim.VimedsLocation _propsLocs;

			int documentId;
			Cad currentCad;
			Project prj;
			
			SQLite.SQLiteConnection sqliteConnection { get { return prj.sqliteConnection; } }
			int projectRevId { get { return prj.currentProjectRev.id; } }

			public bool CurrentCadHasHierarchy => currentCad.link?.root != null;

			public int MasterScenesCount { get; private set; }

			/// <summary>
			/// Adopts the current CAD's link object and appends each of its property locations.
			/// `MasterScenesCount` counts the whole list, including entries added by earlier calls.
			/// </summary>
			internal vim.VimedTreeNode SetReferenceMode()
			{
				if (currentCad == null || currentCad.link == null) return null;
				linkLoc = currentCad.link;
				var count = currentCad.property.Pathes();
				for (int i = 0; i < count; i++)
				{
					propsLocs.list.Add(currentCad.property.GetLocation(i));
				}
				MasterScenesCount = propsLocs.list.Count;
				return currentCad.link.root;
			}

			public bool IsUsePrevLinks { get; private set; }

			/// <summary>
			/// Adopts the previous link without copying any property locations, and records that
			/// mode in `IsUsePrevLinks`.
			/// </summary>
			internal vim.VimedTreeNode UsePrevLinks()
			{
				if (currentCad == null || currentCad.link == null) return null;
				IsUsePrevLinks = true;
				linkLoc = currentCad.link;
				return currentCad.link.root;
			}

			/// <summary>
			/// Reference equality: this is true only when `linkLoc` is the very object taken from
			/// `currentCad.link`, which happens after `SetReferenceMode` or `UsePrevLinks`.
			/// </summary>
			public bool IsUpdateContent
			{
				get
				{
					return (object)linkLoc == (object)currentCad.link;
				}
			}

			/// <summary>
			/// `documentId` is stored even when no CAD is found for `docId`, and the null result is
			/// returned to the caller.
			/// </summary>
			internal Cad SetCurrentDocument(int docId)
			{
				currentCad = prj.Prj5_GetCad(docId, null);
				amazon.lib.Log.Write("setting CurrentDocumentId : cad with id='{0}' {1} found", docId, currentCad == null ? "not" : "");
				if (currentCad != null)
				{
					amazon.lib.Log.Write("currentCad.link = {0}", currentCad.link == null ? "null" : currentCad.link.ToString());
				}
				documentId = docId;
				return currentCad;
			}

			public int CurrentDocumentId
			{
				get => documentId;
				set
				{
					SetCurrentDocument(value);
				}
			}

			public string CurrentDocumentUUID
			{
				get => currentCad.UUID;
			}

			public vim.HostApp.Id CurrentDocHostAppId
			{
				get => currentCad.GetHostAppId();
			}

			public DB(Project proj)
			{
				prj = proj;
			}

			/// <summary>
			/// Both uuids are new GUIDs in "N" format, which is 32 hex digits without hyphens.
			/// `documentId` is read from `doc.id` after the insert, which relies on the insert
			/// filling the auto-increment key.
			/// </summary>
			public void InsertDoc()
			{
				amazon.lib.Log.Write("InsertDoc");
				var doc = new db.Document
				{
					uuid = Guid.NewGuid().ToString("N"),
					external_uuid = Guid.NewGuid().ToString("N"),
					type = db.DocumentType.cad,
					created_project_revision_id = projectRevId
				};
				sqliteConnection.Insert(doc);
				documentId = doc.id;
			}

			/// <summary>
			/// The existing row is taken from the CAD's link or property responce. Any other
			/// content type is rejected with `ArgumentException`.
			/// </summary>
			void UpdateContent(db.DocumentContentType type, byte[] loc)
			{
				amazon.lib.Log.Write("UpdateContent : " + type);
				int content_id;
				if (type == db.DocumentContentType.link)
					content_id = currentCad.link_responce.content_id;
				else if (type == db.DocumentContentType.property)
					content_id = currentCad.property_responce.content_id;
				else
					throw new ArgumentException("unexpectd type: " + type);

				var content = sqliteConnection.Get<db.DocumentContent>(content_id);
				Update(sqliteConnection, content, loc);
			}

			/// <summary>
			/// Content is updated in place when the link came from the current CAD. Otherwise a new
			/// row is inserted for `documentId` in the current revision with a fresh uuid.
			/// </summary>
			public void InsertDocContent(db.DocumentContentType type, byte[] loc)
			{
				if (IsUpdateContent)
					UpdateContent(type, loc);
				else
				{
					Insert(sqliteConnection, new db.DocumentContent
					{
						document_id = documentId,
						type = type,
						project_revision_id = projectRevId
					},
					Guid.NewGuid().ToString("N"),
					loc);
				}
			}
		}

		#endregion
	}

	#region class Document

	public partial class Project
	{
		public abstract partial class Document : IDocument
		{
			public Project project { get; private set; }

			public int id { get; protected set; }
			public string uuid { get; protected set; }
			public string external_uuid { get; protected set; }
			public virtual string UUID { get { return external_uuid; } }
			public virtual bool IsPart { get; protected set; }
			public virtual string author { get; protected set; }
			public virtual DateTime created { get; protected set; }
			public bool removed { get; set; }
			public List<string> path { get; protected set; }
			public List<string> tags { get; set; }
			public vim.ObjectDescripData desc { get; set; }
			/// <summary>
			/// This holds the path location last loaded or saved. `SaveChanges` and `IsChanged`
			/// compare it with the live `responce` to detect edits.
			/// </summary>
			protected byte[] path_location_origin { get; set; }
			public db.DocumentContentSubType path_sub_type { get; protected set; }
			protected int path_revision_id { get; set; }

			/// <summary>
			/// A null or empty key is ignored. Each set is saved at once through `SaveChanges`,
			/// which writes only if the location differs.
			/// </summary>
			public void SetDesc(string key, string value)
			{
				if (string.IsNullOrEmpty(key)) return;
				if (desc == null) desc = new vim.ObjectDescripData();
				desc.SetDesc(key, value);
				SaveChanges();
			}

			public string GetDesc(string key)
			{
				return desc?.GetDesc(key);
			}

			public virtual IContent Body { get { return null; } }

			/// <summary>
			/// A document already marked removed reports success without going back to the project.
			/// </summary>
			public virtual bool Remove()
			{
				if (removed) return true;
				return project.removeDocument(id, this);
			}

			/// <summary>
			/// Nothing is written while the main revision is current, and null is returned. If the
			/// newest content row of this type already belongs to the current revision, it is
			/// updated in place. Otherwise a new row is created for the current revision, so
			/// earlier revisions keep their own rows.
			/// </summary>
			protected db.DocumentContent saveChangesDocumentContent(db.DocumentContentType content_type, db.Responce res)
			{
				db.DocumentContent result = null;
				if (project.CurrentProjectRevIsMain()) return result;
				project.try_transaction_commit(delegate (SQLite.SQLiteConnection dbc)
				{
					var dbRes = project.queryDocumentContent(id, content_type);
					if (dbRes.project_revision_id == project.currentProjectRev.id)
					{
						var content = dbc.Find<db.DocumentContent>(dbRes.content_id);
						Update(dbc, content, res.location);
						result = content;
					}
					else
					{
						var content = new db.DocumentContent()
						{
							type = content_type,
							sub_type = dbRes.sub_type,
							document_id = id,
							project_revision_id = project.currentProjectRev.id
						};
						// The new content row gets its own new uuid.
						Insert(dbc, content, Guid.NewGuid().ToString("N"), res.location);
						result = content;
						// The caller's responce is pointed at the new row, so later saves in the
						// same revision update that row instead of inserting again.
						res.project_revision_id = content.project_revision_id;
						res.content_id = content.id;
					}
					return amazon.lib.ResultInfo.Ok;
				});
				return result;
			}

			/// <summary>
			/// если контент изменился то сохраняет его и возвращает true
			/// </summary>
			/// <returns>контент изменился и сохранён</returns>
			public virtual bool SaveChanges()
			{
				// Returns false without touching the database when the location is unchanged.
				// After a successful save, the new location becomes the baseline and the document
				// cache is told that the path changed.
				var res = responce;
				if (Utils.IsEquals(path_location_origin, res.location)) return false;

				var is_save = saveChangesDocumentContent(db.DocumentContentType.path, res) != null;
				if(is_save)
				{
					path_location_origin = res.location;
					path_revision_id = project.currentProjectRev.id;
					project.documentsCacheChange(UUID, this, DocumentChange.Field.Path, true);
				}
				return is_save;
			}

			public virtual bool IsChanged()
			{
				var res = responce;
				return !Utils.IsEquals(path_location_origin, res.location);
			}

			/// <summary>
			/// метод для обратной совместимости
			/// </summary>
			protected virtual List<int> getContentRevisionIds()
			{
				// The base reports only the path content's revision. Subclasses can add the
				// revisions of their other content.
				return new List<int>() { path_revision_id };
			}

			public List<int> GetContentRevisionIds()
			{
				return getContentRevisionIds();
			}

			/// <summary>
			/// Picks the revision with the highest number among the document's content revisions.
			/// Ties go to a non-Main branch. It runs in a rollback transaction, so nothing is
			/// written, and it returns null for an empty list.
			/// </summary>
			public db.ProjectRev Revision()
			{
				var lst = getContentRevisionIds();
				db.ProjectRev max = null;
				project.try_transaction_rollback(delegate (SQLite.SQLiteConnection dbc)
				{
					foreach (var rev_id in lst)
					{
						var r = dbc.Find<db.ProjectRev>(rev_id);
						if (max == null)
						{
							max = r;
						}
						else
						{
							// For example, revisions numbered 3 (Main) and 3 (branch) resolve to
							// the branch, but 4 (Main) beats 3 (branch).
							if (r.number > max.number)
							{
								max = r;
							}
							else if (r.number == max.number)
							{
								if (r.branch_type != db.ProjectBranchType.Main)
									max = r;
							}
						}
					}
					return amazon.lib.ResultInfo.Ok;
				});
				return max;
			}

			/// <summary>
			/// Lists each distinct revision, up to the current revision's number, that holds any
			/// content row for this document.
			/// </summary>
			public virtual List<db.ProjectRev> Revisions()
			{
				var lst = new List<db.ProjectRev>();
				project.try_transaction_rollback(delegate (SQLite.SQLiteConnection dbc)
				{
					var rev = project.currentProjectRev;
					var rRes = dbc.Query<db.ProjectRev>(
						"SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
						"FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
						"WHERE pr.number <= ? AND d.id == ? ", rev.number, id);
					foreach (var r in rRes)
						lst.Add(r);
					return amazon.lib.ResultInfo.Ok;
				});
				return lst;
			}

			public virtual List<db.ProjectRev> Revisions(db.DocumentContentType documentContentType)
			{
				var lst = new List<db.ProjectRev>();
				project.try_transaction_rollback(delegate (SQLite.SQLiteConnection dbc)
				{
					var rev = project.currentProjectRev;
					var rRes = dbc.Query<db.ProjectRev>(
						"SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
						"FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
						"WHERE pr.number <= ? AND d.id == ? AND dc.type == ? ", rev.number, id, documentContentType);
					foreach (var r in rRes)
						lst.Add(r);
					return amazon.lib.ResultInfo.Ok;
				});
				return lst;
			}

			public virtual IDocument SelectRevision(db.ProjectRev revision)
			{
				return null;
			}

			/// <summary>
			/// The base restores nothing. It only checks the preconditions: the target revision is
			/// on Main, it is not the current revision, and the current revision is not Main.
			/// </summary>
			public virtual bool RestoreRevision(db.ProjectRev revision)
			{
				if (revision.branch_type != db.ProjectBranchType.Main) return false;
				if (revision.id == project.currentProjectRev.id) return false;
				if (project.CurrentProjectRevIsMain()) return false;
				return true;
			}
		}
	}

	#endregion
}

/*
 * Keeps the project's marker cache and handles the project-level actions around it. The nested
 * Cache class holds a SQLite connection per open project, can also keep every marker in memory,
 * and opens and closes six preset stores along with itself. The MarkerAPI methods check their
 * input, run Procore requests once pending uploads finish, clear cache folders, export markers on
 * a background task, and store each project's last-access time in a shared file. Many callbacks
 * check that the same project is still open before they report a result.
 */
using amazon.lib;
using bcf;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using static vim.MarkerAPI;
using static ralveto.Project;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// A do-nothing BCF environment: export gives an empty component set, and import and target
		/// lookup report success without doing anything.
		/// </summary>
		public class EnvBCFEmpty : IEnvBCF
		{
			public bool AllowRClashExport => false;

			public async Task<EnvBCFExportResult> ExportVisualAsync(Marker marker)
			{
				var Components = new bcf.Components();
				// Spaces are shown, while space boundaries and openings are hidden; each value
				// comes with its Specified flag so the hint is written out.
				Components.ViewSetupHints = new ViewSetupHints() { SpacesVisible = true, SpacesVisibleSpecified = true, SpaceBoundariesVisible = false, SpaceBoundariesVisibleSpecified = true, OpeningsVisible = false, OpeningsVisibleSpecified = true };
				Components.Selection = new bcf.Component[0];
				// Everything is visible by default, with no exceptions, selection or colouring, so
				// an importer shows the whole model unchanged.
				Components.Visibility = new ComponentVisibility() { DefaultVisibility = true, DefaultVisibilitySpecified = true, Exceptions = new bcf.Component[0] };
				Components.Coloring = new bcf.ComponentColoringColor[0];

				return new EnvBCFExportResult() { Result = ResultInfo.Ok, Components = Components };
			}

			public EnvBCFImportResult ImportVisual(bcf.Components components)
			{
				return new EnvBCFImportResult() { Result = ResultInfo.Ok };
			}

			public EnvBCFFindTargetResult FindTarget(Marker.CameraTransform marker_camera, List<Marker.Plane> marker_sectioncuts)
			{
				return new EnvBCFFindTargetResult() { Result = ResultInfo.Ok };
			}
		}

		//--

		public void RequestProcoreCreate(string subject, string question, string manager, List<Marker> markers, ProgressAsyncInterface progress, Action<ResultInfo, string> answer)
		{
			// The answer callback may be null, and any exception it throws is logged rather than
			// passed back into the upload or web callback chain.
			Action <ResultInfo, string> doAnswer = (resInfo, url) =>
			{
				if (answer != null)
				{
					try
					{
						answer.Invoke(resInfo, url);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write(ex.ToString());
					}
				}
			};

			// The manager argument is not checked and may be null or empty; every other input must
			// be present, or the caller gets WrongParameters right away.
			if (projectReference == null || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question) || markers == null || markers.Count == 0)
			{
				doAnswer.Invoke(new ResultInfo(Result.WrongParameters), null);
				return;
			}

			// GUID strings are built now, on the calling thread, so the request later sends the
			// markers as they were when it was made.
			List<string> guids = new List<string>(markers.Count);
			foreach (var marker in markers)
				guids.Add(marker.GUID.ToString());

			if (!cache.IsEnable(null, Marker.OP.AttachIssueToProcore))
			{
				doAnswer.Invoke(new ResultInfo(Result.AccessDenied), null);
				return;
			}

			// The current reference is saved so the upload callback can tell whether this project
			// was closed or replaced meanwhile; in that case the answer callback is never called.
			ProjectReference prjRef = projectReference;
			waitUploading(markers, progress, () =>
			{
				if (prjRef != projectReference)
					return; //--- закрыли проект

				// Cancellation is only checked after uploading finishes; a cancel then gives
				// UserCancel and no web request is sent.
				if (progress != null && progress.isCancelRequest())
					doAnswer.Invoke(new ResultInfo(Result.UserCancel), null);
				else
					web.Request_ProcoreCreate(projectReference, subject, question, manager, guids, (resInfo, _prjRef, url) =>
					{
						// The web layer hands back the reference the request was made for; a late
						// reply for a project that has since been replaced is dropped without an
						// answer.
						if (_prjRef != projectReference)
							return; //--- закрыли проект

						doAnswer.Invoke(resInfo, url);
					});
			});
		}

		/// <summary>
		/// Works like RequestProcoreCreate, but attaches the markers to the existing item given by
		/// RfiId instead of creating a new one.
		/// </summary>
		public void RequestProcoreAttach(string RfiId, List<Marker> markers, ProgressAsyncInterface progress, Action<ResultInfo, string> answer)
		{
			Action<ResultInfo, string> doAnswer = (resInfo, url) =>
			{
				if (answer != null)
				{
					try
					{
						answer.Invoke(resInfo, url);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write(ex.ToString());
					}
				}
			};

			// RfiId must be non-empty, along with an open project and at least one marker.
			if (projectReference == null || string.IsNullOrEmpty(RfiId) || markers == null || markers.Count == 0)
			{
				doAnswer.Invoke(new ResultInfo(Result.WrongParameters), null);
				return;
			}

			List<string> guids = new List<string>(markers.Count);
			foreach (var marker in markers)
				guids.Add(marker.GUID.ToString());

			if (!cache.IsEnable(null, Marker.OP.AttachIssueToProcore))
			{
				doAnswer.Invoke(new ResultInfo(Result.AccessDenied), null);
				return;
			}

			ProjectReference prjRef = projectReference;
			waitUploading(markers, progress, () =>
			{
				if (prjRef != projectReference)
					return; //--- закрыли проект

				if (progress != null && progress.isCancelRequest())
					doAnswer.Invoke(new ResultInfo(Result.UserCancel), null);
				else web.Request_ProcoreAttach(projectReference, RfiId, guids, (resInfo, _prjRef , url) =>
				{
					if (_prjRef != projectReference)
						return; //--- закрыли проект

					doAnswer.Invoke(resInfo, url);
				});
			});
		}

		/// <summary>
		/// A FileUpload operation always gives false. For any other operation, the result is true
		/// when the error is one of the nine listed codes or ProcoreAttachToClosedIssueException.
		/// For example, NoSuchMarker gives true and IOError gives false.
		/// </summary>
		public static bool ErrorSkip(SMarkerOperation op, ResultInfo res)
		{
			if (op.code == SMarkerOperation.Code.FileUpload)
				return false;

			return !(res.res != Result.WrongParameters &&
					res.res != Result.NoSuchMarker &&
					res.res != Result.AccessDenied &&
					res.res != Result.RequestEntityTooLarge &&
					res.res != Result.IssueStampABBRUniqueViolation &&
					res.res != Result.ExternalConnectionException &&
					res.res != Result.ExternalConnectionBadStatusException &&
					res.res != Result.ProcoreException &&
					res.res != Result.ProcoreCreationIssueException
				   ) || res.res == Result.ProcoreAttachToClosedIssueException;
		}

		//--

		public List<MarkerError> Errors
		{
			// Builds a new list on each read from the project's MarkerError notifications; it is
			// empty when no project is set or the project is disposed.
			get
			{
				List<MarkerError> list = new List<MarkerError>();
				if (project != null && !project.IsDisposed)
				{
					project.NotificationForeach(Notification.TypeEnum.MarkerError, (Notification item) =>
					{
						list.Add(new MarkerError(project, item, null));
					});
				}
				return list;
			}
		}

		/// <summary>
		/// Deletes the stored MarkerError notifications, so the next read of Errors returns an
		/// empty list.
		/// </summary>
		public void ErrorsClear()
		{
			if (project != null && !project.IsDisposed)
				project.NotificationDeleteAll(Notification.TypeEnum.MarkerError);
		}

		/// <summary>
		/// Passes this API's marker list to the cache, which decides which closed issues lose their
		/// loaded content.
		/// </summary>
		public void UnloadClosedIssuesContent()
		{
			if (projectReference == null)
				return; //--- проект закрыт

			cache.unloadClosedIssuesContent(markersList);
		}

		//--

		public static void ClearCache(ProjectReference projectReference, bool isClearDb, bool isClearContent, out ResultInfo resClearDb, out ResultInfo resClearContent)
		{
			// Both results start as Ok, so each early return below reports success for both.
			resClearDb = ResultInfo.Ok;
			resClearContent = ResultInfo.Ok;

			if (!isClearDb && !isClearContent)
				return;

			try
			{
				// A reference with no folder name has no marker folder, which counts as nothing to
				// clear.
				if (string.IsNullOrEmpty(projectReference.FolderName))
					return;

				// Path is working folder / cache folder name / ".markers"; Cache.folderName uses
				// the bucket name for cloud projects that have no folder name.
				string markers_folder = Path.Combine(GlobalConfig.GetWorkingFolder(), Cache.folderName(projectReference), ".markers");
				if (!Directory.Exists(markers_folder))
					return;

				Log.Write("MarkerAPI.ClearCache {0}/{1}: {2}", isClearDb, isClearContent, markers_folder);

				// Clearing both deletes the whole folder tree. DeleteProject is then called with
				// isThrow set, so any failure goes to the outer catch and both results become
				// IOError.
				if (isClearDb && isClearContent)
				{
					Directory.Delete(markers_folder, true);
					if (isClearDb)
						Cache.DeleteProject(projectReference, true);
				}
				else
				{
					// Comparison ignores case. A file counts as a database file when its
					// lowercased full path or its lowercased name is in one of these sets.
					HashSet<string> db_path_files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
					HashSet<string> db_name_files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

					ResultInfo _resClearDb = ResultInfo.Ok;
					ResultInfo _resClearContent = ResultInfo.Ok;

					// The database file is removed first, through DeleteProject, and its result is
					// kept unless a later file delete fails.
					if (isClearDb)
						_resClearDb = Cache.DeleteProject(projectReference, false);

					Func<DirectoryInfo, bool> clear = null;
					// Walks the tree and returns true only when every file and subfolder below it
					// was removed. A folder is deleted only if its whole subtree came back clean.
					// The marker folder itself is never deleted here.
					clear = (folder) =>
					{
						bool isClean = true;

						var files = folder.GetFiles();
						if (files != null)
						{
							foreach (var file in files)
							{
								string name = file.Name;
								if (".".Equals(name) || "..".Equals(name))
									continue;

								string path = Path.GetFullPath(file.FullName).ToLowerInvariant();
								bool isDbFile = db_path_files.Contains(path) || db_name_files.Contains(file.Name.ToLowerInvariant());

								// Clearing content keeps database files and deletes all others;
								// clearing only the database does the reverse. Any file that is
								// kept marks its folder as not clean.
								if (isClearContent)
								{
									if (isDbFile)
									{
										isClean = false;
										continue;
									}
								}
								else if (isClearDb)
								{
									if (!isDbFile)
									{
										isClean = false;
										continue;
									}
								}

								try
								{
									// FileInfo.Delete fails on read-only files on Windows, so the
									// attribute is cleared first.
									if (file.IsReadOnly)
										file.IsReadOnly = false;
									file.Delete();
								}
								catch (Exception ex)
								{
									Log.Write(ex.ToString());
									var res = new ResultInfo(Result.IOError, ex.Message, ex);
									// The failure goes to whichever result belongs to the mode
									// being run; the walk goes on, so one locked file does not
									// stop the others from being removed.
									if (isClearContent)
										_resClearContent = res;
									else if (isClearDb)
										_resClearDb = res;
									isClean = false;
								}
							}
						}

						var folders = folder.GetDirectories();
						if (folders != null)
						{
							foreach (var fld in folders)
							{
								string name = fld.Name;
								if (".".Equals(name) || "..".Equals(name))
									continue;

								// Recursion goes first, so a subfolder is only deleted after it
								// has been emptied.
								if (clear(fld))
								{
									try
									{
										fld.Delete();
									}
									catch (Exception ex)
									{
										Log.Write(ex.ToString());
										var res1 = new ResultInfo(Result.IOError, ex.Message, ex);
										if (isClearContent)
											_resClearContent = res1;
										else if (isClearDb)
											_resClearDb = res1;
										isClean = false;
									}
								}
								else
								{
									isClean = false;
								}
							}
						}

						return isClean;
					};

					// The return value is ignored, because the root marker folder stays in both
					// partial modes.
					clear(new DirectoryInfo(markers_folder));

					resClearDb = _resClearDb;
					resClearContent = _resClearContent;
				}
			}
			catch (Exception ex)
			{
				// Any error outside the per-file handlers, including one rethrown by
				// DeleteProject, sets both results to IOError, even if only one kind of clear was
				// asked for.
				Log.Write(ex.ToString());
				var res = new ResultInfo(Result.IOError, ex.Message, ex);
				resClearDb = res;
				resClearContent = res;
			}
		}

		//--

		public TaskExportFile NewTaskExportFile()
		{
			return new TaskExportFile(this);
		}

		/// <summary>
		/// With no answer callback nothing is started. The export runs on the thread pool, and a
		/// successful result is passed to the main thread through MainThreadActions.
		/// </summary>
		public void RequestExportFile(Action<MarkerAPI, ResultInfo, List<Marker>> answer = null, List<Marker> markers = null, IEnvBCF envBCF = null, bool asUpdateBCF = false, bool loadFullCache = false, string file_name = null, Action<MarkerAPI, TaskExportFile.Operation, ResultInfo, Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null)
		{
			if (answer == null)
				return;

			Task.Run(() =>
			{
				Task<TaskExportFile.Res> t = NewTaskExportFile().DoAsync(markers, envBCF, asUpdateBCF, loadFullCache, file_name, _requestSkip, _progress);
				t.ContinueWith((tsk) =>
				{
					try
					{
						// If the export task faulted, reading Result throws. The error is logged
						// and the answer callback is never called.
						var res = tsk.Result;
						MainThreadActions.Add(() =>
						{
							answer(res.api, res.resInfo, res.err_markers);
						});
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				});
			});
		}

		//--

		public DateTime ProjectLastAccess(ProjectReference prj)
		{
			// A minimum update time means the file has never been read, so the map is loaded on
			// first use.
			if (lastAccessMap_updateTime == DateTime.MinValue)
				lastAccessLoad();

			if (lastAccessMap.TryGetValue(prj, out SProjectLastAccess v))
				return v.lastAccess;
			else
				return DateTime.MinValue;
		}

		/// <summary>
		/// Merges the saved last-access entries into the map; entries already in the map are only
		/// overwritten, never removed.
		/// </summary>
		private void lastAccessLoad()
		{
			{
				string lastAccessFilePath = Path.Combine(GlobalConfig.GetWorkingFolder(), lastAccessFileName);
				try
				{
					if (File.Exists(lastAccessFilePath))
					{
						SProjectsLastAccess lastAccess = null;

						using (FileStream sr = File.OpenRead(lastAccessFilePath))
							lastAccess = SProjectsLastAccess.Deserialize(sr);

						if (lastAccess != null && lastAccess.list != null)
							foreach (SProjectLastAccess val in lastAccess.list)
							{
								// Keys are rebuilt from bucket and path only, so lookups match
								// references by those two values.
								ProjectReference prj = new ProjectReference(val.projectReference.bucketName, val.projectReference.filePath, null);
								lastAccessMap[prj] = val;
							}
					}
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write("{0}", ex);
				}

				// The time is stamped even if the file is missing or unreadable, so a failed read
				// is not tried again until a save finds a newer file.
				lastAccessMap_updateTime = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Changes only the in-memory entry; nothing is written until lastAccessSave runs.
		/// </summary>
		private void lastAccessOpen(ProjectReference prj)
		{
			if (lastAccessMap_updateTime == DateTime.MinValue)
				lastAccessLoad();

			SProjectReference prjRef = new SProjectReference() { bucketName = prj.BucketName, filePath = prj.FilePath };

			SProjectLastAccess val = new SProjectLastAccess() { projectReference = prjRef, lastAccess = DateTime.UtcNow };
			lastAccessMap[prj] = val;
		}

		private void lastAccessSave(ProjectReference prj)
		{
			string lastAccessFilePath = Path.Combine(GlobalConfig.GetWorkingFolder(), lastAccessFileName);

			// If the file changed after the last load or save, for example because another
			// instance wrote it, it is read again so those entries are merged and not overwritten.
			if (lastAccessMap_updateTime == DateTime.MinValue)
			{
				lastAccessLoad();
			}
			else
			{
				//--- проверим дату записи
				try
				{
					if (File.Exists(lastAccessFilePath))
					{
						// Both times are UTC, so a file write stamped after
						// lastAccessMap_updateTime triggers a reload.
						DateTime lastModify = File.GetLastWriteTimeUtc(lastAccessFilePath);
						if (lastModify > lastAccessMap_updateTime)
							lastAccessLoad();
					}
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write("{0}", ex);
				}
			}

			{
				{
					try
					{
						SProjectReference prjRef = new SProjectReference() { bucketName = prj.BucketName, filePath = prj.FilePath };
						SProjectLastAccess val = new SProjectLastAccess() { projectReference = prjRef, lastAccess = DateTime.UtcNow };
						// This project's entry is refreshed, and then the whole map, including
						// entries for other projects, is written back.
						lastAccessMap[prj] = val;

						SProjectsLastAccess lastAccess = new SProjectsLastAccess() { list = new List<SProjectLastAccess>() };
						foreach (var pair in lastAccessMap)
							lastAccess.list.Add(pair.Value);

						string folder = Path.GetDirectoryName(lastAccessFilePath);
						if (!Directory.Exists(folder))
							Directory.CreateDirectory(folder);

						using (FileStream fs = File.Open(lastAccessFilePath, FileMode.OpenOrCreate, FileAccess.Write))
							SProjectsLastAccess.Serialize(fs, lastAccess);

						// Stamped after the write, so this process's own save does not look newer
						// than its map on the next check.
						lastAccessMap_updateTime = DateTime.UtcNow;
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex);
					}
				}
			}
		}

		//--

		public partial class Cache
		{
			/// <summary>
			/// An open connection means the cache is open; IsOpen only checks whether this is
			/// non-null.
			/// </summary>
			internal SQLiteConnection sqlc;

			private FolderStorage storage;
			private ProjectReference projectReference;
			private Project project;

			public const string DB_NAME = "markers.db";

			public const int MARKERS_FORMAT = 1;
			public  const int SEARCHSETS_FORMAT = 1;
			public  const int FAVORITEATTRIBS_FORMAT = 1;
			public  const int PRESETS_FORMAT = 1;
			public  const int FILTERPRESETS_FORMAT = 1;
			public  const int LINKPRESETS_FORMAT = 1;
			public  const int APPEARSETS_FORMAT = 1;

			/// <summary>
			/// Reads the team from a read-only connection, which the using block disposes. Returns
			/// null if the database cannot be opened, the team blob is missing, or reading fails.
			/// </summary>
			public static List<Project.TeamUser> TeamLoad(ProjectReference reference)
			{
				if (OpenDB_RO(reference, out SQLiteConnection dbc))
				{
					try
					{
						using (dbc)
						{
							byte[] bytes = dbc.Find<ParamAsBlob>((int)ParamType.Team).value;
							if (bytes != null)
							{
								var users = new List<Project.TeamUser>();

								SProjectTeam team = SProjectTeam.Deserialize(bytes);
								foreach (var tu in team.users)
									users.Add(new Project.TeamUser(tu));

								return users;
							}
						}
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}

				return null;
			}

			//--

			public bool OnlyMem { get; private set; }

			public bool IsReadOnly
			{
				get
				{
					// The cache is read-only when it was opened that way or when the attached
					// project says so.
					return is_read_only || project?.IsReadOnly == true;
				}
			}

			private bool is_read_only = false;

			/// <summary>
			/// Stays null unless load finds permissions that cover every operation and belong to
			/// the current user.
			/// </summary>
			protected internal SPermissions permissions = null;

			//--

			private Dictionary<Guid, SMarker> markersMap = new Dictionary<Guid, SMarker>();
			/// <summary>
			/// Filled only when the cache is opened memory-only; otherwise markers are read from
			/// the database on each call.
			/// </summary>
			private List<SMarker> markersList = new List<SMarker>();

			//--

			private LinkedList<SMarkerOperation> log_mem = new LinkedList<SMarkerOperation>();

			private List<string> tagsList = new List<string>();
			private List<string> added_tagsList = new List<string>();

			//--

			protected internal Dictionary<Guid, SMarkerOperation> upload_ops = new Dictionary<Guid, SMarkerOperation>();

			/// <summary>
			/// Highest MarkerLog row count seen since the log was last empty.
			/// </summary>
			internal int max_log_count = 0;
			private int checkMaxLogCount()
			{
				// If the transaction fails, the count stays 0 and the maximum does not change.
				int log_count = 0;

				try_transaction_rollback((dbc) =>
				{
					log_count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerLog");
					// For example, counts 5, 8, then 3 leave the maximum at 8; a later count of 0
					// resets it to 0.
					if (max_log_count < log_count)
						max_log_count = log_count;
					if (log_count == 0)
						max_log_count = 0;

					return ResultInfo.Ok;
				}, false);

				return log_count;
			}

			private bool log_changed_posted = false;
			/// <summary>
			/// Combines repeated calls into one main-thread notification: the flag blocks new posts
			/// until the queued action runs.
			/// </summary>
			internal void postLogChanged()
			{
				if (!log_changed_posted)
				{
					log_changed_posted = true;

					MainThreadActions.Add(() =>
					{
						// The flag is cleared before the open check, so a later call can still
						// post even if the cache was closed meanwhile.
						log_changed_posted = false;

						if (!this.IsOpen)
							return;

						int log_count = checkMaxLogCount();

						Marker.api.sendOnLogChanged(log_count, max_log_count);
					});
				}
			}

			//--

			public static string folderName(ProjectReference projectReference)
			{
				// A cloud project falls back to its bucket name when it has no folder name; a
				// local project uses its folder name as is, even if that is null.
				string folderName = null;

				if (projectReference.IsCloudProject())
				{
					folderName = projectReference.FolderName;
					if (string.IsNullOrEmpty(folderName))
						folderName = projectReference.BucketName;
				}
				else
				{
					folderName = projectReference.FolderName;
				}

				return folderName;
			}

			//--

			public FilterPresets filterPresets;
			public Presets presets;
			public SearchSets searchsets;
			public FavoriteAttribs favoriteattribs;
			public LinkPresets linkpresets;
			public AppearSets appearsets;

			/// <summary>
			/// Each preset store gets this cache and is opened, closed and converted together with
			/// it.
			/// </summary>
			public Cache()
			{
				filterPresets = new FilterPresets(this);
				presets = new Presets(this);
				searchsets = new SearchSets(this);
				favoriteattribs = new FavoriteAttribs(this);
				linkpresets = new LinkPresets(this);
				appearsets = new AppearSets(this);
			}

			/// <summary>
			/// Set from the project type when a project is opened: true for cloud projects.
			/// </summary>
			public bool UseLog;

			//--

			private ResultInfo load()
			{
				// Runs inside a transaction that is rolled back, because it only reads. A bad tags
				// or permissions blob is logged and skipped, so loading goes on.
				return try_transaction_rollback((dbc) =>
				{
					byte[] param_blob = dbc.Find<ParamAsBlob>((int)ParamType.Tags).value;
					if (param_blob != null)
					{
						try
						{
							SProjectTag projectTagList = SProjectTag.Deserialize(param_blob);
							if (projectTagList.tags != null)
								tagsList = projectTagList.tags;
							if (projectTagList.added_tags != null)
								added_tagsList = projectTagList.added_tags;
						}
						catch (Exception ex)
						{
							amazon.lib.Log.Write("{0}", ex.ToString());
						}
					}

					param_blob = dbc.Find<ParamAsBlob>((int)ParamType.Permissions).value;
					if (param_blob != null)
					{
						try
						{
							SPermissions per = SPermissions.Deserialize(param_blob);
							// Permissions must cover every operation up to Marker.OP.SIZE and
							// belong to the current user; otherwise they stay null.
							if (per.ops != null && per.ops.Count >= (int)Marker.OP.SIZE && UserInfo.IsUserEmailSameAsCurrent(per.email))
							{
								permissions = per;
							}
						}
						catch (Exception ex)
						{
							amazon.lib.Log.Write("{0}", ex.ToString());
						}
					}

					//--

					if (OnlyMem)
					{
						foreach (var rec in dbc.Table<dbMarker>().Deferred())
						{
							try
							{
								if (rec.marker != null)
								{
									SMarker marker = SMarker.Deserialize(rec.marker);
									marker.db_id = rec.id;
									marker.comments = getComments(dbc, marker.guid);

									// A second record with the same GUID makes Add throw before
									// the list is changed, so the duplicate is logged and skipped.
									markersMap.Add(marker.GUID, marker);
									markersList.Add(marker);

									// Tags are only gathered from markers in local projects, or
									// when there is no project reference.
									if (projectReference == null || !projectReference.IsCloudProject())
										addTags(marker.tags);
								}
								else
									amazon.lib.Log.Write("Failed OpenEntry '{0}' : record is null", rec.guid);
							}
							catch (Exception ex)
							{
								amazon.lib.Log.Write("Failed open marker '{1}' [{0}]", ex.Message, rec.guid);
							}
						}
					}

					return ResultInfo.Ok;
				}, false);
			}

			public bool IsOpen
			{
				get
				{
					return sqlc != null;
				}
			}

			public ResultInfo OpenProject(ProjectReference projectReference, Project project = null, bool onlyMem = false, bool is_read_only = false)
			{
				CloseProject();

				// CloseProject has already cleared the previous state, so a failed open leaves the
				// cache closed and returns the failing result.
				ResultInfo res = OpenDB(projectReference, out sqlc);
				if (!res.IsOk)
					return res;

				// These fields must be set before load, which reads OnlyMem and projectReference.
				this.projectReference = projectReference;
				this.project = project;
				this.is_read_only = is_read_only;

				this.OnlyMem = onlyMem;
				storage = new FolderStorage(folderName(projectReference));

				//--

				UseLog = projectReference.IsCloudProject();

				//--

				load();

				// The preset stores are opened after load, once the connection and references are
				// set.
				filterPresets.OpenProject();
				presets.OpenProject();
				searchsets.OpenProject();
				favoriteattribs.OpenProject();
				linkpresets.OpenProject();
				appearsets.OpenProject();

				return ResultInfo.Ok;
			}

			public void CloseProject()
			{
				// Clearing the collections also drops the in-memory markers returned earlier by
				// All.
				markersList.Clear();
				markersMap.Clear();

				tagsList.Clear();
				added_tagsList.Clear();

				upload_ops.Clear();

				permissions = null;
				storage = null;

				//--

				projectReference = null;
				project = null;

				//--

				filterPresets.CloseProject();
				presets.CloseProject();
				searchsets.CloseProject();
				favoriteattribs.CloseProject();
				linkpresets.CloseProject();
				appearsets.CloseProject();

				// The connection is closed only after the preset stores are closed.
				CloseDB();
				is_read_only = false;
			}

			/// <summary>
			/// Deletes only the markers.db file in the project directory. When isThrow is set, the
			/// error is logged and then rethrown instead of being returned.
			/// </summary>
			internal static ResultInfo DeleteProject(ProjectReference projectReference, bool isThrow = false)
			{
				try
				{
					if (string.IsNullOrEmpty(projectReference.FolderName))
						return ResultInfo.Ok;

					string path = Path.Combine(ProjectReference.MakeProjectDir(projectReference.FolderName), DB_NAME);
					if (File.Exists(path))
						File.Delete(path);

					return ResultInfo.Ok;
				}
				catch (IOException ex)
				{
					amazon.lib.Log.Write(ex.ToString());
					if (isThrow)
						throw;
					return new ResultInfo(Result.IOError, ex.Message, ex);
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write(ex.ToString());
					if (isThrow)
						throw;
					return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
				}
			}

			//--

			public void ConvertCloudToLocal()
			{
				// The marker data is converted first, then each preset store.
				convertCloudToLocal();
				filterPresets.ConvertCloudToLocal();
				presets.ConvertCloudToLocal();
				searchsets.ConvertCloudToLocal();
				favoriteattribs.ConvertCloudToLocal();
				linkpresets.ConvertCloudToLocal();
				appearsets.ConvertCloudToLocal();
			}

			private void convertCloudToLocal()
			{
				// The operation log is cleared and saved before server ids are removed, so no
				// queued operation refers to them.
				logClear();
				SyncSave(null);

				try_transaction_commit((dbc) =>
				{
					foreach (var rec in dbc.Table<dbMarker>().Deferred())
					{
						SMarker marker = SMarker.Deserialize(rec.marker);

						// An id of 0 removes the marker's link to a server record; comment bodies
						// are reset the same way below.
						marker.id = 0;

						rec.marker = SMarker.SerializeToBytes(marker);
						dbc.Update(rec);
					}

					foreach (var rec in dbc.Table<dbMarkerCommentBody>().Deferred())
					{
						SMarker.Comment comment = SMarker.Comment.Deserialize(rec.comment);

						comment.id = 0;

						rec.comment = SMarker.Comment.SerializeToBytes(comment);
						dbc.Update(rec);
					}

					return ResultInfo.Ok;
				}, false, true);
			}

			//--

			public void DeleteAllMarkers()
			{
				// All five marker and log tables are emptied in one committed transaction, so they
				// change together.
				try_transaction_commit((dbc) =>
				{
					dbc.Execute("DELETE FROM Marker");
					dbc.Execute("DELETE FROM MarkerComment");
					dbc.Execute("DELETE FROM MarkerLog");
					dbc.Execute("DELETE FROM MarkerLogBody");
					dbc.Execute("DELETE FROM MarkerLogOnline");

					return ResultInfo.Ok;
				}, false, true);

				SyncSave(null);
			}

			//--

			public SMarker Get(Guid GUID, long db_id)
			{
				// Always loads comments, unlike GetBody. In memory-only mode, db_id is ignored and
				// the cached object is returned.
				return get(GUID, db_id, true);
			}

			public SMarker GetBody(Guid GUID, long db_id = 0)
			{
				return get(GUID, db_id, false);
			}

			public List<SMarker.Comment> GetComments(Guid GUID)
			{
				// In memory-only mode the comments were loaded at open time. An unknown GUID gives
				// a new empty list.
				if (OnlyMem)
				{
					SMarker marker = get(GUID, 0, true);
					if (marker != null)
						return marker.comments;
					else
						return new List<SMarker.Comment>();
				}
				else
				{
					List<SMarker.Comment> lst = new List<SMarker.Comment>();
					try_transaction_rollback((dbc) =>
					{
						lst = getComments(dbc, GUID);
						return ResultInfo.Ok;
					}, false);

					return lst;
				}
			}

			public List<SMarker> All(bool includeComments = true)
			{
				if (OnlyMem)
				{
					// Returns the cache's own list, not a copy, and includeComments has no effect
					// here.
					return markersList;
				}
				else
				{
					List<SMarker> lst = new List<SMarker>();
					// If the transaction fails, an empty list is returned.
					try_transaction_rollback((dbc) =>
					{
						lst = all(dbc, includeComments);
						return ResultInfo.Ok;
					}, false);

					return lst;
				}
			}

			/// <summary>
			/// The caller's connection must stay open while the result is being enumerated; in
			/// memory-only mode the connection is not used.
			/// </summary>
			public IEnumerable<SMarker> AllMarkers(SQLiteConnection dbc, bool includeComments = true)
			{
				if (OnlyMem)
				{
					return markersList;
				}
				else
				{
					return all_markers(dbc, includeComments);
				}
			}

			/// <summary>
			/// Looks markers up only by GUID in memory; from the database it uses both GUID and
			/// db_id.
			/// </summary>
			private SMarker get(Guid GUID, long db_id, bool includeComments)
			{
				if (OnlyMem)
				{
					if (markersMap.ContainsKey(GUID))
						return markersMap[GUID];
					else
						return null;
				}

				//--

				SMarker marker = null;

				try_transaction_rollback((dbc) =>
				{
					marker = get(dbc, GUID, db_id);

					if (includeComments && marker != null)
						marker.comments = getComments(dbc, GUID);

					return ResultInfo.Ok;
				}, false);

				return marker;
			}

			/// <summary>
			/// Reads every marker at once. Records with a null blob are skipped, and every marker
			/// goes through fixCommentedUpdated.
			/// </summary>
			private List<SMarker> all(SQLiteConnection dbc, bool includeComments)
			{
				var lst = new List<SMarker>();
				foreach (var rec in dbc.Table<MarkerAPI.Cache.dbMarker>().Deferred())
				{
					if (rec.marker != null)
					{
						SMarker marker = SMarker.Deserialize(rec.marker);
						marker.db_id = rec.id;

						if (includeComments)
							marker.comments = getComments(dbc, marker.guid);

						fixCommentedUpdated(dbc, marker);

						lst.Add(marker);
					}
				}
				return lst;
			}

			/// <summary>
			/// A lazy version of all: records are read and deserialized only as the caller
			/// enumerates.
			/// </summary>
			private IEnumerable<SMarker> all_markers(SQLiteConnection dbc, bool includeComments)
			{
				foreach (var rec in dbc.Table<MarkerAPI.Cache.dbMarker>().Deferred())
				{
					if (rec.marker != null)
					{
						SMarker marker = SMarker.Deserialize(rec.marker);
						marker.db_id = rec.id;

						if (includeComments)
							marker.comments = getComments(dbc, marker.guid);

						fixCommentedUpdated(dbc, marker);

						yield return marker;
					}
				}
			}

			//--
		}
	}
}

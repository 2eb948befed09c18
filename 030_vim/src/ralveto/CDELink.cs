/*
 * Describes links from markers to files held by common data environment providers, and keeps a
 * per-project SQLite cache of provider metadata. CDELink instances are built from an item
 * location, from another link, or from a provider and file id. For procore and forge, they take
 * company and project ids from the project's external link settings. CDEsCache opens or rebuilds
 * its database in a folder beside the project file when it is constructed. Every query goes
 * through try_transaction_rollback or try_transaction_commit, which serialize access by locking
 * the cache and refuse to run once the project is disposed. The forge file-name methods map a
 * forge item version to a short numeric name and back, and GetFileExt reads sync timestamps for a
 * linked file of any of the three providers.
 */
using vim;
using amazon.lib;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using SQLite;


namespace ralveto
{
    public partial class Project : IDisposable
    {
        public class CDELink
        {
            public const string ProviderBox = "box";
            public const string ProviderProcore = "procore";
            public const string ProviderForge = "forge";
            /// <summary>
            /// Builds a new list on each read, so a caller can modify it without affecting later
            /// reads; the order is procore, box, forge.
            /// </summary>
            public static List<string> Providers
            {
                get
                {
                    List<string> providers = new List<string>();
                    providers.Add(ProviderProcore);
                    providers.Add(ProviderBox);
                    providers.Add(ProviderForge);
                    return providers;
                }
            }
            public string Provider { get; protected set; }
            public string FileId { get; protected set; }
            public string CompanyId { get; protected set; }
            public string ProjectId { get; protected set; }
            public string Name { get; protected set; }
            public string Url { get; protected set; }
            public string VersionId { get; protected set; }

            /// <summary>
            /// Two nulls are equal, and a null never equals a non-null. Provider, FileId and
            /// VersionId are compared ordinally, with null equal only to null. CompanyId and
            /// ProjectId count only when both arguments are vim.Marker.CDELink, so two other links
            /// with the same file but different project ids compare equal.
            /// </summary>
            public static bool IsEquals(CDELink c0, CDELink c1)
            {
                if (c0 == null)
                {
                    if (c1 == null)
                        return true;
                    return false;
                }
                else if (c1 == null)
                {
                    return false;
                }
                if (!String.Equals(c0.Provider, c1.Provider))
                    return false;

                if (!String.Equals(c0.FileId, c1.FileId))
                    return false;

                if (!String.Equals(c0.VersionId, c1.VersionId))
                    return false;

                if (c0 is vim.Marker.CDELink && c1 is vim.Marker.CDELink)
                {
                    if (!String.Equals(c0.CompanyId, c1.CompanyId))
                        return false;

                    if (!String.Equals(c0.ProjectId, c1.ProjectId))
                        return false;
                }
                return true;
            }


            /// <summary>
            /// Copies all seven properties into a new SMarker.CDELink without validating or
            /// converting any value.
            /// </summary>
            public SMarker.CDELink create()
            {
                var s = new SMarker.CDELink();
                s.provider = Provider;
                s.file_id = FileId;
                s.name = Name;
                s.url = Url;
                s.company_id = CompanyId;
                s.project_id = ProjectId;
                s.version_id = VersionId;
                return s;
            }

            /// <summary>
            /// Only the provider and file id come from the location; Name, Url and VersionId stay
            /// null. Box links get no company or project id. Procore and forge links also leave
            /// them null when project or its external link settings are missing.
            /// </summary>
            public CDELink(Project project, vim.ItemLocation loc)
            {
                Provider = loc.cde_provider;
                FileId = loc.cde_file_id;
                // Procore ids are numeric in the settings and are stored here as decimal strings,
                // which GetFileExt later parses back to long.
                if (project != null && Provider == ProviderProcore && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.procore != null)
                {
                    CompanyId = project.Params.ExternalLinks.procore.externalCompanyId.ToString();
                    ProjectId = project.Params.ExternalLinks.procore.relatedId.ToString();
                }
                // Forge ids are already strings and are copied unchanged.
                if (project != null && Provider == ProviderForge && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
                {
                    CompanyId = project.Params.ExternalLinks.forge.externalCompanyIdString;
                    ProjectId = project.Params.ExternalLinks.forge.relatedIdString;
                }
            }

            /// <summary>
            /// Copies all seven properties, including Name and Url, which the other constructors
            /// never set; s must not be null.
            /// </summary>
            public CDELink(CDELink s)
            {
                Provider = s.Provider;
                FileId = s.FileId;
                Name = s.Name;
                Url = s.Url;
                CompanyId = s.CompanyId;
                ProjectId = s.ProjectId;
                VersionId = s.VersionId;
            }

            /// <summary>
            /// Uses the same company and project id rules as the location constructor and adds an
            /// optional version id; Name and Url stay null.
            /// </summary>
            internal CDELink(Project project, string provider, string FileId, string versionId = null)
            {
                this.Provider = provider;
                this.FileId = FileId;
                this.VersionId = versionId;

                if (project != null && Provider == ProviderProcore && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.procore != null)
                {
                    CompanyId = project.Params.ExternalLinks.procore.externalCompanyId.ToString();
                    ProjectId = project.Params.ExternalLinks.procore.relatedId.ToString();
                }
                if (project != null && Provider == ProviderForge && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
                {
                    CompanyId = project.Params.ExternalLinks.forge.externalCompanyIdString;
                    ProjectId = project.Params.ExternalLinks.forge.relatedIdString;
                }
            }

            protected CDELink() { /* Explicitly prevent the compiler from creating default */ }

            public enum FileDownloadSrc
            {
                Regular = 0,
                Sync = 1,
                Link = 2,
            }
        }

        public partial class CDEsCache
        {
            /// <summary>
            /// These values equal the Provider constants, which is what lets GetFileExt compare a
            /// link's Provider against them.
            /// </summary>
            public const string SubFolderBox = "box";
            public const string SubFolderProcore = "procore";
            public const string SubFolderForge = "forge";
            public const long EmptyProcoreID = 0;
            /// <summary>
            /// Name of the cache folder created beside the project file; the database file inside
            /// it is named .db.
            /// </summary>
            public const string sub_folder = ".cde";
            Project project;
            string folder;

            public string Folder { get { return folder; } }
            SQLiteConnection sqliteConnection;

            /// <summary>
            /// Runs func inside a transaction that this call rolls back afterwards, so it suits
            /// reads and any writes made by func are discarded. If a transaction is already open on
            /// the connection, none is started or rolled back here, and the outer owner decides.
            /// Holds the cache lock for the whole call. Returns UnexpectedError without calling
            /// func when the database is closed or the project is gone. SQLite, IO and other
            /// exceptions are turned into ResultInfo values instead of being thrown.
            /// </summary>
            public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func)
            {
                lock (this)
                {
                    var dbc = sqliteConnection;

                    if (dbc == null)
                    {
                        Log.Write($"CDEsCache: DB not opened");
                        return new ResultInfo(Result.UnexpectedError, "CDEsCache DB not opened", null);
                    }

                    if (project == null || project.IsDisposed)
                    {
                        Log.Write($"CDEsCache: project disposed");
                        return new ResultInfo(Result.UnexpectedError, "CDEsCache project disposed", null);
                    }
                    // Recorded before starting, so that only the call that opened the transaction
                    // ends it.
                    var wasIntra = dbc.IsInTransaction;
                    try
                    {
                        if (!wasIntra)
                            dbc.BeginTransaction();

                        return func(dbc);
                    }
                    catch (SQLiteException err)            // This helps to see errors from checkin that results in rollback
                    {
                        Log.Write($"{err}");
                        return new ResultInfo(Result.SQLError, err.Result.ToString(), err);
                    }
                    catch (IOException err)
                    {
                        Log.Write($"{err}");
                        return new ResultInfo(Result.IOError, null, err);
                    }
                    catch (Exception err)
                    {
                        Log.Write($"{err}");
                        return new ResultInfo(Result.UnexpectedError, null, err);
                    }
                    finally
                    {
                        if (!wasIntra)
                        {
                            try
                            {
                                // Exceptions from the rollback are swallowed so they cannot
                                // replace the result already being returned.
                                dbc.Rollback();
                            }
                            catch { }
                        }
                    }
                }
            }
            /// <summary>
            /// Commits only when func returns Result.Ok; any other result, such as NoChanges, rolls
            /// back. An exception rolls back the transaction this call started and is mapped to a
            /// ResultInfo, so callers check the result instead of catching. When called inside an
            /// outer transaction, commit and rollback are left to the outer owner.
            /// </summary>
            public ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func)
            {
                lock (this)
                {
                    var dbc = sqliteConnection;

                    if (dbc == null)
                    {
                        Log.Write($"CDEsCache: DB not opened");
                        return new ResultInfo(Result.UnexpectedError, "CDEsCache DB not opened", null);
                    }

                    if (project == null || project.IsDisposed)
                    {
                        Log.Write($"CDEsCache: project disposed");
                        return new ResultInfo(Result.UnexpectedError, "CDEsCache project disposed", null);
                    }
                    var wasIntra = dbc.IsInTransaction;
                    try
                    {
                        if (!wasIntra)
                            dbc.BeginTransaction();

                        var result = func(dbc);

                        if (!wasIntra)
                        {
                            if (result.res == Result.Ok)
                                dbc.Commit();
                            else
                                dbc.Rollback();
                        }

                        return result;
                    }
                    catch (SQLiteException err)            // This helps to see errors from checkin that results in rollback
                    {
                        Log.Write($"{err}");
                        if (!wasIntra)
                        {
                            try { dbc.Rollback(); }
                            catch { }
                        }
                        // A full database is reported through ResultInfo.FromException rather than
                        // as a generic SQLError.
                        if (err.Result == SQLite3.Result.Full)
                            return ResultInfo.FromException(err, "");
                        return new ResultInfo(Result.SQLError, err.Result.ToString(), err);
                    }
                    catch (IOException err)
                    {
                        Log.Write($"{err}");
                        if (!wasIntra)
                        {
                            try { dbc.Rollback(); }
                            catch { }
                        }
                        return new ResultInfo(Result.IOError, null, err);
                    }
                    catch (Exception err)
                    {
                        Log.Write($"{err}");
                        if (!wasIntra)
                        {
                            try { dbc.Rollback(); }
                            catch { }
                        }
                        return new ResultInfo(Result.UnexpectedError, err.Message, err);
                    }
                }
            }

            /// <summary>
            /// Returns a stable name for a forge item version: the numeric id of the matching
            /// forgeFileName row, inserting that row the first time. Example: the first call for
            /// (p, i, v, false) inserts a row with, say, id 7 and returns "7". Later calls find
            /// that row and return "7" again, while thumbnail true gets a separate row. Returns
            /// null when the cache is not open or the lambda throws before fileName is set.
            /// </summary>
            public string ForgeFileName(string project_id, string item_id, string version_id, bool thumbnail)
            {
                string fileName = null;
                try_transaction_commit((dbc) =>
                {
                    var ffile = dbc.Table<forgeFileName>().Where(row => row.project_id == project_id && row.item_id == item_id && row.version_id == version_id && row.thumbnail == thumbnail).FirstOrDefault();
                    if (ffile != null)
                    {
                        fileName = ffile.id.ToString();
                        // NoChanges makes try_transaction_commit roll back, which has no effect
                        // because nothing was written.
                        return new ResultInfo(Result.NoChanges);
                    }
                    ffile = new forgeFileName
                    {
                        project_id = project_id,
                        item_id = item_id,
                        version_id = version_id,
                        thumbnail = thumbnail
                    };
                    dbc.Insert(ffile);
                    // The name is read from the row after Insert, so it is valid only if Insert
                    // fills in the row's id.
                    fileName = ffile.id.ToString();
                    return ResultInfo.Ok;
                });
                return fileName;
            }

            /// <summary>
            /// Inverse of ForgeFileName: parses fileName as an int and looks up the row with that
            /// id. Returns false, with null strings and thumbnail false, when the name is not an
            /// integer (for example "abc"), no row has that id, or the cache is not open. The
            /// values are gathered in locals because a lambda cannot capture out parameters.
            /// </summary>
            public bool ForgeFileNameInfo(string fileName, out string project_id, out string item_id, out string version_id, out bool thumbnail)
            {
                bool res = false;
                string _project_id = null;
                string _item_id = null;
                string _version_id = null;
                bool _thumbnail = false;
                try_transaction_rollback((dbc) =>
                {
                    int id;
                    if (Int32.TryParse(fileName, out id))
                    {
                        var ffile = dbc.Table<forgeFileName>().Where(row => row.id == id).FirstOrDefault();
                        if (ffile != null)
                        {
                            _project_id = ffile.project_id;
                            _item_id = ffile.item_id;
                            _version_id = ffile.version_id;
                            _thumbnail = ffile.thumbnail;
                            res = true;
                        }
                    }
                    return ResultInfo.Ok;
                });
                project_id = _project_id;
                item_id = _item_id;
                version_id = _version_id;
                thumbnail = _thumbnail;
                return res;
            }

            /// <summary>
            /// Opens the cache database, adding forge tables to an existing file that lacks them.
            /// When the file is missing or cannot be opened, it deletes the whole cache folder and
            /// starts a new database. Example: a project at /data/site.prj uses
            /// /data/site/.cde/.db. If creating the new database fails, the connection stays null
            /// and every later transaction returns "DB not opened".
            /// </summary>
            void openOrCreate()
            {
                // Leaves the field null, which the check further down relies on to decide whether
                // to rebuild.
                Close();
                if (project.IsDisposed)
                    return;
                folder = Path.Combine(Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath)), sub_folder);
                var dbfile = Path.Combine(folder, ".db");
                // Creates the forge tables and their lookup indexes, both for a new database and
                // for an existing one without forgeTopFolders. The indexes are created through the
                // field, which at both call sites holds the same connection that is passed as dbc.
                Action<SQLiteConnection> Create = (dbc) =>
                {
                    dbc.CreateTable<forgeTopFolders>();
                    dbc.CreateTable<forgeFolderInfo>();
                    dbc.CreateTable<forgeFolderContents>();
                    dbc.CreateTable<forgeItemInfo>();
                    dbc.CreateTable<forgeItemVersions>();
                    dbc.CreateTable<forgeFileName>();
                    sqliteConnection.CreateIndex("forgeFolderInfoIndex", "forgeFolderInfo", new[] { "project_id", "folder_id" }, false);
                    sqliteConnection.CreateIndex("forgeFolderContentsIndex", "forgeFolderContents", new[] { "project_id", "folder_id" }, false);
                    sqliteConnection.CreateIndex("forgeItemInfoIndex", "forgeItemInfo", new[] { "project_id", "item_id" }, false);
                    sqliteConnection.CreateIndex("forgeItemVersionsIndex", "forgeItemVersions", new[] { "project_id", "item_id" }, false);
                    sqliteConnection.CreateIndex("forgeFileNameIndex", "forgeFileName", new[] { "project_id", "item_id", "version_id", "thumbnail" }, false);
                };
                var justCreated = false;
                if (File.Exists(dbfile))
                {
                    try
                    {
                        sqliteConnection = new SQLiteConnection(dbfile, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);
                        // Probes sqlite_master for the forgeTopFolders table to tell whether the
                        // forge tables exist; no other table is checked.
                        var responce = sqliteConnection.Query<db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='forgeTopFolders'");
                        var ok = responce != null && responce.Count > 0;
                        if (!ok)
                        {
                            Create(sqliteConnection);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"{ex}");
                        // Dropping the connection sends control to the rebuild branch below, which
                        // deletes the existing cache folder.
                        Close();
                    }
                }
                if (sqliteConnection == null)
                {
                    justCreated = true;
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            // Removes everything under the cache folder, including any old
                            // database, so the new file starts empty.
                            Directory.Delete(folder, true);
                        }
                        Directory.CreateDirectory(folder);
                        sqliteConnection = new SQLiteConnection(dbfile, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"{ex}");
                        return;
                    }
                }
                try
                {
                    // Applies to both opened and new databases: waits up to ten seconds on a
                    // locked file, and DELETE journal mode removes the rollback journal after each
                    // transaction.
                    sqliteConnection.BusyTimeout = TimeSpan.FromSeconds(10.0);
                    sqliteConnection.ExecuteScalar<string>(String.Format($"PRAGMA journal_mode = DELETE"));
                    // Only a new database gets the procore and box tables; an existing file that
                    // lacked forge tables received just those.
                    if (justCreated)
                    {
                        // Wrapping all table creation in one transaction commits the whole schema
                        // in a single step.
                        sqliteConnection.BeginTransaction();
                        // compatible tables
                        sqliteConnection.CreateTable<procoreFolderInfo>();
                        sqliteConnection.CreateTable<procoreFileInfo>();
                        sqliteConnection.CreateIndex("procoreFolderInfoIndex", "procoreFolderInfo", new[] { "company_id", "project_id", "folder_id" }, false);
                        sqliteConnection.CreateIndex("procoreFileInfoIndex", "procoreFileInfo", new[] { "company_id", "project_id", "file_id" }, false);
                        // old box tables (don't create indexes)
                        sqliteConnection.CreateTable<boxFolderInfo>();
                        sqliteConnection.CreateTable<boxFileInfo>();
                        sqliteConnection.CreateTable<boxFileVersions>();
                        // forge tables
                        Create(sqliteConnection);
                        sqliteConnection.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"{ex}");
                }
            }

            /// <summary>
            /// Takes the same lock as the transaction helpers, so it waits for a running
            /// transaction to finish. A second call does nothing because the field is already null.
            /// </summary>
            public void Close()
            {
                lock (this)
                {
                    if (sqliteConnection != null)
                    {
                        sqliteConnection.Close();
                        sqliteConnection = null;
                    }
                }
            }

            /// <summary>
            /// Looks up the cached sync record for the linked file in the provider's table. Returns
            /// null when no row is found, when the provider is none of the three, or when the
            /// database is not open. Procore matches on company, project and file id as longs, box
            /// on the file id alone, and forge on project id and item id, using the link's FileId
            /// as the item id.
            /// </summary>
            public FileExt GetFileExt(CDELink cde_link)
            {
                FileExt fileExt = null;
                if (cde_link.Provider == SubFolderProcore)
                {
                    try_transaction_rollback(dbc =>
                    {
                        long company_id;
                        long project_id;
                        long file_id;
                        // All three ids must parse as long; with CompanyId "12", ProjectId "34"
                        // and FileId "x", the lookup is skipped and null is returned.
                        if (cde_link.CompanyId != null && cde_link.ProjectId != null && cde_link.FileId != null &&
                            long.TryParse(cde_link.CompanyId, out company_id) && long.TryParse(cde_link.ProjectId, out project_id) && long.TryParse(cde_link.FileId, out file_id))
                        {
                            var item = dbc.Table<procoreFileInfo>().Where(row => row.company_id == company_id && row.project_id == project_id && row.file_id == file_id).FirstOrDefault();
                            if (item != null)
                            {
                                // The connection stores DateTime values as ticks, so each value is
                                // rebuilt from its ticks and marked UTC without shifting the clock
                                // time.
                                fileExt = new FileExt
                                {
                                    mao = item.mao,
                                    updated_at = new DateTime(item.updated_at.Ticks, DateTimeKind.Utc),
                                    synced_at = new DateTime(item.synced_at.Ticks, DateTimeKind.Utc),
                                    opened_at = new DateTime(item.opened_at.Ticks, DateTimeKind.Utc)
                                };
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }
                else if (cde_link.Provider == SubFolderBox)
                {
                    try_transaction_rollback(dbc =>
                    {
                        var item = dbc.Table<boxFileInfo>().Where(row => row.file_id == cde_link.FileId).FirstOrDefault();
                        if (item != null)
                        {
                            fileExt = new FileExt
                            {
                                mao = item.mao,
                                updated_at = new DateTime(item.updated_at.Ticks, DateTimeKind.Utc),
                                synced_at = new DateTime(item.synced_at.Ticks, DateTimeKind.Utc),
                                opened_at = new DateTime(item.opened_at.Ticks, DateTimeKind.Utc)
                            };
                        }
                        return ResultInfo.Ok;
                    });
                }
                else if (cde_link.Provider == SubFolderForge)
                {
                    try_transaction_rollback(dbc =>
                    {
                        var item = dbc.Table<forgeItemInfo>().Where(row => row.project_id == cde_link.ProjectId && row.item_id == cde_link.FileId).FirstOrDefault();
                        if (item != null)
                        {
                            fileExt = new FileExt
                            {
                                mao = item.mao,
                                updated_at = new DateTime(item.updated_at.Ticks, DateTimeKind.Utc),
                                synced_at = new DateTime(item.synced_at.Ticks, DateTimeKind.Utc),
                                opened_at = new DateTime(item.opened_at.Ticks, DateTimeKind.Utc)
                            };
                        }
                        return ResultInfo.Ok;
                    });
                }
                return fileExt;
            }

            /// <summary>
            /// Opens the database immediately. If that fails, the cache object still exists, but
            /// every transaction reports that the database is not open.
            /// </summary>
            public CDEsCache(Project project)
            {
                this.project = project;
                openOrCreate();
            }
        }
    }
}

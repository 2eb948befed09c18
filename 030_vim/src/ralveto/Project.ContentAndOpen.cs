/*
 * Builds typed content wrappers for the project, document and document-part rows of the current
 * revision, and handles opening, disposing and parameter snapshots of the project's folder
 * storage. AllContent reads Content rows inside a rollback transaction and passes each row to
 * createContent, which picks a wrapper class from the content type; the document and part
 * factories do the same with nested switches, and the isContains predicates return true for
 * exactly the type pairs those factories build. The static factories construct a Project and then
 * open storage, and every query depends on that storage. Document removal writes through commit
 * transactions and then updates the document cache, whose change flags are delivered by one queued
 * main-thread action.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.db;
using vim;

namespace ralveto
{
  public partial class Project : IDisposable
  {
    #region Content
    /// <summary>
    /// Получить все content актуального проекта
    /// </summary>
    /// <param name="excludeScene">[optional] исключить ViewerScene</param>
    /// <returns></returns>
    public List<IContent> AllContent(bool excludeScene = false)
    {
      // Filled inside the transaction lambda and returned only when the transaction reports Ok, so
      // a failed read yields null rather than a partial list.
      var all_content = new List<IContent>();
      var result = try_transaction_rollback
        (
          dbc =>
          {
            // Only rows whose project_revision_id equals the current revision are listed; rows of
            // earlier revisions are not merged in.
            var t = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == currentProjectRev.id);
            foreach (var res in t)
            {
              // For a local project a thumb row is added here and continue skips the second
              // switch; for other projects the thumb case at the bottom adds it, so a thumb row is
              // added once either way.
              if (ProjectReference.IsLocalProject(GetProjectReference()))
                switch (res.content_type)
                {
                  case db.ContentType.thumb:
                    all_content.Add(createContent(res, null));
                    continue;
                }
              switch (res.content_type)
              {
                case db.ContentType.v_scene_definition:
                case db.ContentType.v_scene_items:
                case db.ContentType.v_scene_texs:
                case db.ContentType.v_scene_lights:
                case db.ContentType.v_scene_texs_dxt:
                case db.ContentType.v_scene_texs_pvrtc:
                  // The six scene types are dropped only when excludeScene is set;
                  // v_scene_property below is always kept.
                  if (!excludeScene)
                    all_content.Add(createContent(res, null));
                  break;
                case db.ContentType.v_scene_property:
                  all_content.Add(createContent(res, null));
                  break;
                // scene_desc and user_props rows are skipped, and types with no case here (e_sky,
                // e_watermark) are skipped as well, although createContent could build them.
                case db.ContentType.scene_desc:
                  // nothing- thumbs
                  break;
                case db.ContentType.e_settings:
                  all_content.Add(createContent(res, null));
                  break;
                case db.ContentType.thumb:
                  all_content.Add(createContent(res, null));
                  break;
                case db.ContentType.user_props:
                  // not allow - internal
                  break;
              }
            }
            return ResultInfo.Ok;
          }
        );
      // A null return means the transaction failed, while an empty list means the revision has no
      // listable rows.
      return result.res == Result.Ok ? all_content : null;
    }

    protected IContent createContent(db.Content dbContent, byte[] location)
    {
      // Forwards the row's id, type and revision; branch_folder stays null for rows read directly
      // from the table.
      return createContent(dbContent.id, dbContent.content_type, location, dbContent.project_revision_id);
    }

    /// <summary>
    /// Packs the ids and location into a Responce that every wrapper receives, then picks the
    /// wrapper class from content_type. Returns null for scene_desc and for any type not listed, so
    /// callers must handle null. Example: a thumb row with id 12 and revision 3 gives a Trumb whose
    /// response has content_id 12 and project_revision_id 3.
    /// </summary>
    protected IContent createContent(int content_id, db.ContentType content_type, byte[] location, int revizion_id, string branch_folder = null)
    {
      var response = new db.Responce()
      {
        content_id = content_id,
        branch_folder = branch_folder,
        project_revision_id = revizion_id,
        location = location
      };
      switch (content_type)
      {
        // All six scene content types produce the same ViewerSceneContent, and the response passed
        // to it does not carry the content type.
        case ralveto.db.ContentType.v_scene_definition:
        case ralveto.db.ContentType.v_scene_items:
        case ralveto.db.ContentType.v_scene_texs:
        case ralveto.db.ContentType.v_scene_lights:
        case ralveto.db.ContentType.v_scene_texs_dxt:
        case ralveto.db.ContentType.v_scene_texs_pvrtc:
          return new ViewerSceneContent(this, response);
        case db.ContentType.v_scene_property:
          return new ViewerScenePropsContent(this, response);
        case ralveto.db.ContentType.scene_desc:
          return null;
        // The three settings-like types share ItemContent and are built with a null third
        // argument.
        case ralveto.db.ContentType.e_settings:
        case ralveto.db.ContentType.e_sky:
        case ralveto.db.ContentType.e_watermark:
          return new ItemContent(this, response, null);
        case ralveto.db.ContentType.thumb:
          return new Trumb(this, response);
        case db.ContentType.user_props:
          return new UserPropsContent(this, response);
        default:
          return null;
      }
    }

    protected IContent createDocumentContent(db.DocumentContent dbDocumentContent, db.DocumentType dbDocumentType, byte[] location)
    {
      // The document type is passed in separately; only the content type, sub type, id and
      // revision come from the DocumentContent row.
      return createDocumentContent(dbDocumentContent.id, dbDocumentType, dbDocumentContent.type, dbDocumentContent.sub_type,
                                   location, dbDocumentContent.project_revision_id);
    }

    // динамика работы с документами
    protected IContent createDocumentContent(int document_content_id,
                                             db.DocumentType document_type,
                                             db.DocumentContentType document_content_type,
                                             db.DocumentContentSubType document_content_sub_type,
                                             byte[] location, int revizion_id)
    {
      // Document content never carries a branch folder, unlike createContent.
      var response = new db.Responce()
      {
        content_id = document_content_id,
        branch_folder = null,
        project_revision_id = revizion_id,
        location = location
      };
      // Outer switch on document type, inner switch on content type; any pair without a case
      // returns null.
      switch (document_type)
      {
        case db.DocumentType.track:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return new TrackContent(this, response);
            default:
              return null;
          } // switch
        case db.DocumentType.sheet:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              // IsV4 chooses between the two sheet content classes, and the cast reads the numeric
              // sub type as a value of that class's BodyTypeEnum.
              if (IsV4)
                return new SheetContent4(this, (Sheet4.BodyTypeEnum)document_content_sub_type, response);
              return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, response);
            default:
              return null;
          } // switch
        case db.DocumentType.view:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return new ViewPointContent(this, response);
            default:
              return null;
          } // switch
        case db.DocumentType.cad:
          switch (document_content_type)
          {
            // Property, user_property and body of a CAD document all map to the same CadContent
            // class.
            case db.DocumentContentType.property:
            case db.DocumentContentType.user_property:
            case db.DocumentContentType.body:
              return new CadContent(this, response);
            default:
              return null;
          } // switch
        default:
          return null;
      } // switch
    }

    /// <summary>
    /// contains document content?
    /// </summary>
    /// <param name="document_type"></param>
    /// <param name="document_content_type"></param>
    /// <returns></returns>
    protected bool isContainsDocumentContent(db.DocumentType document_type, db.DocumentContentType document_content_type)
    {
      // Returns true for exactly the pairs for which createDocumentContent builds an object, so a
      // type added to one switch needs the same change in the other.
      switch (document_type)
      {
        case db.DocumentType.track:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        case db.DocumentType.sheet: // include 3d sheets
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        case db.DocumentType.view:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        case db.DocumentType.cad:
          switch (document_content_type)
          {
            case db.DocumentContentType.property:
            case db.DocumentContentType.user_property:
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        default:
          return false;
      }
    }

    protected IContent createDocumentPartContent(db.DocumentPartContent dbDocumentPartContent, db.DocumentPartType dbDocumentPartType, byte[] location)
    {
      // Same forwarding as createDocumentContent, using the part's own id, type, sub type and
      // revision.
      return createDocumentPartContent(dbDocumentPartContent.id, dbDocumentPartType, dbDocumentPartContent.type, dbDocumentPartContent.sub_type,
                                       location, dbDocumentPartContent.project_revision_id);
    }

    // динамика работы с внутренностями документов
    protected IContent createDocumentPartContent(int document_part_content_id,
                                            db.DocumentPartType document_part_type,
                                            db.DocumentContentType document_content_type,
                                            db.DocumentContentSubType document_content_sub_type,
                                            byte[] location, int revizion_id)
    {
      // isPart marks the response as belonging to a document part rather than a whole document.
      var response = new db.Responce()
      {
        content_id = document_part_content_id,
        branch_folder = null,
        project_revision_id = revizion_id,
        location = location,
        isPart = true
      };
      switch (document_part_type)
      {
        case db.DocumentPartType.sheet:
          switch (document_content_type)
          {
            // For sheet parts link, import and property fall through to the null return below;
            // only body builds a sheet content.
            case db.DocumentContentType.link:
            case ralveto.db.DocumentContentType.import:
            case db.DocumentContentType.property:
              break;
            case db.DocumentContentType.body:
              if (IsV4)
                return new SheetContent4(this, (Sheet4.BodyTypeEnum)document_content_sub_type, response);
              return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, response);
          } // switch
          return null;
        case db.DocumentPartType.cad_part:
        case db.DocumentPartType.instance_cad_part:
          // CAD part mapping is inverted: the four listed types return null and every other
          // content type, including unlisted ones, becomes CadPartContent.
          switch (document_content_type)
          {
            case db.DocumentContentType.link:
            case ralveto.db.DocumentContentType.import:
            case db.DocumentContentType.body:
            case db.DocumentContentType.path:
              return null;
            // These labels share the default branch, so property and user_property behave exactly
            // like any unknown type.
            case db.DocumentContentType.property:
            case db.DocumentContentType.user_property:
            default:
              return new CadPartContent(this, response);
          } // switch
        case db.DocumentPartType.view:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return new ViewPointContent(this, response);
          } // switch
          return null;
        default:
          return null;
      }
    }

    /// <summary>
    /// contains document part content?
    /// </summary>
    /// <param name="document_part_type"></param>
    /// <param name="document_content_type"></param>
    /// <returns></returns>
    protected bool isContainsDocumentPartContent(db.DocumentPartType document_part_type, db.DocumentContentType document_content_type)
    {
      // Returns true for exactly the pairs for which createDocumentPartContent builds an object.
      switch (document_part_type)
      {
        case db.DocumentPartType.sheet:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        case db.DocumentPartType.cad_part:
        case db.DocumentPartType.instance_cad_part:
          switch (document_content_type)
          {
            // As in the factory, CAD parts reject only link, import, body and path, and accept
            // everything else.
            case db.DocumentContentType.link:
            case ralveto.db.DocumentContentType.import:
            case db.DocumentContentType.body:
            case db.DocumentContentType.path:
              return false;
            case db.DocumentContentType.property:
            case db.DocumentContentType.user_property:
            default:
              return true;
          }
        case db.DocumentPartType.view:
          switch (document_content_type)
          {
            case db.DocumentContentType.body:
              return true;
          }
          return false;
        default:
          return false;
      }
    }

    /// <summary>
    /// Получить header и location актуального контента
    /// </summary>
    /// <param name="content_type"></param>
    /// <param name="projectRev"></param>
    /// <returns></returns>
    public IContent GetContent(db.ContentType content_type, db.ProjectRev projectRev = null)
    {
      // A row without a location counts as no content, so callers get null both for a missing row
      // and for an empty one; unlike AllContent, the branch folder from the query is passed on.
      var res = queryContent(content_type, projectRev);
      if (res == null || res.location == null)
        return null;
      return createContent(res.content_id, content_type, res.location, res.project_revision_id, res.branch_folder);
    }

    public bool ExistBranchContent(db.ContentType content_type, db.ProjectRev projectRev)
    {
      // Applies the same missing-row or missing-location test as GetContent to the branch query,
      // without building a wrapper.
      var res = queryContentBranch(content_type, projectRev);
      return (!(res == null || res.location == null));
    }
    #endregion

    public string Name
    {
      get;
      private set;
    }

    public string ProjectPath
    {
      get;
      private set;
    }

    public string Title
    {
      get
      {
        // Falls back to the file-derived Name when there are no params or the stored title is
        // empty.
        if (Params == null || string.IsNullOrEmpty(Params.title))
          return Name;
        return Params.title;
      }
      private set
      {
        // Creates a fresh ProjectParams when none exist, so the constructor can set the title
        // before storage is opened.
        if (Params == null)
          localParams = new ProjectParams();
        Params.title = value;
      }
    }

    /// <summary>
    /// Builds a relative cloud path. Example: key "dir/model", revisionStr "7", isProject false
    /// gives ".scene/dir/model/7"; with isProject true only the file name of key is kept, so
    /// "dir/model" and "_7" give a path under the ProjectFolder directory ending in "/model_7".
    /// </summary>
    public static string getCloudScenePath(string key = "viewer", string revisionStr = "", bool isProject = false)
    {
      if (isProject)
        return $".{ProjectFolder}/{Path.GetFileName(key)}{revisionStr}";
      else return $".scene/{key}/{revisionStr}";
    }

    public bool IsDisposed { get { return _disposed; } }

    public void Dispose()
    {
      // Finalization is suppressed because Dispose(true) has already released everything.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void doDispose() { }

    /// <summary>
    /// Repeated calls return at once after the first completed disposal. Order matters: the
    /// subclass hook runs first, then ProjectClosed fires while storage is still set, then the
    /// cache, user properties and storage are closed. With disposing false nothing is released and
    /// _disposed stays false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (_disposed)
        return;
      if (disposing)
      {
        doDispose();
        // IsOpened tests storage, so the event must fire before storage is closed further down, or
        // it would never fire.
        if (ProjectClosed != null && IsOpened)
        {
          try
          {
            ProjectClosed(this.GetProjectReference());
          }
          catch (Exception ex)
          {
            // A handler exception is logged and swallowed so the remaining resources are still
            // closed.
            Log.Write("Exception at ProjectClosed: [{0}]", ex.Message);
          }
        }

        if (_cdesCache != null)
        {
          _cdesCache.Close();
          _cdesCache = null;
        }

        UserProps.Close();
        // dispose managed objects
        if (storage != null)
        {
          storage.Close();
          storage = null;
        }

        // Set only after every close succeeded; an exception from a Close call leaves the object
        // marked not disposed.
        _disposed = true;
      }
    }
    protected void ThrowIfDisposed()
    {
      // Guard for members that need open resources; the exception names the runtime type, which
      // may be a subclass.
      if (_disposed)
        throw new ObjectDisposedException(GetType().FullName);
    }

    public virtual bool IsLocal
    {
      get
      {
        // The base project is always local; subclasses can override this.
        return true;
      }
    }

    /// <summary>
    /// Нужно ли запускать viewer в v4 режиме
    /// </summary>
    public bool IsV4 { get; protected set; }

    /// <summary>
    /// Открыт ли проект в read-only режиме
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// Выставить в read-only режим. Этот фокус больше нельзя будет сделать
    /// </summary>
    public void SetReadOnly()
    {
      // Nothing in this file clears the flag except a later openFolderStorage call, which assigns
      // its readOnly argument.
      IsReadOnly = true;
    }

    public ProjectReference GetProjectReference()
    {
      // Built lazily from Params on first call and cached, so later changes to the bucket or
      // storage path in Params are not reflected; Params must be non-null on the first call.
      if (projectReference == null)
        projectReference = new ProjectReference(Params.bucketName, ProjectPath, Params.GetLocalStoragePath());
      return projectReference;
    }

    /// <summary>
    /// get folder name for information
    /// </summary>
    /// <returns></returns>
    public string GetProjectFolder()
    {
      // Both the no-bucket case and the bucket-plus-file case return the folder name of FilePath;
      // only a bucket with an empty file path returns the bucket name.
      var pr = GetProjectReference();
      if (string.IsNullOrEmpty(pr.BucketName))
      {
        return ProjectReference.GetFolderName(pr.FilePath);
      }
      else if (string.IsNullOrEmpty(pr.FilePath))
      {
        return pr.BucketName;
      }
      else
      {
        return ProjectReference.GetFolderName(pr.FilePath);
      }
    }

    public Storage storage { get { return _storage; } set { _storage = value; } }

    #region 3DBind
    public Bind3D bind3D { get; private set; } = new Bind3D();
    #endregion

    #region DocumentActions
    /// <summary>
    /// While true, the queued cache action returns without raising events, and the pending flags
    /// are kept for the next run.
    /// </summary>
    bool documentsCacheSleep = false;
    /// <summary>
    /// Open documents keyed by external UUID; removal methods look parts up here before removing
    /// them.
    /// </summary>
    private Dictionary<String, IDocument> documents_cache = new Dictionary<String, IDocument>();
    // for CAD
    private Dictionary<String, String> mapSheet2CDELink = new Dictionary<string, string>(); // sheetUUID -> cdeUUID
    /// <summary>
    /// Reverse index of mapSheet2CDELink; both maps have to be updated together to stay consistent.
    /// </summary>
    private Dictionary<String, HashSet<String>> mapCDELink2Sheets = new Dictionary<string, HashSet<string>>(); // cdeUUID -> set of sheetUUID
    /// <summary>
    /// Cleared by DisableDocumentCache; nothing in this file sets it back to true.
    /// </summary>
    bool documents_cache_enabled = true;
    bool viewer_branch_changed_enable = true;
    #endregion

    private readonly Dictionary<int, LinkLocation> linkLocationsByContentId = new Dictionary<int, LinkLocation>();

    public UserProperties UserProps
    {
      get;
      private set;
    } = new UserProperties();

    /// <summary>
    /// Name is the file name without extension, e.g. "/data/house.rv" gives "house". Storage is not
    /// opened here, which is why the static factories call an open method right after construction.
    /// </summary>
    protected Project(string path)
    {
      Name = System.IO.Path.GetFileNameWithoutExtension(path);
      ProjectPath = path;
      Title = Name;
    }

    private ResultInfo checkSchemaDB(string projectFolder)
    {
      // Reads the stored parameter, so storage must already be open; a mismatch with CACHE_FORMAT
      // is logged and reported as UnknowProjectVersion instead of throwing.
      int cacheFormat = ParamAsInt(db.ProjectParamType.cache_format);
      if (cacheFormat != CACHE_FORMAT)
      {
        Log.Write(string.Format("Project.checkSchemaDB: '{0}' Unknown project format cache version = {1}", projectFolder, cacheFormat));
        return new ResultInfo(Result.UnknowProjectVersion, string.Format("Unknown project format cache version = {0}", cacheFormat), null);
      }
      return ResultInfo.Ok;
    }

    private string DbFileName
    {
      // The file name depends on IsV4, so IsV4 has to be set before any open method runs, as Open
      // does.
      get => FolderStorage.GetDbFileName(IsV4);
    }

    protected void openOrCreateFolderStorage(string bucketName)
    {
      // Any previously open storage is closed first so reopening the same project does not leave a
      // handle behind.
      if (storage != null)
      {
        storage.Close();
        storage = null;
      }
      // The storage folder sits beside the project file under its base name, e.g. "/data/house.rv"
      // gives "/data/house".
      string folder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
      string dbPath = Path.Combine(folder, DbFileName);
      if (File.Exists(dbPath))
      {
        storage = FolderStorage.Open(folder, IsV4);
        // An existing database is reused only when its cache format matches; otherwise it is
        // closed and execution falls through to Create on the same folder.
        if (checkSchemaDB(folder).IsSucceeded)
        {
          // Params are loaded before the DB wrapper is built on this project, in both the reuse
          // and the create path.
          getProjectParams(bucketName);
          data = new DB(this);
          return;
        }
        storage.Close();
      }
      storage = FolderStorage.Create(folder, IsV4);
      getProjectParams(bucketName);
      data = new DB(this);
    }

    protected void openFolderStorage(string bucketName, bool readOnly = false)
    {
      if (storage != null)
      {
        storage.Close();
        storage = null;
      }
      string folder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
      string dbPath = Path.Combine(folder, DbFileName);
      // Unlike openOrCreateFolderStorage, a missing database throws instead of creating one.
      if (!File.Exists(dbPath))
        throw new DBNotFoundException(string.Format("FolderStorage: file not found [{0}]", dbPath));
      storage = FolderStorage.Open(folder, IsV4);
      // The format check is skipped in read-only mode, so a database with another cache format can
      // still be opened read-only.
      if (!readOnly)
      {
        var ri = checkSchemaDB(folder);
        if (!ri.IsSucceeded)
        {
          // Storage is closed and nulled before throwing, so IsOpened reports false for the failed
          // project; the check's exception becomes the inner exception.
          storage.Close();
          storage = null;
          throw new Exception(string.Format("FolderStorage: error check scheme db [{0}]", dbPath), ri.ex);
        }
      }
      getProjectParams(bucketName);
      data = new DB(this);
      // Assigned only after the open succeeded.
      IsReadOnly = readOnly;
    }

    protected void openRawFolderStorage()
    {
      string folder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
      // Uses the fixed name ".db5" and opens with IsV4 false; no format check, params or DB
      // wrapper are set up, and storage stays null if the file is missing.
      string dbPath = Path.Combine(folder, ".db5");
      if (File.Exists(dbPath))
        storage = FolderStorage.Open(folder, false);
    }

    public static Project OpenOrCreate(string pathOrName, string bucketName = null)
    {
      // IsV4 is left at false, so the non-V4 database file name is used.
      var project = new Project(pathOrName);
      project.openOrCreateFolderStorage(bucketName);
      return project;
    }

    /// <summary>
    /// Every exception from construction or opening is caught and turned into a null return; silent
    /// only suppresses the log line. IsV4 stays false here as well.
    /// </summary>
    public static Project TryOpen(string pathOrName, string bucketName = null, bool readOnly = false, bool silent = false)
    {
      try
      {
        var project = new Project(pathOrName);
        project.openFolderStorage(bucketName, readOnly);
        return project;
      }
      catch (Exception ex)
      {
        if (!silent)
          Log.Write("{0}", ex.ToString());
        return null;
      }
    }

    public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false, bool asV4 = false)
    {
      var project = new Project(pathOrName);
      // Set before opening because DbFileName and FolderStorage.Open both depend on it; exceptions
      // from opening propagate to the caller.
      project.IsV4 = asV4;
      project.openFolderStorage(bucketName, readOnly);
      return project;
    }

    public static Project OpenRawFolderStorage(string pathOrName)
    {
      var project = new Project(pathOrName);
      project.openRawFolderStorage();
      return project;
    }

    protected bool IsJsonString(string str)
    {
      // Tests only the first character: "{x" counts as JSON, " {x" and "" do not.
      return !string.IsNullOrEmpty(str) && str[0] == '{';
    }

    public void RevertOrDispose(bool disposeEnabled)
    {
      // With disposeEnabled false the project stays open and only its params are rolled back to
      // the last ParamsSave snapshot.
      if (disposeEnabled)
        Dispose();
      else
        ParamsRestore();
    }

    public void ParamsRestore()
    {
      // Does nothing if ParamsSave was never called; cloning keeps the snapshot intact so it can
      // be restored more than once.
      if (localParamsCopy != null)
        localParams = localParamsCopy.Clone();
    }

    public void ParamsSave()
    {
      // Stores a clone so later edits to localParams do not change the snapshot.
      localParamsCopy = localParams.Clone();
    }

    #region Protected

    /// <summary>
    /// Открыта ли БД.
    /// </summary>
    public bool IsOpened { get { return storage != null; } }

    /// <summary>
    /// В проекте нет данных (очищен). При старом фолдер формате возвращает false.
    /// </summary>
    public bool IsCleared { get { return storage != null && storage is FolderStorage ? ParamAsBool(db.ProjectParamType.project_cleared) : false; } }

    public ResultInfo updateProjectRegularIssuesCreationDisabled()
    {
      // Each update method writes the current in-memory Params value to the stored project
      // parameter of the same name and returns ParamSet's result.
      return ParamSet(db.ProjectParamType.regularIssuesCreationDisabled, Params.RegularIssuesCreationDisabled);
    }

    public ResultInfo updateProjectOwnerFullName()
    {
      return ParamSet(db.ProjectParamType.ownerFullName, Params.ownerFullName);
    }

    public ResultInfo updateProjectClashAutomation()
    {
      return ParamSet(db.ProjectParamType.clashAutomation, Params.clashAutomation);
    }

    public ResultInfo updateProjectAllowClashBCFExport()
    {
      return ParamSet(db.ProjectParamType.allowClashBCFExport, Params.allowClashBCFExport);
    }

    public ResultInfo updateProjectThumbUrl(string url)
    {
      // Unlike the other update methods, the URL is taken from the argument, not from Params.
      return ParamSet(db.ProjectParamType.thumb_url, url);
    }

    /// <summary>
    /// перевести проект в режим разделение между ветками в сторону main
    /// </summary>
    /// <returns></returns>
    public vim.VimedTreeNode SetReferenceMode()
    {
      // Delegates to the DB wrapper, which exists only after one of the open methods has built it.
      return data.SetReferenceMode();
    }
    /// <summary>
    /// заставить ветку хранить все ссылки
    /// </summary>
    /// <returns></returns>
    public vim.VimedTreeNode UsePrevLinks()
    {
      return data.UsePrevLinks();
    }
    /// <summary>
    /// контроллер ссылок
    /// </summary>
    public LinkLocation LinkLoc { get => data.linkLoc; }

    /// <summary>
    /// контроллер свойств внутри свойств
    /// </summary>
    public VimedsLocation PropsLocs { get => data.propsLocs; }
    #endregion

    /// <summary>
    /// Удалить документ
    /// </summary>
    /// <param name="id"></param>
    /// <param name="idoc"></param>
    /// <returns></returns>
    protected bool removeDocument(int id, IDocument idoc)
    {
      // Removal is refused on the main revision and reported as false. Inside one commit
      // transaction, non-sheet parts are removed first; any sheet part makes the document count as
      // still holding real records.
      if (CurrentProjectRevIsMain())
        return false;
      return
      try_transaction_commit
      (
        dbc =>
        {
          var cur = currentProjectRev;
          var doc = dbc.Find<db.Document>(id);
          bool containsRealRec = false;
          var docparts = dbc.Table<db.DocumentPart>().Where(row => row.document_id == id);
          if (docparts != null) foreach (var item in docparts)
              if (item.type != DocumentPartType.sheet)
              {
                IDocument idocPart = null;
                if (isDocumentsCacheEnabled())
                  idocPart = documentsCacheGet(item.external_uuid);
                // The first part that fails to be removed aborts the lambda with SQLError, so the
                // whole removal reports false.
                if (!removeDocumentPart(item.id, idocPart))
                  return new ResultInfo(Result.SQLError, null, null);
              }
              else
              {
                containsRealRec = true;
              }
          // A document created in the current revision with no sheet parts is deleted outright
          // together with its current-revision content rows; all other documents keep their row
          // and are marked removed through a path entry instead.
          if (doc.created_project_revision_id == cur.id && !containsRealRec)
          {
            dbc.Delete<db.Document>(id);
            var res = dbc.Table<DocumentContent>().Where(row => row.document_id == id && row.project_revision_id == cur.id);
            if (res != null) foreach (DocumentContent row in res)
                Delete(dbc, row);
          }
          else
          {
            // If the document has no path content at all, no marker is written and its rows are
            // left as they are, but the cache entry below is still removed.
            var dc = queryDocumentContent(id, DocumentContentType.path, null);
            if (dc != null)
            {
              // A path from an earlier revision gets a new current-revision path row; a path
              // already in this revision is updated in place, both with a null last argument.
              if (dc.project_revision_id != cur.id)
              {
                var dc_new = new DocumentContent()
                {
                  type = DocumentContentType.path,
                  document_id = id,
                  project_revision_id = cur.id
                };
                Insert(dbc, dc_new, Guid.NewGuid().ToString("N"), null);
              }
              else
              {
                var info = dbc.Find<DocumentContent>(dc.content_id);
                Update(dbc, info, null);
              }
              // Other content rows of this revision are deleted so that only the path marker
              // remains for it; getDocumentsRemoved later finds documents whose current-revision
              // path has no location.
              var res = dbc.Table<DocumentContent>().Where(row => row.document_id == id && row.project_revision_id == cur.id);
              if (res != null) foreach (DocumentContent row in res)
                  if (row.type != DocumentContentType.path)
                    Delete(dbc, row);
            }
          }
          // The cache entry is dropped inside the transaction lambda, after the database changes.
          documentsCacheRemove(doc.external_uuid, idoc, true);
          return ResultInfo.Ok;
        }
      ).IsOk;
    }

    /// <summary>
    /// Same scheme as removeDocument for a single part, without the sheet check: a part created in
    /// this revision is deleted, an older one gets a path marker through InsertEmptyPartPath or an
    /// update of its current path.
    /// </summary>
    protected bool removeDocumentPart(int part_id, IDocument idoc)
    {
      if (CurrentProjectRevIsMain())
        return false;
      return
      try_transaction_commit
      (
        dbc =>
        {
          var cur = currentProjectRev;
          var part = dbc.Find<db.DocumentPart>(part_id);
          if (part.created_project_revision_id == cur.id)
          {
            dbc.Delete<db.DocumentPart>(part_id);
            var res = dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == part_id && row.project_revision_id == cur.id);
            if (res != null) foreach (DocumentPartContent row in res)
                Delete(dbc, row);
          }
          else
          {
            var dpc = queryDocumentPartContent(part_id, DocumentContentType.path, null);
            if (dpc != null)
            {
              if (dpc.project_revision_id != cur.id)
                InsertEmptyPartPath(dbc, cur.id, part_id);
              else
              {
                var info = dbc.Find<DocumentPartContent>(dpc.content_id);
                Update(dbc, info, null);
              }
              var res = dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == part_id && row.project_revision_id == cur.id);
              if (res != null) foreach (DocumentPartContent row in res)
                  if (row.type != DocumentContentType.path)
                    Delete(dbc, row);
            }
          }
          documentsCacheRemove(part.external_uuid, idoc, true);
          return ResultInfo.Ok;
        }
      ).IsOk;
    }
    /// <summary>
    /// Удалить несколько Документов
    /// на выходе результат и список удаленных документов
    /// </summary>
    /// <param name="items"></param>
    /// <param name="answer"></param>
    public void RemoveBatch(List<IDocument> items, Action<ResultInfo, List<IDocument>> answer)
    {
      // Every item is attempted even after a failure; the result becomes UnexpectedError if any
      // removal failed, and the list holds only the successful ones.
      var ri = new ResultInfo(Result.Ok, null, null);
      List<IDocument> removeds = new List<IDocument>();
      foreach (var di in items)
        if (!di.Remove())
          ri = new ResultInfo(Result.UnexpectedError, null, null);
        else
          removeds.Add(di);

      answer?.Invoke(ri, removeds);
    }

    /// <summary>
    /// сохранить все изменения в документах проекта в движке
    /// </summary>
    /// <returns></returns>
    public ResultInfo ApplyAllDocumentsChanges()
    {
      var ri = ResultInfo.Ok;
      // Outside the Unity runtime the cache is not used, so there is nothing to save and Ok is
      // returned.
      if ((HostApp.runtime & HostApp.Runtime.Unity) == 0)
        return ri;
      foreach (var v in documents_cache)
      {
        var val = v.Value;
        if (val.IsChanged())
        {
          // A failed save marks the result but the loop continues with the remaining documents.
          if (!val.SaveChanges())
            ri = new ResultInfo(Result.UnexpectedError, null, null);
        }
      }
      return ri;
    }

    protected List<Document> getDocumentsRemoved(db.DocumentType documentType)
    {
      var lst = new List<Document>();
      // The transaction result is ignored, so a failed query returns an empty or partial list
      // rather than null.
      try_transaction_rollback(
        dbc =>
        {
          var docs = queryDocuments(documentType, db.DocumentContentType.path, null);
          if (docs != null) foreach (var i in docs)
            {
              // A document counts as removed here when its latest path content has no location and
              // belongs to the current revision.
              if (i.location == null && i.project_revision_id == currentProjectRev.id)
              {
                Document doc = null;
                // Only the four listed document types are wrapped; any other type adds nothing.
                switch (documentType)
                {
                  case DocumentType.track:
                    doc = new Track(this, i);
                    break;
                  case DocumentType.cad:
                    doc = new Cad(this, i);
                    break;
                  case DocumentType.sheet:
                    doc = new Sheet(this, i);
                    break;
                  case DocumentType.view:
                    doc = new ViewPoint(this, i);
                    break;
                }
                if (doc != null)
                  lst.Add(doc);
              }
            }
          return ResultInfo.Ok;
        }
      );
      return lst;
    }
    protected List<DocumentPart> getDocumentPartsRemoved(db.DocumentPartType documentPartType)
    {
      var lst = new List<DocumentPart>();
      // Same rule as getDocumentsRemoved, for parts.
      try_transaction_rollback(
        dbc =>
        {
          var docs = queryDocumentParts(documentPartType, db.DocumentContentType.path, null);
          if (docs != null) foreach (var i in docs)
            {
              if (i.location == null && i.project_revision_id == currentProjectRev.id)
              {
                DocumentPart part = null;
                // Only sheet and view parts are wrapped; removed CAD parts are not listed.
                switch (documentPartType)
                {
                  case DocumentPartType.sheet:
                    part = new Sheet(this, i);
                    break;
                  case DocumentPartType.view:
                    part = new ViewPoint(this, i);
                    break;
                }
                if (part != null)
                  lst.Add(part);
              }
            }
          return ResultInfo.Ok;
        }
      );
      return lst;
    }

    public void DocumentActionsSleep()
    {
      // Pauses event delivery only; change flags keep accumulating.
      documentsCacheSleep = true;
    }

    /// <summary>
    /// After a rollback the user properties may differ from what listeners saw, so an update event
    /// is forced; queuing the action delivers any flags raised while asleep.
    /// </summary>
    public void DocumentActionsWakeup(bool afterRollBack)
    {
      documentsCacheSleep = false;
      if (!isDocumentsCacheEnabled())
        return;
      if (afterRollBack)
        _userPropsUpdated = true;
      tryAddDocumentsCacheAction();
    }

    private void documentsCacheActionFunc()
    {
      // Cleared first so that changes raised by the handlers below queue a fresh action instead of
      // being lost.
      doDocumentsCacheAction = null;
      // Returning while asleep keeps every flag set for the next run.
      if (documentsCacheSleep)
        return;

      // Each flag is read and reset before its event is invoked, so a handler that raises the same
      // change again sets it for the next run.
      bool userPropsInserted = _userPropsInserted;
      _userPropsInserted = false;
      if (userPropsInserted)
        OnUserPropsInserted?.Invoke();

      bool userPropsUpdated = _userPropsUpdated;
      _userPropsUpdated = false;
      if (userPropsUpdated)
        OnUserPropsUpdated?.Invoke();

      bool userPropsDeleted = _userPropsDeleted;
      _userPropsDeleted = false;
      if (userPropsDeleted)
        OnUserPropsDeleted?.Invoke();

      bool editorSettingsChanged = _editorSettingsChanged;
      _editorSettingsChanged = false;
      if (editorSettingsChanged)
        OnEditorSettingsChanged?.Invoke();

      bool viewerSceneChanged = _viewerSceneChanged;
      _viewerSceneChanged = false;
      // The scene-state callback runs on every pass, whether or not the scene flag was set.
      onScene3dStateChanged();
      if (viewerSceneChanged)
        OnViewerSceneChanged?.Invoke();

      bool trumbChanged = _trumbChanged;
      _trumbChanged = false;
      if (trumbChanged)
        OnTrumbChanged?.Invoke();

      bool homeViewPointChanged = _documentsCacheHomeViewPointChanged;
      _documentsCacheHomeViewPointChanged = false;
      if (homeViewPointChanged)
        OnHomeViewPointChanged?.Invoke(HomeViewPoint);

      // Each list is taken and set to null before its event, so handlers get the accumulated batch
      // and new changes start a new list.
      var documents = _documentsCacheRemoved;
      _documentsCacheRemoved = null;
      if (documents != null)
        OnDocumentListRemoved?.Invoke(documents);

      documents = _documentsCacheAdded;
      _documentsCacheAdded = null;
      if (documents != null)
        OnDocumentListAdded?.Invoke(documents);

      var changes = _documentsCacheChanged;
      _documentsCacheChanged = null;
      if (changes != null)
        OnDocumentListChanged?.Invoke(changes);
    }

    private void tryAddDocumentsCacheAction()
    {
      // A non-null delegate means an action is already queued, so at most one is pending on
      // MainThreadActions at any time.
      if (doDocumentsCacheAction == null)
      {
        doDocumentsCacheAction = documentsCacheActionFunc;
        MainThreadActions.Add(doDocumentsCacheAction);
      }
    }

    private bool isDocumentsCacheEnabled()
    {
      // Requires both the enable flag and the Unity bit of HostApp.runtime.
      return documents_cache_enabled && (HostApp.runtime & HostApp.Runtime.Unity) != 0;
    }

    public void DisableDocumentCache()
    {
      documents_cache_enabled = false;
    }

    private IDocument documentsCacheGet(string ExternalUUID)
    {
      // Returns null outside the Unity runtime and for UUIDs not in the cache.
      if ((HostApp.runtime & HostApp.Runtime.Unity) == 0)
        return null;
      IDocument doc = null;
      documents_cache.TryGetValue(ExternalUUID, out doc);
      return doc;
    }

    protected void doUserPropsInserted()
    {
      // The branch is always marked changed, but the action is queued only when someone
      // subscribes; otherwise the flag waits for a later run. Unlike the op methods, the
      // cache-enabled check is not applied.
      do_viewer_branch_changed(true);
      _userPropsInserted = true;
      if (OnUserPropsInserted != null)
        tryAddDocumentsCacheAction();
    }

    protected void doUserPropsUpdated()
    {
      do_viewer_branch_changed(true);
      _userPropsUpdated = true;
      if (OnUserPropsUpdated != null)
        tryAddDocumentsCacheAction();
    }

    protected void doUserPropsDeleted()
    {
      do_viewer_branch_changed(true);
      _userPropsDeleted = true;
      if (OnUserPropsDeleted != null)
        tryAddDocumentsCacheAction();
    }

    protected void opEditorSettingsChanged(bool update_viewer_branch_changed = true)
    {
      // With the cache disabled nothing is recorded, not even the branch-changed mark.
      if (!isDocumentsCacheEnabled())
        return;
      // Both the caller's argument and viewer_branch_changed_enable must allow marking the branch
      // as changed.
      if (update_viewer_branch_changed && viewer_branch_changed_enable)
        do_viewer_branch_changed(true);
      _editorSettingsChanged = true;
      if (OnEditorSettingsChanged != null)
        tryAddDocumentsCacheAction();
    }

    protected void opViewerSceneChanged(bool fromRemote = false, bool update_viewer_branch_changed = true)
    {
      // Local changes update the 3D scene state before the cache check, so that update happens
      // even when the cache is disabled.
      if (!fromRemote)
        opScene3dStateChange(null);
      if (!isDocumentsCacheEnabled())
        return;
      if (update_viewer_branch_changed && viewer_branch_changed_enable)
        do_viewer_branch_changed(true);
      _viewerSceneChanged = true;
      if (OnViewerSceneChanged != null)
        tryAddDocumentsCacheAction();
    }
  }
}

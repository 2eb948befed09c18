/*
 * Connects the generic CDE layer to Procore. A lazily created ICde implementation parses string
 * file ids into longs and forwards logins, downloads and gallery shortcuts to amazon.lib.Procore.
 * Small loaders chain asynchronous Procore requests, such as file info followed by folder info,
 * and hand only the final object to a callback. CdeFile, FileRevision and RevisionsHolder wrap
 * Procore files and versions for the revision history and gallery. Static helpers derive item
 * flags, integration settings, RFI labels for markers, and CdeFileLink values from file ids. Most
 * loaders read LoadedProject.Instance when they run and report null or a failure result when no
 * project is loaded.
 */
using amazon.lib;
using ui.profile;
using static amazon.lib.Procore;
using cde;
using cde.homefolder;
using cde.maingallery;
using cde.util;
using embedded_viewer;
using loader;
using RevisionStory;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim;
using aux;

public static class ProcoreHelper
{
    /// <summary>
    /// Created once in the static constructor and never replaced afterwards, because the setter is
    /// private.
    /// </summary>
    public static ProcoreIssueAttachHelper IssueAttachHelper { get; private set; }

    static ProcoreHelper()
    {
        IssueAttachHelper = new ProcoreIssueAttachHelper();
    }

    /// <summary>
    /// cdeObj being null is the only sign that GetCde has not run yet. cdeObjNN is filled in the
    /// same step, so every later call returns the same wrapper.
    /// </summary>
    private static ICde cdeObj = null;
    private static NN<ICde> cdeObjNN = default;
    public static NN<ICde> GetCde()
    {
        if (cdeObj == null)
        {
            cdeObj = new Cde();
            cdeObjNN = cdeObj.CreateNN().Value;
        }
        return cdeObjNN;
    }
    /// <summary>
    /// Ids reach this class as strings and are parsed to long. Methods that cannot parse an id
    /// return null or false instead of throwing.
    /// </summary>
    public class Cde : ICde
    {
        public RevisionStory.IRevisionsHolder TryCreateRevisionsHolder(string fileId)
        {
            // For example, "123" gives a holder for file 123, while "abc" or an empty string gives
            // null.
            if (long.TryParse(fileId, out long fileIdInt))
            {
                return new RevisionsHolder(fileIdInt);
            }

            return null;
        }
        public void Login(Action<bool> onLoginDone, bool forceReLogin)
        {
            aux.Singleton<IntegrationLoginWindow>.Instance.LoginToProcore(onLoginDone, forceReLogin);
        }
        /// <summary>
        /// Display form of the provider name. Provider below returns the lowercase key.
        /// </summary>
        public string ProviderReadable()
        {
            return "Procore";
        }
        public string Provider()
        {
            return "procore";
        }
        /// <summary>
        /// Returns true only if the id parsed and the request was issued. On false the callback is
        /// never invoked. The callback later receives the version's string id and number, and the
        /// number is null when no version came back.
        /// </summary>
        public bool RequestFileDownload(ralveto.Project proj, string fileId, Action<ResultInfo, string, string, long?, ralveto.Project.CDEsCache.FileExt> callback)
        {
            long convertedFileId;
            if (long.TryParse(fileId, out convertedFileId))
            {
                amazon.lib.Procore.RequestFileDownload(proj, convertedFileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
                {
                    // resProj and file from the Procore answer are dropped; only the result, path,
                    // version data and extension reach the caller.
                    callback?.Invoke(resInfo, resPath, CdeHelper.GetStringId(version), version?.number, fileExt);
                });
                return true;
            }

            return false;
        }
        /// <summary>
        /// Same callback shape as RequestFileDownload, but the link is passed through without
        /// parsing, so there is no success flag.
        /// </summary>
        public void RequestLinkDownload(ralveto.Project proj, vim.Marker.CDELink vimCdeLink, Action<ResultInfo, string, string, long?, ralveto.Project.CDEsCache.FileExt> callback)
        {
            amazon.lib.Procore.RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
            {
                callback?.Invoke(resInfo, resPath, CdeHelper.GetStringId(version), version?.number, fileExt);
            });
        }
        public ICdeFile TryCreateFile(vim.Marker.CDELink vimCdeLink)
        {
            return CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        }
        public ICdeFile TryCreateFile(string name, string fileId)
        {
            if (long.TryParse(fileId, out long convertedFileId))
            {
                return CdeFile.TryCreate(name, convertedFileId);
            }

            return null;
        }
        public UnityEngine.Texture2D GetTexture16()
        {
            return aux.Singleton<SerializedDataHolder>.Instance.procoreIcon16;
        }
        public UnityEngine.Sprite GetSprite24()
        {
            return aux.Singleton<SerializedDataHolder>.Instance.procoreSprite24;
        }
        public UnityEngine.Texture2D GetSheetTexture60()
        {
            return aux.Singleton<SerializedDataHolder>.Instance.sheetProcoreIcon60;
        }
        /// <summary>
        /// The shortcut is added only while IsCDEIntegrationActive holds. Otherwise target is left
        /// unchanged.
        /// </summary>
        public void GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target)
        {
            if (IsCDEIntegrationActive)
            {
                target.Add(ProcoreOpenData.GetForShortcut());
            }
        }
        public void GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target)
        {
            if (IsCDEIntegrationActive)
            {
                target.Add(new HomeFolderProcoreItemModel(ProcoreProjectTitle));
            }
        }

        /// <summary>
        /// The cast is needed because Load is implemented explicitly on the interface. The tuple
        /// result is unpacked into the two callback arguments.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback)
        {
            ((ILoader<(ResultInfo, Dictionary<string, DateTime?>)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => callback?.Invoke(res.Item1, res.Item2));
        }
    }

    /// <summary>
    /// For a file id, this loads the file's info, then its parent folder (or the root when there is
    /// no parent). It maps each file in that folder to its last version's creation time, keyed by
    /// the file id as a string.
    /// </summary>
    public class LoaderDatesInTheSameFolder : ILoader<(ResultInfo, Dictionary<string, DateTime?>)>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<(ResultInfo, Dictionary<string, DateTime?>)>.Load(Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            var prj = LoadedProject.Instance;
            // A missing project or a non-numeric id fails at once with
            // FAILED_PRECONDITIONS_NOT_SATISFIED, and no request is made.
            if (prj != null && long.TryParse(fileId, out long fileIdInt))
            {
                amazon.lib.Procore.RequestFileInfo(prj, fileIdInt, (p, r, d) => HandleFileInfoAnswer(p, r, d, callback));
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.FAILED_PRECONDITIONS_NOT_SATISFIED, null), null));
            }
        }

        private void HandleFileInfoAnswer(ralveto.Project proj, ResultInfo result, File fileInfo, Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            // The project is read again when the answer arrives, so an unload in between yields
            // the precondition failure instead of a folder request.
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                if (fileInfo != null)
                {
                    long? parentId = fileInfo?.parent_id;
                    // A file with no parent_id is treated as living in the root folder.
                    if (parentId != null)
                    {
                        amazon.lib.Procore.RequestFolderInfo(prj, parentId.Value, (p, r, folder) => HandleFolderContentsAnswer(p, r, folder, callback));
                    }
                    else
                    {
                        amazon.lib.Procore.RequestFolderRootInfo(prj, (p, r, folder) => HandleFolderContentsAnswer(p, r, folder, callback));
                    }
                }
                else
                {
                    // The file request's own result is passed on, with a null dictionary.
                    callback?.Invoke((result, null));
                }
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.FAILED_PRECONDITIONS_NOT_SATISFIED, null), null));
            }
        }

        private void HandleFolderContentsAnswer(ralveto.Project proj, ResultInfo result, Folder folderContents, Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            // A missing folder or file list passes on the folder request's result with a null
            // dictionary.
            var filesList = folderContents?.files;
            if (filesList != null)
            {
                // Files without an id are dropped, because the dictionary key is built from
                // id.Value.
                var filesList2 = filesList.Where(item => item.id != null);
                // A value is null when the file has no LastVersion. For example, file 42 whose
                // last version was created at 10:00 maps "42" to that time.
                var dict = aux.ListUtil.ConvertToDict(filesList2, item => item.id.Value.ToString(), (File item) => item.LastVersion?.CreatedAt);
                // Success is reported with a new ResultInfo, not the result returned by the folder
                // request.
                callback?.Invoke((new ResultInfo(Result.SUCCESS, null), dict));
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }
    }

    /// <summary>
    /// Wraps one Procore file version as a revision history row.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        amazon.lib.Procore.FileVersion fileVersion;
        public FileRevision(amazon.lib.Procore.FileVersion fileVersion, int? number = null)
        {
            this.fileVersion = fileVersion;
            // Expects fileVersion and its created_by to be non-null. The creation time is
            // converted from unspecified kind to UTC. revisionNumber uses the given number when
            // present and otherwise the version's string id.
            data = new RevisionStory.RowView.RowData()
            {
                guid = GetRevisionID(fileVersion),
                author = fileVersion.created_by.name,
                cdeLink = GetCde().nn,
                dateTimeUtc = fileVersion.CreatedAt.ConvertUnspecifiedUtc_To_Utc(),
                revisionNumber = number.HasValue? number.Value.ToString() : CdeHelper.GetStringId(fileVersion),
                isEvvirelRevizion = false
            };
        }
        public override NN<IRevisionItem> GetRevisionItem()
        {
            // sheetRev comes from the base class and is passed on together with the stored
            // version.
            return new RevisionStory.ProcoreRevisionItem(fileVersion, sheetRev).CreateNN<IRevisionItem>().Value;
        }
    }

    /// <summary>
    /// Loads a file's versions once, turns them into revisions and raises OnChanged(true) when
    /// done.
    /// </summary>
    public class RevisionsHolder : RevisionStory.IRevisionsHolder
    {
        /// <summary>
        /// Stays null until the answer arrives; GetRevisions returns an empty list until then.
        /// </summary>
        List<IRevision> revisions;
        bool loadStarted;
        long fileId;
        public event Action<bool> OnChanged;
        public RevisionsHolder(long fileId)
        {
            this.fileId = fileId;
        }
        /// <summary>
        /// loadStarted is never reset, so a holder requests at most once. A second call only logs
        /// an error.
        /// </summary>
        public void LoadOnce()
        {
            if (!loadStarted)
            {
                loadStarted = true;
                ((ILoader<File>)new FileInfoLoader(fileId)).Load(AnswerCallBack);
            }
            else
            {
                UnityEngine.Debug.LogError("Exception: load should be used only once");
            }
        }
        private void AnswerCallBack(File fileInfo)
        {
            var versions = fileInfo?.file_versions;
            // A missing file or version list becomes an empty list. OnChanged is still raised with
            // true.
            if (versions == null)
            {
                versions = new List<FileVersion>();
            }

            int statesCount = versions.Count;
            revisions = new List<IRevision>();
            // Index 0 gets the highest number. With three versions the numbers are 3, 2 and 1 in
            // list order.
            for (int i = 0; i < statesCount; i++)
            {
                revisions.Add(new FileRevision(versions[i], statesCount - i));
            }

            OnChanged?.Invoke(true);
        }

        public IEnumerable<IRevision> GetRevisions()
        {
            return revisions ?? new List<IRevision>();
        }

        public void Deactivate()
        {

        }
    }

    /// <summary>
    /// Each Create call returns a new FileLoader for the same fixed version.
    /// </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        FileVersion data;
        public FileLoaderCreator(FileVersion data)
        {
            this.data = data;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }

    /// <summary>
    /// Downloads one specific FileVersion rather than the file's latest version.
    /// </summary>
    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        FileVersion data;
        public FileLoader(FileVersion data)
        {
            this.data = data;
        }

        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            // Adapts the internal three-value callback to ICdeFileWithVersionResult by converting
            // the result with Convert2CdeResult.
            Load((res, str, verNum) =>
            {
                loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(res.Convert2CdeResult(), str, verNum));
            });
        }

        private void Load(Action<AmazonFileResult, string, long?> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                amazon.lib.Procore.RequestFileDownload(prj, data, (resPrj, resInfo, resPath, fileExt) =>
                {
                    // The sync date is taken from the cached file extension data returned with the
                    // download.
                    var syncDate = CdeHelper.GetSyncDate(fileExt);
                    loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, syncDate), CdeHelper.GetStringId(data), data.number);
                });
            }
            else
            {
                // With no loaded project, an unexpected-error result is reported with a null id
                // and a null version number, and nothing is downloaded.
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// Answers whether versionId is still the file's latest version by fetching the file info
    /// again.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        private long fileId;
        private long versionId;


        public CheckerIsVersionLast(long fileId, long versionId)
        {
            this.fileId = fileId;
            this.versionId = versionId;
        }

        public void Check(Action<bool?> callback)
        {
            ((ILoader<File>)new FileInfoLoader(fileId)).Load(file => FileInfoCallbackHandler(file, callback));
        }

        private void FileInfoCallbackHandler(File file, Action<bool?> callback)
        {
            // The answer stays null when the file could not be loaded or has no last version id.
            // For example, versionId 7 against a last version of 9 gives false.
            bool? answer = null;

            long? version = file?.LastVersion?.id;
            if (version != null)
            {
                answer = versionId == version.Value;
            }
            else if (file != null)
            {
                // An error is logged only when the file loaded but has no last version id. A
                // missing file is silent.
                UnityEngine.Debug.LogError("Exception: Procore FileInfoCallbackHandler callback has no LastVersion file_id");
            }

            callback?.Invoke(answer);
        }
    }

    /// <summary>
    /// Finds the folder that contains a file by loading the file info, then the folder given by its
    /// parent_id.
    /// </summary>
    public class FolderByFileIdLoader : loader.ILoader<amazon.lib.Procore.Folder>
    {
        private long fileId;

        public FolderByFileIdLoader(long fileId)
        {
            this.fileId = fileId;
        }

        void loader.ILoader<amazon.lib.Procore.Folder>.Load(Action<amazon.lib.Procore.Folder> loadHandler)
        {
            ((loader.ILoader<amazon.lib.Procore.File>)new ProcoreHelper.FileInfoLoader(fileId)).Load(file => FileInfoHandler(file, loadHandler));
        }

        private void FileInfoHandler(File file, Action<Folder> loadHandler)
        {
            if (file != null)
            {
                ((loader.ILoader<amazon.lib.Procore.Folder>)new ProcoreHelper.FolderInfoLoader(file.parent_id)).Load(folder => FileFolderHandler(folder, loadHandler));
            }
            else
            {
                // A file that failed to load ends the chain with a null folder.
                loadHandler?.Invoke(null);
            }
        }

        private void FileFolderHandler(Folder folder, Action<Folder> loadHandler)
        {
            loadHandler?.Invoke(folder);
        }
    }

    /// <summary>
    /// Loads one folder. Only the folder object reaches the handler; the ResultInfo is discarded.
    /// </summary>
    public class FolderInfoLoader : loader.ILoader<amazon.lib.Procore.Folder>
    {
        private long? folderId;

        public FolderInfoLoader(long? folderId)
        {
            this.folderId = folderId;
        }

        void loader.ILoader<amazon.lib.Procore.Folder>.Load(Action<amazon.lib.Procore.Folder> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                amazon.lib.Procore.RequestFolderInfo(prj, folderId, (project, result, fileInfo) => AnswerCallBack(project, result, fileInfo, loadHandler), true);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void AnswerCallBack(ralveto.Project project, ResultInfo result, Folder fileInfo, Action<Folder> loadHandler)
        {
            loadHandler?.Invoke(fileInfo);
        }
    }

    /// <summary>
    /// Loads one file's info. Any failure reaches the handler only as a null file, because the
    /// ResultInfo is dropped.
    /// </summary>
    public class FileInfoLoader : loader.ILoader<amazon.lib.Procore.File>
    {
        private long fileId;

        public FileInfoLoader(long fileId)
        {
            this.fileId = fileId;
        }

        void loader.ILoader<amazon.lib.Procore.File>.Load(Action<amazon.lib.Procore.File> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                amazon.lib.Procore.RequestFileInfo(prj, fileId, (project, result, fileInfo) => AnswerCallBack(project, result, fileInfo, loadHandler));
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void AnswerCallBack(ralveto.Project project, ResultInfo result, amazon.lib.Procore.File fileInfo, Action<amazon.lib.Procore.File> loadHandler)
        {
            loadHandler?.Invoke(fileInfo);
        }
    }

    /// <summary>
    /// A Procore file plus an optional version id. A null versionId means the file refers to its
    /// latest version, which is why the version checker then returns IsLastVersion_TRUE.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        long fileId;
        long? versionId;

        /// <summary>
        /// The version id is pushed to the base through SetVersionID before Init runs.
        /// </summary>
        private CdeFile(string name, long fileId, ICdeFileLoaderCreator loaderCreator, long? versionId = null) : base(name, CreateCdeLink(fileId), loaderCreator)
        {
            this.fileId = fileId;
            this.versionId = versionId;
            RefreshProcoreHistoryId(this.versionId);
            Init();
        }

        protected override void RequestMaoStateChange(bool mao)
        {
            // Only this file's id is sent, and the folder list is null.
            SetMAO(LoadedProject.Instance, null, new List<long?>() { fileId }, mao);
        }
        protected override bool GetMaoState()
        {
            return IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// A null version clears the base's version id by passing null.
        /// </summary>
        void RefreshProcoreHistoryId(long? version)
        {
            string historyId = null;
            if (version != null)
            {
                historyId = version.Value.ToString();
            }
            SetVersionID(historyId);
        }
        /// <summary>
        /// Accepted only when the revision item produces a Procore CdeFile. Its values are then
        /// copied into this instance and true is returned.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            if(revisionItem.TryCreateCdeFile() is CdeFile cdeFile)
            {
                LoadValuesFrom(cdeFile);
                return true;
            }

            return false;
        }
        protected override void InnerSelectLastVersion()
        {
            // Builds a versionless file with the same name and id and copies it in. TryCreate
            // fails only for a null name, and then nothing changes.
            if (TryCreate(name, fileId) is CdeFile file)
            {
                LoadValuesFrom(file);
            }
        }

        private void LoadValuesFrom(CdeFile otherFile)
        {
            // Base values are copied first. The version is copied next and pushed to the base so
            // the shown history id matches the new version.
            base.LoadValuesFrom(otherFile);
            versionId = otherFile.versionId;
            RefreshProcoreHistoryId(versionId);
        }
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if(versionId != null)
            {
                return new CheckerIsVersionLast(fileId, versionId.Value);
            }
            return new IsLastVersion_TRUE();
        }
        public override RevisionStory.IRevisionsHolder CreateNewRevisionsHolder()
        {
            return new RevisionsHolder(fileId);
        }
        public override void InnerShowInCdeGallery()
        {
            var folderLoader = new ProcoreHelper.FolderByFileIdLoader(fileId);
            // A waiting window stays up while the folder chain loads.
            aux.LSingleton<SimpleWaitingWindowLogic>.Instance.Load(folderLoader, HandleFileFolderLoaded, null);
        }

        private void HandleFileFolderLoaded(amazon.lib.Procore.Folder folder)
        {
            if (folder == null)
            {
                // When the live request returns null, the folder cached for this file is used
                // instead. If neither exists, nothing is shown.
                folder = amazon.lib.Procore.GetCachedFolderByFileId(LoadedProject.Instance, fileId);
            }

            if(folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        private void ShowInCdeGalleryWithFolder(Folder folder)
        {
            // The file id is passed along with the folder when building the gallery target.
            var target = ProcoreOpenData.GetForFolder(folder, new ProcoreItemId(fileId));
            aux.LSingleton<cde.Gallery>.Instance.ShowMainGallery(target);
        }
        /// <summary>
        /// Needs both file_id and id. The name comes from Name, which never returns null.
        /// </summary>
        public static CdeFile TryCreate(FileVersion fileVersion)
        {
            if (fileVersion != null)
            {
                if (fileVersion.file_id != null && fileVersion.id != null)
                {
                    return new CdeFile(ProcoreHelper.Name(fileVersion), fileVersion.file_id.Value, new FileLoaderCreator(fileVersion), fileVersion.id.Value);
                }
            }

            return null;
        }
        public static CdeFile TryCreate(string name, long? fileId)
        {
            if (name != null)
            {
                // A null fileId gives a null link, so null is returned. Otherwise the loader
                // always fetches the latest version.
                var link = CreateCdeLink(fileId);
                if (link != null)
                {
                    return new CdeFile(name, fileId.Value, new CdeHelper.LastVersionFileLoaderCreator(link.Value));
                }
            }

            return null;
        }
        public static ICdeFile TryCreate(string name, vim.Marker.CDELink vimCdeLink)
        {

            // FileId must parse as a number. An unparseable or missing VersionId only leaves the
            // version null, which makes the file refer to its latest version.
            if (name != null && vimCdeLink != null && long.TryParse(vimCdeLink.FileId, out long fileId))
            {
                ICdeFileLoaderCreator loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                long? version = null;
                if (long.TryParse(vimCdeLink.VersionId, out long versionInt))
                {
                    version = versionInt;
                }
                return new CdeFile(name, fileId, loaderCreator, version);
            }

            return null;
        }
    }



    public static bool IsRFIIntegrationActive => GlobalObservers.isProcoreRFIIntegrationActive.Value;
    /// <summary>
    /// Both the global Procore flag and the project's EnableDocuments setting must be true. The
    /// project's Params are read only when the global flag is true.
    /// </summary>
    public static bool IsCDEIntegrationActive => GlobalObservers.isProcoreIntegrationActive.Value && LoadedProject.Instance.Params.ExternalLinks.procore.EnableDocuments;
    public static string NotLoggedInText => CdeHelper.GetNotLoggedInText(GetCde());
    public static CDEItemFlags GetFolderFlags(Folder folder)
    {
        // Folders carry at most the AvailableOffline flag.
        if (IsFolderMAO(LoadedProject.Instance, folder.id))
        {
            return CDEItemFlags.AvailableOffline;
        }

        return CDEItemFlags.NONE;
    }
    public static CDEItemFlags GetFileFlags(File file)
    {
        var prj = LoadedProject.Instance;

        // Flags are combined bitwise, so a file can be both AvailableOffline and Has2DSheet.
        var flags = CDEItemFlags.NONE;

        if (IsFileMAO(prj, file.id))
        {
            flags |= CDEItemFlags.AvailableOffline;
        }
        // Uses the file id of the last version; a file without one gets no sheet flag.
        var lastVersionLink = ProcoreHelper.CreateCdeLink(file.LastVersion);
        if (lastVersionLink != null && SheetsHelper.IsConnectedToSheet(lastVersionLink.Value))
        {
            flags |= CDEItemFlags.Has2DSheet;
        }

        return flags;
    }

    public static void RequestAttachProject(Company company, amazon.lib.Procore.Project project, bool issueIntegration, bool cdeIntegration, System.Action<ResultInfo> callback)
    {
        var val = GetConnectionsEnum(issueIntegration, cdeIntegration);
        if (val != null)
        {
            RequestAttachCurrentProjectToProcore(company, project, val.Value, callback);
        }
        else
        {
            // No request is made when neither module is selected.
            callback?.Invoke(new ResultInfo(Result.FAILED_INVALID_ARGUMENTS, "At least one Procore module must be selected"));
        }
    }
    public static void RequestChangeIntegrations(bool issueIntegration, bool cdeIntegration, System.Action<ResultInfo> callback)
    {
        var val = GetConnectionsEnum(issueIntegration, cdeIntegration);
        if (val != null)
        {
            RequestChangeCurrentProjectToProcore(val.Value, callback);
        }
        else
        {
            // Unlike RequestAttachProject, deselecting both modules here detaches the project
            // instead of failing.
            RequestDetachProject(callback);
        }
    }
    public static void RequestRootFolder(System.Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        // Uses whatever project is loaded at call time.
        RequestFolderRootInfo(LoadedProject.Instance, callback, true);
    }
    public static void RequestFolder(long? folderId, System.Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        RequestFolderInfo(LoadedProject.Instance, folderId, callback, true);
    }

    public static void SetCDEItemsAvailableOffline(List<long?> folderIds, List<long?> fileIds, bool isAvailableOffline)
    {
        SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// Maps (true, true) to CoordinationIssuesAndDocuments, (true, false) to CoordinationIssues and
    /// (false, true) to Documents. (false, false) gives null, which callers treat as "no module".
    /// </summary>
    private static EnableConnectionsEnum? GetConnectionsEnum(bool issueIntegration, bool cdeIntegration)
    {
        if (issueIntegration && cdeIntegration)
        {
            return EnableConnectionsEnum.CoordinationIssuesAndDocuments;
        }
        else if (issueIntegration)
        {
            return EnableConnectionsEnum.CoordinationIssues;
        }
        else if (cdeIntegration)
        {
            return EnableConnectionsEnum.Documents;
        }
        return null;
    }
    public static void RequestDetachProject(System.Action<ResultInfo> callback)
    {
        RequestDetachCurrentProjectToProcore(callback);
    }
    public static void RequestOrganizations(System.Action<ResultInfo, List<Company>> callback)
    {
        RequestCompanies(callback);
    }
    public static void RequestProjects(Company organization, System.Action<ResultInfo, List<amazon.lib.Procore.Project>> callback)
    {
        amazon.lib.Procore.RequestProjects(organization, callback);
    }

    public static string Name(this amazon.lib.Procore.FileVersion version)
    {
        // Never null. It returns an empty string when the version, its stored file or its filename
        // is missing.
        return version?.prostore_file?.filename ?? "";
    }


    public static bool IsProcore(this vim.Marker marker)
    {
        return marker.procore != null;
    }
    public static bool IsProcoreRFI(this vim.Marker marker)
    {
        // A type of "rfi", or no type at all, counts as an RFI. Any other type does not.
        return marker.IsProcore() && (marker.procore.type == "rfi" || string.IsNullOrEmpty(marker.procore.type));
    }
    public static bool IsDraftRFI(this vim.Marker marker)
    {
        return marker.IsProcoreRFI() && marker.procore.RFIDraft;
    }
    public static string GetRFIUrl(this vim.Marker marker)
    {
        if (!marker.IsProcoreRFI())
        {
            return string.Empty;
        }
        return marker.procore.RFILink;
    }
    /// <summary>
    /// By default the RFI check is skipped, so marker.procore must be non-null. A draft returns the
    /// draft label; otherwise an RFINumber of "12" gives "RFI #12", and a missing number gives an
    /// empty string.
    /// </summary>
    public static string GetRFINumber(this vim.Marker marker, bool skipRFICheck = true)
    {
        if (!skipRFICheck && !marker.IsProcoreRFI())
        {
            return string.Empty;
        }
        if (marker.IsDraftRFI())
        {
            return aux.UserText.ProcoreDraftRFI;
        }
        var rfiNumber = marker.procore.RFINumber;
        if (string.IsNullOrEmpty(rfiNumber))
        {
            return string.Empty;
        }
        return string.Format("RFI #{0}", rfiNumber);
    }
    public static ProcoreStatus GetProcoreStatus(this vim.Marker marker)
    {
        return ProcoreStatus.TryCreate(marker.procore);
    }
    public static string GetRFITitle(this vim.Marker marker)
    {
        if (!marker.IsProcoreRFI())
        {
            return string.Empty;
        }
        // Drafts and RFIs without a number share the draft label, for example "<draft label>: Door
        // height". Numbered RFIs give "RFI #12: Door height".
        if (marker.IsDraftRFI() || string.IsNullOrEmpty(marker.procore.RFINumber))
        {
            return string.Format("{0}: {1}", aux.UserText.ProcoreDraftRFI, marker.procore.RFISubject);
        }
        return string.Format("RFI #{0}: {1}", marker.procore.RFINumber, marker.procore.RFISubject);
    }
    public static bool HasRightsToAttachIssueToProcore(this vim.Marker marker)
    {
        return MarkersHelper.IsEnabled(vim.Marker.OP.PROCORE_ATTACH, marker);
    }
    public static bool HasRightsToDetachIssueFromProcore(this vim.Marker marker)
    {
        return MarkersHelper.IsEnabled(vim.Marker.OP.PROCORE_DETACH, marker);
    }
    public static string ProcoreOrganizationTitle
    {
        get
        {
            // An empty string is returned whenever the integration is off, even if the project
            // still stores a name.
            if (!GlobalObservers.isProcoreIntegrationActive.Value)
            {
                return string.Empty;
            }
            return LoadedProject.Instance.Params.ExternalLinks.procore.externalCompanyName;
        }
    }

    public static string ProcoreProjectTitle
    {
        get
        {
            if (!GlobalObservers.isProcoreIntegrationActive.Value)
            {
                return string.Empty;
            }
            return LoadedProject.Instance.Params.ExternalLinks.procore.externalProjectName;
        }
    }
    public static bool IsMarkerEditOperationAllowedForProcore(this vim.Marker.OP operation)
    {
        // Status editing is the only marker operation this method disallows for Procore.
        if (operation == vim.Marker.OP.EDIT_STATUS)
        {
            return false;
        }

        return true;
    }

    //for issue attach
    public static Markers2.VimCdeLinkData? CreateMarkerCDELink(File file)
    {
        var ver = file.LastVersion;
        // The link is built from the file id. The last version's url may be null and is passed
        // through unchanged.
        var cdeLink = CreateCdeLink(file?.id);
        if (cdeLink != null && file?.name != null)
        {

            return new Markers2.VimCdeLinkData(file.name, cdeLink.Value, file?.LastVersion?.url);
        }
        // Reached when the file has no id or no name.
        UnityEngine.Debug.LogError("Exception: could not create procore marker cde link");
        return null;
    }
    /// <summary>
    /// Uses the file id carried by the version, so every version of a file maps to the same link. A
    /// null version gives null.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(FileVersion version)
    {
        return CreateCdeLink(version?.file_id);
    }

    public static CdeFileLink? CreateCdeLink(long? fileId)
    {
        if (fileId != null)
        {
            return CreateCdeLink(fileId.Value);
        }
        return null;
    }
    /// <summary>
    /// Always returns a link, because the CdeHelper result is unwrapped with .Value.
    /// </summary>
    public static CdeFileLink CreateCdeLink(long fileId)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileId.ToString()).Value;
    }

    public static string GetRevisionID(FileVersion fileVersion)
    {
        // Combines the file's link with the version's string id. The result is null when the
        // version or its file_id is missing.
        CdeFileLink? cdeLink = CreateCdeLink(fileVersion);
        if (cdeLink != null)
        {
            return CdeHelper.GetHistoryID_UI(cdeLink.Value, CdeHelper.GetStringId(fileVersion));
        }

        return null;
    }
}

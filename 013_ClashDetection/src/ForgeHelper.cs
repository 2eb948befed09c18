/*
 * Wraps the shared Forge request library for the currently loaded project and adapts its answers
 * to the app's CDE interfaces. A single lazily created Cde instance, reached through GetCde, is
 * used to build CDE links, revision IDs and file objects. The loader classes chain asynchronous
 * requests: a file-info request yields the parent folder id, which then drives a folder request.
 * Each step reports through a callback and passes null, or a non-Ok ResultInfo, when no project is
 * loaded or the answer lacks data. CdeFile picks a loader creator according to how it was built
 * (latest version, a specific version or a marker link), and RevisionsHolder turns the item's
 * version list into FileRevision rows.
 */
using amazon.lib;
using ui.profile;
using cde.homefolder;
using embedded_viewer;
using aux;
using loader;
using static Markers2;
using RevisionStory;
using services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ralveto;
using vim;
using static amazon.lib.Forge;
using static ralveto.Project.CDEsCache;
using Object = UnityEngine.Object;
using Project = ralveto.Project;
using Helper = loader.Helper;

public static class ForgeHelper
{
    /// <summary>
    /// Substring that IsSupportedFolder looks for, ignoring case, in each of a folder's visible
    /// types.
    /// </summary>
    private const string DocumentTypeString = "Document";
    /// <summary>
    /// cdeObj and its NN wrapper are set together on the first GetCde call, so a null cdeObj is the
    /// only sign that neither exists yet.
    /// </summary>
    private static ICde cdeObj;
    private static NN<ICde> cdeObjNN;

    /// <summary>
    /// Creates the Cde on first use and returns the same wrapper afterwards, so every link built in
    /// this class refers to one Cde instance.
    /// </summary>
    public static NN<ICde> GetCde()
    {
        if (cdeObj == null)
        {
            cdeObj = new Cde();
            cdeObjNN = GeneralHelper.CreateNN(cdeObj).Value;
        }

        return cdeObjNN;
    }

    #region Tools

    public static string NotLoggedInText => CdeHelper.GetNotLoggedInText(GetCde());

    /// <summary>
    /// Logs an error and returns null when CreateCdeLink yields no link for the item; otherwise the
    /// marker link carries the item's display name.
    /// </summary>
    public static VimCdeLinkData? CreateMarkerCdeLink(ItemInfo item)
    {
        var cdeFileLink = CreateCdeLink(item);
        if (cdeFileLink != null)
        {
            return new VimCdeLinkData(item.GetName(), cdeFileLink.Value, null);
        }

        Debug.LogError("Exception: could not create marker forge cde link: ");
        return null;
    }

    /// <summary>
    /// A null fileInfo is not rejected here; its null id is passed on to the string overload.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(ItemInfo fileInfo) => CreateCdeLink(fileInfo?.id);

    public static CdeFileLink? CreateCdeLink(string fileId) => CdeHelper.CreateCdeLink(GetCde(), fileId);

    /// <summary>
    /// Combines the item's CDE link with the id of the item's current version; returns null when no
    /// link can be made.
    /// </summary>
    public static string GetRevisionID(ItemInfo fileInfo)
    {
        var cdeLink = CreateCdeLink(fileInfo);
        return cdeLink == null ? null : CdeHelper.GetHistoryID_UI(cdeLink.Value, fileInfo?.version?.id);
    }

    /// <summary>
    /// Same as the ItemInfo overload, but for a specific version, using the version's item_id as
    /// the file id and its own id as the version.
    /// </summary>
    public static string GetRevisionID(VersionInfo versionInfo)
    {
        if (versionInfo == null)
        {
            return null;
        }

        var cdeLink = CreateCdeLink(versionInfo.item_id);
        return cdeLink == null ? null : CdeHelper.GetHistoryID_UI(cdeLink.Value, versionInfo.id);
    }

    public static ILoader<string> GetThumbnailLoader(VersionInfo info) => new ThumbnailDownloaded(info);

    /// <summary>
    /// For folders only the offline-availability flag is considered.
    /// </summary>
    public static cde.util.CDEItemFlags GetFolderFlags(FolderInfo folder)
    {
        return IsFolderMAO(LoadedProject.Instance, folder.id)
            ? cde.util.CDEItemFlags.AvailableOffline
            : cde.util.CDEItemFlags.NONE;
    }

    /// <summary>
    /// True when the folder declares no visible types, or when none of them contains "Document"
    /// ignoring case; e.g. ["Folder"] gives true while ["xDocumentx"] gives false.
    /// </summary>
    public static bool IsSupportedFolder(this FolderInfo folder)
    {
        return folder.visibleTypes == null ||
            !folder.visibleTypes.Exists(x => TypeHelper.ContainsCaseInsensitive(x, DocumentTypeString));
    }

    /// <summary>
    /// Flags are combined with bitwise OR, so a file that is both available offline and connected
    /// to a sheet gets AvailableOffline | Has2DSheet.
    /// </summary>
    public static cde.util.CDEItemFlags GetFileFlags(ItemInfo file)
    {
        var proj = LoadedProject.Instance;
        var res = cde.util.CDEItemFlags.NONE;

        if (IsFileMAO(proj, file.id))
        {
            res |= cde.util.CDEItemFlags.AvailableOffline;
        }

        if ((SheetsHelper.IsConnectedToSheet(CreateCdeLink(file).Value)))
        {
            res |= cde.util.CDEItemFlags.Has2DSheet;
        }

        return res;
    }

    /// <summary>
    /// Prefers displayName; when it is null, the fallback tries name and finally the literal text
    /// "null".
    /// </summary>
    public static string GetName(this ItemInfo info)
    {
        return info?.displayName ?? GetNameFallback(info);
    }

    /// <summary>
    /// Folders created by the team bot are shown by displayName and all other folders by name; if
    /// the chosen field is null, the fallback tries displayName, then name, then "null".
    /// </summary>
    public static string GetName(this FolderInfo info)
    {
        return (IsFolderCreatedByA360TeamBot(info) ? info?.displayName : info?.name) ?? GetNameFallback(info);
    }

    public static string GetName(this VersionInfo info)
    {
        return info.displayName ?? GetNameFallback(info);
    }

    /// <summary>
    /// Returns the string "null" rather than a null reference, so name callers always receive text.
    /// </summary>
    private static string GetNameFallback(BaseInfo info) => info?.displayName ?? info?.name ?? "null";

    private const string A360TeamBotId = "QY23PAJ2YB4G";
    private const string A360TeamBotName = "bot@autodesk360.com";

    /// <summary>
    /// Either the user id or the user name matching the team-bot constants is enough; a null folder
    /// gives false.
    /// </summary>
    private static bool IsFolderCreatedByA360TeamBot(FolderInfo info) =>
        info != null &&
        (info.createUserId == A360TeamBotId || info.createUserName == A360TeamBotName);

    /// <summary>
    /// Null-tolerant accessors, shared by the loaders and CdeFile, that return null for a null
    /// version.
    /// </summary>
    private static string GetVersionID(VersionInfo version) => version?.id;
    private static string GetFileID(VersionInfo version) => version?.item_id;

    #endregion Tools

    #region Request Functions

    /// <summary>
    /// Each request wrapper reads LoadedProject.Instance at call time and asks the library to print
    /// the request output to the console.
    /// </summary>
    public static void RequestFolderInfo(string folderId,
        Action<Project, ResultInfo, AnswerFolderInfo> callback)
    {
        amazon.lib.Forge.RequestFolderInfo(LoadedProject.Instance,
            folderId, callback, printRequestOutputToConsole: true);
    }

    public static void RequestFolderInfoAndContents(string folderId,
        Action<Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> callback)
    {
        amazon.lib.Forge.RequestFolderInfoAndContents(LoadedProject.Instance,
            folderId, callback, printRequestOutputToConsole: true);
    }

    public static void RequestRootFolders(
        Action<Project, ResultInfo, AnswerTopFolders> callback)
    {
        amazon.lib.Forge.RequestTopFolders(LoadedProject.Instance,
            callback, printRequestOutputToConsole: true);
    }

    public static void RequestSearchInSubfolders(string folderId, string searchValue,
        Action<Project, ResultInfo, AnswerFolderContents> callback)
    {
        amazon.lib.Forge.RequestFolderSearchNameContains(LoadedProject.Instance,
            folderId, searchValue, callback, true);
    }

    #endregion Request Functions

    #region Integration function
    /// <summary>
    /// Returns an empty string while the integration is inactive, so the project's forge
    /// external-link parameters are only read when it is active.
    /// </summary>
    public static string ForgeHubTitle
    {
        get
        {
            if (!IsIntegrationActive)
            {
                return string.Empty;
            }

            return LoadedProject.Instance.Params.ExternalLinks.forge.externalCompanyName;
        }
    }

    public static string ForgeProjectTitle
    {
        get
        {
            if (!IsIntegrationActive)
            {
                return string.Empty;
            }

            return LoadedProject.Instance.Params.ExternalLinks.forge.externalProjectName;
        }
    }
    /// <summary>
    /// Reads the global observer's current value on every access rather than caching it.
    /// </summary>
    public static bool IsIntegrationActive => GlobalObservers.isForgeIntegrationActive.Value;

    public static void RequestHubs(Action<ResultInfo, AnswerHubs> callback)
    {
        amazon.lib.Forge.RequestHubs(callback);
    }

    public static void RequestProjects(string hubId, Action<ResultInfo, AnswerProjects> callback)
    {
        amazon.lib.Forge.RequestProjects(hubId, callback);
    }

    /// <summary>
    /// Attach and detach act on the current project through the statically imported library
    /// functions.
    /// </summary>
    public static void RequestAttachProject(Hub hub, amazon.lib.Forge.Project project, Action<ResultInfo> callback)
    {
        RequestAttachCurrentProjectToForge(hub, project, callback);
    }

    public static void RequestDetachProject(Action<ResultInfo> callback)
    {
        RequestDetachCurrentProjectToForge(callback);
    }

    /// <summary>
    /// Both id lists are passed as given; CdeFile, for example, passes null for folders and a
    /// one-element file list.
    /// </summary>
    public static void SetCDEItemsAvailableOffline(List<string> folderIds,
      List<string> fileIds, bool isAvailableOffline)
    {
        SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    #endregion Integration function

    #region Helper classes
    /// <summary>
    /// Gives the loadHandler the downloaded thumbnail path, or null at once when there is no loaded
    /// project or no version.
    /// </summary>
    private class ThumbnailDownloaded : ILoader<string>
    {
        private VersionInfo info;

        public ThumbnailDownloaded(VersionInfo info)
        {
            this.info = info;
        }

        void ILoader<string>.Load(Action<string> loadHandler)
        {
            if (LoadedProject.Instance != null && info != null)
            {
                RequestThumbnailDownload(LoadedProject.Instance, info, (proj, resultInfo, path) =>
                {
                    loadHandler?.Invoke(path);
                });
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }
    }

    /// <summary>
    /// Loads the last-modified times of all items in the folder that contains the given file: an
    /// item-info request finds the parent folder, then a folder-contents request supplies the
    /// items.
    /// </summary>
    public class LoaderDatesInTheSameFolder : ILoader<(ResultInfo, Dictionary<string, DateTime?>)>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<(ResultInfo, Dictionary<string, DateTime?>)>.Load(
            Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            var proj = LoadedProject.Instance;
            if (proj != null)
            {
                RequestItemInfo(proj, fileId, (p, r, d) =>
                    HandleFileInfoAnswer(p, r, d, callback));
            }
            else
            {
                // Without a loaded project the caller gets a NotInitialized result and a null
                // dictionary, and no request is sent.
                callback?.Invoke((new ResultInfo(Result.NotInitialized, null), null));
            }
        }

        private void HandleFileInfoAnswer(Project proj, ResultInfo result, AnswerItemInfo fileInfo,
            Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            // When the item answer has no parent folder id, the item request's own result is
            // passed on with a null dictionary, so the caller sees why the first step failed.
            string folderId = fileInfo?.item?.parent_folder_id;
            if (folderId != null)
            {
                // The project is read again because the first answer arrives asynchronously and
                // the loaded project is checked again before the second request.
                var proj2 = LoadedProject.Instance;
                if (proj2 != null)
                {
                    amazon.lib.Forge.RequestFolderInfoAndContents(proj2, folderId,
                        (p, r, fi, fci) => HandleFolderContentsAnswer(p, r, fci, callback));
                }
                else
                {
                    callback?.Invoke((new ResultInfo(Result.NotInitialized, null), null));
                }
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }

        private void HandleFolderContentsAnswer(Project proj, ResultInfo result,
            AnswerFolderContents folderContents,
            Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            var items = folderContents?.items;
            if (items != null)
            {
                // Maps each item id to its lastModifiedTime and reports Ok whenever items are
                // present, whatever the folder request's result value was.
                var newDict = ListUtil.ConvertToDict(items, item => item.id, item => (DateTime?)item.lastModifiedTime);
                callback?.Invoke((new ResultInfo(Result.Ok, null), newDict));
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }
    }

    /// <summary>
    /// Reduces an item-info answer to its item; the handler gets null when no project is loaded or
    /// the answer is missing.
    /// </summary>
    public class FileInfoLoader : ILoader<ItemInfo>
    {
        private string fileId;

        public FileInfoLoader(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<ItemInfo>.Load(Action<ItemInfo> loadHandler)
        {
            var proj = LoadedProject.Instance;
            if (proj != null)
            {
                RequestItemInfo(proj, fileId, (p, r, d) =>
                    RequestFileInfoCallBack(p, r, d, loadHandler));
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void RequestFileInfoCallBack(Project p, ResultInfo r, AnswerItemInfo fileInfo,
            Action<ItemInfo> loadHandler)
        {
            var file = fileInfo?.item;
            loadHandler?.Invoke(file);
        }
    }

    /// <summary>
    /// Chains FileInfoLoader with ForgeFolderInfoLoader on the file's parent_folder_id; a missing
    /// file or a folder error both reach the handler as null.
    /// </summary>
    public class FolderByFileIdLoader : ILoader<FolderInfo>
    {
        private string fileId;

        public FolderByFileIdLoader(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<FolderInfo>.Load(Action<FolderInfo> loadHandler)
        {
            ((ILoader<ItemInfo>)new FileInfoLoader(fileId)).Load(file => FileInfoHandler(file, loadHandler));
        }

        private void FileInfoHandler(ItemInfo file, Action<FolderInfo> loadHandler)
        {
            if (file != null)
            {
                var loader = new cde.util.ForgeFolderInfoLoader(file.parent_folder_id);
                // The isOffline flag from the folder loader is not used; only the folder is
                // forwarded.
                loader.OnSuccess += (folder, isOffline) => FileFolderHandler(folder, loadHandler);
                loader.OnError += result => loadHandler?.Invoke(null);
                loader.Load();
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void FileFolderHandler(FolderInfo folder, Action<FolderInfo> loadHandler)
        {
            loadHandler?.Invoke(folder);
        }
    }

    /// <summary>
    /// Decides whether a stored version id is still the item's current version by fetching fresh
    /// item info.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        private string fileid;
        private string versionId;

        public CheckerIsVersionLast(string fileid, VersionInfo version)
            : this(fileid, GetVersionID(version))
        {
        }

        public CheckerIsVersionLast(string fileid, string versionId)
        {
            this.fileid = fileid;
            this.versionId = versionId;
        }

        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            ((ILoader<ItemInfo>)new FileInfoLoader(fileid)).Load(fileInfo => HandleAnswer(fileInfo, callback));
        }

        private void HandleAnswer(ItemInfo fileInfo, Action<bool?> callback)
        {
            var lastId = fileInfo?.version?.id;
            // A failed lookup produces false rather than null, so it looks the same as "not the
            // last version"; a match needs a non-null current id equal to versionId.
            callback?.Invoke(lastId != null && lastId == versionId);
        }
    }

    /// <summary>
    /// Hands the handler the item's full version list, or null when no project is loaded or the
    /// answer has no list.
    /// </summary>
    public class AllRevisionsLoader : ILoader<List<VersionInfo>>
    {
        private string fileId;

        public AllRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }

        public void Load(Action<List<VersionInfo>> loadHandler)
        {
            var proj = LoadedProject.Instance;
            if (proj != null)
            {
                RequestItemVersions(proj, fileId, (p, r, d) =>
                    RequestFileInfoCallBack(p, r, d, loadHandler));
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void RequestFileInfoCallBack(Project p, ResultInfo r, AnswerItemVersions versionsAnswer,
            Action<List<VersionInfo>> loadHandler)
        {
            var versions = versionsAnswer?.versions;
            loadHandler?.Invoke(versions);
        }
    }

    #endregion Helper classes

    #region Class Cde

    /// <summary>
    /// ICde implementation for the forge provider; ProviderReadable supplies the display name and
    /// Provider the id "forge".
    /// </summary>
    private class Cde : ICde
    {
        IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId)
        {
            return new RevisionsHolder(fileId);
        }

        void ICde.Login(Action<bool> onLoginDone, bool forceReLogin)
        {
            Singleton<IntegrationLoginWindow>.Instance.LoginToForge(onLoginDone, forceReLogin);
        }

        string ICde.ProviderReadable()
        {
            return "Autodesk BIM 360";
        }

        string ICde.Provider()
        {
            return "forge";
        }

        /// <summary>
        /// Always returns true once the request is sent; the callback gets the version id and
        /// number from the version answer, both null when that version is null.
        /// </summary>
        bool ICde.RequestFileDownload(Project proj, string fileId,
            Action<ResultInfo, string, string, long?, FileExt> callback)
        {
            amazon.lib.Forge.RequestFileDownload(proj, fileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
                callback?.Invoke(resInfo, resPath, GetVersionID(version), version?.versionNumber, fileExt));
            return true;
        }

        void ICde.RequestLinkDownload(Project proj, vim.Marker.CDELink vimCdeLink,
            Action<ResultInfo, string, string, long?, FileExt> callback)
        {
            amazon.lib.Forge.RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
                callback?.Invoke(resInfo, resPath, GetVersionID(version), version?.versionNumber, fileExt));
        }

        ICdeFile ICde.TryCreateFile(vim.Marker.CDELink vimCdeLink)
        {
            return CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        }

        ICdeFile ICde.TryCreateFile(string name, string fileId)
        {
            return CdeFile.TryCreate(name, fileId);
        }

        Texture2D ICde.GetTexture16()
        {
            return Singleton<SerializedDataHolder>.Instance.forgeIcon16;
        }

        UnityEngine.Sprite ICde.GetSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.forgeSprite24;
        }

        UnityEngine.Texture2D ICde.GetSheetTexture60()
        {
            return Singleton<SerializedDataHolder>.Instance.sheetForgeIcon60;
        }

        /// <summary>
        /// Adds the gallery shortcut only while the integration is active; otherwise target is left
        /// unchanged.
        /// </summary>
        void ICde.GetGalleryShortcutOpenDatas(ICollection<cde.maingallery.BaseOpenData> target)
        {
            if (ForgeHelper.IsIntegrationActive)
            {
                target.Add(cde.maingallery.ForgeOpenData.GetForShortcut());
            }
        }

        void ICde.GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target)
        {
            if (ForgeHelper.IsIntegrationActive)
            {
                target.Add(new HomeFolderForgeItemModel(ForgeHelper.ForgeProjectTitle));
            }
        }

        /// <summary>
        /// Unpacks the loader's (result, dictionary) tuple into the two callback arguments.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside,
            Action<ResultInfo, Dictionary<string, DateTime?>> callback)
        {
            ((ILoader<(ResultInfo, Dictionary<string, DateTime?>)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside))
                .Load(res => callback?.Invoke(res.Item1, res.Item2));
        }
    }

    #endregion Class Cde

    /// <summary>
    /// Each Create call returns a new FileLoader for the same fixed version.
    /// </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        private VersionInfo data;

        public FileLoaderCreator(VersionInfo data)
        {
            this.data = data;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }

    /// <summary>
    /// Downloads the specific version held in data rather than the latest one and wraps the answer
    /// as an ICdeFileWithVersionResult.
    /// </summary>
    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private VersionInfo data;

        public FileLoader(VersionInfo data)
        {
            this.data = data;
        }

        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((res, str, verNum) =>
                loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(Helper.Convert2CdeResult(res), str, verNum)));
        }

        private void Load(Action<AmazonFileResult, string, long?> loadHandler)
        {
            var proj = LoadedProject.Instance;
            if (proj != null)
            {
                RequestFileDownload(proj, data, (resPrj, resInfo, resPath, fileExt) =>
                {
                    // The sync date is derived from the download's file extension data.
                    var syncDate = CdeHelper.GetSyncDate(fileExt);
                    // The version id and number come from data, not from the download answer, so
                    // they always describe the requested version.
                    loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, syncDate), GetVersionID(data),
                        data.versionNumber);
                });
            }
            else
            {
                // With no loaded project the handler gets an unexpected-error result and null
                // version id and number.
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// Builds the revision row data once, in the constructor: guid is the history ID from
    /// GetRevisionID, the author is resolved through AccountController, and the creation time is
    /// converted from unspecified kind to UTC.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        private VersionInfo fileVersion;

        public FileRevision(VersionInfo fileVersion)
        {
            this.fileVersion = fileVersion;
            this.data = new RevisionStory.RowView.RowData()
            {
                guid = GetRevisionID(fileVersion),
                author = Singleton<AccountController>.Instance.GetUserName(fileVersion.createUserName),
                cdeLink = GetCde().nn,
                dateTimeUtc = TypeHelper.ConvertUnspecifiedUtc_To_Utc(fileVersion.createTime),
                revisionNumber = fileVersion.versionNumber.ToString(),
                isEvvirelRevizion = false
            };
        }

        public override NN<IRevisionItem> GetRevisionItem()
        {
            // Wraps the version together with the inherited sheetRev in a ForgeRevisionItem.
            return GeneralHelper.CreateNN<IRevisionItem>(new ForgeRevisionItem(fileVersion, sheetRev)).Value;
        }
    }

    /// <summary>
    /// Loads a file's revisions once and notifies listeners through OnChanged.
    /// </summary>
    public class RevisionsHolder : IRevisionsHolder
    {
        private bool loadStarted = false;
        private string fileId;

        public event Action<bool> OnChanged;

        private List<IRevision> revisions = new List<IRevision>() { };

        public RevisionsHolder(string fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// A second call only logs an error, so revisions are never loaded or appended twice.
        /// </summary>
        public void LoadOnce()
        {
            if (!loadStarted)
            {
                loadStarted = true;
                var proj = LoadedProject.Instance;

                var loader = new AllRevisionsLoader(fileId);
                loader.Load(AnswerHandler);
            }
            else
            {
                Debug.LogError("Exception: load should be used only once");
            }
        }

        /// <summary>
        /// OnChanged(true) fires even when the answer is null or empty, so listeners stop waiting;
        /// revisions keep the answer's order.
        /// </summary>
        private void AnswerHandler(List<VersionInfo> versionInfos)
        {
            if (versionInfos != null && versionInfos.Any())
            {
                var count = versionInfos.Count;
                for (int i = 0; i < count; i++)
                {
                    revisions.Add(new FileRevision(versionInfos[i]));
                }
            }

            OnChanged?.Invoke(true);
        }

        public IEnumerable<IRevision> GetRevisions()
        {
            // revisions starts as an empty list and is only appended to, so an empty sequence
            // means nothing has loaded yet or the file has no versions.
            return revisions ?? new List<IRevision>();
        }

        public void Deactivate()
        {
        }
    }

    /// <summary>
    /// A CdeFile with a null versionId follows the latest version; a non-null one is pinned to that
    /// version.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        private string fileId;
        private string versionId;

        /// <summary>
        /// The version id is given to the base before Init runs, so Init sees the pinned version.
        /// </summary>
        private CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator, string versionId = null)
        : base(name, cdeLink, loaderCreator)
        {
            this.fileId = cdeLink.fileId;
            this.versionId = versionId;
            SetVersionID(this.versionId);

            Init();
        }

        protected override void RequestMaoStateChange(bool mao)
        {
            SetMAO(LoadedProject.Instance, null, new List<string>() { fileId }, mao);
        }

        protected override bool GetMaoState()
        {
            return IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// Switching revisions builds a CdeFile from the revision item and copies its values,
        /// including its versionId; returns false when the item does not produce a CdeFile.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            var otherFile = revisionItem.TryCreateCdeFile() as CdeFile;
            if (otherFile != null)
            {
                LoadValuesFrom(otherFile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// TryCreate(name, fileId) makes a file with a null versionId, so after the copy this file
        /// follows the latest version again.
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            var thisFile = TryCreate(name, fileId);
            if (thisFile != null)
            {
                LoadValuesFrom(thisFile);
            }
        }

        /// <summary>
        /// Base values are copied first, then the version id is taken and pushed back to the base
        /// with SetVersionID.
        /// </summary>
        private void LoadValuesFrom(CdeFile otherFile)
        {
            base.LoadValuesFrom(otherFile);
            versionId = otherFile.versionId;
            SetVersionID(versionId);
        }

        /// <summary>
        /// Without a pinned version the file already follows the latest one, so a checker that
        /// reports true is used and no request is sent.
        /// </summary>
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if (versionId != null)
            {
                return new CheckerIsVersionLast(fileId, versionId);
            }

            return new IsLastVersion_TRUE();
        }

        public override IRevisionsHolder CreateNewRevisionsHolder() => new RevisionsHolder(fileId);

        /// <summary>
        /// Creates a latest-version file; returns null when name or fileId is null or no CDE link
        /// can be made.
        /// </summary>
        public static CdeFile TryCreate(string name, string fileId)
        {
            if (name != null && fileId != null)
            {
                var cdeLink = CreateCdeLink(fileId);
                if (cdeLink != null)
                {
                    ICdeFileLoaderCreator loaderCreator = new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value);
                    return new CdeFile(name, cdeLink.Value, loaderCreator);
                }
            }

            return null;
        }

        /// <summary>
        /// Needs a name, file id and version id; the loader creator downloads exactly this version.
        /// </summary>
        public static CdeFile TryCreate(VersionInfo data)
        {
            var name = data.GetName();
            string fileId = GetFileID(data);
            string versionId = GetVersionID(data);
            if (name != null && fileId != null && versionId != null)
            {
                var cdeLink = CdeHelper.CreateCdeLink(GetCde(), fileId);
                if (cdeLink != null)
                {
                    ICdeFileLoaderCreator loaderCreator = new FileLoaderCreator(data);

                    return new CdeFile(name, cdeLink.Value, loaderCreator, versionId);
                }
            }

            return null;
        }

        /// <summary>
        /// The file takes its version id from the marker link and loads through the marker-attach
        /// loader creator.
        /// </summary>
        public static ICdeFile TryCreate(string name, vim.Marker.CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null)
            {
                var cdeLink = CreateCdeLink(vimCdeLink.FileId);
                if (cdeLink != null)
                {
                    ICdeFileLoaderCreator loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, vimCdeLink.VersionId);
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the waiting window while the file's folder is looked up, then opens the gallery at
        /// that folder.
        /// </summary>
        public override void InnerShowInCdeGallery()
        {
            ILoader<FolderInfo> loader = new FolderByFileIdLoader(fileId);
            LSingleton<SimpleWaitingWindowLogic>.Instance.Load(loader, HandleFileFolderLoaded, null);
        }

        private void HandleFileFolderLoaded(FolderInfo folder)
        {
            // When the request gives no folder, the cached folder for this file id is tried; if
            // both are missing, nothing is shown.
            if (folder == null)
            {
                folder = GetCachedFolderByFileId(LoadedProject.Instance, fileId)?.folder;
            }

            if (folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        private void ShowInCdeGalleryWithFolder(FolderInfo folder)
        {
            // The open data points at the folder and marks this file's id within it.
            var data = cde.maingallery.ForgeOpenData.GetForFolder(folder,
                new cde.maingallery.ForgeItemId(fileId));
            LSingleton<cde.Gallery>.Instance.ShowMainGallery(data);
        }
    }
}

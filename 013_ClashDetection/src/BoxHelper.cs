/*
 * Wraps the Box storage integration behind the generic CDE interfaces. It provides a lazily
 * created provider object, helpers that turn Box items into CDE links, flags and revision ids, and
 * chains of asynchronous loaders over amazon.lib.Box. Each loader keeps a file id, reads
 * LoadedProject.Instance when Load is called, issues one request and hands the answer to the
 * caller's handler. When no project is open, the handler gets an ERR_PROJECT_CLOSED result or null
 * instead. AllRevisionsLoader chains FileInfoLoader and OldRevisionsLoader, RevisionsHolder turns
 * their combined answer into a numbered revision list, and CdeFile uses the same loaders for
 * version selection, version numbers and gallery navigation.
 */
using aux;
using cde;
using cde.maingallery;
using cde.util;
using loader;
using RevisionStory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using ui.profile;
using ralveto;
using vim;
using static vim.Marker;
using static vim.ProjectExternalLinks;
using Helper = loader.Helper;

public static class BoxHelper
{
    /// <summary>
    /// Cached provider instance; a null value here is what triggers creation in GetCde, so the
    /// provider and its NN wrapper are built together once.
    /// </summary>
    private static ICde cdeObj;
    /// <summary>
    /// Wrapper handed out by GetCde, built from cdeObj at the same time so every caller receives
    /// the same wrapper.
    /// </summary>
    private static NN<ICde> cdeObjNN;
    /// <summary>
    /// Extensions are stored lowercase and without a leading dot, because
    /// CheckIsThumbnailDownloadable normalizes its input to that form before the lookup.
    /// </summary>
    private static HashSet<string> thumbnailExtensions = new HashSet<string> {
        "ai", "bmp", "dcm", "gif", "eps", "heic", "jpeg", "jpg",
        "png", "ps", "psd", "svg", "tif", "tiff", "dcm", "dicm",
        "dicom", "svs", "tga", "3g2", "3gp", "avi", "m2v", "m2ts",
        "m4v", "mkv", "mov", "mp4", "mpeg", "mpg", "ogg", "mts",
        "qt", "ts", "wmv" };

    public const string BoxItemTypeFolder = "folder";
    /// <summary>
    /// The first call creates the provider and its wrapper. Later calls return the stored wrapper,
    /// so every CdeHelper call in this class works with one provider object.
    /// </summary>
    public static NN<ICde> GetCde()
    {
        if(cdeObj == null)
        {
            cdeObj = new Cde();
            cdeObjNN = GeneralHelper.CreateNN(cdeObj).Value;
        }

        return cdeObjNN;
    }
    public static string NotLoggedInText => CdeHelper.GetNotLoggedInText(GetCde());

    /// <summary>
    /// The match is an exact, case-sensitive string comparison with "folder"; any other type value,
    /// including null, counts as a file.
    /// </summary>
    public static bool CheckIsFolder(amazon.lib.Box.ItemShort item)
    {
        return item.type == BoxItemTypeFolder;
    }
    /// <summary>
    /// Builds the flags that the CDE UI shows for one Box item. Availability offline is looked up
    /// in the folder or the file table depending on the item type, and only files are checked for a
    /// linked 2D sheet.
    /// </summary>
    public static CDEItemFlags GetItemFlags(amazon.lib.Box.ItemShort item)
    {
        var proj = LoadedProject.Instance;

        bool isFolder = CheckIsFolder(item);
        CDEItemFlags flags = CDEItemFlags.NONE;
        if((isFolder && amazon.lib.Box.IsFolderMAO(proj, item.id)) ||
            (!isFolder && amazon.lib.Box.IsFileMAO(proj, item.id)))
        {
            flags |= CDEItemFlags.AvailableOffline;
        }
        if(!isFolder)
        {
            // The sheet check is keyed by the file's CDE link, so the link is built from the item
            // id first.
            CdeFileLink? cdeLink = CreateCdeLink(item);
            if (SheetsHelper.IsConnectedToSheet(cdeLink.Value))
                flags |= CDEItemFlags.Has2DSheet;
        }

        return flags;
    }

    /// <summary>
    /// Returns null, and logs an error, when no CDE link can be built for the item; otherwise the
    /// link data carries the item name and the link, with the third argument left null.
    /// </summary>
    public static Markers2.VimCdeLinkData? CreateMarkerCdeLink(amazon.lib.Box.ItemShort item)
    {
        var cdeLinkStruct = CreateCdeLink(item);

        if (cdeLinkStruct.HasValue)
            return new Markers2.VimCdeLinkData(item.name, cdeLinkStruct.Value, null);
        else
        {
            Debug.LogError("Exception: could not create marker box cde link: ");
        }

        return null;
    }
    /// <summary>
    /// Box uses folder id "0" for the root folder, so this is RequestFolder with that id fixed.
    /// </summary>
    public static void RequestRootFolder(Action<ralveto.Project, amazon.lib.ResultInfo, amazon.lib.Box.Folder> callback)
    {
        amazon.lib.Box.RequestFolderInfo(LoadedProject.Instance, "0", callback, true);
    }
    public static void RequestFolder(string folderId, Action<ralveto.Project, amazon.lib.ResultInfo, amazon.lib.Box.Folder> callback)
    {
        amazon.lib.Box.RequestFolderInfo(LoadedProject.Instance, folderId, callback, true);
    }
    /// <summary>
    /// Both id lists go to one SetMAO call with the same flag, so folders and files change state
    /// together.
    /// </summary>
    public static void SetCDEItemsAvailableOffline(List<string> folderIds, List<string> fileIds, bool isAvailableOffline)
    {
        amazon.lib.Box.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// The shortcut stores the folder id as path_id, which is the key TryGetShortcut later matches
    /// on.
    /// </summary>
    public static void RequestAddShortcut(string folderId, string folderName, Action<amazon.lib.ResultInfo> callback)
    {
        var shortcut = new Shortcut()
        {
            name = folderName,
            path_id = folderId
        };
        // With the integration already active the shortcut is added to the current project;
        // otherwise the project is attached to Box using this shortcut instead.
        if (GlobalObservers.isBoxIntegrationActive.Value)
            amazon.lib.Box.RequestAddShortcutCurrentProjectToBox(shortcut, callback);
        else
            amazon.lib.Box.RequestAttachCurrentProjectToBox(shortcut, callback);

    }
    public static void RequestRemoveShortcut(Shortcut shortcut, Action<amazon.lib.ResultInfo> callback)
    {
        amazon.lib.Box.RequestRemoveShortcutCurrentProjectToBox(shortcut, callback);
    }

    /// <summary>
    /// Linear search over GetShortcuts, and the first shortcut whose path_id equals id wins. While
    /// the integration is inactive the list is empty, so this returns false with shortcut set to
    /// null.
    /// </summary>
    public static bool TryGetShortcut(string id, out Shortcut shortcut)
    {
        foreach (var s in GetShortcuts())
        {
            if (id == s.path_id)
            {
                shortcut = s;
                return true;
            }
        }
        shortcut = null;
        return false;
    }

    /// <summary>
    /// Returns a new empty list when the integration is off or no shortcuts are stored. Otherwise
    /// it returns the project's own list object, so adding to the result changes the project
    /// parameters.
    /// </summary>
    public static List<Shortcut> GetShortcuts()
    {
        if (!GlobalObservers.isBoxIntegrationActive.Value)
            return new List<Shortcut>();
        return LoadedProject.Instance.Params.ExternalLinks.box.shortcuts
            ?? new List<Shortcut>();
    }

    /// <summary>
    /// A null item becomes a null id, and the overload below passes it on to CdeHelper.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(amazon.lib.Box.ItemShort fileInfo)
    {
        return CreateCdeLink(fileInfo?.id);
    }
    public static CdeFileLink? CreateCdeLink(string fileId)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileId);
    }

    /// <summary>
    /// Returns null when no CDE link can be built; otherwise the history id combines the file's
    /// link with the given version id.
    /// </summary>
    public static string GetRevisionID(string fileId, amazon.lib.Box.FileVersionShort fileVersion)
    {
        var cdeLink = CreateCdeLink(fileId);
        if (cdeLink != null)
            return CdeHelper.GetHistoryID_UI(cdeLink.Value, fileVersion.id);
        return null;
    }

    /// <summary>
    /// Uses the file's current version, so the id identifies the latest revision as known when
    /// fileInfo was fetched.
    /// </summary>
    public static string GetRevisionID(amazon.lib.Box.File fileInfo)
    {
        var cdeLink = CreateCdeLink(fileInfo);
        if (cdeLink != null)
            return CdeHelper.GetHistoryID_UI(cdeLink.Value, fileInfo?.file_version?.id);
        return null;
    }

    /// <summary>
    /// Loads the content-modified dates of every item in the folder that holds fileId. It takes two
    /// requests in sequence: file info to find the parent folder, then that folder's listing.
    /// </summary>
    public class LoaderDatesInTheSameFolder : ILoader<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// Entry point of the chain; HandleFileInfoAnswer continues it when the file info answer
        /// arrives.
        /// </summary>
        void ILoader<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)>.Load(Action<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)> callback)
        {
            var cur = LoadedProject.Instance;
            if (cur != null)
                amazon.lib.Box.RequestFileInfo(cur, fileId, (p, r, d) => HandleFileInfoAnswer(p, r, d, callback), true);
            else
                callback?.Invoke((new amazon.lib.ResultInfo(amazon.lib.Result.ERR_PROJECT_CLOSED, null, null), null));
        }

        private void HandleFileInfoAnswer(ralveto.Project proj, amazon.lib.ResultInfo result, amazon.lib.Box.File fileInfo,
            Action<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)> callback)
        {
            // With no parent id there is no folder to list, so the file request's own result is
            // passed back with null data.
            var folderID = fileInfo?.parent?.id;
            if (folderID == null)
            {
                callback?.Invoke((result, null));
                return;
            }

            // The project is read again because it may have been closed while the first request
            // was pending.
            var cur = LoadedProject.Instance;
            if (cur != null)
                amazon.lib.Box.RequestFolderInfo(cur, folderID, (p, r, folder) => HandleFolderContentsAnswer(p, r, folder, callback), true);
            else
                callback?.Invoke((new amazon.lib.ResultInfo(amazon.lib.Result.ERR_PROJECT_CLOSED, null, null), null));
        }

        /// <summary>
        /// Ends the chain. A listing with entries is reported as OK with an item id to date
        /// dictionary; otherwise the folder request's result is passed on with null data.
        /// </summary>
        private void HandleFolderContentsAnswer(ralveto.Project proj, amazon.lib.ResultInfo result, amazon.lib.Box.Folder folderContents,
            Action<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)> callback)
        {
            var items = folderContents?.item_collection?.entries;
            if (items != null)
            {
                var fileModifiedDateList = ListUtil.ConvertToDict(items, item => item.id, item => item.ContentModifiedAt);
                callback?.Invoke((new amazon.lib.ResultInfo(amazon.lib.Result.OK, null, null), fileModifiedDateList));
            }
            else
                callback?.Invoke((result, null));
        }

    }
    /// <summary>
    /// Requests the version list of one file and forwards the request result and the collection
    /// unchanged, with no interpretation of either.
    /// </summary>
    public class OldRevisionsLoader : ILoader<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)>
    {
        private string fileId;

        public OldRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }
        void ILoader<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)>.Load(Action<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)> loadHandler)
        {
            var cur = LoadedProject.Instance;

            if (cur != null)
                amazon.lib.Box.RequestFileVersions(cur, fileId,
                    (p, r, v) => RequestFileVersionsCallBack(fileId, p, r, v, loadHandler), true);
            else
                loadHandler?.Invoke((new amazon.lib.ResultInfo(amazon.lib.Result.ERR_PROJECT_CLOSED, null, null), null));
        }

        private void RequestFileVersionsCallBack(string fileId, ralveto.Project proj, amazon.lib.ResultInfo result,
        amazon.lib.Box.VersionCollection versionCollection,
        Action<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)> loadHandler)
        {
            if (loadHandler != null)
                loadHandler((result, versionCollection));
        }

    }

    /// <summary>
    /// Fetches the current file info. The request's ResultInfo is not passed on, so a closed
    /// project, a failed request and an absent file all reach the handler as null.
    /// </summary>
    public class FileInfoLoader : ILoader<amazon.lib.Box.File>
    {
        private string fileId;

        public FileInfoLoader(string fileId)
        {
            this.fileId = fileId;
        }
        void ILoader<amazon.lib.Box.File>.Load(Action<amazon.lib.Box.File> loadHandler)
        {
            var cur = LoadedProject.Instance;
            if (cur != null)
                amazon.lib.Box.RequestFileInfo(cur, fileId, (p, r, d) => RequestFileInfoCallBack(p, r, d, loadHandler), true);
            else
                loadHandler?.Invoke(null);
        }

        private void RequestFileInfoCallBack(ralveto.Project proj, amazon.lib.ResultInfo result, amazon.lib.Box.File fileInfo,
            Action<amazon.lib.Box.File> loadHandler)
        {
            if (loadHandler != null)
                loadHandler(fileInfo);
        }
    }

    /// <summary>
    /// Answers whether a stored version id is still the current version of the file in Box, by
    /// fetching fresh file info.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        string fileid;
        string versionId;

        /// <summary>
        /// Uses only the version's id, so version must not be null.
        /// </summary>
        public CheckerIsVersionLast(string fileid, amazon.lib.Box.FileVersionShort version)
            : this(fileid, version.id)
        {

        }

        public CheckerIsVersionLast(string fileid, string versionId)
        {
            this.fileid = fileid;
            this.versionId = versionId;
        }
        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            ILoader<amazon.lib.Box.File> loader = new BoxHelper.FileInfoLoader(fileid);
            loader.Load(fileInfo => HandleAnswer(fileInfo, callback));
        }

        /// <summary>
        /// The callback gets true only when Box reports a current version id and it equals
        /// versionId. A null answer gives false, so the value passed is never null even though the
        /// callback accepts bool?.
        /// </summary>
        private void HandleAnswer(amazon.lib.Box.File fileInfo, Action<bool?> callback)
        {
            var currentIdInBox = fileInfo?.file_version?.id;
            if (callback != null)
                callback(currentIdInBox != null && currentIdInBox == versionId);
        }
    }
    /// <summary>
    /// Combined answer of AllRevisionsLoader. notlastVersionResult is the result of the
    /// version-list request, not of the file info request.
    /// </summary>
    public struct AllRevisionsData
    {
        public amazon.lib.Box.File fileInfo { get; }
        public amazon.lib.Box.VersionCollection versionCollection { get; }
        public amazon.lib.ResultInfo notlastVersionResult { get; }
        public AllRevisionsData(amazon.lib.Box.File fileInfo,
            amazon.lib.ResultInfo versionsResult,
            amazon.lib.Box.VersionCollection versionCollection)
        {
            this.fileInfo = fileInfo;
            this.versionCollection = versionCollection;
            this.notlastVersionResult = versionsResult;
        }
    }
    /// <summary>
    /// Loads everything needed for a revision list. It fetches the current file info, then the
    /// older versions, and calls the handler once with both.
    /// </summary>
    public class AllRevisionsLoader : ILoader<AllRevisionsData>
    {
        private string fileId;

        public AllRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<AllRevisionsData>.Load(Action<AllRevisionsData> loadHandler)
        {
            ILoader<amazon.lib.Box.File> fileInfoLoader = new FileInfoLoader(fileId);
            fileInfoLoader.Load(fileInfo => HandleLastRevisionAnswer(fileInfo, loadHandler));
        }

        /// <summary>
        /// The version request is made even when fileInfo is null; RevisionsHolder is what checks
        /// for a missing file.
        /// </summary>
        private void HandleLastRevisionAnswer(amazon.lib.Box.File fileInfo, Action<AllRevisionsData> loadHandler)
        {
            ILoader<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)> oldVersionLoader = new BoxHelper.OldRevisionsLoader(fileId);
            oldVersionLoader.Load(versions => HandleOldVersionsAnswer(fileInfo, versions, loadHandler));
        }

        private void HandleOldVersionsAnswer(
            amazon.lib.Box.File fileInfo,
            (amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data) versions,
            Action<AllRevisionsData> loadHandler)
        {
            if (loadHandler != null)
                loadHandler(new AllRevisionsData(fileInfo, versions.res, versions.data));
        }

    }


    /// <summary>
    /// One row of the revision list. The first constructor describes an older version from the
    /// version list with a given number, and the second describes the current version taken from
    /// the file info.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        amazon.lib.Box.ItemShort itemShort;
        amazon.lib.Box.FileVersionShort fileVersion;

        public FileRevision(amazon.lib.Box.ItemShort item,
            amazon.lib.Box.FileVersion fileVersion,
            int versionNumber)
        {
            this.itemShort = item;
            this.fileVersion = fileVersion;
            // The older-version row is dated by the version's CreatedAt, converted to UTC.
            this.data = new RevisionStory.RowView.RowData()
            {
                guid = GetRevisionID(item.id, fileVersion),
                author = fileVersion.modified_by.name,
                cdeLink = GetCde().nn,
                dateTimeUtc = TypeHelper.ConvertUnspecifiedUtc_To_Utc(fileVersion.CreatedAt.Value),
                revisionNumber = versionNumber.ToString(),
                isEvvirelRevizion = false
            };
        }

        public FileRevision(amazon.lib.Box.File fileInfo,
            int? versionNumber)
        {
            this.itemShort = fileInfo;
            this.fileVersion = fileInfo.file_version;
            // The current row is dated by the file's ModifiedAt, and its number shows "-" when
            // versionNumber is null.
            this.data = new RevisionStory.RowView.RowData()
            {
                guid = GetRevisionID(fileInfo),
                author = fileInfo?.modified_by.name,
                cdeLink = GetCde().nn,
                dateTimeUtc = TypeHelper.ConvertUnspecifiedUtc_To_Utc(fileInfo.ModifiedAt.Value),
                revisionNumber = versionNumber != null ? ((int)versionNumber).ToString() : "-",
                isEvvirelRevizion = false
            };
        }

        /// <summary>
        /// The revision item pairs the stored item with this row's version, so opening it loads
        /// exactly that version.
        /// </summary>
        public override NN<IRevisionItem> GetRevisionItem()
        {
            return GeneralHelper.CreateNN<IRevisionItem>(new BoxRevisionItem(
                            new VersionDataForLoadFile(itemShort, fileVersion), sheetRev)).Value;
        }

    }

    /// <summary>
    /// Holds the revision list of one file, filled once by LoadOnce and announced through
    /// OnChanged.
    /// </summary>
    public class RevisionsHolder : IRevisionsHolder
    {
        ILoader<AllRevisionsData> loader;
        private bool loadStarted = false;
        private string fileId;

        public event Action<bool> OnChanged;
        /// <summary>
        /// revisions is created at construction, so the empty-list branch only matters if it is
        /// ever set to null.
        /// </summary>
        public IEnumerable<IRevision> GetRevisions()
        {
            if (revisions == null)
                return new List<IRevision>();
            return revisions;
        }

        private List<IRevision> revisions = new List<IRevision>();

        public RevisionsHolder(string fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// Starts loading at most once; a second call logs an error and does not reload, so the
        /// list is never filled twice.
        /// </summary>
        public void LoadOnce()
        {
            if (!loadStarted)
            {
                this.loadStarted = true;
                var cur = LoadedProject.Instance;
                this.loader = new AllRevisionsLoader(fileId);
                this.loader.Load(AnswerHnadler);
            }
            else
                Debug.LogError("Exception: load should be used only once");
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Adds the current revision first, then one row per older version. With 3 older entries
        /// the current row gets number 4, and the entries get 3, 2 and 1 in list order, because
        /// number++ yields 0, 1 and 2.
        /// </summary>
        private void AnswerHnadler(AllRevisionsData data)
        {
            var fileInfo = data.fileInfo;
            if (fileInfo != null)
            {
                var entities = data.versionCollection?.entries ?? new List<amazon.lib.Box.FileVersion>();
                int? lastVersionRevNumber ;
                // A null number, shown as "-", is used only when the version request failed with
                // ERR_CANT_GET_INFO and returned no collection. Other failures leave the entries
                // empty, so the current row becomes number 1.
                if (data.notlastVersionResult.res == amazon.lib.Result.ERR_CANT_GET_INFO && data.versionCollection == null)
                    lastVersionRevNumber = null;
                else
                    lastVersionRevNumber = entities.Count + 1;
                revisions.Add(new FileRevision(fileInfo, lastVersionRevNumber));
                int number = 0;
                revisions.AddRange(entities.ConvertAll(x => new FileRevision(fileInfo, x, entities.Count - number++)));
            }
            // Raised even when fileInfo is null, so listeners are notified of an empty list as
            // well.
            OnChanged?.Invoke(true);
        }

    }




    /// <summary>
    /// A Box file opened in the viewer. A null versionId means the latest version, and a non-null
    /// one pins a specific Box version; instances are built only through the TryCreate overloads.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        private string fileId;
        private string versionId;

        private CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator, string versionId = null)
            : base(name, cdeLink, loaderCreator)
        {
            this.fileId = cdeLink.fileId;
            this.versionId = versionId;
            // The version id is set before Init, so initialization already sees which version this
            // file refers to.
            SetVersionID(this.versionId);
            Init();
        }

        /// <summary>
        /// Changes offline availability for this single file only; the folder list is passed as
        /// null.
        /// </summary>
        protected override void RequestMaoStateChange(bool mao)
        {
            amazon.lib.Box.SetMAO(LoadedProject.Instance, null, new List<string>() { this.fileId }, mao);
        }
        protected override bool GetMaoState()
        {
            return amazon.lib.Box.IsFileMAO(LoadedProject.Instance, fileId);
        }
        /// <summary>
        /// Builds a CdeFile for the chosen revision and copies its state into this object. It
        /// returns false when the revision item does not yield a Box CdeFile.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            if (revisionItem.TryCreateCdeFile() is BoxHelper.CdeFile otherFile)
            {
                LoadValuesFrom(otherFile);
                return true;
            }
            return false;
        }
        /// <summary>
        /// TryCreate with only name and id sets no version id, so copying from it resets this file
        /// to the latest version.
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            if (TryCreate(name, fileId) is BoxHelper.CdeFile anotherCdeFile)
                LoadValuesFrom(anotherCdeFile);
        }

        /// <summary>
        /// The base state and the Box version id are copied separately, since the base copy does
        /// not know versionId.
        /// </summary>
        private void LoadValuesFrom(BoxHelper.CdeFile otherFile)
        {
            LoadValuesFrom((CdeHelper.FileBase)otherFile);
            this.versionId = otherFile.versionId;
            SetVersionID(this.versionId);
        }

        /// <summary>
        /// Without a pinned version the file always follows the latest version, so the checker used
        /// then reports it as last.
        /// </summary>
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if (versionId != null)
                return new BoxHelper.CheckerIsVersionLast(fileId, versionId);
            return new embedded_viewer.IsLastVersion_TRUE();
        }

        public override IRevisionsHolder CreateNewRevisionsHolder()
        {
            return new BoxHelper.RevisionsHolder(fileId);
        }

        /// <summary>
        /// Derives the displayed number with the same scheme as RevisionsHolder. With 5 older
        /// entries, an id at index 0 gives 5 and one at index 4 gives 1; an id not in the list is
        /// taken as the current version and gives 6. A missing list gives null.
        /// </summary>
        protected override void LoadVersionNumber(Action<long?> handler)
        {
            ILoader<(amazon.lib.ResultInfo res, amazon.lib.Box.VersionCollection data)> loader = new BoxHelper.OldRevisionsLoader(fileId);
            loader.Load(res =>
            {
                var list = res.data;
                if (list?.entries != null)
                {
                    var versionIdToCheck = versionId ?? this.InitOrLoadedVersionId;
                    int index = list.entries.FindIndex(e => e.id == versionIdToCheck);
                    if (index >= 0)
                        handler((long)(list.entries.Count - index));
                    else
                        handler((long)(list.entries.Count + 1));
                }
                else
                    handler(null);
            });
        }

        /// <summary>
        /// Creates a file that always loads the latest version; returns null when name, id or the
        /// CDE link is missing.
        /// </summary>
        public static BoxHelper.CdeFile TryCreate(string name, string fileId)
        {
            if (name != null && fileId != null)
            {
                var cdeLink = BoxHelper.CreateCdeLink(fileId);
                if (cdeLink != null)
                {
                    var loaderCreator = new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value);
                    return new BoxHelper.CdeFile(name, cdeLink.Value, loaderCreator);
                }
            }

            return null;
        }
        /// <summary>
        /// Creates a file pinned to the version in data, loaded through FileLoaderCreator. All
        /// three of name, file id and version id must be present.
        /// </summary>
        public static BoxHelper.CdeFile TryCreate(VersionDataForLoadFile data)
        {
            var name = data.item?.name;
            var fileId = data.item?.id;
            var versionId = data.fileVersion?.id;

            if (name != null && fileId != null && versionId != null)
            {
                var cdeLink = CdeHelper.CreateCdeLink(BoxHelper.GetCde(), fileId);
                if (cdeLink != null)
                {
                    var loaderCreator = new BoxHelper.FileLoaderCreator(data);
                    return new BoxHelper.CdeFile(name, cdeLink.Value, loaderCreator, versionId);
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a file from a marker's attached link, pinned to the link's version id and loaded
        /// through the marker loader creator.
        /// </summary>
        public static ICdeFile TryCreate(string name, CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null)
            {
                var cdeLink = BoxHelper.CreateCdeLink(vimCdeLink.FileId);
                if (cdeLink != null)
                {
                    var loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                    return new BoxHelper.CdeFile(name, cdeLink.Value, loaderCreator, vimCdeLink.VersionId);
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the file info behind a waiting window, because the parent folder must be known
        /// before the gallery can open at it.
        /// </summary>
        public override void InnerShowInCdeGallery()
        {
            ILoader<amazon.lib.Box.File> loader = new BoxHelper.FileInfoLoader(fileId);
            LSingleton<SimpleWaitingWindowLogic>.Instance.Load(loader, HandleFileFolderLoaded, null);
        }

        private void HandleFileFolderLoaded(amazon.lib.Box.File file)
        {
            // Falls back to the folder cached for this file when the request gave no parent; if
            // neither exists the gallery is not opened.
            var folder = file?.parent;
            if (folder == null)
                folder = amazon.lib.Box.GetCachedFolderByFileId(LoadedProject.Instance, fileId);

            if (folder != null)
                ShowInCdeGalleryWithFolder(folder);
        }

        /// <summary>
        /// The gallery opens at the folder, with this file's id passed along.
        /// </summary>
        private void ShowInCdeGalleryWithFolder(amazon.lib.Box.ItemShort folder)
        {
            var data = BoxOpenData.GetForFolder(folder, new BoxItemId(this.fileId), null, null);
            LSingleton<Gallery>.Instance.ShowMainGallery(data);
        }
    }


    /// <summary>
    /// Box provider behind ICde; it maps the generic calls onto amazon.lib.Box and onto the helpers
    /// and loaders above.
    /// </summary>
    private class Cde : ICde
    {
        RevisionStory.IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId)
        {
            return new RevisionsHolder(fileId);
        }

        void ICde.Login(Action<bool> onLoginDone, bool forceReLogin)
        {
            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onLoginDone, forceReLogin);
        }

        string ICde.ProviderReadable()
        {
            return "Box";
        }

        string ICde.Provider()
        {
            return "box";
        }

        /// <summary>
        /// Returns true at once, before the download finishes. The callback gets the result, local
        /// path, version id and file extension data, with the version number always null.
        /// </summary>
        bool ICde.RequestFileDownload(ralveto.Project proj, string fileId, Action<amazon.lib.ResultInfo, string, string, long?, ralveto.Project.CDEsCache.FileExt> callback)
        {
            amazon.lib.Box.RequestFileDownload(proj, fileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
            {
                callback?.Invoke(resInfo, resPath, version?.id, null, fileExt);
            });
            return true;
        }

        void ICde.RequestLinkDownload(ralveto.Project proj, CDELink vimCdeLink, Action<amazon.lib.ResultInfo, string, string, long?, ralveto.Project.CDEsCache.FileExt> callback)
        {
            amazon.lib.Box.RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
            {
                callback?.Invoke(resInfo, resPath, version?.id, null, fileExt);
            });
        }

        ICdeFile ICde.TryCreateFile(CDELink vimCdeLink)
        {
            return BoxHelper.CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        }

        ICdeFile ICde.TryCreateFile(string name, string fileId)
        {
            return BoxHelper.CdeFile.TryCreate(name, fileId);
        }

        Texture2D ICde.GetTexture16()
        {
            return Singleton<SerializedDataHolder>.Instance.boxIcon16;
        }

        Sprite ICde.GetSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.boxSprite24;
        }

        Texture2D ICde.GetSheetTexture60()
        {
            return Singleton<SerializedDataHolder>.Instance.sheetBoxIcon60;
        }

        /// <summary>
        /// Adds nothing while the integration is off, because GetShortcuts is empty then.
        /// </summary>
        void ICde.GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target)
        {
            var boxShortcuts = BoxHelper.GetShortcuts();
            foreach (var shortcut in boxShortcuts)
                target.Add(BoxOpenData.GetForShortcut(shortcut, null, null, null));
        }

        void ICde.GetGalleryHomeFolderShortcuts(ICollection<cde.homefolder.IHomeFolderItemModel> target)
        {
            var boxShortcuts = BoxHelper.GetShortcuts();
            foreach (var shortcut in boxShortcuts)
                target.Add(new cde.homefolder.HomeFolderBoxItemModel(shortcut));
        }

        /// <summary>
        /// Adapts the tuple answer of LoaderDatesInTheSameFolder to a two-argument callback; the
        /// string is a file id whose containing folder is listed.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside,
            Action<amazon.lib.ResultInfo, Dictionary<string, DateTime?>> callback)
        {
            ILoader<(amazon.lib.ResultInfo res, Dictionary<string, DateTime?> data)> loader = new LoaderDatesInTheSameFolder(getFolderByFileIdInside);
            loader.Load(res =>
                                {
                                    callback?.Invoke(res.res, res.data);
                                });
        }
    }
    /// <summary>
    /// Pairs an item with one of its versions, which is all FileLoader needs to download that
    /// version.
    /// </summary>
    public struct VersionDataForLoadFile
    {
        public amazon.lib.Box.ItemShort item { get; }
        public amazon.lib.Box.FileVersionShort fileVersion { get; }

        public VersionDataForLoadFile(amazon.lib.Box.ItemShort item, amazon.lib.Box.FileVersionShort fileVersion)
        {
            this.item = item;
            this.fileVersion = fileVersion;
        }

        /// <summary>
        /// Valid only when both objects exist and both ids are non-empty.
        /// </summary>
        public bool CheckIfValid()
        {
            return item != null && !string.IsNullOrEmpty(item.id) && fileVersion != null && !string.IsNullOrEmpty(fileVersion.id);
        }
    }
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        private VersionDataForLoadFile data;

        public FileLoaderCreator(VersionDataForLoadFile data)
        {
            this.data = data;
        }

        /// <summary>
        /// Each call returns a new loader over the same stored data.
        /// </summary>
        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }
    /// <summary>
    /// Downloads one specific version of a file and reports the path, the sync date and the version
    /// id; the version number is always reported as null.
    /// </summary>
    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private VersionDataForLoadFile data;

        public FileLoader(VersionDataForLoadFile data)
        {
            this.data = data;
        }

        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((res, ver, verNum) => loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(Helper.Convert2CdeResult(res), ver, verNum)));
        }

        private void Load(Action<AmazonFileResult, string, long?> loadHandler)
        {
            var cur = LoadedProject.Instance;
            // data.item must not be null here, since its id is read before the request is made.
            if (cur != null)
                amazon.lib.Box.RequestFileDownloadInt(cur, data.item.id, data.fileVersion,
                    (resPrj, resInfo, resPath, fileExt) =>
                    {
                        var date = CdeHelper.GetSyncDate(fileExt);
                        long? versionNumber = null;
                        loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, date), data.fileVersion?.id, versionNumber);
                    });
            else
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
        }
    }

    /// <summary>
    /// Downloads a thumbnail for one item, requesting PNG. The request result is not passed on; a
    /// missing project or item gives null at once.
    /// </summary>
    private class ThumbnailDownloaded : ILoader<string>
    {
        private amazon.lib.Box.ItemShort shortItem;
        public ThumbnailDownloaded(amazon.lib.Box.ItemShort shortItem)
        {
            this.shortItem = shortItem;
        }

        void ILoader<string>.Load(Action<string> loadHandler)
        {
            if (LoadedProject.Instance != null && shortItem != null)
                amazon.lib.Box.RequestThumbnailDownload(LoadedProject.Instance, shortItem,
                                    (proj, resultInfo, path) =>
                                    {
                                        loadHandler?.Invoke(path);
                                    }, pngTrue_jpgFalse: true);
            else
                loadHandler?.Invoke(null);
        }
    }

    /// <summary>
    /// Normalizes the extension before the set lookup: ".JPG" becomes "jpg" and is accepted. A lone
    /// "." is not stripped, because of the length check, so it is rejected.
    /// </summary>
    public static bool CheckIsThumbnailDownloadable(string fileExtension)
    {
        if (string.IsNullOrEmpty(fileExtension))
            return false;
        fileExtension = fileExtension.ToLower();
        if (fileExtension.Length > 2 && fileExtension.StartsWith("."))
            fileExtension = fileExtension.Substring(1);
        return thumbnailExtensions.Contains(fileExtension);
    }

    public static ILoader<string> GetThumbnailLoader(amazon.lib.Box.ItemShort shortItem)
    {
        return new BoxHelper.ThumbnailDownloaded(shortItem);
    }

    /// <summary>
    /// Returns the ids of matching files. The result is used only if the request succeeded and the
    /// open project is still the one that started it after the await; otherwise the result is
    /// empty.
    /// </summary>
    public static async Task<IEnumerable<string>> GetFilesByContentTextAsync( string text)
    {
        ralveto.Project currentProject = LoadedProject.Instance;
        var result = await amazon.lib.Box.RequestSearchPdfContentAsync( currentProject, text);
        if (result.Item2.IsOk && result.Item1 == currentProject)
        {
            return result.Item3.entries.Select(item => item.id);
        }

        return Array.Empty<string>();
    }
}

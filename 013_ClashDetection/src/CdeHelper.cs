/*
 * Maps each known provider name to its ICde object, sorts file names by extension into sheet or
 * image display, and builds links, IDs and viewer callers from project and marker links. FileBase
 * keeps evented state for one file (path, offline flag, sync date, version id, version number). It
 * swaps a token object whenever another version is selected, so late load callbacks for the
 * earlier version are dropped. GetFileLoader wraps an EmbeddedDocumentFileLoader so its events
 * reach the UI only while that loader is still current, and adds a login-and-retry loop. The two
 * loader classes request a download from the provider and turn either the callback or a failure to
 * start into a CdeWithVersionPathResult.
 */
using loader;
using embedded_viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class CdeHelper
{
    /// <summary>
    /// Lazy cache behind CDEProviders; it stays null until the first read of that property.
    /// </summary>
    private static List<string> _CDEProviders;

    public static IEnumerable<string> CDEProviders
    {
        get
        {
            // The first read copies the provider names and checks them, and later reads return the
            // same list. A count mismatch with CDEs is only logged; the list is still returned.
            if (_CDEProviders == null)
            {
                _CDEProviders = new List<string>(ralveto.Project.CDELink.Providers);
                CheckProvidersForStartWith(_CDEProviders);
                if (_CDEProviders.Count != CDEs.Count)
                {
                    UnityEngine.Debug.LogError("cde providers and objects count dont match");
                }
            }
            return _CDEProviders;
        }
    }

    /// <summary>
    /// Each unordered pair is checked once, because l2 starts at l1 + 1. For example, names "for"
    /// and "forge" would log the error, since "forge".StartsWith("for") is true. Nothing is
    /// removed; the check only logs.
    /// </summary>
    private static void CheckProvidersForStartWith(List<string> providers)
    {
        for (int l1 = 0; l1 < providers.Count; l1++)
        {
            for (int l2 = l1 + 1; l2 < providers.Count; l2++)
            {
                var p1 = providers[l1];
                var p2 = providers[l2];
                if (p1.StartsWith(p2) || p2.StartsWith(p1))
                {
                    UnityEngine.Debug.LogError("provider is start of other provider, filters presets won't work");
                }
            }
        }
    }

    /// <summary>
    /// A name matches when it ends with any listed extension, compared through
    /// aux.TypeHelper.EndsWithCaseInsensitive.
    /// </summary>
    public static bool IsEmbeddedImg(string filename) => imgCdeExtensions.Any(ext => aux.TypeHelper.EndsWithCaseInsensitive(filename, ext));
    public static bool IsEmbeddedSheet(string filename) => sheetCdeExtensions.Any(ext => aux.TypeHelper.EndsWithCaseInsensitive(filename, ext));
    /// <summary>
    /// The sheet check runs before the image check, so "plan.pdf" gives SHEET and "photo.png" gives
    /// IMG. Any other ending, such as ".docx", gives null.
    /// </summary>
    public static EmbeddedShowType? IsEmbeddedType(string filename)
    {
        if (IsEmbeddedSheet(filename))
        {
            return EmbeddedShowType.SHEET;
        }
        if (IsEmbeddedImg(filename))
        {
            return EmbeddedShowType.IMG;
        }
        return null;
    }

    /// <summary>
    /// Returns null when the provider is unknown, since GetCdeType logs and returns null, or when
    /// FileId is null or empty.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(ralveto.Project.CDELink vibCdeLink)
    {
        var cde = GetCdeType(vibCdeLink);
        if (cde != null)
        {
            return CreateCdeLink(cde.CreateNN().Value, vibCdeLink.FileId);
        }
        return null;
    }
    public static CdeFileLink? CreateCdeLink(NN<ICde> cdeType, string fileId)
    {
        if (!string.IsNullOrEmpty(fileId))
        {
            return new CdeFileLink(cdeType, fileId);
        }
        return null;
    }

    /// <summary>
    /// Puts rev.number and rev.branch_type text together with no separator, after a fixed bracketed
    /// prefix.
    /// </summary>
    public static string GetRevisionID(ralveto.db.ProjectRev rev) => $"[Evvirel]{rev.number.ToString() + rev.branch_type.ToString()}";
    /// <summary>
    /// A null versionId yields null. Otherwise the call goes to the overload that takes a plain
    /// long.
    /// </summary>
    public static string GetRevisionID(CdeFileLink cdeLink, long? versionId)
    {
        if (versionId is long versid)
        {
            return GetRevisionID(cdeLink, versid);
        }
        return null;
    }

    /// <summary>
    /// Produces "[provider] fileId version". A null version gives null, so FileBase's HistoryID
    /// stays null until some version id is known.
    /// </summary>
    public static string GetHistoryID_UI(CdeFileLink cdelink, string version)
    {
        if (version != null)
        {
            return $"[{cdelink.cdeObj.nn.Provider()}] {cdelink.fileId} {version}";
        }
        return null;
    }

    /// <summary>
    /// A null link is never equal. Provider and FileId use ordinal string equality, so letter case
    /// matters.
    /// </summary>
    public static bool IsEquals(ralveto.Project.CDELink cdeLink, string provider, string fileId) => cdeLink != null && cdeLink.Provider == provider && cdeLink.FileId == fileId;

    /// <summary>
    /// Holds one entry per provider, in box, procore, forge order. CDEProviders compares only the
    /// count against this list, not the names.
    /// </summary>
    public static List<NN<ICde>> CDEs { get; } = new List<NN<ICde>>() { BoxHelper.GetCde(), ProcoreHelper.GetCde(), ForgeHelper.GetCde() };

    public static ICde GetCdeType(ralveto.Project.CDELink link)
    {
        if (link != null)
        {
            return GetCdeType(link.Provider);
        }
        return null;
    }
    /// <summary>
    /// Only the exact, case-sensitive names "procore", "box" and "forge" resolve. Anything else,
    /// null included, logs an error and returns null.
    /// </summary>
    public static ICde GetCdeType(string Provider)
    {
        if (Provider == "procore")
        {
            return ProcoreHelper.GetCde().nn;
        }
        if (Provider == "box")
        {
            return BoxHelper.GetCde().nn;
        }
        if (Provider == "forge")
        {
            return ForgeHelper.GetCde().nn;
        }
        UnityEngine.Debug.LogError("Achtung : Unknown cde provider " + (Provider ?? "null"));
        return null;
    }

    /// <summary>
    /// A null file gives null, so callers can pass an optional file straight through.
    /// </summary>
    public static ISheetCdeRevision TryCreateSheetCdeRevision(ICdeFile cdeFile)
    {
        if (cdeFile != null)
        {
            return new SheetCdeRevizion(cdeFile);
        }
        return null;
    }

    /// <summary>
    /// Uses the revision carried in data when present, and falls back to the sheet's own revision
    /// when data.projRev is null.
    /// </summary>
    public static NN<Sheet2dViewerCaller> GetSheetViewerCaller(NN<ralveto.Project.Sheet> sheet, RevisionItemStruct data)
    {
        NN<ralveto.db.ProjectRev> projRev;
        var projRevP = data.projRev.CreateNN();
        if (projRevP != null)
        {
            projRev = projRevP.Value;
        }
        else
        {
            projRev = sheet.GetRevisionNN();
        }
        var cdeRev = CdeHelper.TryCreateSheetCdeRevision(data.cdeFile);
        var item = new SheetRevision(sheet, projRev, cdeRev).CreateNN().Value;
        return new Sheet2dViewerCaller(item).CreateNN().Value;
    }

    /// <summary>
    /// Returns null when no embedded type is given or the file is null. cdeFile is only read when a
    /// type is set.
    /// </summary>
    public static FileViewerCaller TryGetCdeViewerCaller(EmbeddedShowType? embeddedCdeType, ICdeFile cdeFile)
    {
        if (embeddedCdeType != null)
        {
            var file = cdeFile.CreateNN();
            if (file != null)
            {
                return new FileViewerCaller(file.Value, embeddedCdeType.Value);
            }
        }
        return null;
    }

    /// <summary>
    /// Null when either the version or its id is null; otherwise the numeric id as text.
    /// </summary>
    public static string GetStringId(this amazon.lib.Procore.FileVersion version)
    {
        if (version != null)
        {
            if (version.id != null)
            {
                return version.id.Value.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// loaderGetter must return whichever loader the caller currently treats as active. Every event
    /// handler re-checks it, so a loader that has been replaced by a newer one can no longer change
    /// the loading UI or call resultHandler. Offline, no-access and server-error handlers get the
    /// retry action, and a route to resultHandler for any partial result.
    /// </summary>
    public static ILoaderProcess GetFileLoader(Action<FileLoadResult> resultHandler,
        ILoader<ICdeFileResult> loadable, ICde cdeType,
        ILoadingUI loadingHandler, Func<ILoaderProcess> loaderGetter)
    {
        // Compares by reference against loaderGetter(). A null act while still current only logs a
        // warning.
        Action<ILoaderProcess, Action> ExecuteIfCurrentLoader = (callerLoader, act) =>
        {
            if (loaderGetter() == callerLoader)
            {
                if (act != null)
                {
                    act();
                }
                else
                {
                    UnityEngine.Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
                }
            }
        };

        var loader = new EmbeddedDocumentFileLoader<ICdeFileResult>(loadable);
        loader.OnLoading += () => ExecuteIfCurrentLoader(loader, () => loadingHandler.ShowLoadingState());
        loader.OnSuccess += (loadRes) => ExecuteIfCurrentLoader(loader, () => resultHandler(loadRes));
        loader.OnOffline += (loadResP, retry) => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleOffline(retry, loadResP, (loadRes) => resultHandler(loadRes)));
        loader.OnBodyNull += () => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleBodyNull());
        loader.OnNoAccess += (loadResP, retry) => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleNoAccess(retry, loadResP, (loadRes) => resultHandler(loadRes)));

        // The interactive login flow is wired only when cdeType is not null. Otherwise a missing
        // login is reported as an unexpected error.
        var cdeTypeP = cdeType.CreateNN();
        if (cdeTypeP != null)
        {
            loader.OnNoLogin += (loadResP, retry) => ExecuteIfCurrentLoader(loader, () =>
            {
                // Both start as null because each refers to the other: onLoginDone may call
                // showLoginView, and showLoginView hands login to the UI.
                Action login = null;
                Action showLoginView = null;
                // A successful login reruns the original retry. A failed one shows the login view
                // again, so the user can keep trying. Both go through the current-loader check,
                // since login finishes later.
                Action<bool> onLoginDone = (loggedIn) =>
                {
                    if (loggedIn)
                    {
                        ExecuteIfCurrentLoader(loader, retry);
                    }
                    else
                    {
                        ExecuteIfCurrentLoader(loader, showLoginView);
                    }
                };

                login = () =>
                {
                    // Shows the loading state while the provider login runs.
                    loadingHandler.ShowLoadingState();
                    cdeTypeP.Value.nn.Login(onLoginDone, false);
                };
                showLoginView = () => loadingHandler.HandleNoLogin(cdeTypeP.Value, login, loadResP, (loadRes) => resultHandler(loadRes));
                showLoginView();
            });
        }
        else
        {
            loader.OnNoLogin += (loadResP, retry) => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleUnexpectedError("Not logged in"));
        }
        loader.OnServerError += (loadResP, retry) => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleServerError(retry, loadResP, (loadRes) => resultHandler(loadRes)));
        loader.OnUnknownError += (reason) => ExecuteIfCurrentLoader(loader, () => loadingHandler.HandleUnexpectedError(reason));
        return loader;
    }

    /// <summary>
    /// Returns null when there is no cached result, so callers can test whether a cache load is
    /// possible. The action tolerates a null successHandler.
    /// </summary>
    public static Action LoadFromCacheAction(FileLoadResult? loadRes, Action<FileLoadResult> successHandler)
    {
        if (loadRes != null)
        {
            return () =>
            {
                successHandler?.Invoke(loadRes.Value);
            };
        }
        return null;
    }

    public static string GetNotLoggedInText(NN<ICde> cde)
    {
        return string.Format(aux.UserText.YouAreNotLoggedIn, cde.nn.ProviderReadable());
    }

    /// <summary>
    /// Null fileExt gives null, meaning no sync date.
    /// </summary>
    public static DateTime? GetSyncDate(ralveto.Project.CDEsCache.FileExt fileExt)
    {
        return fileExt?.updated_at;
    }

    /// <summary>
    /// Pairs a path result with the version string and number that the download reported. Its
    /// version members are explicit interface implementations, so they are reachable only through
    /// ICdeFileWithVersionResult. The result calls are forwarded unchanged.
    /// </summary>
    public struct CdeWithVersionPathResult : ICdeFileWithVersionResult
    {
        IHasDataOrCdeResult<FileLoadResult?> result;
        string version;
        long? versionNumber;
        string ICdeFileWithVersionResult.version => version;
        long? ICdeFileWithVersionResult.versionNumber => versionNumber;

        public CdeWithVersionPathResult(CdePathResult result, string version, long? versionNumber)
        {
            this.result = result;
            this.version = version;
            this.versionNumber = versionNumber;
        }

        CdeResult IHasDataOrCdeResult<FileLoadResult?>.GetResult(out FileLoadResult? info) => result.GetResult(out info);

        string IHasDataOrCdeResult<FileLoadResult?>.GetExtraErrorText() => result.GetExtraErrorText();
    }

    /// <summary>
    /// Base for revision rows that are not Evvirel sheet revisions: the flag is false and the
    /// Evvirel accessor returns null. sheetRev is set only through the explicit interface call.
    /// </summary>
    public abstract class FileRevision : RevisionStory.IRevision
    {
        protected RevisionStory.RowView.RowData data;
        protected SheetAndRev sheetRev;
        public abstract NN<IRevisionItem> GetRevisionItem();
        public bool IsEvvirelSheetRevizion => false;
        public RevisionStory.RowView.RowData GetData() => data;
        public RevisionStory.IEvvirelSheetRevizion GetEvvirelSheetRevizion() => null;
        void RevisionStory.IRevision.SetSheetAndProjRevision(SheetAndRev sheetRev) => this.sheetRev = sheetRev;
    }

    /// <summary>
    /// Lower-case endings with the leading dot; IsEmbeddedImg and IsEmbeddedSheet compare file
    /// names against them.
    /// </summary>
    private static List<string> imgCdeExtensions = new List<string>() { ".jpg", ".jpeg", ".png" };
    private static List<string> sheetCdeExtensions = new List<string>() { ".pdf", ".dwfx" };

    /// <summary>
    /// Shared state and loading for one provider file. Subclasses supply version selection, MAO
    /// state and revision holders. Each load captures versionToken first, and every callback checks
    /// it before writing, so results for a version that is no longer selected are dropped.
    /// </summary>
    public abstract class FileBase : ICdeFile
    {
        protected readonly string name;
        private readonly CdeFileLink cdeLink;
        private readonly NN<ICde> CdeType;
        protected ICdeFileLoaderCreator loaderCreator;
        private readonly EventedProperty<bool> isOffline;
        private readonly EventedProperty<DateTime?> syncDate;
        private readonly EventedProperty<string> filePath;
        private readonly EventedProperty<string> historyID_UI;
        private readonly EventedProperty<string> versionIdProp;
        private readonly EventedProperty<string> lastOnlineOrCachedLoaded_versionId;
        /// <summary>
        /// Identity token for the selected version. It is compared by reference and replaced in
        /// HandleVersionChanged.
        /// </summary>
        private object versionToken = new object();
        public IGetEventedProperty<bool> isMAO => _isMAO;
        private readonly EventedProperty<bool> _isMAO;

        private readonly EventedProperty<long?> _versionNumber;
        IEventedProperty<long?> ICdeFile.versionNumber => _versionNumber;

        protected FileBase(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator)
        {
            this.name = name;
            this.loaderCreator = loaderCreator;
            this.cdeLink = cdeLink;
            lastOnlineOrCachedLoaded_versionId = new EventedProperty<string>(null);
            versionIdProp = new EventedProperty<string>();
            filePath = new EventedProperty<string>();
            isOffline = new EventedProperty<bool>(false);
            syncDate = new EventedProperty<DateTime?>(null);
            historyID_UI = new EventedProperty<string>();
            _versionNumber = new EventedProperty<long?>(null);

            // Either id changing rebuilds the history text. The explicitly set id takes precedence
            // (see InitOrLoadedVersionId).
            lastOnlineOrCachedLoaded_versionId.OnChanged += (s) => RefreshHistoryId_UI();
            versionIdProp.OnChanged += (s) => RefreshHistoryId_UI();

            _isMAO = new EventedProperty<bool>();
            // With both ids still null, this sets the history text to null.
            RefreshHistoryId_UI();
        }
        /// <summary>
        /// The constructor does not call this, so _isMAO stays false until a subclass calls Init
        /// once GetMaoState can answer.
        /// </summary>
        protected void Init()
        {
            _isMAO.Value = GetMaoState();
        }
        protected abstract bool GetMaoState();
        protected abstract void RequestMaoStateChange(bool v);
        /// <summary>
        /// Reads the state back after requesting the change instead of assuming the toggle worked.
        /// The statistic is recorded only when MAO ends up on.
        /// </summary>
        public void HandleMaoToggle()
        {
            RequestMaoStateChange(!_isMAO.Value);
            _isMAO.Value = GetMaoState();
            if (_isMAO.Value)
            {
                Statistics.AddStat(vim.StatActionType.mao_used);
            }
        }

        string ICdeFile.Name => name;

        CdeFileLink ICdeFile.GetCdeLink() => cdeLink;

        IEventedProperty<string> ICdeFile.FilePath => filePath;
        IEventedProperty<string> ICdeFile.HistoryID => historyID_UI;
        IGetEventedProperty<bool> ICdeFile.IsOfflineProp() => isOffline;
        IGetEventedProperty<DateTime?> ICdeFile.OfflineSyncDateProp() => syncDate;

        ILoader<ICdeFileWithVersionResult> ICdeFile.GetNewLoader() => loaderCreator.Create();

        void ICdeFile.LoadVectorSheetIn(SheetLoadInPresenterData2 data)
        {
            // Captured before loading, so the handlers below can tell whether the version changed
            // while the load was running.
            var localToken = versionToken;
            var handler = data.handler;
            var filePathVal = filePath.Value.CreateNN();
            // Reuses the already loaded path when one exists and the caller allows it. Otherwise
            // it starts a fresh provider load with a new loader.
            if (filePathVal != null && data.tryUseLoadedFilePath)
            {
                var parsePathInput = new SheetLoadInputG<NN<string>>(filePathVal.Value, data.useMulipagedViewer, data.page, data.tryLoadFirstPage, handler);
                data.presenter.LoadVector(parsePathInput);
            }
            else
            {
                var loader = loaderCreator.Create();
                // Handlers are added to the caller's handler. The path and version callbacks carry
                // the token captured above.
                handler.AddSuccessHandler((SheetFileLoadResult sheetFileRes) => HandlePathReady(localToken, sheetFileRes.file));
                var cdesheetHandler = new CdeSheetSuccessHandler(handler);
                cdesheetHandler.AddVersionSuccessHandler((vdata, vnum) => HandleLastOnlineOrCachedVersionLoaded(localToken, vdata, vnum, data.tryLoadCdeVersionNumberOnFileLoad));
                data.presenter.LoadCdeVector(loader, data.useMulipagedViewer, data.page, data.tryLoadFirstPage, cdesheetHandler, cdeLink.cdeObj);
            }
        }
        void ICdeFile.LoadImageIn(BaseImagePresenter presenter)
        {
            // Images always load through a new loader; a stored path is not reused here.
            var imgHandler = new ImageSuccessHandler();
            var localToken = versionToken;
            ((IFileSuccessHandler)imgHandler).AddSuccessHandler((fileRes) => HandlePathReady(localToken, fileRes));
            var cdeHandler = new CdeImageSuccessHandler(imgHandler);
            cdeHandler.AddVersionSuccessHandler((vdata, vnum) => HandleLastOnlineOrCachedVersionLoaded(localToken, vdata, vnum, false));
            var loader = loaderCreator.Create();
            presenter.LoadCde(loader, cdeHandler, cdeLink.cdeObj);
        }
        /// <summary>
        /// Ignores results whose token no longer matches, so an old download cannot overwrite the
        /// path of a newly selected version.
        /// </summary>
        private void HandlePathReady(object localToken, FileLoadResult fileRes)
        {
            if (localToken == versionToken)
            {
                filePath.Value = fileRes.path.nn;
                isOffline.Value = fileRes.isOffline;
                syncDate.Value = fileRes.syncDate;
            }
        }

        /// <summary>
        /// Only a successful selection renews the token and clears the path. A refused one leaves
        /// the current state and any running load untouched.
        /// </summary>
        bool ICdeFile.SelectVersion(IRevisionItem revisionItem)
        {
            var result = InnerSelectVersion(revisionItem);
            if (result)
            {
                HandleVersionChanged();
            }
            return result;
        }

        void ICdeFile.SelectLastVersion()
        {
            InnerSelectLastVersion();
            HandleVersionChanged();
        }

        /// <summary>
        /// The new token makes every running callback stale. Clearing filePath makes the next
        /// LoadVectorSheetIn download again instead of reusing the old file.
        /// </summary>
        private void HandleVersionChanged()
        {
            versionToken = new object();
            filePath.Value = null;
        }

        protected void SetVersionID(string versionId)
        {
            versionIdProp.Value = versionId;
        }
        /// <summary>
        /// Stores the version the loader reported. When no number came back and the caller asked
        /// for it, a separate LoadVersionNumber request runs, guarded by the token read at that
        /// moment.
        /// </summary>
        private void HandleLastOnlineOrCachedVersionLoaded(object localToken, string version, long? versionNumber, bool tryLoadCdeVersionNumberOnFileLoad)
        {
            if (localToken == versionToken)
            {
                lastOnlineOrCachedLoaded_versionId.Value = version;
                _versionNumber.Value = versionNumber;
                if (_versionNumber.Value == null && tryLoadCdeVersionNumberOnFileLoad)
                {
                    var localToken2 = versionToken;
                    LoadVersionNumber((number) => HandleVersionNumberLoaded(localToken2, number));
                }
            }
        }
        private void HandleVersionNumberLoaded(object localToken2, long? number)
        {
            if (localToken2 == versionToken)
            {
                _versionNumber.Value = number;
            }
        }
        /// <summary>
        /// The default reports null at once, so without an override the number stays null.
        /// </summary>
        protected virtual void LoadVersionNumber(Action<long?> handler)
        {
            handler?.Invoke(null);
        }
        /// <summary>
        /// Copies only the loader creator and version number. Path, offline state, sync date and
        /// version ids keep their own values.
        /// </summary>
        protected void LoadValuesFrom(CdeHelper.FileBase otherFile)
        {
            loaderCreator = otherFile.loaderCreator;
            this._versionNumber.Value = otherFile._versionNumber.Value;
        }

        private void RefreshHistoryId_UI()
        {
            historyID_UI.Value = CdeHelper.GetHistoryID_UI(cdeLink, InitOrLoadedVersionId);
        }

        protected abstract bool InnerSelectVersion(IRevisionItem revisionItem);
        protected abstract void InnerSelectLastVersion();
        /// <summary>
        /// An id set through SetVersionID wins. Otherwise the id from the last online or cached
        /// load is used, or null if neither exists.
        /// </summary>
        public string InitOrLoadedVersionId => versionIdProp.Value ?? lastOnlineOrCachedLoaded_versionId.Value;
        public abstract ICheckerIsVersionLast CreateVersionIsLastChecker();
        public abstract RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();
        /// <summary>
        /// The statistic is recorded after InnerShowInCdeGallery returns.
        /// </summary>
        public void ShowInCdeGallery()
        {
            InnerShowInCdeGallery();
            Statistics.AddStat(vim.StatActionType.cde_external_gallery);
        }
        public abstract void InnerShowInCdeGallery();
    }

    /// <summary>
    /// Each Create call returns a new loader for the same link.
    /// </summary>
    public class LastVersionFileLoaderCreator : ICdeFileLoaderCreator
    {
        CdeFileLink data;
        public LastVersionFileLoaderCreator(CdeFileLink data)
        {
            this.data = data;
        }
        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new CdeHelper.LastVersionFileLoader(data);
        }
    }

    public class LastVersionFileLoader : ILoader<ICdeFileWithVersionResult>
    {
        CdeFileLink link;
        public LastVersionFileLoader(CdeFileLink link)
        {
            this.link = link;
        }

        /// <summary>
        /// Without a loaded project, or when RequestFileDownload returns false, an unexpected-error
        /// result with null version and number is reported at once. Otherwise the result arrives
        /// through the callback.
        /// </summary>
        private void Load(Action<AmazonFileResult, string, long?> loadHandler)
        {
            var success = false;
            var projectP = LoadedProject.Instance;
            if (projectP != null)
            {
                success = link.cdeObj.nn.RequestFileDownload(projectP, link.fileId, (resInfo, resPath, version, versionNumber, fileExt) =>
                {
                    var syncDate = CdeHelper.GetSyncDate(fileExt);
                    loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, syncDate), version, versionNumber);
                });
            }
            if (!success)
            {
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }

        /// <summary>
        /// Adapts the three-value callback into a CdeWithVersionPathResult, converting the
        /// AmazonFileResult with Convert2CdeResult.
        /// </summary>
        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((AmazonFileResult res, string str, long? num) => loadHandler?.Invoke(new CdeWithVersionPathResult(res.Convert2CdeResult(), str, num)));
        }
    }

    public class FileViewerCaller : IViewerCaller
    {
        public FileViewerCaller(NN<ICdeFile> file, EmbeddedShowType type)
        {
            this.file = file;
            this.type = type;
            // auxData keeps its default; nothing in this class sets it later.
            this.auxData = default;
        }

        /// <summary>
        /// IMG and IMG_360 differ only in the flag passed to OpenImg. SHEET opens at Page(0, 0).
        /// Any other type value opens nothing.
        /// </summary>
        void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
        {
            switch (type)
            {
                case EmbeddedShowType.IMG:
                    viewer.OpenImg(file, false, auxData);
                    break;
                case EmbeddedShowType.IMG_360:
                    viewer.OpenImg(file, true, auxData);
                    break;
                case EmbeddedShowType.SHEET:
                    viewer.OpenSheet(file, new Page(0, 0), auxData);
                    break;
            }
        }

        private embedded_viewer.Viewer.AuxData auxData;
        private NN<ICdeFile> file;
        private EmbeddedShowType type;
    }

    /// <summary>
    /// Creates a new MarkerAttachFileLoader for the stored marker link on each Create call.
    /// </summary>
    internal class MarkerAttachFileLoaderCreator : ICdeFileLoaderCreator
    {
        readonly vim.Marker.CDELink vimCdeLink;
        public MarkerAttachFileLoaderCreator(vim.Marker.CDELink vimCdeLink)
        {
            this.vimCdeLink = vimCdeLink;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new CdeHelper.MarkerAttachFileLoader(vimCdeLink);
        }
    }

    public class MarkerAttachFileLoader : ILoader<ICdeFileWithVersionResult>
    {
        vim.Marker.CDELink vimCdeLink;
        public MarkerAttachFileLoader(vim.Marker.CDELink vimCdeLink)
        {
            this.vimCdeLink = vimCdeLink;
        }

        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((AmazonFileResult res, string version, long? versionNum) => loadHandler?.Invoke(new CdeWithVersionPathResult(res.Convert2CdeResult(), version, versionNum)));
        }

        /// <summary>
        /// Unlike LastVersionFileLoader, success is set before RequestLinkDownload, and that call's
        /// return value is not used. The error result is reported only when there is no loaded
        /// project or the provider name is unknown.
        /// </summary>
        private void Load(Action<AmazonFileResult, string, long?> loadHandler)
        {
            bool success = false;
            var projectP = LoadedProject.Instance;
            if (projectP != null)
            {
                // The marker link is cast to the project link type so the provider can be resolved
                // by name.
                var cdeType = GetCdeType((ralveto.Project.CDELink)vimCdeLink);
                if (cdeType != null)
                {
                    success = true;
                    cdeType.RequestLinkDownload(projectP, vimCdeLink, (resInfo, resPath, version, versionNum, fileExt) =>
                    {
                        var syncDate = CdeHelper.GetSyncDate(fileExt);
                        loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, syncDate), version, versionNum);
                    });
                }
            }
            if (!success)
            {
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }
}

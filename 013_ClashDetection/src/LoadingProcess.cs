/*
 * Wraps one file download for the loading popup. Each constructor builds an ILoaderProcess with
 * CdeHelper.GetFileLoader, passing itself as the ILoadingUI and a result handler that calls Finish
 * to open the downloaded file. Load starts that loader, or terminates at once if none could be
 * built. Terminate ends the process without opening anything, and both Finish and Terminate raise
 * OnFinished. The ILoadingUI callbacks turn loader failures into error messages through
 * Trace.Instance with decision buttons: retry or log in, open the cached copy when a cached result
 * exists, and cancel, which terminates.
 */
using aux;
using loader;
using System;
using vim;
using @async;

public sealed class LoadingProcess : ILoaderProcess, ILoadingUI
{
    /// <summary>
    /// Null when a constructor could not build a loader, and again after Finish or Terminate; Load
    /// tests this field to decide between loading and terminating.
    /// </summary>
    ILoaderProcess fileLoader;

    public event Action OnChanged;

    void FireOnChanged()
    {
        if (OnChanged != null)
            OnChanged();
    }

    public event Action OnFinished;

    /// <summary>
    /// Constructors set the name before anyone can subscribe, so those first assignments raise no
    /// handler; the popup reads the name when it repaints.
    /// </summary>
    private string _documentName = string.Empty;
    public string DocumentName
    {
        get { return _documentName; }
        private set
        {
            if (_documentName == value) return;
            _documentName = value;
            FireOnChanged();
        }
    }

    public LoadingProcess(MarkerAttach attach)
    {
        var comment = attach.comment;
        // attach.comment may be null: the name then falls back to empty, and the handler passes a
        // null filename and MIME type to Finish through the null-conditional reads.
        DocumentName = comment != null ? comment.Filename : string.Empty;
        Action<FileLoadResult> markerLoaderHandler = result =>
        {
            Finish(result.path.nn, comment?.Filename, comment?.MimeType);
        };
        AttachmentFileLoader loader = new AttachmentFileLoader(attach);
        // The getter lambda reads fileLoader when it is invoked, not when it is created, so it
        // sees the loader returned here, and null after Finish or Terminate.
        fileLoader = CdeHelper.GetFileLoader(markerLoaderHandler, loader, null, this, () => fileLoader);
    }

    public LoadingProcess(vim.Marker.CDELink rawData)
    {
        // link is a nullable value that is null when CreateCdeLink cannot resolve rawData; in that
        // case no loader is built and Load will terminate immediately.
        var link = CdeHelper.CreateCdeLink(rawData);
        if (link != null)
        {
            DocumentName = rawData.Name;
            // The statistic is recorded when the process is constructed, before the download has
            // run, and only by the two CDE constructors.
            SendStat(DocumentName);
            var cde = link.Value.cdeObj.nn;
            var simpleCdeLoader = new CdeHelper.LastVersionFileLoader(link.Value);
            // The simple CDE loader is wrapped in an adapter so that GetFileLoader receives it in
            // the same form as the attachment loader.
            var cdeLoader = new LoaderAdapter2Simple(simpleCdeLoader, null);
            Action<FileLoadResult> markerLoaderHandler = result =>
            {
                Finish(result.path.nn, rawData.Name, null);
            };
            fileLoader = CdeHelper.GetFileLoader(markerLoaderHandler, cdeLoader, cde, this, () => fileLoader);
        }
        else
        {
            UnityEngine.Debug.LogWarningFormat("cdeLink is null for:\n{0}", rawData);
        }
    }

    public LoadingProcess(ICdeFile cdeFile)
    {
        if (cdeFile != null)
        {
            DocumentName = cdeFile.Name;
            SendStat(DocumentName);
            // The CDE object is taken from the file's link and passed to GetFileLoader together
            // with a fresh loader from the file.
            var cde = cdeFile.GetCdeLink().cdeObj.nn;
            var simpleCdeLoader = cdeFile.GetNewLoader();
            var cdeLoader = new LoaderAdapter2Simple(simpleCdeLoader, null);
            Action<FileLoadResult> markerLoaderHandler = result =>
            {
                Finish(result.path.nn, cdeFile.Name, null);
            };
            fileLoader = CdeHelper.GetFileLoader(markerLoaderHandler, cdeLoader, cde, this, () => fileLoader);
        }
        else
        {
            UnityEngine.Debug.LogWarning("cdeFile is null");
        }
    }

    public void Load()
    {
        if (fileLoader != null)
        {
            fileLoader.Load();
        }
        else
        {
            // Terminate raises OnFinished synchronously, so a subscriber added before Load sees
            // the process end within this call.
            Terminate();
        }
    }

    void SendStat(string documentName)
    {
        // Only the extension of the document name is recorded; GetNotNullExtension supplies a
        // value even for names without one.
        Statistics.AddStat(StatActionType.FileDownloaded, "ext", Markers2.GetNotNullExtension(documentName));
    }

    void Finish(string path, string filename, string mimeType)
    {
        // The file is opened first, then the loader is dropped and OnFinished is raised, so
        // listeners run after the open attempt.
        DocumentHelper.TryOpenFileViaCDETmp(path, filename, mimeType);
        fileLoader = null;
        if (OnFinished != null)
            OnFinished();
    }

    public void Terminate()
    {
        fileLoader = null;
        if (OnFinished != null)
            OnFinished();
    }

    /// <summary>
    /// The loading state is not stored; it only asks listeners to repaint.
    /// </summary>
    void ILoadingUI.ShowLoadingState()
    {
        FireOnChanged();
    }

    void ILoadingUI.HandleBodyNull()
    {
        // Errors without a retry path get a single Cancel button, which terminates the process.
        ShowError(Helper.SheetError_BodyNull(DocumentName));
    }

    void ILoadingUI.HandleUnexpectedError(string extraReason)
    {
        ShowError(Helper.DownloadFileError_Unexpected(null, extraReason));
    }

    void ILoadingUI.HandleNoLogin(NN<ICde> cde, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        string msg = Helper.DownloadFileError_NoLogin(cde, DocumentName);
        // The login action takes the place of retry; ShowError then adds the cached-copy option
        // only if a cached result was supplied.
        ShowError(msg, login, UserText.LogInTitle, loadResP, successHandler);
    }

    void ILoadingUI.HandleNoAccess(Action retryHandler, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        string msg = Helper.DownloadFileError_NoAccess(DocumentName);
        ShowError(msg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    void ILoadingUI.HandleOffline(Action retryHandler, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        string msg = Helper.DownloadFileError_Offline(DocumentName);
        ShowError(msg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    void ILoadingUI.HandleServerError(Action retryHandler, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        string msg = Helper.DownloadFileError_Server(DocumentName, null);
        ShowError(msg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    void ShowError(string reason, Action action, string actionBtnText, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        // A cached result leads to three buttons (open cache, the action, cancel); without one
        // there are two buttons, the action and Cancel, with Cancel wired to Terminate.
        if (loadResP.HasValue)
        {
            ShowError(reason, action, actionBtnText, loadResP.Value, successHandler);
        }
        else
        {
            ShowError(reason, action, actionBtnText, Terminate, UserText.Cancel);
        }
    }

    void ShowError(string message, Action action, string actionTitle, Action action2, string actionTitle2)
    {
        InterruptionViewParams p = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Error,
            DecisionTitle1 = actionTitle,
            DecisionReaction1 = action,
            DecisionTitle2 = actionTitle2,
            DecisionReaction2 = action2,
        };
        Trace.Instance.Message(message, p);
    }

    void ShowError(string message, Action action, string actionTitle)
    {
        InterruptionViewParams p = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Error,
            DecisionTitle1 = actionTitle,
            DecisionReaction1 = action,
        };
        Trace.Instance.Message(message, p);
    }

    void ShowError(string message)
    {
        ShowError(message, Terminate, UserText.Cancel);
    }

    /// <summary>
    /// Opening the cache passes the stored result to successHandler instead of downloading again;
    /// the third button cancels through Terminate.
    /// </summary>
    void ShowError(string errorReason, Action action2, string action2BtnText, FileLoadResult result, Action<FileLoadResult> successHandler)
    {
        InterruptionViewParams p = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Error,

            DecisionTitle1 = UserText.OpenFileCache,
            DecisionReaction1 = () => { successHandler(result); },

            DecisionTitle2 = action2BtnText,
            DecisionReaction2 = action2,

            DecisionTitle3 = UserText.Cancel,
            DecisionReaction3 = Terminate,
        };

        string msg = GetCacheMsg(result.syncDate, errorReason);
        Trace.Instance.Message(msg, p);
    }

    private string GetCacheMsg(DateTime? syncDate, string errorReason)
    {
        // Example: with reason "Server unavailable" and a sync date, the message is " Server
        // unavailable." followed by a space and the localized question containing the formatted
        // date; an empty reason drops the prefix entirely.
        string errStr = string.IsNullOrEmpty(errorReason) ? string.Empty : string.Format(" {0}.", errorReason);
        string cacheStr;
        if (syncDate.HasValue)
        {
            cacheStr = " " + string.Format(UserText.GetLocalizedString("Do you want to open the cached version of the document that was last synced on {0}?"), TypeHelper.FormatDate(syncDate.Value));
        }
        else
        {
            cacheStr = UserText.GetLocalizedString("Do you want to open the cached version of the document?");
        }
        return errStr + cacheStr;
    }
}

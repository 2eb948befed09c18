/*
 * Downloads the latest version of each selected CDE file one at a time and records where each one
 * landed. The constructor lets every selected item enqueue itself through one of the Load
 * overloads, and StartDownloading then walks the queue. On success a loader's callback moves on to
 * the next file; on a failure it sets Interruption, which holds the message and the Skip, Skip
 * All, Retry or Log in choices, and the chosen reaction clears or replaces it and resumes. Result
 * types chosen with Skip All are remembered, so later interruptions of those types are skipped at
 * once. Progress counts loaded plus skipped files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using cde;
using loader;
using UnityEngine;

namespace cde.multioperations
{
public partial class ExportFromCdeDownloader : IMultiOperationFileLoader
{
    /// <summary>
    /// Pairs of file name and local path, one per downloaded file, in download order.
    /// </summary>
    public List<KeyValuePair<string, string>> ExportFinishedFilesToCopy { get; } = new List<KeyValuePair<string, string>>();

    private EmbeddedDocumentFileLoader<ICdeFileWithVersionResult> currentLoader;

    /// <summary>
    /// Result types the user chose Skip All for; checked right after each new interruption is set.
    /// </summary>
    private HashSet<CdeResult> autoSkipInterruptionTypes = new HashSet<CdeResult>();

    /// <summary>
    /// Filled in the constructor by the Load overloads and drained front to back by LoadNextPath.
    /// </summary>
    private Queue<Loadable> pendingLoadables = new Queue<Loadable>();

    /// <summary>
    /// Counts both successful downloads and skipped files, so Progress advances either way.
    /// </summary>
    private int loadedOrSkippedFilesCount;

    private int itemCountToLoad;

    /// <summary>
    /// Connection state captured once at construction; it decides which offline handler every
    /// loader gets and is not read again.
    /// </summary>
    private bool onlineMode;

    public float Progress
    {
        get
        {
            // Ratio of finished to queued files, for example 2 done of 4 gives 0.5. A zero count
            // reports 1; LoadNextPath sets zero once the queue is empty, and the constructor gives
            // zero for an empty selection.
            if (itemCountToLoad != 0f)
            {
                if (itemCountToLoad <= 0)
                {
                    return 1f;
                }
                return (float)loadedOrSkippedFilesCount / (float)itemCountToLoad;
            }
            return 1f;
        }
    }

    internal InterruptionData Interruption
    {
        get;
        private set;
    }

    internal List<ExportFromCdeData> LoadedFiles
    {
        get;
    }

    public ExportFromCdeDownloader(HashSet<BaseMultiOperationItem> selectedItems)
    {
        autoSkipInterruptionTypes.Clear();
        ExportFinishedFilesToCopy.Clear();
        LoadedFiles = new List<ExportFromCdeData>();
        onlineMode = ConnectionStatusMonitor.sEverythingIsConnected;
        // Each item calls back into one of the IMultiOperationFileLoader.Load overloads below,
        // which enqueue a Loadable. The count is taken only after all of them have run.
        foreach (BaseMultiOperationItem selectedItem in selectedItems)
        {
            selectedItem.LoadIn(this);
        }
        itemCountToLoad = pendingLoadables.Count;
    }

    public void StartDownloading()
    {
        LoadNextPath();
    }

    private void LoadNextPath()
    {
        // Queue exhausted: zeroing the count makes Progress report 1 no matter how many files were
        // skipped.
        if (pendingLoadables.Count == 0)
        {
            itemCountToLoad = 0;
            return;
        }
        Loadable loadable = pendingLoadables.Dequeue();
        // A fresh wrapper is made for each file. Every handler goes through
        // ExecuteIfCurrentLoader, so events from an earlier file's loader are ignored once
        // currentLoader has moved on.
        EmbeddedDocumentFileLoader<ICdeFileWithVersionResult> loader = new EmbeddedDocumentFileLoader<ICdeFileWithVersionResult>(loadable.Loader);
        loader.OnSuccess += delegate (FileLoadResult fileRes)
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnSuccess(loadable, loadable.FileData, fileRes.path);
            });
        };
        loader.OnUnknownError += delegate (string errorText)
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnUnknownError(loadable.FileData, errorText);
            });
        };
        loader.OnBodyNull += delegate
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnBodyNull(loadable.FileData);
            });
        };
        // For the retryable failures the retry action supplied by the loader is kept for the Retry
        // or Log in choice.
        loader.OnNoAccess += delegate (FileLoadResult? fileResP, Action retry)
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnNoAccess(loadable.FileData, retry);
            });
        };
        loader.OnNoLogin += delegate (FileLoadResult? fileResP, Action retry)
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnNoLogin(loadable.FileData, retry);
            });
        };
        loader.OnServerError += delegate (FileLoadResult? fileResP, Action retry)
        {
            ExecuteIfCurrentLoader(loader, delegate
            {
                Loader_OnServerError(loadable.FileData, retry);
            });
        };
        // Online, a lost connection is always an interruption. Offline, a result that already
        // carries a local path counts as a successful download.
        if (onlineMode)
        {
            loader.OnOffline += delegate (FileLoadResult? fileResP, Action retry)
            {
                ExecuteIfCurrentLoader(loader, delegate
                {
                    Loader_OnOffline_OnlineMode(loadable.FileData, retry);
                });
            };
        }
        else
        {
            loader.OnOffline += delegate (FileLoadResult? fileResP, Action retry)
            {
                ExecuteIfCurrentLoader(loader, delegate
                {
                    Loader_OnOffline_OfflineMode(loadable.FileData, retry, fileResP);
                });
            };
        }
        // Set before Load, so callbacks raised during Load already pass the check in
        // ExecuteIfCurrentLoader.
        currentLoader = loader;
        loader.Load();
    }

    /// <summary>
    /// Records the local path, counts the file and starts the next queued file; this chain of
    /// callbacks is what advances the queue.
    /// </summary>
    private void Loader_OnSuccess(Loadable loadable, ExportFromCdeData fileData, NN<string> path)
    {
        fileData.Path = path.nn;
        LoadedFiles.Add(fileData);
        loadedOrSkippedFilesCount++;
        ExportFinishedFilesToCopy.Add(new KeyValuePair<string, string>(fileData.Name, fileData.Path));
        LoadNextPath();
    }

    /// <summary>
    /// Builds the interruption with the default view params. Unlike the other failure handlers, it
    /// does not consult the auto-skip set.
    /// </summary>
    private void Loader_OnUnknownError(ExportFromCdeData fileData, string errorText)
    {
        Interruption = new InterruptionData(errorText, fileData.Name, CdeResult.UNKNOWN_ERROR);
    }

    private void Loader_OnServerError(ExportFromCdeData fileData, Action retry)
    {
        SetRetryableInterruption(Helper.DownloadFileError_Server(fileData.Name), fileData.Name, CdeResult.SERVER_ERROR, retry);
        TryAutoSkipCurrentInterruption();
    }

    private void Loader_OnOffline_OnlineMode(ExportFromCdeData fileData, Action retry)
    {
        SetRetryableInterruption(UserText.NoInternetConnection, fileData.Name, CdeResult.OFFLINE, retry);
        TryAutoSkipCurrentInterruption();
    }

    private void Loader_OnOffline_OfflineMode(ExportFromCdeData fileData, Action retry, FileLoadResult? fileLoadResult)
    {
        // A result with a non-empty path is handled exactly like Loader_OnSuccess. Without a path,
        // the file gets the same OFFLINE interruption as in online mode.
        if (fileLoadResult.HasValue && !string.IsNullOrEmpty(fileLoadResult.Value.path.nn))
        {
            fileData.Path = fileLoadResult.Value.path.nn;
            LoadedFiles.Add(fileData);
            loadedOrSkippedFilesCount++;
            ExportFinishedFilesToCopy.Add(new KeyValuePair<string, string>(fileData.Name, fileData.Path));
            LoadNextPath();
        }
        else
        {
            SetRetryableInterruption(UserText.NoInternetConnection, fileData.Name, CdeResult.OFFLINE, retry);
            TryAutoSkipCurrentInterruption();
        }
    }

    private void Loader_OnNoAccess(ExportFromCdeData fileData, Action retry)
    {
        SetRetryableInterruption(UserText.CDEFileNotFound, fileData.Name, CdeResult.NO_ACCESS, retry);
        TryAutoSkipCurrentInterruption();
    }

    private void Loader_OnNoLogin(ExportFromCdeData fileData, Action retry)
    {
        // The link's CDE object is needed to log in. Without a link, the failure is reported as an
        // unknown error instead.
        System.Nullable<NN<ICde>> cdeType = fileData.CdeLink?.cdeObj;
        if (cdeType.HasValue)
        {
            // Retries the download only when the login reports success; otherwise this callback
            // does nothing further.
            Action<bool> onLoginAttemptDone = delegate (bool isLoggedIn)
            {
                if (isLoggedIn)
                {
                    retry();
                }
            };
            string notLoggedInText = CdeHelper.GetNotLoggedInText(cdeType.Value);
            // The relogin prompt offers only Skip All and Log in. Choosing Skip All remembers
            // NO_LOGIN, so later files needing a login are skipped automatically.
            SetReloginInterruption(notLoggedInText, fileData.Name, delegate
            {
                cdeType.Value.nn.Login(onLoginAttemptDone, forceReLogin: true);
            });
            TryAutoSkipCurrentInterruption();
        }
        else
        {
            Debug.LogError("Cannot log in - unknown cde type");
            Loader_OnUnknownError(fileData, "Not logged in");
        }
    }

    private void Loader_OnBodyNull(ExportFromCdeData fileData)
    {
        // No retry is offered for an empty body, only Skip or Skip All for SHEET_BODY_NULL.
        string text2 = Helper.SheetError_BodyNull(fileData.Name);
        CdeResult simpleResult = CdeResult.SHEET_BODY_NULL;
        string skipAll = UserText.SkipAll;
        Interruption = new InterruptionData(text2, fileData.Name, simpleResult, new global::async.InterruptionViewParams
        {
            DecisionTitle1 = UserText.Skip,
            DecisionReaction1 = SkipCurrentInterruption,
            DecisionTitle2 = skipAll,
            DecisionReaction2 = SkipAllInterruptionsOfCurrentType
        });
        TryAutoSkipCurrentInterruption();
    }

    private void ExecuteIfCurrentLoader(ILoaderProcess loader, Action act)
    {
        // Reference comparison: only the loader for the file now being processed may change the
        // download state.
        if ((object)currentLoader == loader)
        {
            if (act != null)
            {
                act();
                return;
            }
            Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
        }
    }

    void IMultiOperationFileLoader.Load(Box.ItemShort fileItem)
    {
        CdeFileLink value = BoxHelper.CreateCdeLink(fileItem.id).Value;
        ExportFromCdeData exportFromCdeData = new ExportFromCdeData(fileItem.name, value);
        Loadable item = new Loadable(new CdeHelper.LastVersionFileLoader(value), exportFromCdeData);
        pendingLoadables.Enqueue(item);
    }

    void IMultiOperationFileLoader.Load(Procore.File file)
    {
        CdeFileLink cdeLink = ProcoreHelper.CreateCdeLink(file.id.Value);
        ExportFromCdeData exportFromCdeData = new ExportFromCdeData(file.name, cdeLink);
        Loadable item = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink), exportFromCdeData);
        pendingLoadables.Enqueue(item);
    }

    void IMultiOperationFileLoader.Load(Forge.ItemInfo file)
    {
        // The loader takes cdeLink.Value, so a file for which ForgeHelper yields no link makes
        // this call throw. The data object keeps the nullable link.
        System.Nullable<CdeFileLink> cdeLink = ForgeHelper.CreateCdeLink(file);
        ExportFromCdeData exportFromCdeData = new ExportFromCdeData(ForgeHelper.GetName(file), cdeLink);
        Loadable item = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), exportFromCdeData);
        pendingLoadables.Enqueue(item);
    }

    /// <summary>
    /// Interruption offering Skip, Skip All and Retry. The reactions are bound to this instance, so
    /// choosing one resumes or retries the queue.
    /// </summary>
    private void SetRetryableInterruption(string text, string filename, CdeResult result, Action retry)
    {
        Interruption = new InterruptionData(text, filename, result, new global::async.InterruptionViewParams
        {
            DecisionTitle1 = UserText.Skip,
            DecisionReaction1 = SkipCurrentInterruption,
            DecisionTitle2 = UserText.SkipAll,
            DecisionReaction2 = SkipAllInterruptionsOfCurrentType,
            DecisionTitle3 = UserText.Retry,
            DecisionReaction3 = delegate
            {
                RetryCurrentInterruption(retry);
            }
        });
    }

    /// <summary>
    /// NO_LOGIN interruption whose second choice runs the supplied login action instead of a plain
    /// retry.
    /// </summary>
    private void SetReloginInterruption(string text, string filename, Action login)
    {
        Interruption = new InterruptionData(text, filename, CdeResult.NO_LOGIN, new global::async.InterruptionViewParams
        {
            DecisionTitle1 = UserText.SkipAll,
            DecisionReaction1 = SkipAllInterruptionsOfCurrentType,
            DecisionTitle2 = UserText.LogInTitle,
            DecisionReaction2 = login
        });
    }

    /// <summary>
    /// Counts the current file as done, clears the interruption and continues with the next queued
    /// file.
    /// </summary>
    private void SkipCurrentInterruption()
    {
        loadedOrSkippedFilesCount++;
        Interruption = null;
        LoadNextPath();
    }

    /// <summary>
    /// Must run while Interruption is set, since its Result becomes the remembered type.
    /// </summary>
    private void SkipAllInterruptionsOfCurrentType()
    {
        autoSkipInterruptionTypes.Add(Interruption.Result);
        SkipCurrentInterruption();
    }

    /// <summary>
    /// Changes neither the count nor the queue; the outcome arrives through the same loader's
    /// handlers.
    /// </summary>
    private void RetryCurrentInterruption(Action retry)
    {
        Interruption = null;
        retry();
    }

    /// <summary>
    /// Called right after an interruption is set. If its type was chosen with Skip All, the file is
    /// skipped before any choice is made.
    /// </summary>
    private void TryAutoSkipCurrentInterruption()
    {
        if (autoSkipInterruptionTypes.Contains(Interruption.Result))
        {
            SkipCurrentInterruption();
        }
    }
}
}

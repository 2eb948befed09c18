/*
 * Contracts for a CDE provider and the files it serves. ICde names the provider, logs in, and
 * builds ICdeFile objects from a vim link or from a name and id. It also requests downloads whose
 * results come back through callbacks, and it supplies icons and gallery shortcuts. ICdeFile
 * exposes observable name, path, version and offline properties, selects versions, builds links
 * and checkers, and loads itself into image or vector-sheet presenters. ICdeFileLoaderCreator
 * makes fresh loaders of the same type that ICdeFile.GetNewLoader returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;

public interface ICde
{
    string Provider();

    string ProviderReadable();

    void Login(Action<bool> onLoginDone, bool forceReLogin);

    ICdeFile TryCreateFile(vim.Marker.CDELink vimCdeLink);

    ICdeFile TryCreateFile(string name, string fileId);

    /// <summary>
    /// There is no return value: the outcome arrives through the callback as a ResultInfo, two
    /// strings, an optional long and a FileExt.
    /// </summary>
    void RequestLinkDownload(
        Project proj,
        vim.Marker.CDELink vimCdeLink,
        Action<amazon.lib.ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback
    );

    /// <summary>
    /// Unlike RequestLinkDownload, this returns a bool as well as calling back.
    /// </summary>
    bool RequestFileDownload(
      Project proj,
      string fileId,
      Action<amazon.lib.ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback
    );

    /// <summary>
    /// The callback gives a map of string keys to nullable DateTime values, so an entry may have no
    /// date.
    /// </summary>
    void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<amazon.lib.ResultInfo, Dictionary<string, DateTime?>> callback);

    Texture2D GetTexture16();

    Sprite GetSprite24();

    Texture2D GetSheetTexture60();

    RevisionStory.IRevisionsHolder TryCreateRevisionsHolder(string fileId);

    /// <summary>
    /// Adds results into the caller's collection instead of returning a new one.
    /// </summary>
    void GetGalleryShortcutOpenDatas(System.Collections.Generic.ICollection<cde.maingallery.BaseOpenData> target);

    void GetGalleryHomeFolderShortcuts(System.Collections.Generic.ICollection<cde.homefolder.IHomeFolderItemModel> target);
}

public interface ICdeFile
{
    string Name { get; }

    /// <summary>
    /// Evented properties let observers react when the history id, path or version number changes.
    /// The IGet-typed ones, such as isMAO, have no setter here.
    /// </summary>
    IEventedProperty<string> HistoryID { get; }

    IEventedProperty<string> FilePath { get; }

    IGetEventedProperty<bool> isMAO { get; }

    IEventedProperty<long?> versionNumber { get; }

    IGetEventedProperty<bool> IsOfflineProp();

    IGetEventedProperty<DateTime?> OfflineSyncDateProp();

    string InitOrLoadedVersionId { get; }

    /// <summary>
    /// Returns a bool, so the caller learns whether the selection took.
    /// </summary>
    bool SelectVersion(IRevisionItem revisionItem);

    void SelectLastVersion();

    CdeFileLink GetCdeLink();

    ICheckerIsVersionLast CreateVersionIsLastChecker();

    RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();

    void LoadImageIn(embedded_viewer.BaseImagePresenter presenter);

    void LoadVectorSheetIn(SheetLoadInPresenterData2 data);

    void ShowInCdeGallery();

    void HandleMaoToggle();

    loader.ILoader<loader.ICdeFileWithVersionResult> GetNewLoader();
}

public interface ICdeFileLoaderCreator {
    loader.ILoader<loader.ICdeFileWithVersionResult> Create();
}

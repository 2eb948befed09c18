/*
 * Contract for a sheet revision held in a CDE. Its identity and offline state are evented
 * properties, while loading, export and gallery actions are methods. DetermineIfLastRevision
 * answers through a nullable-bool callback instead of returning a value, so an implementation may
 * answer later.
 */
using markup;
using System;
using UnityEngine;

using loader;
using RTLTMPro;

public interface ISheetCdeRevision
{
    string GetName();
    IGetEventedProperty<string> HistoryID { get; }
    IGetEventedProperty<bool> isOffline { get; }
    IGetEventedProperty<DateTime?> offlineSyncDate { get; }
    IGetEventedProperty<long?> versionNumber { get; }
    NN<ICde> GetCdeObj();
    vim.Marker.CDELink TryGetFullRevisionDataWithCurrentProject();
    void Load(SheetLoadInPresenterData2 data);
    void DetermineIfLastRevision(Action<bool?> handleIsLatestDetermined);
    IIconButtonConnection GetExportConnection();
    void ShowInCdeGallery();
}

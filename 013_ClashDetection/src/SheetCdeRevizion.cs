/*
 * Adapts a single CDE file to the ISheetCdeRevision interface used by sheet revisions. Most
 * members forward directly to the file. The export connection is built once, in the constructor,
 * from a copy-style export module on the file's path and name. That module is tagged with the
 * sheet CDE-revision export statistic, and the same connection is returned on every later call.
 */
using aux;
using static vim.Marker;

public class SheetCdeRevizion : ISheetCdeRevision
{
    private readonly ICdeFile cdeFile;
    private readonly IconButtonConnection exportConnection;

    public SheetCdeRevizion(ICdeFile cdeFile)
    {
        this.cdeFile = cdeFile;
        embedded_viewer.IExportModule export = new embedded_viewer.ExportIsCopyModule(TypeHelper.TRUE_PROP, cdeFile.FilePath, new EventedProperty<string>(cdeFile.Name));
        export.SetStat(vim.StatActionType.S833_SheetExportCDERev);
        this.exportConnection = export.conection;
    }
    IGetEventedProperty<string> ISheetCdeRevision.HistoryID => cdeFile.HistoryID;
    IGetEventedProperty<long?> ISheetCdeRevision.versionNumber => cdeFile.versionNumber;
    IGetEventedProperty<bool> ISheetCdeRevision.isOffline => cdeFile.IsOfflineProp();
    IGetEventedProperty<System.DateTime?> ISheetCdeRevision.offlineSyncDate => cdeFile.OfflineSyncDateProp();

    CDELink ISheetCdeRevision.TryGetFullRevisionDataWithCurrentProject()
    {
        // A link is produced only when the file has an initialized or loaded version id and a
        // project is currently loaded; otherwise the result is null.
        var id = cdeFile.InitOrLoadedVersionId;
        if (id != null && LoadedProject.Instance != null)
        {
            var link = cdeFile.GetCdeLink();
            string name = null;
            // The second name argument is passed as null on purpose by this call.
            return new CDELink(LoadedProject.Instance, link.cdeObj.nn.Provider(), link.fileId, cdeFile.Name, name, id);
        }
        else
        {
            return null;
        }
    }

    string ISheetCdeRevision.GetName() => cdeFile.Name;
    void ISheetCdeRevision.DetermineIfLastRevision(System.Action<bool?> handleIsLatestDetermined)
    {
        // A new checker is created on each call; the callback receives a nullable bool from that
        // checker.
        var checker = cdeFile.CreateVersionIsLastChecker();
        checker.Check(handleIsLatestDetermined);
    }
    void ISheetCdeRevision.Load(SheetLoadInPresenterData2 data)
    {
        cdeFile.LoadVectorSheetIn(data);
    }
    IIconButtonConnection ISheetCdeRevision.GetExportConnection()
    {
        return exportConnection;
    }
    void ISheetCdeRevision.ShowInCdeGallery() => cdeFile.ShowInCdeGallery();
    NN<ICde> ISheetCdeRevision.GetCdeObj()
    {
        return cdeFile.GetCdeLink().cdeObj;
    }
}

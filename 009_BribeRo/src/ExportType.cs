namespace BribeRo
{
    /// <summary>The GUI's export procedures (its role and log key, AppShareGUIMaster.GetLogKey).</summary>
    public enum ExportType
    {
        Export,
        Regular = Export,
        Link,
        Markers,
        Clashes,
        Night,
        MultiImport,
        MultiScheduler,
    }

    /// <summary>A tab that holds export parameters which the CAD's sheets dialog may change.</summary>
    public interface IExportParamsHolder
    {
        vim.ExportParams ExportParams { get; set; }
    }

    /// <summary>Whether a CAD may ask for a direct import (RpcRequest_DirectImport_ImportModels) now.</summary>
    public enum DirectImportState
    {
        None,
        Idle = None,
        RegularExport,
    }
}

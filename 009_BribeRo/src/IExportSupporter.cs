// New in the build: written from its implementer (ExcelExporter) and the viewer's RpcRequest_Export_* calls (031 AppViewerMaster).
namespace BribeRo
{
    /// <summary>The three steps of writing clash tests, groups and clashes to a workbook (the viewer's RpcRequest_Export_*).</summary>
    internal interface IExportSupporter
    {
        Evvirel.Clashes.ExportProtocolResponse StartToExcel(Evvirel.Clashes.StartArgs request);
        Evvirel.Clashes.ExportProtocolResponse AppendData(Evvirel.Clashes.AppendDataToExportArgs request);
        amazon.lib.SimpleResponse FinalizeExport(amazon.lib.Void request);
    }
}

// New in the build: written from its implementer (the service GUI, 009, answers RpcRequest_Import_MultiImport/MultiScheduling).
using System.Threading.Tasks;

namespace vim.ViewerRpc
{
    /// <summary>Imports, or schedules the import of, many local files into a project (the viewer's request).</summary>
    public interface IAsyncImportSupporter
    {
        Task<vim.Rpc.Response> MultiImport(MultiImportRequest request);
        Task<vim.Rpc.Response> MultiScheduling(MultiImportRequest request);
    }
}

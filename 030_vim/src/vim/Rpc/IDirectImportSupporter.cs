// New in the build: written from its implementer (the service GUI, 009, answers RpcRequest_DirectImport_ImportModels).
namespace vim.Rpc
{
    /// <summary>Takes the reference models that a CAD exporter asks to import beside its export.</summary>
    public interface IDirectImportSupporter
    {
        amazon.lib.SimpleResponse ImportModels(ImportModelsRequest request);
    }
}

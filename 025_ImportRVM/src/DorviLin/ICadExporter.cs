/*
 * Declares contracts for requests that arrive as raw byte arrays from another AppCommon. Each
 * handler gets the payload and an answer callback for the reply bytes. An exporter also exposes
 * its Dispatcher and takes a progress interface.
 */
using System;
using System.Windows.Threading;
using ralveto;
using vim;
using vim.Viewer.Shared;

namespace DorviLin
{
  public interface ICadExporter
  {
    Dispatcher dispatcher
    {
      get;
    }

    void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
  }

  public interface IDirectImportReceiver
  {
    void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
  }

  public interface ITransformProviderReceiver
  {
    void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
  }

  public interface ICancellable
  {
    void Cancel();
  }
}

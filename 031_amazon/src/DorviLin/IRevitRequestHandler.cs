/*
 * Declares the callbacks a CAD-side handler implements: export with progress, cancellation, direct
 * model import and a transform lookup; the request-style ones reply through an answer delegate
 * taking bytes.
 */
using Notifier;
using DorviLin;
using System;
using ralveto;

namespace DorviLin
{
    public interface ICadExporter
    {
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
    }
    public interface ICancellable
    {
        void Cancel();
    }
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}

/*
 * Declares the callbacks that a host-side exporter or receiver implements. Each request arrives as
 * a source application plus a raw byte payload, and the handler replies through the answer
 * delegate rather than by returning a value. Export also gets a progress sink, the exporter
 * exposes a Dispatcher, and ICancellable offers a single Cancel call.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using vim;
using amazon.lib;
using ralveto;

namespace DorviLin
{
    public interface ICadExporter
    {
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void disassemble(vim.SMarkerApi In, Action<vim.SMarkerApi> answer);

        Dispatcher dispatcher { get; }
    }

    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface ISwitchbackReceiver
    {
        void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer);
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

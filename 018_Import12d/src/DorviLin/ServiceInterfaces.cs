/*
 * Declares the host application identifiers and the small interfaces through which requests reach
 * this app: export with progress, cancel, direct model import and positioning transforms. Each
 * request method takes the calling AppCommon, a byte payload and an answer callback that receives
 * the reply bytes.
 */
using System;
using System.Windows.Threading;

namespace DorviLin
{
    public enum AppType
    {
        Unknown = -1,
        Share = 0,
        /// <summary>
        /// Master has the same value 0 as Share, so the two names compare equal.
        /// </summary>
        Master = Share,
        ShareGUI = 1,
        Console = 2,
        Editor = 3,
        Viewer = 4,
        Revit = 5,
        Autocad = 6,
        Navisworks = 7,
        NavisworksClashes = 8,
        Archicad = 9,
        Sketchup = 10,
        ImportFBX = 11,
        ImportIFC = 12,
        Rhino = 13,
        WelraRio = 14,
        Tekla = 15,
        ExportIFC = 16,
        ImportOBJ = 17,
        Inventor = 18,
        VectorWorks = 19,
        Bentley = 20,
        ImportRVM = 21,
        Import12d = 22,
    }

    /// <summary>
    /// Exporters also expose the Dispatcher they are associated with, next to the export handler
    /// that reports through a ProgressAsyncInterface.
    /// </summary>
    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }

        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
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

/*
 * Declares the numbered application kinds and the callback interfaces through which requests reach
 * an application. Each request handler receives the sending AppCommon, the raw request bytes and
 * an answer callback that takes the reply bytes; OnExport also receives a progress interface, and
 * ICadExporter also exposes the dispatcher it is served on. ICancellable offers a single Cancel
 * call.
 */
using DorviLin;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using ralveto;
using vib.Utils;

namespace DorviLin
{
    public enum AppType
    {
        /// <summary>
        /// Unknown is pinned to -1, so Share is 0 and each following member counts up by one; for
        /// example ImportOBJ is 17.
        /// </summary>
        Unknown = -1,
        Share,
        ShareGUI,
        Console,
        Editor,
        Viewer,
        Revit,
        Autocad,
        Navisworks,
        NavisworksClashes,
        Archicad,
        Sketchup,
        ImportFBX,
        ImportIFC,
        Rhino,
        WelraRio,
        Tekla,
        ExportIFC,
        ImportOBJ,
        Inventor,
        VectorWorks,
        Bentley,
        ImportRVM,
        Import12d,
    }

    public interface ICadExporter
    {
        System.Windows.Threading.Dispatcher dispatcher { get; }

        // сообщение о том, что экспортировать EXPORT_DESC
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
    }

    public interface ITransformProviderReceiver
    {
        // responses to commands
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface IDirectImportReceiver
    {
        // Получение запроса на импорт файлов внутрь открытого проекта
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface ICancellable
    {
        void Cancel();
    }
}

/*
 * Declares the contracts DorviLin components use to talk to each other: a cancellation hook, an
 * application-kind enum, and receiver interfaces. Their handlers get the sending AppCommon and a
 * raw byte payload, and reply through an Action<byte[]> callback instead of a return value.
 * ICadExporter also exposes a WPF Dispatcher and a progress interface for export.
 */
using System;
using System.Windows.Threading;

namespace DorviLin
{
    /// <summary>
    /// Extended abilities that can be interrupted. 
    /// </summary>
    public interface ICancellable
    {
        void Cancel();
    }

    /// <summary>
    /// Values are set explicitly: the real kinds run from 0 to 22 with no gaps and Unknown sits at
    /// -1, so a new member needs its own unused number.
    /// </summary>
    public enum AppType
    {
        Unknown = -1,
        Share = 0,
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
    };

    public interface ISwitchbackReceiver
    {
        void RpcRequest_Switchback_From3d( AppCommon from, byte [] data, Action<byte[]> answer );
        void RpcRequest_Switchback_FromIssue( AppCommon from, byte [] data, Action<byte[]> answer );
        void RpcRequest_Switchback_FromClash( AppCommon from, byte [] data, Action<byte[]> answer );
        void RpcRequest_Switchback_From2d( AppCommon from, byte[] data, Action<byte[]> answer );
    }
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels( AppCommon from, byte [] data, Action<byte[]> answer );
    }
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning( AppCommon from, byte [] data, Action<byte[]> answer );
    }

    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }

        /// <summary>
        /// Only OnExport also takes a progress interface; the other handlers reply solely through
        /// answer.
        /// </summary>
        void OnExport ( AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress );
        void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);

        void disassemble(vim.SMarkerApi In, Action<vim.SMarkerApi> answer);
    }
}

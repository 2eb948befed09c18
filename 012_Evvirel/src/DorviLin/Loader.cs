using System;
using EvvirelVib;
using DorviLin;
using vim;

namespace DorviLin
{
    /// <summary>
    /// Just a mark that some object can be aborted
    /// </summary>
    public interface ICancellable
    {
        void Cancel();
    }

    public interface ICadExporter
    {
        System.Windows.Threading.Dispatcher dispatcher { get; }

        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);

        void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer);

        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface IDirectImportReceiver
    {
        /// <summary>
        /// Do the direct import
        /// </summary>
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }


    /// <summary>
    /// Values are fixed numbers, so existing entries keep their numbers and new ones are added at
    /// the end.
    /// </summary>
    public enum AppType
    {
        Unknown         = -1,
        Share           = 0,
        ShareGUI        = 1,
        Console         = 2,
        Editor          = 3,
        Viewer          = 4,
        Revit           = 5,
        Autocad         = 6,
        Navisworks      = 7,
        NavisworksClashes = 8,
        Archicad        = 9,
        Sketchup        = 10,
        ImportFBX       = 11,
        ImportIFC       = 12,
        Rhino           = 13,
        WelraRio = 14,
        Tekla           = 15,
        ExportIFC       = 16,
        ImportOBJ       = 17,
        Inventor        = 18,
        VectorWorks     = 19,
        Bentley         = 20,
        ImportRVM       = 21,
        Import12d       = 22,
    }
}

namespace Evvirel
{
    /// <summary>
    /// Return flags of the main export procedure
    /// </summary>
    [Flags]
    public enum RetFlags
    {
        /// <summary>
        /// OK
        /// </summary>
        Ok          = 0,
        /// <summary>
        /// Export cancelled
        /// </summary>
        Cancelled   = 1,
        /// <summary>
        /// Entity is hidden
        /// </summary>
        Hidden      = 2,
        /// <summary>
        /// Entity is clipped 
        /// </summary>
        Clipped     = 4,
        /// <summary>
        /// No Geometry
        /// </summary>
        NoMesh      = 8,
    }

}  // Evvirel

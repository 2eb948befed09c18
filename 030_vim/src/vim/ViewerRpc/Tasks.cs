// New in the build: written from its caller (009 AppShareGUIMaster.ExportMarkersOrClashes.cs, the editor task of an older generation):
// the names of the tasks the share app is asked to run for the viewer's editor.
namespace vim.ViewerRpc
{
    public static class Tasks
    {
        /// <summary>Waits until the editor has closed and answers its result (ResultInfo).</summary>
        public const string exitCloseEditor = "rpcExitCloseEditor";
    }
}

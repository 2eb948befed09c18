// New in the build: the P/Invoke declarations of the native scene-processor core (spcore), written
// from AppSPMaster's calls. The core itself is outside code; stubs/Native/spcore.c stands in for it.
using System;
using System.Runtime.InteropServices;

namespace AlvaTec
{
    public static class WLoader
    {
        const string Lib = "spcore.dll";

        /// <summary>
        /// Called by ImportScene as a part is converted: msg is an evvirel.Progress.Message (or -1
        /// for none), val the part's progress in percent, count/total the items of the step.
        /// Returning true asks the core to cancel.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ProgressCallbackDelegate(int msg, int val, uint count, uint total);

        /// <summary>
        /// Sets up the core for one project: its working folder, name, the downloaded editor
        /// settings (null when there are none), the export options and the point-cloud spacing.
        /// </summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init(string workingFolder, string projectName, string settingsPath, bool renderAppearance, bool uses3dSceneV2, float pointCloudDistance);

        /// <summary>
        /// Converts the part whose props database is dbFileName in dataDir; transform holds the
        /// basis rows and the scale. Returns a block (int32 length, then a ResultInfo message) that
        /// the caller hands back to FreeResData.
        /// </summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ImportScene(string dataDir, string dbFileName, string displayName, string prevSceneDefPath, float[] transform, bool rightHanded, ProgressCallbackDelegate progress);

        /// <summary>
        /// Tiles the sheets listed in the SheetTiles file; a negative answer is an error.
        /// </summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MakeSheetsTiles(string sheetTilesPath);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeResData(IntPtr resData);
    }
}

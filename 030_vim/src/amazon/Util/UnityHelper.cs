/*
 * Holds process-wide static settings about the host runtime and the native texture format, and
 * looks up the shared application-data folder. Runtime, MacRuntime and UnityRuntime all read or
 * write the same backing field.
 */
using Runtime = vim.HostApp.Runtime;

namespace Amazon.Util
{
    public static class UnityHelper
    {
        private static Runtime runTime;
        public static Runtime Runtime
        {
            get { return runTime; }
            set { runTime = value; }
        }

        public static bool MacRuntime {
            get { return runTime == Runtime.Mac; }
            // Assigning false stores Editor and overwrites whatever value was there, so it does
            // more than clear a Mac setting.
            set { runTime = value ? Runtime.Mac : Runtime.Editor; }
        }

        public static bool UnityRuntime
        {
            // True when the stored value shares any flag bit with Runtime.Unity.
            get { return (runTime & Runtime.Unity) != 0; }
        }

        public static bool IsTestRuntime
        {
            get;
            set;
        }

        public static NativeTextureFormat nativeTextureFormat
        { get; set; }

        /// <summary>
        /// Gets all Users profile folder path from CommonApplicationData
        /// </summary>
        /// <returns>Folder location for All Users Profile</returns>
        public static string GetAllUsersProfileFolder()
        {
            string allUsersProfileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            return allUsersProfileFolder;
        }
    }
}

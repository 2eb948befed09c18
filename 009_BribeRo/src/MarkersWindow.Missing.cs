// New in the build: members of MarkersWindow that its code and the master call and no file declares.
using System.Collections.Generic;
using System.IO;
using vim;

namespace BribeRo
{
    public partial class MarkersWindow
    {
        /// <summary>The issue operations logged since the issues were loaded.</summary>
        public LinkedList<SMarkerOperation> getCurrentLogMem()
        {
            return Marker.api.getCache().getLogMem();
        }

        /// <summary>
        /// The local copy of a downloaded url (the avatar) when the cache holds it, else the url
        /// itself while the copy is fetched for the next time.
        /// </summary>
        static string CacheDowloadedUrl(string url, bool reload)
        {
            if (string.IsNullOrEmpty(url) || url.IndexOf("://") < 0)
                return url;
            string path = url;
            amazon.lib.Web.RequestCachedDowloadUrl(url, (res, local) =>
            {
                if (res == amazon.lib.Result.Ok)
                    path = local;
            }, reload, null);
            return path;
        }
    }

    public partial class ClashesWindow
    {
        internal vim.SyncClashesOptions SyncClashesOptions => syncClashesOptions;
        internal vim.SyncClashesPresets SyncClashesPresets => syncClashesPresets;
    }

    public partial class AppShareGUIMaster
    {
        /// <summary>
        /// The clash sync options and presets to save: those of the open clash window, else those
        /// handed to the save.
        /// </summary>
        public vim.SyncClashesOptions getSyncClashesOptions()
        {
            return App.THIS.clashesWindow?.SyncClashesOptions ?? syncClashesOptionsToSave;
        }

        public vim.SyncClashesPresets getSyncClashesPresets()
        {
            return App.THIS.clashesWindow?.SyncClashesPresets ?? syncClashesPresetsToSave;
        }
    }
}

namespace BribeRo.Helpers
{
    /// <summary>The progress shown on a window's taskbar button.</summary>
    public static class TaskbarProgress
    {
        public enum TaskbarStates { NoProgress, Indeterminate, Normal, Error, Paused }

        static System.Windows.Shell.TaskbarItemInfo Info(System.IntPtr hwnd)
        {
            var window = System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.RootVisual as System.Windows.Window;
            if (window == null)
                return null;
            return window.TaskbarItemInfo ?? (window.TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo());
        }

        public static void SetValue(System.IntPtr hwnd, double value, double max)
        {
            var info = Info(hwnd);
            if (info != null)
                info.ProgressValue = max > 0 ? value / max : 0;
        }

        public static void SetState(System.IntPtr hwnd, TaskbarStates state)
        {
            var info = Info(hwnd);
            if (info != null)
                info.ProgressState = (System.Windows.Shell.TaskbarItemProgressState)System.Enum.Parse(typeof(System.Windows.Shell.TaskbarItemProgressState), state.ToString());
        }
    }
}

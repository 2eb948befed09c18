// New in the build: what the export wizard's options step (AppShareGUIMaster.ExportRegularOrNight.cs)
// reads and calls and no file declares, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        internal partial class ExportRegularOrNight
        {
            /// <summary>A print action (printer) the CAD offers for hardcopies.</summary>
            internal class PrintAction
            {
                public string printActionName;
            }

            /// <summary>The CAD's print actions; the options step keeps the export's printer among them.</summary>
            private readonly List<PrintAction> printActionsList = new List<PrintAction>();

            /// <summary>The viewpoints of the file that the export takes when the user named none: the CAD's current view.</summary>
            private static List<string> buildViewpoints(ralveto.Project.Cad cadScene, vim.FileDesc file_descrip)
            {
                var views = new List<string>();
                if (!string.IsNullOrEmpty(file_descrip.current_view))
                    views.Add(file_descrip.current_view);
                return views;
            }
        }
    }

    public partial class MarkersWindow
    {
        /// <summary>A text of the resources by its key; the key itself when the resources lack it.</summary>
        internal static string getLocString(string key)
        {
            return LocResources.Resources.ResourceManager.GetString(key, LocResources.Resources.Culture) ?? key;
        }

        /// <summary>
        /// The CAD's file changed since the night export was set up: asks whether to link again
        /// (relink) or to stop (close).
        /// </summary>
        internal void show_relink(string text, Action<bool?, bool> answer)
        {
            var res = MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            answer(false, res == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Asks whether to save the CAD's unsaved changes before the export; with none, answers no.
        /// </summary>
        internal void show_mk_cad_not_saved(DorviLin.AppCadMirrorClient appCad, Action<bool> answer, DorviLin.MsgArgBool unsaved)
        {
            if (unsaved == null || !unsaved.val)
            {
                answer(false);
                return;
            }
            var text = string.Format(LocResources.Resources.Confirmation_UnsavedChanges, appCad?.config.type);
            var res = MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            answer(res == MessageBoxResult.Yes);
        }
    }
}

namespace vim
{
    /// <summary>
    /// What the CAD tells of its open file (rpcRequestGetFileDesc): the plug-ins answer an
    /// ObjectDescripData whose descriptions carry these values by name.
    /// </summary>
    public class FileDesc
    {
        public string version;
        public string version_primary_uuid;
        public string cad_name;
        public string current_view;
        public string current_view_uuid;
        public string hardcopy_printer_name;
        public Date last_saved;

        /// <summary>When the file was last saved (UTC).</summary>
        public class Date
        {
            public int year, month, day, hour, minute, second;

            public DateTime ToDateTime()
            {
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
        }

        public static FileDesc FromDescrip(ObjectDescripData descrip)
        {
            if (descrip?.descriptions == null)
                return null;
            string get(string key) => descrip.descriptions.FirstOrDefault(e => e.key == key)?.value;
            var desc = new FileDesc
            {
                version = get("version"),
                version_primary_uuid = get("version_primary_uuid"),
                cad_name = get("cad_name"),
                current_view = get("current_view"),
                current_view_uuid = get("current_view_uuid"),
                hardcopy_printer_name = get("hardcopy_printer_name"),
            };
            if (DateTime.TryParse(get("last_saved"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var saved))
                desc.last_saved = new Date { year = saved.Year, month = saved.Month, day = saved.Day, hour = saved.Hour, minute = saved.Minute, second = saved.Second };
            return desc;
        }
    }
}

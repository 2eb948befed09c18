/*
 * Detects the Adobe PDF printer's per-user job-control registry key and, before a print, writes
 * the destination file path into it so the output goes there without a save dialog.
 */
using Microsoft.Win32;


namespace RevitToBeldelin.Sheets.Printers
{
    public class AdobePdfSettings
    {
        private const string RegistryKeyPath = @"Software\Adobe\Acrobat Distiller\PrinterJobControl";

        public AdobePdfSettings()
        {
            var regKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            Exists = (regKey != null);
        }

        public bool Exists { get; }

        /// <summary>
        /// Stores the path under two value names, one of them the running executable's full path.
        /// If the key is absent, both writes are skipped and no error is raised.
        /// </summary>
        public static void SuppressAdobeDialogAndSaveFilePath(string destFileName)
        {
            var executablePath = System.Windows.Forms.Application.ExecutablePath;
            var regKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            regKey?.SetValue(executablePath, destFileName);
            regKey?.SetValue("LastPdfPortFolder - Revit.exe", destFileName);
        }
    }
}

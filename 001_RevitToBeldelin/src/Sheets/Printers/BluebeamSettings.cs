/*
 * Saves and changes the Bluebeam PDF printer driver's per-user settings in the 64-bit registry
 * view, so a print goes straight to a folder without prompts. A constructed instance snapshots the
 * current values, the static method overwrites them before printing, and Restore writes the
 * snapshot back afterwards. Construction therefore has to happen before the suppress call.
 */
using System;
using Microsoft.Win32;
using amazon.lib;

namespace RevitToBeldelin.Sheets.Printers
{
    internal class BluebeamSettings
    {
        private const string RegistryKeyPath = @"Software\Bluebeam Software\20\Brewery\V45\Printer Driver";

        private readonly string _promptForFileName;
        private readonly string _useLastFolder;
        private readonly string _saveAsFolder;
        private readonly string _openInViewer;

        /// <summary>
        /// Values that are missing or not stored as strings become null, and Restore later leaves
        /// them untouched.
        /// </summary>
        public BluebeamSettings()
        {
            var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            var key = registry.OpenSubKey(RegistryKeyPath, true);
            Exists = key != null;
            _promptForFileName = key?.GetValue("PromptForFileName") as string;
            _useLastFolder = key?.GetValue("UseLastFolder") as string;
            _saveAsFolder = key?.GetValue("SaveAsFolder") as string;
            _openInViewer = key?.GetValue("OpenInViewer") as string;
        }

        public bool Exists { get; }

        /// <summary>
        /// Turns off the file-name prompt and the viewer launch, and points the driver at the given
        /// folder as its last-used folder. Returns false when the key is missing or a write throws;
        /// a caller that ignores the result prints with whatever settings were already in place.
        /// </summary>
        public static bool SuppressBluebeamDialogAndSaveFilePath(string folder)
        {

            try
            {
                var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                var key = registry.OpenSubKey(RegistryKeyPath, true);

                if (key == null)
                {
                    Log.Write("Can't finde acceptoble verion of BlueBeam Software");
                    return false;
                }

                key?.SetValue("PromptForFileName", "0");
                key?.SetValue("UseLastFolder", "1");
                key?.SetValue("SaveAsFolder", folder);
                key?.SetValue("OpenInViewer", "0");
            }
            catch (Exception e)
            {
                Log.Write("Bluebeam SuppressBluebeamDialogAndSaveFilePath exception occured: {0}, folder = {1}",  e, folder);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes back only the values that were captured as strings; values that did not exist
        /// before keep what the suppress call set. Failures are logged and swallowed.
        /// </summary>
        public void Restore()
        {
            try
            {
                var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                var key = registry.OpenSubKey(RegistryKeyPath, true);
                if (_promptForFileName != null)
                {
                    key?.SetValue("PromptForFileName", _promptForFileName);
                }

                if (_useLastFolder != null)
                {
                    key?.SetValue("UseLastFolder", _useLastFolder);
                }
                if (_saveAsFolder != null)
                {
                    key?.SetValue("SaveAsFolder", _saveAsFolder);
                }

                if (_openInViewer != null)
                {
                    key?.SetValue("OpenInViewer", _openInViewer);
                }
            }
            catch (Exception e)
            {
                Log.Write("Bluebeam Restore exception occured: {0}", e);
            }

        }
    }
}

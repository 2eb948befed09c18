/*
 * Detects the CutePDF Writer per-user registry key and, before a print, sets it to skip the save
 * dialog and write to a given file, creating the key when it does not exist.
 */
using Microsoft.Win32;
using amazon.lib;
using System.Threading;

namespace RevitToBeldelin.Sheets.Printers
{
    internal class CutePdfSettings
    {

        private const string RegistryKeyPath = @"Software\CutePDF Writer";


        public CutePdfSettings()
        {
            var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            var regKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            Exists = regKey != null;
        }

        public bool Exists { get; }

        /// <summary>
        /// If the key exists, this first polls once a second while BypassSaveAs is not "0". Because
        /// attempts runs 5, 4, ..., -1, the wait ends after at most six sleeps even if the value
        /// never changes. The bypass flag and output file are then set regardless.
        /// </summary>
        public static void SuppressCutePdfDialogAndSaveFilePath(string destFileName)
        {
            var regKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            if (regKey != null)
            {
                var attempts = 5;
                while (regKey.GetValue("BypassSaveAs") as string != "0")
                {
                    Thread.Sleep(1000);
                    attempts--;
                    if (attempts < 0)
                    {
                        break;
                    }
                }
            }

            if (regKey == null)
            {
                regKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            }
            regKey?.SetValue("BypassSaveAs", "1");
            regKey?.SetValue("OutputFile", destFileName);
        }

    }
}

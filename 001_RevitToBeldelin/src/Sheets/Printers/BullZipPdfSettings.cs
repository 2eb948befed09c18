/*
 * Drives the Bullzip PDF printer through a global.ini file in its machine-wide application-data
 * folder. Writing the file before a print fixes the output file and hides every dialog and the
 * viewer, and deleting it afterwards removes those overrides. Both methods do nothing when the
 * folder was absent at construction.
 */
using System;
using System.IO;
using amazon.lib;

namespace RevitToBeldelin.Sheets.Printers
{
    internal class BullZipPdfSettings
    {
        private readonly string _folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PDF Writer", "Bullzip PDF Printer");

        public BullZipPdfSettings()
        {
            Exists = Directory.Exists(_folder);
        }

        public bool Exists { get; }

        public void SuppressBullZipPdf(string printToFileName)
        {
            if (!Exists)
            {
                return;
            }

            var file = Path.Combine(_folder, "global.ini");

            // The old file is deleted and a fresh one created, so earlier settings in it are
            // replaced rather than merged.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            using (var sw = File.CreateText(file))
            {
                sw.WriteLine("[PDF Printer]");
                sw.WriteLine("DisableOptionDialog=yes");
                sw.WriteLine("ShowSaveAS=never");
                sw.WriteLine("ShowSettings=never");
                sw.WriteLine("Output=" + printToFileName);
                sw.WriteLine("ShowPDF=no");
            }
        }

        public void RemoveBullZipPdfGlobal()
        {
            if (!Exists)
            {
                return;
            }

            var file = Path.Combine(_folder, "global.ini");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }
}

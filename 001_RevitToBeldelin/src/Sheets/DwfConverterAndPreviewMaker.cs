/*
 * Watches the target folder for finished DWF files and sends a conversion request for each one,
 * writing a PDF with the same base name into that folder. Polling, readiness checks and progress
 * reporting come from the ExportedFilesScanner base.
 */
using System.IO;
using Evvirel;
using static ralveto.Utils;

namespace RevitToBeldelin.Sheets
{
    internal class DwfConverterAndPreviewMaker : ExportedFilesScanner
    {
        private const string DwfFileMask = "*.dwf";
        public DwfConverterAndPreviewMaker(string targetDir, ProgressHelper progress, int totalItemsCount)
            : base(DwfFileMask, targetDir, totalItemsCount, progress) { }

        /// <summary>
        /// Keeps only the file name and swaps its extension, so "D:\out\A101.dwf" becomes TargetDir
        /// combined with "A101.pdf".
        /// </summary>
        private string GetPdfPath(string sourceFilePath)
        {
            var pdfFileName = Path.ChangeExtension(Path.GetFileName(sourceFilePath), ".pdf");
            return Path.Combine(TargetDir, pdfFileName);
        }

        protected override void ProcessFile(string path)
        {
            RevitToEvvirel.ConvertDwfToPdf_Request(path, GetPdfPath(path));
        }
    }
}

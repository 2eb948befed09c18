/*
 * Watches the export folder for finished DWFX files, or for PDF files when the flags are exactly
 * PdfMultiCad, and sends a preview request for each one. Polling and progress come from
 * ExportedFilesScanner.
 */
using Evvirel;
using static ralveto.Utils;
using vim;

namespace RevitToBeldelin.Sheets
{
    internal class SheetsPreviewMaker : ExportedFilesScanner
    {
        private const string DwfxFileMask = "*.dwfx";
        private const string PDF_FileMask = "*.pdf";
        /// <summary>
        /// This is an equality test, not a flag test, so PdfMultiCad combined with any other flag
        /// still watches DWFX files.
        /// </summary>
        public SheetsPreviewMaker(string targetDir, ProgressHelper progress, int totalItemsCount, ExportParams.ExportFlags exportFlags)
            : base(exportFlags == ExportParams.ExportFlags.PdfMultiCad ? PDF_FileMask : DwfxFileMask, targetDir, totalItemsCount, progress) { }

        protected override void ProcessFile(string path)
        {
            RevitToEvvirel.Previews_Request(path);
        }
    }
}

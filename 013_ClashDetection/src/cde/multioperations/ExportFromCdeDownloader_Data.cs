/*
 * Holds the per-file record and the interruption state used by the downloader. ExportFromCdeData
 * carries the display name, an optional CDE link and the local path, which is filled in once a
 * download succeeds. InterruptionData keeps the reason, the file name, the result type and the
 * decision buttons to offer.
 */
using System;
using aux;
using cde;
using loader;

namespace cde.multioperations
{
public partial class ExportFromCdeDownloader
{
    internal class ExportFromCdeData
    {
        public string Name
        {
            get;
        }

        public System.Nullable<CdeFileLink> CdeLink
        {
            get;
        }

        public string Path
        {
            get;
            set;
        }

        public ExportFromCdeData(string name, System.Nullable<CdeFileLink> cdeLink)
        {
            Name = name;
            CdeLink = cdeLink;
            // Path stays null until a download succeeds.
            Path = null;
        }
    }

    internal class InterruptionData
    {
        private string FileName
        {
            get;
        }

        private string Reason
        {
            get;
        }

        public CdeResult Result
        {
            get;
        }

        public global::async.InterruptionViewParams Params
        {
            get;
        }

        /// <summary>
        /// Places the file name and the reason into the localized failure format.
        /// </summary>
        public string GenerateWarningText()
        {
            return string.Format(UserText.FailedToDownload_File_Reason, FileName, Reason);
        }

        /// <summary>
        /// Params falls back to its default when no decisions are passed, as in the unknown-error
        /// case.
        /// </summary>
        public InterruptionData(string reason, string fileName, CdeResult result, global::async.InterruptionViewParams @params = default(global::async.InterruptionViewParams))
        {
            Reason = reason;
            FileName = fileName;
            Result = result;
            Params = @params;
        }
    }
}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static SheetsImport;

namespace cde.multioperations
{
    /// <summary>
    /// A CDE file downloaded to be sent to 2D: its name, its CDE link and the local copy.
    /// </summary>
    internal class ToSheet2DFileData
    {
        public string Name { get; }
        public CdeFileLink? CdeLink { get; }
        public string Path { get; }

        public ToSheet2DFileData(string name, CdeFileLink? cdeLink, string path)
        {
            Name = name;
            CdeLink = cdeLink;
            Path = path;
        }

        /// The sheet is named after the CDE file, not after the downloaded copy.
        public FileData ToSheetImportData() => new FileData(Path, CdeLink, Name);
    }

    /// <summary>
    /// Downloads the selected CDE files as the export does (ExportFromCdeDownloader), with its
    /// interruptions (retry or skip a file), and hands on the files that arrived.
    /// </summary>
    internal class ToSheet2DFilesDownloader : IDisposable
    {
        internal class InterruptionMessage
        {
            public string Message { get; }
            public global::async.InterruptionViewParams Params { get; }

            public InterruptionMessage(string message, global::async.InterruptionViewParams @params)
            {
                Message = message;
                Params = @params;
            }
        }

        private ExportFromCdeDownloader downloader;

        public ToSheet2DFilesDownloader(HashSet<BaseMultiOperationItem> selectedItems)
        {
            downloader = new ExportFromCdeDownloader(selectedItems);
        }

        public float Progress => downloader?.Progress ?? 1f;

        public InterruptionMessage Interruption
        {
            get
            {
                var data = downloader?.Interruption;
                return data == null ? null : new InterruptionMessage(data.GenerateWarningText(), data.Params);
            }
        }

        public List<ToSheet2DFileData> LoadedFiles =>
            downloader == null ? new List<ToSheet2DFileData>() :
            downloader.LoadedFiles.Where(f => !string.IsNullOrEmpty(f.Path)).Select(f => new ToSheet2DFileData(f.Name, f.CdeLink, f.Path)).ToList();

        public void StartDownloading() => downloader?.StartDownloading();

        public void Dispose()
        {
            downloader = null;
        }
    }

    /// <summary>
    /// Keeps the downloaded files that can become a sheet: a PDF or DWFX document of one page.
    /// The pages are counted by the vector document processor, one file after another.
    /// </summary>
    internal class ToSheet2DFilesValidator : IDisposable
    {
        private static readonly string[] extensions = { ".pdf", ".dwfx" };

        private List<ToSheet2DFileData> files = new List<ToSheet2DFileData>();
        private int checkedCount;
        private bool disposed;

        public List<ToSheet2DFileData> ValidFiles { get; } = new List<ToSheet2DFileData>();

        public float Progress => files.Count == 0 ? (checkedCount < 0 ? 0f : 1f) : (float)checkedCount / files.Count;

        public ToSheet2DFilesValidator()
        {
            // Nothing is checked before StartValidation.
            checkedCount = -1;
        }

        public void StartValidation(List<ToSheet2DFileData> loadedFiles)
        {
            files = loadedFiles ?? new List<ToSheet2DFileData>();
            checkedCount = 0;
            CheckNext();
        }

        private void CheckNext()
        {
            if (disposed || checkedCount >= files.Count)
                return;
            var file = files[checkedCount];
            if (!extensions.Contains(System.IO.Path.GetExtension(file.Path)?.ToLowerInvariant()) || !File.Exists(file.Path))
            {
                checkedCount++;
                CheckNext();
                return;
            }
            VectorDocumentProcessor.Instance.AsyncGetDocumentPagesCount(file.Path, pagesCount =>
            {
                if (disposed)
                    return;
                if (pagesCount == 1)
                    ValidFiles.Add(file);
                checkedCount++;
                CheckNext();
            });
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}

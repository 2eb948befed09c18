/*
 * Polls a folder once a second for new files that match a mask, hands each fully written file to a
 * subclass's ProcessFile once, and reports progress as processed count over an expected total.
 * Create picks the subclass from the export flags and attaches the state file. AsyncStart then
 * records the files already present so they are skipped, and runs the scan loop on a background
 * task. Dispose sets a stop flag that ends the loop at its next check, and a stopped scanner
 * cannot be started again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using vimexp;
using static ralveto.Utils;

namespace RevitToBeldelin.Sheets
{
    internal abstract class ExportedFilesScanner : IDisposable
    {
        /// <summary>
        /// Holds full paths as returned by EnumerateFiles, for both the files recorded at start and
        /// every file handed to ProcessFile, so its count drives the progress numerator.
        /// </summary>
        private readonly HashSet<string> _processedFiles = new HashSet<string>();
        private readonly ProgressHelper _progress;
        private readonly string _fileMask;
        private readonly int _totalItemsExpected;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Scan reads it on the
        /// background task.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Set by Create after construction, and the progress step in Scan uses it, so scanners
        /// must come from Create rather than from the constructors alone.
        /// </summary>
        private ExportStateFile _exportStateFile;

        private Task _task;

        protected string TargetDir { get; }

        protected ExportedFilesScanner(string fileMask, string targetDir, int totalItemsExpected, ProgressHelper progress)
        {
            _fileMask = fileMask;
            TargetDir = targetDir;
            _totalItemsExpected = totalItemsExpected;
            _progress = progress;
        }

        protected abstract void ProcessFile(string path);

        /// <summary>
        /// Marks files that are already present and ready as processed without calling ProcessFile,
        /// so leftovers from an earlier run are not reprocessed; they still count toward the
        /// progress numerator.
        /// </summary>
        private void Start()
        {
            foreach (var fileName in Directory.EnumerateFiles(TargetDir, _fileMask))
            {
                if (!_processedFiles.Contains(fileName))
                {
                    if (IsFileReady(fileName))
                    {
                        _processedFiles.Add(fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass re-enumerates the folder and picks up only unseen files whose writer has
        /// released them; files still being written are retried on the next pass a second later.
        /// </summary>
        private void Scan()
        {
            while (!_stop)
            {
                foreach (var fileName in Directory.EnumerateFiles(TargetDir, _fileMask))
                {
                    if (!_processedFiles.Contains(fileName))
                    {
                        if (IsFileReady(fileName))
                        {
                            // Recorded before processing, so a file whose processing throws is
                            // logged and never retried.
                            _processedFiles.Add(fileName);

                            try
                            {
                                ProcessFile(fileName);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("ExportedFilesScanner: Failed to process {0}: {1}", fileName, ex);
                            }

                            // Copied into locals so the progress task reports this file's count
                            // even if the loop moves on before the task runs. With 3 of 10 done,
                            // the message is " 3/10" and the value is 0.3; a zero total gives an
                            // infinite or NaN float rather than an exception.
                            var processedItemsCount = _processedFiles.Count;
                            var totalItemsCount = _totalItemsExpected;
                            // Progress and state-file updates run off the scan thread, so several
                            // can be in flight at once and finish out of order.
                            Task.Run(() =>
                            {
                                _exportStateFile.IncrementSheetIndex();
                                _progress.ExMessage = $" {processedItemsCount}/{totalItemsCount}";
                                _progress.SetValue((float)processedItemsCount / totalItemsCount, _progress);
                            });
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Does not wait for Scan; the loop exits only after it finishes its current pass or sleep
        /// and then sees the flag.
        /// </summary>
        private void Stop()
        {
            _stop = true;
            _task = null;
            Log.Write("ExportedFilesScanner: Stopped");
        }

        protected virtual void Dispose(bool disposing)
        {
            Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private static bool IsFileReady(string filePath)
        {
            // Opening with FileShare.None fails while any other handle is open, and an empty file
            // counts as not ready. Any exception, including a file that has vanished, just means
            // it is tried again on the next pass.
            try
            {
                // If we can open the file, it's likely not open for writing elsewhere.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Additionally, we can check if the file is not 0 bytes, 
                    //      which would also imply the file hasn't been fully written yet.
                    return stream.Length > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses to run twice or after Stop. The start-time snapshot must happen here, before the
        /// loop starts, or files already present would be processed.
        /// </summary>
        public void AsyncStart()
        {
            var type = GetType();
            var name = type.FullName;
            if (_stop)
            {
                Log.Write("ExportedFilesScanner: Trying to start {0} while already stopped", name);
                return;
            }

            if (_task != null)
            {
                Log.Write("ExportedFilesScanner: Trying to start {0} while already running", name);
                return;
            }
            Start();
            Log.Write($"ExportedFilesScanner: Starting '{name}', processedFiles.Count={_processedFiles.Count}");
            _task = Task.Run(Scan);
        }

        internal static ExportedFilesScanner Create(ExportParams.ExportFlags exportFlags, string targetDir
            , ProgressHelper progress, int totalItemsCount, ExportStateFile exportStateFile)
        {
            // The DWF converter is chosen whenever UseDwfConverter is set, whatever other flags
            // are present. The Start helpers only construct the scanner, and nothing runs until
            // AsyncStart.
            var scanner = exportFlags.HasFlag(ExportParams.ExportFlags.UseDwfConverter) ?
                        StartDwfConverterAndPreviewMaker(targetDir, progress, totalItemsCount)
                        : StartSheetsPreviewMaker(targetDir, progress, totalItemsCount, exportFlags);
            scanner._exportStateFile = exportStateFile;
            return scanner;
        }

        private static ExportedFilesScanner StartSheetsPreviewMaker(string targetDir, ProgressHelper progress,
            int totalItemsCount, ExportParams.ExportFlags exportFlags)
        {
            return new SheetsPreviewMaker(targetDir, progress, totalItemsCount, exportFlags);
        }

        private static ExportedFilesScanner StartDwfConverterAndPreviewMaker(string targetDir, ProgressHelper progress,
            int totalItemsCount)
        {
            return new DwfConverterAndPreviewMaker(targetDir, progress, totalItemsCount);
        }
    }
}

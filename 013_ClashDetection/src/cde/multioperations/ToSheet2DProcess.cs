/*
 * Runs the convert-to-2D-sheet job as an enumerable process in three stages. It downloads the
 * selected items, validates the downloaded files, then imports or links the valid files as sheets
 * at the target sheet and path. Progress is a weighted sum of the downloader's and validator's own
 * progress until a final fixed step. The routine is a lazy iterator, so nothing starts until the
 * process is enumerated.
 */
using amazon.lib;
using static amazon.lib.Box;
using static amazon.lib.Forge;
using static amazon.lib.Procore;
using async;
using aux;
using cde.util;
using System.Collections.Generic;
using static SheetsImport;

namespace cde.multioperations
{
    /// <summary>
    /// Outer class that controls inner process classes and aggregates their Progress<br></br>
    /// <br></br>
    /// Suitable for the process that uses downloading files as a first process stage<br></br>
    /// Validates downloaded files during the second process stage
    /// </summary>
    public class ToSheet2DProcess : EnumerableProcess
    {
        /// <summary>
        /// Weights sum to 0.95, leaving the last 0.05 for the finishing step. Example: download
        /// half done gives 0.375. Download done and validation half done gives 0.75 + 0.10 = 0.85.
        /// </summary>
        private const float DownloaderProgressFactor = .75f;
        private const float ValidatorProgressFactor = .20f;

        private ToSheet2DFilesDownloader downloader;
        private ToSheet2DFilesValidator validator;

        private ralveto.Project.Sheet targetSheet;
        private List<string> targetPath;



        public ToSheet2DProcess(HashSet<BaseMultiOperationItem> selectedItems, ralveto.Project.Sheet targetSheet, List<string> targetPath)
        {
            this.targetSheet = targetSheet;
            this.targetPath = targetPath;

            downloader = new ToSheet2DFilesDownloader(selectedItems);
            validator = new ToSheet2DFilesValidator();

            Operation = UserText.DownloadingDocs;
            // Only creates the iterator; downloading begins on the first enumeration step.
            Process = ProcessRoutine();
            IsAbortable = true;
        }


        private IEnumerable<float> ProcessRoutine()
        {
            downloader.StartDownloading();
            while (downloader.Progress < 1f)//download
            {
                Progress = CalcProgress();
                // When the downloader reports an interruption, its message and parameters are
                // shown as a confirmation during that step.
                if (downloader.Interruption != null)
                {
                    var data = downloader.Interruption;
                    Trace.Instance.Confirmation(data.Message, data.Params);
                }

                yield return Progress;
            }

            // Validation starts only after every download has finished, and it receives the loaded
            // files.
            validator.StartValidation(downloader.LoadedFiles);
            while (validator.Progress < 1f)//validate
            {
                Progress = CalcProgress();
                yield return Progress;
            }

            Progress = .95f;//finish
            yield return Progress;

            // Example: 5 loaded files with 3 valid reports 2 invalid files.
            if (validator.ValidFiles.Count < downloader.LoadedFiles.Count)
            {
                var inValidFilesCount = downloader.LoadedFiles.Count - validator.ValidFiles.Count;
                Trace.Warning(string.Format(aux.UserText.XCDEDocsInvalidForSheets, inValidFilesCount));
            }
            Progress = 1f;
            yield return Progress;

            // With no valid files the process ends after the warning, and nothing is imported.
            if (validator.ValidFiles.Count == 0)
            {
                Trace.Warning(UserText.NoneCDEDocsValidForSheets);
                yield break;
            }

            var filesData = new List<FileData>();
            foreach (ToSheet2DFileData validFile in validator.ValidFiles)
            {
                FileData data = validFile.ToSheetImportData();
                filesData.Add(data);
            }

            // The import runs after progress has already reported 1.
            Singleton<SheetsImport>.Instance.ImportOrLinkCdeSheets(filesData, targetSheet, targetPath);
        }

        private float CalcProgress() => downloader.Progress * DownloaderProgressFactor + validator.Progress * ValidatorProgressFactor;

        /// <summary>
        /// Disposes the base process first, then both stage helpers.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            downloader.Dispose();
            validator.Dispose();
        }
    }
}

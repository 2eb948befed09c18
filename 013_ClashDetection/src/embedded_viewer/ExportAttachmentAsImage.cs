/*
 * Saves a marker's attachment to a local file the user picks. The public Export opens a native
 * save dialog. On approval it creates the private iterator Export and hands it to the progress
 * screen. That iterator requests the attachment, downloads the image bytes from the returned path
 * and writes them to disk. When the progress screen reports completion, feature state is reverted
 * and the saved file is shown in the system file browser where possible. Progress is a local value
 * shared by the iterator and its nested callbacks, and the wait loop ends only once a callback
 * sets it to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace embedded_viewer
{
    public class ExportAttachmentAsImage
    {
        /// <summary>
        /// Returns at once when no project is loaded. The dialog is shown without waiting, so all
        /// later work happens inside onDialogueResult.
        /// </summary>
        public void Export(MarkerAttach attach)
        {
            if (LoadedProject.Instance == null)
            {
                return;
            }

            var attachment = attach.comment;
            Action<bool, string> onDialogueResult = (bool approved, string fullPath ) =>
            {
                if (!approved)
                    return;

                // Creating the iterator runs none of its body. The attachment request starts only
                // when the progress screen first advances it.
                var process = Export(fullPath, attach.marker, attachment);
                ui.screens.ProgressScreen.OperationName = string.Format(aux.UserText.Exporting, attachment.Filename);
                ui.screens.ProgressScreen.Information = string.Empty;

                Action<@async.IEnumerableProcess> onSourceComplete = (proc) =>
                {
                    application.logic.FeaturesController.Instance.RevertState();
                    aux.TypeHelper.TryShowPathInExplorer(fullPath);
                };
                Action<@async.UserDecisionEnum > onUserCancel = (@async.UserDecisionEnum decision) =>
                {
                };
                ui.screens.ProgressScreen.Run(process, onUserCancel, onSourceComplete, true);
            };

            // The filter is built from the attachment's own extension. When the name has none, an
            // empty string is passed as the filter.
            var extensionsFilter = string.Empty;
            var extension = aux.TypeHelper.GetFileExtensionNoDot(attachment.Filename);
            if (!string.IsNullOrEmpty(extension))
            {
                extensionsFilter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(extension, "Files"));
            }

            // Colons in the suggested name become dots, so a name such as a:b reaches the dialog
            // as a.b.
            var fileName = attachment.Filename.Replace(':', '.');
            NativeDialogs.ShowSaveFileDialog(onDialogueResult, fileName, extensionsFilter);
        }

        IEnumerable<float> Export(string fullPath, vim.Marker marker, vim.Marker.AttachmentComment attachment)
        {
            // The callbacks below capture this variable, and any of them setting it to 1 ends the
            // wait loop. A null attachment ends the iterator before anything is yielded.
            float ExportingProgress = 0f;
            if (LoadedProject.Instance == null || attachment == null)
                yield break;

            ExportingProgress = 0.25f;
            if (marker == null || string.IsNullOrEmpty(fullPath))
            {
                ExportingProgress = 1f;
                yield break;
            }

            // A failed result or an empty download path sets progress to 1 without writing
            // anything, so the wait loop still ends.
            Action<amazon.lib.ResultInfo, string> callback = (result, path) =>
            {
                if (result.res != amazon.lib.Result.Pass || string.IsNullOrEmpty(path))
                {
                    ExportingProgress = 1f;
                    return;
                }

                Action<byte[]> onSpriteLoaded = (buffer) =>
                {
                    ExportRawData(fullPath, buffer, attachment);
                    ExportingProgress = 1f;
                };

                // Progress reaches 1 only after the bytes arrive and ExportRawData has run, so
                // completion follows the write.
                ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, onSpriteLoaded);
            };

            vim.Marker.api.RequestAttachment(marker, attachment, false, callback);
            // Yields the current value each time the progress screen advances the iterator, then
            // yields 1 once more before ending.
            while (ExportingProgress < 1f)
                yield return ExportingProgress;

            yield return 1f;
        }

        /// <summary>
        /// Writes the downloaded bytes to path, replacing any existing file there. Null bytes or an
        /// empty path show a confirmation prompt. Exceptions are logged and shown as an error, so
        /// they do not reach the progress screen.
        /// </summary>
        void ExportRawData(string path, byte[] buffer, vim.Marker.AttachmentComment Attachment)
        {
            try
            {
                if (buffer == null || string.IsNullOrEmpty(path))
                {
                    Trace.Confirmation(string.Format(UserText.CantExportItem, Attachment.Filename), UserText.Continue, UserText.Cancel);
                    return;
                }
                System.IO.File.WriteAllBytes(path, buffer);
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
                Trace.Error(string.Format(UserText.CantExportItem, Attachment.Filename));
            }
        }
    }
}

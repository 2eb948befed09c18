/*
 * Runs a batch of paths from a viewer RPC request through a handler object (import or scheduling)
 * bound to one project reference, and turns the outcome into a Response. Each handler follows the
 * same order: await Exec, convert any exception from it into a Fail response, report failures in
 * the markers window on the UI context, free the handler's resources, then close the markers
 * window when it shows no error. The partial class also declares result structs that pair an
 * App.ResultExt with the values each step hands back, plus a native bitmap header layout.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using amazon.lib;
using static amazon.lib.RevisionControl;
using vimexp;
using ralveto;
using vim.Rpc;
using vim.ViewerRpc;
using Project = ralveto.Project;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        #region DPI
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the struct lines up with the
        /// Win32 bitmap info header when marshalled; reordering or resizing a field breaks that
        /// match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public Int32 biSize;
            public Int32 biWidth;
            public Int32 biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public Int32 biCompression;
            public Int32 biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public Int32 biClrUsed;
            public Int32 biClrImportant;
        }

        #endregion

        #region ResultLockDB
        public struct ResultLockDB
        {
            public App.ResultExt resExt;
            public ProgressAsyncInterface progress;
        }
        #endregion
        #region ResultCreateProject
        public struct ResultCreateProject
        {
            public App.ResultExt resExt;
            public Project project;
            public bool back;
        }
        #endregion
        #region ResultSelectProject
        public struct ResultSelectProject
        {
            public App.ResultExt resExt;
            public ProjectItem projectItem;
            public Answer answer;
            public enum Answer
            {
                Cancel,
                Ok,
                Back,
                // the project picker's other ways out (AppShareGUIMaster.selectProjectAsync)
                OpenProject,
                Logout
            }
        }
        #endregion
        #region ResultTryUpdate
        struct ResultTryUpdate
        {
            public App.ResultExt resExt;
            public ProgressAsyncInterface progress;
            public Project project;
        }
        #endregion
        #region ResultGetProjectTitleAndPreview
        struct ResultGetProjectTitleAndPreview
        {
            public App.ResultExt resExt;
            public string title;
        }
        #endregion
        #region ResultMoveImportToViewer
        public struct ResultMoveImportToViewer
        {
            public App.ResultExt resExt;
            public DorviLin.AppViewerMirrorClient client;
        }
        #endregion
        #region ResultLaunchViewer
        public struct ResultLaunchViewer
        {
            public App.ResultExt resExt;
            public DorviLin.AppViewerMirrorClient client;
        }
        #endregion
        #region ResultExportClashes
        struct ResultExportClashes
        {
            public App.ResultExt resExt;
            public int viewer_peerid;
        }
        #endregion

        public async Task<Response> MultiImport(vim.ViewerRpc.MultiImportRequest request)
        {
            // The project reference is built from the request's bucket name and file path, with
            // null as its third argument.
            var importer = new MultipleImportHandler(this, request.Paths, new ralveto.ProjectReference(request.Project.bucketName, request.Project.filePath, null));

            Response res;
            try
            {
                // Exceptions thrown by Exec are caught below, so the cleanup and window handling
                // that follow still run and the caller gets a Fail response instead of a faulted
                // task.
                res = await importer.Exec();
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
                res = new Response
                {
                    Status = ResultStatus.Fail,
                    Message = "Exception encountered during import of multiple files"
                };
            }

            if (res.Status == ResultStatus.Fail)
            {
                // CurrentFilePath is read after Exec, so it names the file being handled when
                // processing stopped; if it is null or empty the message falls back to the generic
                // form.
                var failedFile = importer.CurrentFilePath;
                var message = String.IsNullOrEmpty(failedFile)
                    ? "MultiImport ended with failure: " + res.Message
                    : "Failed to process " + failedFile + ": " + res.Message;

                Log.Warning(message);

                // The markers window is touched only after switching to the UI synchronization
                // context; the second argument is true only when a failed file could be named.
                await App.SynchronizationContextUI;
                App.THIS.markersWindow?.show_error(message, !String.IsNullOrEmpty(failedFile));
            }
            else
            {
                Log.Write("MultiImport ended without failures");
            }

            // Success always keeps conversion folders and the log; on Fail they are kept only when
            // the global keep-branch-on-fail setting is on, e.g. Fail with the setting off passes
            // false.
            bool keepConversionFoldersAndLog = res.Status == ResultStatus.Success || ralveto.Utils.GlobalConfig.IsKeepBranchOnFail();
            importer.freeResources(keepConversionFoldersAndLog);

            // With no markers window the lifted comparison null == false is false, so close runs
            // only when a window exists and is not showing an error, which leaves a reported error
            // on screen.
            if (App.THIS.markersWindow?.error_show == false)
            {
                await App.SynchronizationContextUI;
                App.THIS.markersWindow.close();
                App.THIS.markersWindow = null;
            }

            // Only status and message are copied into a new Response.
            return new Response() { Status = res.Status, Message = res.Message };
        }

        public async Task<Response> MultiScheduling(vim.ViewerRpc.MultiImportRequest request)
        {
            // Same flow as MultiImport, but each path is handed to the schedule handler.
            var scheduler = new MultipleScheduleHandler(this, request.Paths, new ralveto.ProjectReference(request.Project.bucketName, request.Project.filePath, null));

            Response res;
            try
            {
                res = await scheduler.Exec();
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
                res = new Response
                {
                    Status = ResultStatus.Fail,
                    Message = "Exception encountered during import of multiple files"
                };
            }

            if (res.Status == ResultStatus.Fail)
            {
                // The scheduling handler's current file is not read here, so the message never
                // names a file and show_error gets false.
                var message = "MultiScheduling ended with failure: "+ res.Message;
                Log.Warning(message);

                await App.SynchronizationContextUI;
                App.THIS.markersWindow?.show_error(message, false);
            }
            else
            {
                Log.Write("MultiScheduling ended without failures");
            }

            // Same retention rule as in MultiImport: keep on success, or on failure when
            // keep-branch-on-fail is set.
            bool keepConversionFoldersAndLog = res.Status == ResultStatus.Success || ralveto.Utils.GlobalConfig.IsKeepBranchOnFail();
            scheduler.freeResources(keepConversionFoldersAndLog);

            // As in MultiImport, the window closes only when it exists and shows no error.
            if (App.THIS.markersWindow?.error_show == false)
            {
                await App.SynchronizationContextUI;
                App.THIS.markersWindow.close();
                App.THIS.markersWindow = null;
            }

            return new Response() { Status = res.Status, Message = res.Message };
        }
    }
}

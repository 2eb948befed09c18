/*
 * Turns callback-based content requests and a project-duplication workflow into awaitable tasks.
 * TaskRequestContents completes a TaskCompletionSource when the request callback fires.
 * TaskDublicate makes a new project folder named from the source folder, then copies files without
 * clash data, and without markers unless issues are exported. It then adjusts markers and opens
 * the copy as a project. For cloud sources it also unlinks or updates CDE-linked sheets and
 * converts the database and user properties to local form. Progress is split into phases, with
 * each phase's 0–1 value remapped into its own slice of the caller's range.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Collections.Generic;
using LitJson;
using System.Runtime.InteropServices;

using Guid = System.Guid;
using Project = ralveto.Project;
using ProjectReference = ralveto.ProjectReference;
using ProgressAsyncInterface = ralveto.ProgressAsyncInterface;
using Marker = vim.Marker;

namespace amazon.lib {
    public static partial class RevisionControl {
        public class TaskRequestContents {
            public struct Res {
                public ResultInfo resInfo;
            }

            /// <summary>
            /// The task finishes only when Prj4_RequestContent invokes the callback, and that
            /// callback's ResultInfo becomes the result. A second invocation would make SetResult
            /// throw.
            /// </summary>
            public Task<Res> DoAsync(List<Project.IContent> contents, Project.ContentSubtype subtype, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, System.Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, System.Action<bool?>> skipRequest = null) {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

                RevisionControl.Prj4_RequestContent(
                    contents, subtype,
                    (ResultInfo resInfo) => {
                        Res res = new Res();
                        res.resInfo = resInfo;

                        tcs.SetResult(res);
                    },
                    progress, numAttemps, priority, skipRequest);
                
                return tcs.Task;
            }

            /// <summary>
            /// Same adapter as the other overload, but the request is tied to a given project and
            /// passes includeCDELinks through.
            /// </summary>
            public Task<Res> DoAsync(Project prj, List<Project.IContent> contents, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, System.Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, System.Action<bool?>> skipRequest = null, bool includeCDELinks = true) {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

                RevisionControl.Prj4_requestContent(
                    prj, contents,
                    (ResultInfo resInfo) => {
                        Res res = new Res();
                        res.resInfo = resInfo;

                        tcs.SetResult(res);
                    },
                    progress, numAttemps, priority, skipRequest, includeCDELinks);

                return tcs.Task;
            }
        }

        private partial class TaskDublicate {
	        public struct Res {
		        public ResultInfo resInfo;
		        public ralveto.ProjectReference projectReference;
	        }

            /// <summary>
            /// The result holds a reference to the new copy only when resInfo is Ok. The revision
            /// argument is passed on to the database cloud-to-local conversion.
            /// </summary>
            public async Task<Res> DoAsync(
                ProgressAsyncInterface progressAsync, ralveto.ProjectReference srcRef, bool exportIssues, 
                ITaskSheetsUnlinkFromCDE taskSheetsUnlinkFromCDE = null,
                int revision = -1
            ) {
                Log.Write("TaskDublicate: start");

                Res res = new Res();
                res.resInfo = ResultInfo.Ok;

                string folderPath = null;
                // Deletes the new folder recursively and ignores errors. While folderPath is still
                // null, nothing is deleted, so an early failure leaves nothing to clean.
                System.Action softCleanup = () => {
                    if (!string.IsNullOrEmpty(folderPath)) {
                        try {
                            Directory.Delete(folderPath, true);
                        } catch {}
                    }
                };

                string folderName = null;
	            // Strips a "P_" prefix and a trailing "_<number>" suffix. For example,
	            // "P_House_12" becomes "House_12", whose last "_" is at index 5 and 5 < 8-2, and
	            // "12" parses, giving "House". "House_1" keeps its suffix because 5 < 7-2 fails.
	            string trimPref = srcRef.FolderName;
	            if (trimPref.StartsWith("P_") && trimPref.Length > 2) {
		            trimPref = trimPref.Substring(2);
	            }
	            int revDelimInd = trimPref.LastIndexOf("_");
	            if (revDelimInd > 0 && revDelimInd < trimPref.Length - 2) {
		            var rev_str = trimPref.Substring(revDelimInd + 1);
		            if(int.TryParse(rev_str, out var rev)) {
			            trimPref = trimPref.Substring(0, revDelimInd);
		            }
	            }
	            // Creates the destination folder from the trimmed base name, and folderName
	            // receives the actual folder name.
	            res.resInfo = prj4_createProjectFolder(trimPref, out folderName);
                if(!res.resInfo.IsOk) {
                    return res;
                }

                folderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folderName);

                // Copying fills 0–0.6 of the overall progress. Post-processing fills 0.6 up to 1
                // minus the unlink share. The last 0.2 is reserved only for a cloud source with an
                // unlink task, so it is 0.6–0.8 then 0.8–1.0, otherwise 0.6–1.0.
                float progressCopy = 0.6f;
                float progressUnlinkSheets = 0f;
                if(srcRef.IsCloudProject()) {
                    if(taskSheetsUnlinkFromCDE != null) {
                        progressUnlinkSheets = 0.2f;
                    }
                }

                ProgressAsyncInterface progress = null;
                if(progressAsync != null) {
                    // Scales the copy's own progress into the first slice, so 0.5 reports 0.3.
                    progress = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) => {
                        string message;
                        float value = prs.Get(out message);
                        progressAsync.set(value*progressCopy, message);
                    }, progressAsync.IsMainThreadUpdate());

                    // The lambda captures the variable, not its current value. Because of that,
                    // this and later listeners all cancel whichever ProgressAsync is assigned to
                    // progress when cancel is requested.
                    progressAsync.AddCancelRequestListener(() => { progress.CancelRequest(); });
                }

                using(var timer = new ralveto.Utils.LogStopwatch("TaskDublicate: copy project files")) {
                    // Names are matched case-insensitively. Clash data is always left out, and
                    // markers are left out when issues are not exported.
                    var excludeFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
	                excludeFiles.Add(".clashes");
	                if(!exportIssues) {
		                excludeFiles.Add(".markers");
	                }

	                var excludeDBFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
	                excludeDBFiles.Add("clashes.db");

	                // Copies from the source folder under the working folder into the new folder.
	                // A failed copy removes the partial folder.
	                ResultInfo resLoop = ralveto.Utils.DirectoryCopy(
		                Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, srcRef.FolderName), folderPath, true, progress, excludeFiles, excludeDBFiles);
                    if(!resLoop.IsOk) {
                        res.resInfo = resLoop;
                        softCleanup();
                        return res;
                    }
                }

                if (progressAsync != null) {
                    progress = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) => {
                        string message;
                        float value = prs.Get(out message);
                        // Maps phase progress into the middle slice. For example, 0.5 with a 0.2
                        // unlink share gives 0.6 + 0.5·0.2 = 0.7.
                        progressAsync.set(progressCopy + value*(1f - progressCopy - progressUnlinkSheets), message);
                    }, progressAsync.IsMainThreadUpdate());

                    progressAsync.AddCancelRequestListener(() => { progress.CancelRequest(); });
                }

                if(exportIssues) {
                    if(srcRef.IsCloudProject()) {
		                using (new ralveto.Utils.LogStopwatch("TaskDublicate: convert markers")) {
                            // The copy's project file sits beside its folder as folderPath +
                            // ".vimproj". Only cloud sources need their markers converted to local
                            // ones.
                            ProjectReference tmpProjectReference = new ProjectReference(folderPath + ".vimproj");
                            vim.MarkerAPI.Cache markerAPICache = new vim.MarkerAPI.Cache();
                            markerAPICache.OpenProject(tmpProjectReference, null, false);
                            markerAPICache.ConvertCloudToLocal();
                            markerAPICache.CloseProject();
		                }
                    }
                } else {
                    // When issues are not exported, every marker in the copy is deleted.
                    ProjectReference tmpProjectReference = new ProjectReference(folderPath + ".vimproj");
                    vim.MarkerAPI.Cache markerAPICache = new vim.MarkerAPI.Cache();
                    markerAPICache.OpenProject(tmpProjectReference, null, false);
                    markerAPICache.DeleteAllMarkers();
                    markerAPICache.CloseProject();
                }

                Project prjAutocad = null;
                try {
                    // If opening fails, the exception is logged and returned as ExceptionInMethod,
                    // and the new folder is removed.
                    prjAutocad = Project.Open(folderPath + ".vimproj");

                } catch(Exception exc) {
					Log.Write(exc.ToString());
					res.resInfo = new ResultInfo(Result.ExceptionInMethod, exc.Message, exc);
                    softCleanup();
                    return res;
                }

                if(srcRef.IsCloudProject()) {
                    // Only cloud copies go through conversion. For local sources, resInfo stays Ok
                    // and execution goes straight to finalisation.
                    prjAutocad.DisableDocumentCache();

                    prjAutocad.Prj4_selectViewerRevision();

                    var sheets = prjAutocad.GetListSheets();
                    List<Project.Sheet> linkedSheets = new List<Project.Sheet>();
                    // Collects the sheets whose body reports a CDE link at index 1.
                    foreach (Project.Sheet sheet in sheets) {
                        if (sheet.Body.IsCDELinkByIndex(1)) {
                            linkedSheets.Add(sheet);
                        }
                    }

                    if(linkedSheets.Count > 0) {
                        if (taskSheetsUnlinkFromCDE != null) {
                            if (progressAsync != null) {
                                progress = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) => {
                                    string message;
                                    float value = prs.Get(out message);
                                    // Maps unlink progress into the final slice, so 0.5 gives 1 -
                                    // 0.2 + 0.5·0.2 = 0.9.
                                    progressAsync.set(1f - progressUnlinkSheets + value*progressUnlinkSheets, message);
                                }, progressAsync.IsMainThreadUpdate());

                                progressAsync.AddCancelRequestListener(() => { progress.CancelRequest(); });
                            }

                            // Only the unlink task's result is kept. Without a task, each linked
                            // sheet is re-created as a regular sheet from its local file at index
                            // 1, and the loop stops at the first failing sheet.
                            TaskSheetsUnlinkFromCDERes unlinkRes = await taskSheetsUnlinkFromCDE.DoAsync(linkedSheets, false, progress);
                            res.resInfo = unlinkRes.resInfo;
                        } else {
                            foreach(var sheet in linkedSheets) {
                                res.resInfo = sheet.UpdateRegular(
                                   null, null, null,
                                    Project.Sheet.SubType(sheet.Body.FullLocalPathByIndex(1)),
                                    sheet.PageNumber, sheet.Rotation,
                                    sheet.sheet, sheet.sheet == null ? string.Empty : sheet.sheet.GetRevision(),
                                   false);
                                if(!res.resInfo.IsOk) {
                                    break;
                                }
                            }
                        }
                    }

                    using(new ralveto.Utils.LogStopwatch("TaskDublicate: convert db")) {
                        if(res.resInfo.IsOk) {
                            // Runs only if sheet handling succeeded, so an earlier failure is not
                            // overwritten.
                            res.resInfo = prjAutocad.CloudToLocal(revision);
                        }
                    }

                    if(res.resInfo.IsOk) {
                        // The CDE cache is closed before its .cde folder is deleted. Deletion
                        // errors are ignored.
                        prjAutocad.cdesCache.Close();
                        try {
                            Directory.Delete(Path.Combine(folderPath, ".cde"), true);
                        }
                        catch { }
                    }

                    if(res.resInfo.IsOk) {
                        // User properties must be opened before they can be converted.
                        res.resInfo = prjAutocad.UserProps.Open(prjAutocad, null);
                        if(res.resInfo.IsOk) {
                            res.resInfo = prjAutocad.UserProps.CloudToLocal();
                        }
                    }
                }

                // Any failure from the cloud steps disposes the project and deletes the new
                // folder.
                if(!res.resInfo.IsOk) {
                    prjAutocad.Dispose();
                    softCleanup();
                    return res;
                }

                // Clears scheduled tasks and collects garbage on the copy before disposal.
                prjAutocad.ClearScheduledTasks();
                prjAutocad.Prj4_GC();

                // A fresh reference is built from the opened project's file path before the
                // project is disposed.
                res.projectReference = new ProjectReference(prjAutocad.GetProjectReference().FilePath);
                prjAutocad.Dispose();

                Log.Write("TaskDublicate: end");

                return res;
            }
        }
    }
}

#if !VS_FORMAT
#define USE_REVISION_CONTROL /// only for mono
#endif// not VS_FORMAT

using static DorviLin.RPC;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using Newtonsoft.Json;
using vim;
using ralveto.db;
using static amazon.lib.Web;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public static void Prj4_RequestUploadProject(CreateProjectParams prms, Project project, Action<ResultInfo, Project> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
        {
            Action<ResultInfo, Project> ans = (res, prj) =>
            {
                if (answer != null)
                {
                    if (answerInMainThread)
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(res, prj);
                        });
                    else
                        answer(res, prj);
                }
            };

            System.Threading.ThreadPool.QueueUserWorkItem(_state =>
            {
                Project prj = project;
                try
                {
                    var res = Prj4_UploadProject(prms, ref prj, progressAsync, null, false);
                    ans(res, prj);
                }
                catch (Exception exc)
                {
                    ans(new ResultInfo(Result.Error, null, exc), prj);
                }
            });
        }

        public static void Prj4_RequestDublicate(ProjectReference srcRef, int revision, bool exportIssues, Action<ResultInfo, ProjectReference> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true, ITaskSheetsUnlinkFromCDE taskSheetsUnlinkFromCDE = null)
        {
            Task.Run(() =>
            {
                var task = new TaskDublicate().DoAsync(progressAsync, srcRef, exportIssues, taskSheetsUnlinkFromCDE, revision);
                task.ContinueWith((t) =>
                {
                    try
                    {
                        var res = t.Result;
                        if (answer != null)
                        {
                            if (answerInMainThread)
                                vim.MainThreadActions.Add(() =>
                                {
                                    answer(res.resInfo, res.projectReference);
                                });
                            else
                                answer(res.resInfo, res.projectReference);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                        if (answer != null && (t.IsFaulted || t.IsCanceled))
                        {
                            var errRes = new ResultInfo(Result.Error, null, e);
                            if (answerInMainThread)
                                vim.MainThreadActions.Add(() =>
                                {
                                    answer(errRes, null);
                                });
                            else
                                answer(errRes, null);
                        }
                    }
                });
            });
        }

        static ResultInfo Prj4_ExportToEXE(ProjectReference projectReference, string zipPath, bool forOSX, ProgressAsyncInterface progressAsync)
        {
            string zipName;
            string runTimeFromPath;
            string tmpProjectFromPath;
            string pathTmp = null, tmpProjectToPath;
            string projectConfig;

            ResultInfo checkProgress()
            {
                if (progressAsync?.isCancelRequest() ?? false)
                {
                    Log.Write("ExportToEXE: canceled");
                    return new ResultInfo(Result.Cancelled);
                }
                return ResultInfo.Ok;
            }

            ResultInfo checkResult(ResultInfo res)
            {
                var resProgress = checkProgress();
                if (!resProgress.IsOk)
                    return resProgress;

                if (!res.IsOk)
                    Log.Write("ExportToEXE: result " + res.ToString());

                return res;
            }

            void deleteTmp()
            {
                try
                {
                    Directory.Delete(pathTmp, true);
                }
                catch
                {
                }
            }

            string runtimeToPath;
            string streamingAssetToPath;
            try
            {
                if (progressAsync != null) progressAsync.set(0);

                Log.Write("ExportToEXE: " + zipPath);
                var installLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Editor", "Location");
                if (string.IsNullOrEmpty(installLocation))
                    installLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Editor", "Location");

                // EDITOR
                if (string.IsNullOrEmpty(installLocation))
                    return new ResultInfo(Result.Error, "Editor not found");

                var tmpPath = Path.GetTempFileName();
                File.Delete(tmpPath);
                Directory.CreateDirectory(tmpPath);
                pathTmp = tmpPath;

                //  ********  RUNTIME **********

                string editorDir = null;
                if (forOSX)
                {
                    zipName = Path.GetFileName(zipPath);
                    int lastIndexOfZip = zipName.LastIndexOf(".zip", StringComparison.InvariantCultureIgnoreCase);
                    if (lastIndexOfZip > 0)
                        zipName = zipName.Substring(0, lastIndexOfZip);
                    runtimeToPath = Path.Combine(pathTmp, zipName);

                    editorDir = Path.GetDirectoryName(installLocation);
                    runTimeFromPath = Path.Combine(editorDir, "templates/mac");
                }
                else
                {
                    var installWindowsToPath = pathTmp;
                    var viewerLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Viewer", "Location");
                    if (string.IsNullOrEmpty(viewerLocation))
                        viewerLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Viewer", "Location");

                    if (string.IsNullOrEmpty(viewerLocation))
                        return new ResultInfo(Result.Error, "Viewer not found");

                    runTimeFromPath = Path.GetDirectoryName(viewerLocation);
                    editorDir = Path.GetDirectoryName(installLocation);
                    var toolsDir = Path.Combine(editorDir, "tools");
                    runtimeToPath = installWindowsToPath;
                }

                Log.Write("ExportToEXE: copy runtime");
                var copyPath = forOSX ? runtimeToPath : pathTmp;
                var res = ralveto.Utils.DirectoryCopy(runTimeFromPath, copyPath, true, null, null, null);
                res = checkResult(res);
                if (!res.IsOk)
                {
                    deleteTmp();
                    return res;
                }

                if (forOSX)
                {
                    streamingAssetToPath = Path.Combine(runtimeToPath, @"Contents\Resources\Data\StreamingAssets");
                }
                else
                {
                    // windows:
                    // delete file
                    try
                    {
                        var p = Path.Combine(copyPath, @"Beldelin_Data\StreamingAssets\scene.vimproj");
                        Directory.Delete(p, true);
                    }
                    catch
                    {
                    }

                    File.Copy(Path.Combine(editorDir, "msvcp140.dll"), Path.Combine(pathTmp, "msvcp140.dll"));
                    File.Copy(Path.Combine(editorDir, "vcruntime140.dll"), Path.Combine(pathTmp, "vcruntime140.dll"));

                    streamingAssetToPath = Path.Combine(copyPath, @"Beldelin_data\StreamingAssets");
                }
                

                //  ********  PROJECT **********

                tmpProjectFromPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName);
                tmpProjectToPath = Path.Combine(streamingAssetToPath, "Project");

                if (progressAsync != null) progressAsync.set(0.1f);

                var exclude_folders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                exclude_folders.Add(".clashes");

                var exclude_files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                exclude_files.Add("clashes.db");

                Log.Write("ExportToEXE: copy project");
                res = ralveto.Utils.DirectoryCopy(tmpProjectFromPath, tmpProjectToPath, true, null, exclude_folders, exclude_files);
                res = checkResult(res);
                if (!res.IsOk)
                {
                    deleteTmp();
                    return res;
                }

                if (progressAsync != null) progressAsync.set(0.5f);


                //  ********  CONFIG **********

                if (forOSX)
                {
                    projectConfig = Path.Combine(runtimeToPath, @"Contents\Resources\Data\StreamingAssets\viewer.config");
                }
                else
                {
                    projectConfig = Path.Combine(runtimeToPath, @"Beldelin_data\StreamingAssets\viewer.config");
                }

                string texstConfig = String.Empty;
                using (var sr = new StreamReader(projectConfig))
                {
                    texstConfig = sr.ReadToEnd();
                }

                string pattern = @"<parameter name=""ProjectToOpen""></parameter>";
                if (texstConfig.IndexOf(pattern) < 0)
                    pattern = @"<parameter name=""ProjectToOpen""/>";

                string newContent = null;
                if (forOSX)
                    newContent = texstConfig.Replace(pattern,
                    @"<parameter name=""ProjectToOpen"">${StreamingAssetsPath}/Project.vimproj</parameter>");
                else
                    newContent = texstConfig.Replace(pattern,
                    @"<parameter name=""ProjectToOpen"">${CachePath}/Project.vimproj</parameter>");

                newContent = newContent.Replace(@"<parameter name=""IsBinaryConsolidated"">false</parameter>",
                    @"<parameter name=""IsBinaryConsolidated"">true</parameter>");


                File.WriteAllText(projectConfig, newContent);
            }
            catch (Exception exc)
            {
                Log.Write(exc.ToString());
                deleteTmp();
                return new ResultInfo(Result.InternalError, null, exc);
            }

            Log.Write("ExportToEXE: compress");
            try
            {
                var fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                fastZip.CreateZip(zipPath, pathTmp, true, null);

                if (progressAsync != null) progressAsync.set(1f);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                return new ResultInfo(Result.Error, e.Message, e);
            }
            finally
            {
                deleteTmp();
            }

            Log.Write("ExportToEXE: end");
            return ResultInfo.Ok;
        }

        public static void Prj4_RequestExportToEXE(ProjectReference projectReference, string zipPath, bool forOSX, Action<ResultInfo> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
        {
            Action<ResultInfo> ans = (res) =>
            {
                if (answer != null)
                {
                    if (answerInMainThread)
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                    else
                        answer(res);
                }
            };

            System.Threading.ThreadPool.QueueUserWorkItem(_state =>
            {
                try
                {
                    var res = Prj4_ExportToEXE(projectReference, zipPath, forOSX, progressAsync);
                    if (res.IsOk && progressAsync != null && progressAsync.isCancelRequest())
                    {
                        // canceled - remove file
                        try
                        {
                            System.IO.File.Delete(zipPath);
                        }
                        catch
                        {
                        }
                    }
                    ans(res);
                }
                catch (Exception exc)
                {
                    ans(new ResultInfo(Result.Error, null, exc));
                }
            });
        }

        // downalod a hole content from backet 
        public static void Prj4_RequestContent(Project.IContent content, Project.ContentSubtype subtype,
            Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;

            if (content.IsLocalExist(subtype))
            {
                var path = content.FullLocalPath(subtype);
                answer(ResultInfo.Ok, path);
            }
            else if (content.project is ClouderProject)
                (content.project as ClouderProject).RequestContent(content, subtype, answer, progress, numAttemps, priority);
            else
                answer(new ResultInfo(Result.Error, "RequestContent on local project"), null);
        }

        // downalod a hole content from backet  (get by index
        // если это ресурс то файл может находиться на сервере, но его нужно запрашивать по спец субтипу
        public static void Prj4_RequestContentByIndex(Project.IContent content, int indx,
            Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;

            if (content.IsEmpty(indx))
            {
                answer(new ResultInfo(Result.Error, "RequestContentByIndex is empty"), null);
                return;
            }
            if (content.IsLocalExistByIndex(indx))
            {
                var path = content.FullLocalPathByIndex(indx);
                answer(new ResultInfo(Result.Ok), path);
            }
            else if (content.IsLocalExistByIndex(indx, ralveto.Utils.GetCloudUrlBin()))
            {
                var path = content.FullLocalPathByIndex(indx, ralveto.Utils.GetCloudUrlBin());
                answer(new ResultInfo(Result.Ok), path);
            }
            else if (content.project is ClouderProject)
                (content.project as ClouderProject).RequestContent(content, indx, answer, progress, numAttemps, priority);
            else
                answer(new ResultInfo(Result.Error, "RequestContentByIndex on local project"), null);
        }

        // downalod a hole content from backet  (get by index
        // если это ресурс то файл может находиться на сервере, но его нужно запрашивать по спец субтипу
        public static Task<(ResultInfo resInfo, string path)> DownloadContentByIndexAsync(Project.IContent content, int indx,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            TaskCompletionSource<(ResultInfo resInfo, string path)> tcs = new TaskCompletionSource<(ResultInfo resInfo, string path)>();

            RevisionControl.Prj4_RequestContentByIndex(content, indx, (resInfo, path) =>
            {
                tcs.SetResult((resInfo, path));
            }, progress, numAttemps, priority);

            return tcs.Task;
        }

        // downalod list of content from backet async
        public static void Prj4_RequestContent(List<Project.IContent> contents, Project.ContentSubtype subtype,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1,
            Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            if (answer == null)
                return;

            if (contents.Count == 0)
            {
                answer(ResultInfo.Ok);
                return;
            }

            // check all cors belongs to one project
            var prj = contents[0].project;
            foreach (var cor in contents)
            {
                if (prj != cor.project)
                {
                    answer(new ResultInfo(Result.Error));
                    return;
                }
            }

            if (prj is ClouderProject)
                (prj as ClouderProject).RequestContent(contents, subtype, answer, progress, numAttemps, priority, skipRequest);
            else
                answer(new ResultInfo(Result.Error));
        }

        public static void Prj4_RequestAllContent(Project prj,
            Action<ResultInfo> answer, bool excludeScene = false, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1,
            Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
        {
            if (answer == null)
                return;

            if (prj is ClouderProject)
                (prj as ClouderProject).RequestAllContent(answer, excludeScene, progress, numAttemps, priority, skipRequest);
            else
                answer(new ResultInfo(Result.Error));
        }


        static void Prj4_requestContent(Project prj, List<Project.IContent> content,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1,
            Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null, bool includeCDELinks = true)
        {
            Prj4_requestContent(prj, content, Project.ContentSubtype.AllContent, answer, progress, numAttemps, priority, skipRequest, includeCDELinks);
        }

        static void Prj4_requestContent(Project prj, IEnumerable<Project.IContent> content, Project.ContentSubtype subtype,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1,
            Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null, bool includeCDELinks = true)
        {
            bool isAllAlreatyExist = true;
            foreach (var cor in content)
            {
                if (cor != null)
                {
                    if (subtype == Project.ContentSubtype.AllContent)
                    {
                        var count = cor.Pathes();
                        for (int i = 0; i < count; i++)
                        {
                            if (!cor.IsLocalExistByIndex(i) && !cor.IsEmpty(i))
                            {
                                isAllAlreatyExist = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        var indx = cor.GetIndexBySubtype(subtype);
                        if (!cor.IsLocalExistByIndex(indx) && !cor.IsEmpty(indx))
                        {
                            isAllAlreatyExist = false;
                            break;
                        }
                    }
                    if (isAllAlreatyExist == false)
                        break;
                }
            }
            if (isAllAlreatyExist)
            {
                answer(ResultInfo.Ok); // everuthine is done
                return;
            }

            if (prj is ClouderProject)
            {
                var bos = new
                {
                    includeCDELinks = includeCDELinks,
                    progress = progress,
                    answer = answer
                };

                List<Project.RequestContentItem> items = new List<Project.RequestContentItem>();
                long total_size = 0;

                void addcor(int i, Project.IContent c)
                {
                    // A CDE link has no cloud path: the download task fetches it from its provider.
                    if (i < 0 || c.IsEmpty(i) || (!includeCDELinks && c.IsCDELinkByIndex(i)))
                        return;

                    var item = new Project.RequestContentItem { location = c.GetLocation(i), content = c };
                    if (item.location == null)
                        return;
                    if (!c.IsCDELinkByIndex(i))
                    {
                        item.cloudPath = c.CloudPathByIndex(i);
                        item.localPath = c.FullLocalPathByIndex(i, null);
                    }
                    items.Add(item);
                    total_size += item.location.size;
                }

                foreach (var cor_ in content)
                {
                    var cor = cor_;
                    if (cor != null)
                    {

                        if (subtype == Project.ContentSubtype.AllContent)
                        {
                            var count = cor.Pathes();
                            for (int j = 0; j < count; j++)
                                addcor(j, cor);
                        }
                        else
                        {
                            var idx = cor.GetIndexBySubtype(subtype);
                            addcor(idx, cor);
                        }
                    }
                }

                ScoreCounter.Init(total_size, SyncOperation.Update);

                var progressUpdate = new ralveto.ProgressAsync(prg =>
                {
                    // The download tasks count the bytes in ScoreCounter; the caller sees its totals.
                    var info = ScoreCounter.GetScoreInfo();
                    if (progress != null && info != null)
                        progress.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
                    progress?.set(prg.Get());
                }, false);

                if (bos.progress != null)
                    bos.progress.AddCancelRequestListener(() => progressUpdate.CancelRequest());  // остановить синхронизацию секвенцией действий

                progressUpdate.setOperation((int)Amazon.OperationEnum.LocalActionStart, 0, total_size);

                (prj as ClouderProject).RequestContent(items, bitmask => bos.answer(bitmask), progressUpdate, numAttemps, priority, skipRequest);
            }
            else
                answer(new ResultInfo(Result.Error));           // project not loaded
        }


        //
        // ********** REVISIONS ************
        //

        public class Prj4_Revision
        {
            public int number = 0;
            public string author = null;
            public DateTime created = DateTime.MinValue;
            public string notes = null;     //   notes 
            public string project_version;  // "14.3.1.0 (20210208-1)"                                                                                                       

        }

        public static List<Prj4_Revision> Prj4_GetListRevisions(
            string bucketName, out ResultInfo res)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                res = new ResultInfo(Result.InvalidParam, "Invalid project id");
                return null;
            }

            // result
            var list = new List<Prj4_Revision>();

            res = Try(() =>
            {
                return new ClouderProject.UpdateV5Step<ProjectRevJson>(
                bucketName: bucketName,
                method: Methods.projectGetRevisions,
                from: 0,
                to: 1000000,
                progress: null,
                progress_end: -1,

                insert: lst =>
                {
                    var result = ResultInfo.Ok;
                    if (lst != null)
                    {
                        lock (list)
                        {
                            foreach (var jrevision in lst)
                            {
                                DateTime date = DateTime.MinValue;
                                if (jrevision.created != null
                                    && DateTime.TryParse(jrevision.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtc))
                                    date = dtc;

                                list.Add(new Prj4_Revision
                                {
                                    number = jrevision.number,
                                    author = jrevision.author,
                                    created = date,
                                    notes = jrevision.notes,
                                    project_version = jrevision.project_version
                                });
                            }
                        }
                    }
                    return result;
                },
                rollback: () =>
                {
                    return ResultInfo.Ok;
                }).Do();

            }
            , "GetListRevisions", -1);

            list.Sort((a, b) => a.number - b.number);

            return list;
        }

        public static void Prj4_RequestListRevisions(string bucketName, Action<ResultInfo, List<Prj4_Revision>> answer, bool answerInMainThread = true)
        {
            Action<ResultInfo, List<Prj4_Revision>> ans = (res, list) =>
            {
                if (answer != null)
                {
                    if (answerInMainThread)
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(res, list);
                        });
                    else
                        answer(res, list);
                }
            };

            System.Threading.ThreadPool.QueueUserWorkItem(_state =>
            {
                try
                {
                    var list = Prj4_GetListRevisions(bucketName, out ResultInfo res);
                    ans(res, list);
                }
                catch (Exception exc)
                {
                    ans(new ResultInfo(Result.Error, null, exc), null);
                }
            });
        }

        public static ResultInfo CheckLocalStoragePath(Project project)
        {
            if (project == null || project.Params == null)
                return new ResultInfo(Result.InvalidParam);

            var pth = project.Params.GetLocalStoragePath();
            if (!string.IsNullOrEmpty(pth))
            {
                try
                {
                    var tmp = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                    if (ExternalCheckLocalStorageFolder != null)
                    {
                        bool isExistLocal = ExternalCheckLocalStorageFolder(tmp);

                        if (!isExistLocal)
                            return new ResultInfo(Result.NotFound, "Local storage folder not exist");
                    }
                    else
                    {
                        if (!Directory.Exists(tmp))
                            return new ResultInfo(Result.NotFound);
                    }

                }

                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.NotFound);
                }
            }

            return ResultInfo.Ok;
        }

        public static void ExportToIFC(Project project, ArgsExportIFC exportArgs, Action<ResultInfo> onExportEnd, ProgressAsyncInterface progress)
        {
            var exporterPath = ralveto.Utils.RegGetExportToIfcLocation();
            if (String.IsNullOrEmpty(exporterPath))
            {
                onExportEnd(new ResultInfo(Result.Error, "Exporter IFC Location not found"));
                return;
            }
            if (!DorviLin.ServiceClient.Singleton.WaitConnect(30))
            {
                onExportEnd(new ResultInfo(Result.Unavailable, "DorviLin is unavailable"));
                return;
            }

            var projectReference = project.GetProjectReference();

            var workingFolder = project.GetProjectFolder();
            object lockProgress = null;

            lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB", DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = workingFolder }),
                (res) =>
                {
                    const int WaitCallbackAttempts = 30;
                    const int WaitCallbackDelay = 2000;

                    if (res == DorviLin.RPC.Result.Ok)
                    {
                        DorviLin.ServiceClient.Singleton.appMaster.appShare.ScheduleExportIFC(exporterPath, exportArgs, WaitCallbackAttempts, WaitCallbackDelay, (success) =>
                        {
                            // Ending the lock task releases the lock.
                            (lockProgress as ProgressAsyncInterface)?.CancelRequest();

                            if (success)
                                onExportEnd(ResultInfo.Ok);
                            else
                                onExportEnd(new ResultInfo(Result.Error));
                        });

                    }
                    else
                    {
                        onExportEnd(new ResultInfo(Result.InternalError, res.ToString()));
                    }
                });
        }


        public static void RequestSheetsMeta(Project prj, IEnumerable<Project.IDocument> sheets,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;

            // для извлечения метаданных
            // получил GetURL  - будет использовать его. тоже что и RequestContent по субтипу request_sheet_meta
            var correctors = sheets.Select(item => item.Body);

            Prj4_requestContent(prj,
                correctors, Project.ContentSubtype.Meta,
                answer, progress, numAttemps, priority);
        }

        public static void RequestUserProps(Project prj, int revision,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            ProjectRev projRev = null;
            if (revision >= 0)
                projRev = prj.GetRevision(ProjectBranchType.main, revision);

            requestUserProps(prj, projRev, answer, progress, numAttemps, priority);
        }

        internal static void requestUserProps(Project prj, ProjectRev projectRev,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;

            // для извлечения метаданных
            // получил GetURL  - будет использовать его. тоже что и RequestContent по субтипу request_sheet_meta
            List<Project.IContent> correctors = new List<Project.IContent>();

            var cor = prj.UserProps.GetContent(prj, projectRev);
            if (cor != null)
                correctors.Add(cor);

            var revisionCADS = prj.Prj4_GetCads(projectRev);

            foreach (var cad in revisionCADS)
            {
                if (cad.user_property != null)
                    correctors.Add(cad.user_property);

                var parts = prj.Prj5_GetCadParts(cad.id, projectRev);
                foreach (var part in parts)
                {
                    if (part.scene_user_props != null)
                        correctors.Add(part.scene_user_props);
                }
            }

            Prj4_requestContent(prj,
                correctors,
                answer, progress, numAttemps, priority,
                null, true);
        }

        public static void RequestHeadScene(Project prj,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;

            // для извлечения метаданных
            // получил GetURL  - будет использовать его. тоже что и RequestContent по субтипу request_sheet_meta
            List<Project.IContent> correctors = new List<Project.IContent>();

            var cor = prj.UserProps.GetContent(prj);
            if (cor != null)
                correctors.Add(cor);

            var cads = prj.Prj4_GetCads(null);

            foreach (var cad in cads)
            {
                if (cad.property != null)
                    correctors.Add(cad.property);

                if (cad.user_property != null)
                    correctors.Add(cad.user_property);

                if (cad.body != null)
                    correctors.Add(cad.body);

                var parts = prj.Prj5_GetCadParts(cad.id);
                foreach (var part in parts)
                {
                    correctors.Add(part.scene_definition);
                    // повтоно не надо. теперь: extenders.GetIndexInAddon извлечет индекс несущий ROLE scene_definition обратно
                }
            }

            Prj4_requestContent(prj,
                correctors,
                answer, progress, numAttemps, priority,
                null, true);
        }
    }
}

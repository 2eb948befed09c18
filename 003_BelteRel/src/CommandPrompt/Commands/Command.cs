/*
 * Base for console commands that open a project, act on it and close it again. A derived command
 * reads its options in SetArguments. Execute then usually calls FillProjects, FindProject on the
 * loaded list and OpenProject. The OpenProject callback finds Project set on success or null on
 * failure, and CloseProject ends the work. Opening takes an inter-process project lock and a
 * database lock over the service RPC, syncs cloud projects first, and reports failures through
 * Environment.ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using BelteRel.CommandPrompt.Arguments;
using DorviLin;
using vim;
using ralveto;
using ralveto.db;
using WorkersQueue = vim.WorkersQueue;

namespace BelteRel.CommandPrompt.Commands
{
    public abstract class Command
    {
        /// <summary>
        /// Filled by FillProjects from revision control list events and searched by FindProject, so
        /// it is empty until the FillProjects callback has run.
        /// </summary>
        protected List<RevisionControl.ProjectItem> Projects { get; } = new List<RevisionControl.ProjectItem>();

        protected Command(string name)
        {
            Name = name;
            // With IsAsync true the host starts the service runtime and waits for a login before
            // Execute; a derived command can clear it so Execute runs directly.
            IsAsync = true;
        }

        public bool IsAsync { get; protected set; }

        public static HostApp.Id AsHostApp => HostApp.Id.Console;
        protected string Name { get; }
        protected bool IsRunning { get; set; }
        protected Project Project { get; private set; }
        /// <summary>
        /// Kept while a project is open; cancelling it in ProjectUnLock releases the inter-process
        /// project lock.
        /// </summary>
        private ProgressAsyncInterface _projectLockProgress;
        /// <summary>
        /// Holds the database lock from its RPC answer until openOk or openError cancels it, so it
        /// is only set while an open is in progress.
        /// </summary>
        private ProgressAsyncInterface _projectLockDbProgress;
        public abstract bool SetArguments(CommandArguments arguments);
        public abstract void Execute();

        /// <summary>
        /// The host loop polls this after Execute and stops once it returns false, so a command
        /// that finishes in callbacks must clear IsRunning.
        /// </summary>
        public virtual bool Update()
        {
            return IsRunning;
        }

        /// <summary>
        /// Reads the values as alternating pairs: even positions give the key (linkId), odd
        /// positions give its value (documentId). A pair is added once both slots hold non-blank
        /// text, and then both slots are cleared. A repeated key is reported on the error stream
        /// and dropped, so the first mapping wins. Example: values a x a y give one entry a→x and
        /// print "Duplicate LinkId: a".
        /// </summary>
        protected static Dictionary<string, string> ParseKeyValuePairsOption(Option option)
        {
            var documentIdLinkIdMap = new Dictionary<string, string>();
            var values = option.Values;

            string linkId = string.Empty;
            string documentId = string.Empty;
            for (var i = 0; i < values.Count; i++)
            {
                string item = values[i];

                // even for linkId
                if (i % 2 == 0)
                {
                    linkId = item;
                }
                else
                {
                    documentId = item;
                }

                if (string.IsNullOrWhiteSpace(linkId) || string.IsNullOrWhiteSpace(documentId))
                {
                    continue;
                }
                if (documentIdLinkIdMap.ContainsKey(linkId))
                {
                    Console.Error.WriteLine("Duplicate LinkId: " + linkId);
                    linkId = string.Empty;
                    documentId = string.Empty;
                    continue;
                }
                
                documentIdLinkIdMap.Add(linkId, documentId);
                linkId = string.Empty;
                documentId = string.Empty;
            }
            return documentIdLinkIdMap;
        }

        /// <summary>
        /// Appends every item of each list batch that revision control raises to Projects, then
        /// starts the list request and calls ended when that worker finishes.
        /// </summary>
        protected void FillProjects(Action ended)
        {
            // call once for any amount of parts
            RevisionControl.OnProjectsListAdded += lst =>
            {
                foreach (var item in lst)
                {
                    Projects.Add(item);
                }
            };

            WorkersQueue.Worker worker = RevisionControl.Request_GetProjectsList();
            worker.OnEnded += w => { ended(); };
        }

        /// <summary>
        /// Accepts a bucket or folder name, or a path ending in ".vimproj". A name is first turned
        /// into a file path with ProjectReference.MakeFilePath, and each loaded project is then
        /// compared with EqualsCloudOrLocal. On a miss the method sets exit code 7 and returns
        /// null, which callers check.
        /// </summary>
        protected RevisionControl.ProjectItem FindProject(string bucketOrFolder)
        {
            var filePath = !bucketOrFolder.EndsWith(".vimproj") ? ProjectReference.MakeFilePath(bucketOrFolder) : bucketOrFolder; 
            var projectReference = new ProjectReference(bucketOrFolder, filePath);
            var project = Projects.FirstOrDefault(p => p.Reference.EqualsCloudOrLocal(projectReference));
            if (project != null)
            {
                return project;
            }
            Console.Write("Project '{0}' not found", bucketOrFolder);
            Environment.ExitCode = 7;
            return null;
        }

        protected void OpenProject(RevisionControl.ProjectItem projectItem, Action ended)
        {
            // Only one project is held at a time, so any open one is closed and its lock released
            // before the new one is locked.
            if (Project != null)
            {
                CloseProject();
            }

            // The folder name is the key for both the project lock and the database lock.
            var prjFolder = ProjectFolder(projectItem.Reference);

            // check, some process opens the project
            if(ServiceClient.Singleton.appMaster.appShare.IsLockHost("LockHostDB", prjFolder) || !ProjectLock(prjFolder))
            {
                // Reached when another process already holds the database lock for this folder or
                // the project lock could not be taken; ended is still called so the command can
                // finish.
                Console.WriteLine("Project '{0}' is locked by other Evvirel app", projectItem.Title);
                Environment.ExitCode = 8;
                ended();
                return;
            }

            // Shared failure path. It drops any held database lock, disposes a partly opened
            // project and releases the project lock. It then logs and prints the message, sets
            // exit code 9 and returns through ended with Project null.
            void openError(string message)
            {
                if (_projectLockDbProgress != null)
                {
                    _projectLockDbProgress.CancelRequest();
                    _projectLockDbProgress = null;
                }

                if (Project != null)
                {
                    Project.Dispose();
                    Project = null;
                }
                ProjectUnLock();

                Log.Write(message);
                Console.WriteLine(message);
                Environment.ExitCode = 9;
                ended();
            }

            // On success the database lock is released before the project is registered with the
            // Marker API; if that registration fails, everything is unwound through openError.
            void openOk()
            {
                if (_projectLockDbProgress != null)
                {
                    _projectLockDbProgress.CancelRequest();
                    _projectLockDbProgress = null;
                }

                var openResult = vim.Marker.api.OpenProject(Project.GetProjectReference(), Project);
                if (!openResult.IsOk)
                {
                    openError($"OpenProject: vim.Marker.api.OpenProject error: {openResult.ToString()}");
                    return;
                }

                ended();
            }

            // The lock answer arrives on a service thread, so all opening work is queued to the
            // main thread. There the lock progress is stored first, so openError and openOk can
            // cancel it.
            LockProjectDb(prjFolder, (rpcRes, lockProgress) =>
            {
                MainThreadActions.Add(() =>
                {
                    _projectLockDbProgress = lockProgress;

                    if (rpcRes != RPC.Result.Ok)
                    {
                        openError($"OpenProject: RPC error: {rpcRes.ToString()}");
                        return;
                    }

                    try
                    {
                        // Local projects open straight from their file path; cloud projects are
                        // synced first in the other branch.
                        if (!projectItem.Reference.IsCloudProject())
                        {
                            Project = ralveto.Project.TryOpen(projectItem.Reference.FilePath, null);
                            if (Project == null)
                            {
                                openError("OpenProject: Local evvirel project not found");
                                return;
                            }

                            // String.Compare orders the versions as strings, and a project whose
                            // version sorts before ProjectParams.ClassVersion is refused.
                            if (String.Compare(Project.Params.version, ralveto.ProjectParams.ClassVersion) < 0)
                            {
                                openError("OpenProject: Local evvirel project version < " + ralveto.ProjectParams.ClassVersion);
                                return;
                            }

                            openOk();
                        }
                        else
                        {
                            // A null connection state counts as offline.
                            if (!(amazon.lib.Web.IsConnected ?? false))
                            {
                                openError("OpenProject: Offline");
                                return;
                            }

                            // Works on a copy of the reference; an empty file path is derived from
                            // the bucket name, as FindProject does.
                            ProjectReference prjRef = new ProjectReference(projectItem.Reference.BucketName,
                                projectItem.Reference.FilePath, projectItem.Reference.LocalStoragePath);
                            if (string.IsNullOrEmpty(projectItem.Reference.FilePath))
                            {
                                prjRef.FilePath = ProjectReference.MakeFilePath(projectItem.Reference.BucketName);
                            }

                            // update user caps info
                            var rUcaps = RevisionControl.WaitUpdateUserCapsInfo(null);
                            if (!rUcaps.IsOk)
                            {
                                openError($"OpenProject: WaitUpdateUserCapsInfo error {rUcaps.ToString()}");
                                return;
                            }
                            var suspended = false;
                            var archived = false;
                            ProjectAccess access = (ProjectAccess)(-1);
                            // GetAccessLevel runs inside RevisionControl.Try, so an exception from
                            // it becomes a failed result; the suspended and archived flags it sets
                            // decide whether syncing goes ahead.
                            rUcaps = RevisionControl.Try(() =>
                            {
                                access = ClouderProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);
                                return ResultInfo.Ok;
                            }, nameof(ClouderProjectInfo.GetAccessLevel), -1);
                            if (!rUcaps.IsOk)
                            {
                                openError($"OpenProject: GetAccessLevel error {rUcaps.ToString()}");
                                return;
                            }
                            // When both flags are set, the project is reported as suspended.
                            if (suspended || archived)
                            {
                                string t = "Project is archived";
                                if (suspended)
                                {
                                    t = "Project is suspended";
                                }
                                openError($"OpenProject: Sync error {t}");
                                return;
                            }

                            var ok = rUcaps;
                            var updated = false;
                            // Syncs the cloud project and returns it opened, then copies the local
                            // storage path resolved on the copy back to the listed item. The sync
                            // counts as failed when its result code is negative, or when it is
                            // neither Success nor IsOk.
                            Project = RevisionControl.Update(prjRef, out ok, out updated, false);
                            projectItem.Reference.LocalStoragePath = prjRef.LocalStoragePath;
                            if ((int) ok.res < 0 || (ok.res != Result.Success && !ok.IsOk))
                            {
                                openError($"OpenProject: Sync error {ok.ToString()}");
                                return;
                            }

                            if (String.Compare(Project.Params.version, ralveto.ProjectParams.ClassVersion) < 0)
                            {
                                openError("OpenProject: Cloud evvirel project version < " + ralveto.ProjectParams.ClassVersion);
                                return;
                            }

                            //revisions related code
                            Project.UpdateViewerRevizionBranch(false);
                            // Selects the newest viewer revision, or creates a viewer revision
                            // when the query returns 0.
                            var lastRevId = Project.Prj4_QueryLastRevision(ProjectBranchType.viewer);
                            if (lastRevId != 0)
                            {
                                Project.Prj4_SelectRevisonById(lastRevId, true);
                            }
                            else
                            {
                                Project.Prj4_CreateViewerRevision();
                            }
                            openOk();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while opening is unwound the same way as the other
                        // failures.
                        openError($"OpenProject: Exception: {ex.ToString()}");
                    }
                });
            });
        }

        /// <summary>
        /// Does nothing when no project is open. Otherwise the Marker API is closed before the
        /// project is disposed, and the project lock is released last.
        /// </summary>
        protected void CloseProject()
        {
            if (Project == null)
            {
                return;
            }

            vim.Marker.api.CloseProject();
            Project.Dispose();
            Project = null;
            ProjectUnLock();
        }

        /// <summary>
        /// Checks each id with IsCadPartExist and reports every missing one on the error stream,
        /// not just the first; an empty id list passes.
        /// </summary>
        protected static bool AreDocumentIdsValid(Project project, IEnumerable<string> documentIds)
        {
            var notFoundItems =
                documentIds.Where(item => !project.IsCadPartExist(item))
                    .ToList();
            if (!notFoundItems.Any())
            {
                return true;
            }

            foreach (var item in notFoundItems)
            {
                Console.Error.WriteLine("No model with Id " + item + " found");
            }

            return false;
        }

        /// <summary>
        /// Returns the folder part of FilePath whenever a file path is set, and the bucket name
        /// only when a bucket is given without a file path.
        /// </summary>
        private static string ProjectFolder(ProjectReference projectReference)
        {
            string prjFolder;
            if (string.IsNullOrEmpty(projectReference.BucketName))
            {
                prjFolder = ProjectReference.GetFolderName(projectReference.FilePath);
            }
            else if (string.IsNullOrEmpty(projectReference.FilePath))
            {
                prjFolder = projectReference.BucketName;
            }
            else
            {
                prjFolder = ProjectReference.GetFolderName(projectReference.FilePath);
            }
            return prjFolder;
        }

        /// <summary>
        /// Requests the "rpcLockHostProject" lock for the folder and blocks the calling thread,
        /// polling every 10 ms, until a callback marks the request ended. A lost lock or a non-Ok
        /// result cancels the request, so a cancelled request means failure: the field is cleared
        /// and false is returned. On success the open request keeps holding the lock.
        /// </summary>
        private bool ProjectLock(string folder)
        {
            _projectLockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg() {asString = folder}),
                (prs, peerId) =>
                {
                    // the lock has lost
                    prs.CancelRequest();
                    prs.TaskEnded = true;
                }, 
                prs =>
                {
                    prs.TaskEnded = true;
                }, (prs, peerId) =>
                {
                }, res =>
                {
                    if (res != RPC.Result.Ok)
                    {
                        var progress = _projectLockProgress;
                        if (progress != null && !progress.TaskEnded)
                        {
                            progress.CancelRequest();
                            progress.TaskEnded = true;
                        }
                    }
                }, null);
            while (true)
            {
                if (_projectLockProgress.TaskEnded)
                {
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }
            if (_projectLockProgress.isCancelRequest())
            {
                _projectLockProgress = null;
                return false;
            }
            return true;
        }

        private void ProjectUnLock()
        {
            if (_projectLockProgress != null)
            {
                _projectLockProgress.CancelRequest();
                _projectLockProgress = null;
            }
        }

        /// <summary>
        /// Requests the "rpcLockHostDB" lock without blocking. On success, answer receives the
        /// progress object whose cancellation releases the lock.
        /// </summary>
        private static void LockProjectDb(string folder, Action<RPC.Result, ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;
            // The answer can come before requestLock returns; it waits here until lockProgress is set.
            lock (answer)
                lockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB",
                    MsgArg.SerializeToBytes(new MsgArg() { asString = folder })
                    , res =>
                    {
                        // service thread
                        if (res != RPC.Result.Ok)
                        {
                            // A failed request is answered at once with no progress object,
                            // without waiting on the lock.
                            answer(res, null);
                            return;
                        }
                        lock (answer)
                            answer(res, lockProgress);
                    });
        }
    }
}

/*
 * Lets a viewer app get a helper "uploader" app over RPC and hand it project upload, sync, 425
 * step-2 conversion, clipboard image and spreadsheet export work, returning every result through
 * callbacks. RequestUploaderStart is the hub: callers queue answer callbacks in uploader_wait
 * under its lock, a single RPC chain (first appShare, then the uploader app it names) resolves
 * uploader_app, and uploader_load_answer drains the queue. Each task method wraps the caller's
 * progress object so score info and cancel requests reach the RPC task, and detaches the cancel
 * listener before answering. RequestSync first takes a remote lock on the host project folder and
 * opens the project locally when that lock is busy. The server half broadcasts viewer messages
 * when the viewer connects and when a project loads or closes, and newAppMirror picks the mirror
 * class for an app that connects.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorviLin
{
    public class AppViewerMaster : AppMasterClient
    {
        //--- client ---

        private List<Action<AppCommon>> uploader_wait = new List<Action<AppCommon>>();
        /// <summary>
        /// The uploader resolved by the last start request. It is null before any start, after a
        /// failed start and after a stop. It is volatile because CurrentUploaderApp reads it
        /// without the lock.
        /// </summary>
        private volatile AppCommon uploader_app = null;
        /// <summary>
        /// While true, RequestUploaderStart answers null at once and sends no RPC.
        /// RequestUploaderStop(disableStart: true) sets it and EnableUploaderStart clears it.
        /// </summary>
        private volatile bool uploader_disable_start = false;

        /// <summary>
        /// Registers as a Viewer app with version 1.0 and the caller's custom id.
        /// </summary>
        public AppViewerMaster(string custom_id, UInt64 hwnd) : base(new AppConfig
        {
            type = AppType.Viewer,
            major_version = 1,
            minor_version = 0,
            custom_id = custom_id
        })
        {
            // The project load and close events are turned into ProjectOpened and ProjectClosed
            // broadcasts below.
            vim.Marker.api.OnProjectAfterLoad += OnProjectAfterLoad;
            vim.Marker.api.OnProjectBeforeClose += OnProjectBeforeClose;

            // Kept for OnConnected, which broadcasts it once this viewer itself connects.
            this.hwnd = hwnd;
        }

        /// <summary>
        /// Read without the lock, so the value may be null or an app that has since disconnected.
        /// </summary>
        public AppCommon CurrentUploaderApp
        {
            get { return uploader_app; }
        }

        /// <summary>
        /// The queue is copied and cleared before any callback runs. A callback that calls
        /// RequestUploaderStart again then sees an empty queue and starts a fresh request instead
        /// of joining the list being iterated. Iterating the copy also avoids changing the list
        /// during enumeration. Every waiter receives the current uploader_app, which may be null.
        /// The lock is re-entrant, so such nested calls succeed while it is held.
        /// </summary>
        private void uploader_load_answer()
        { // lock(uploader_wait) only!
            List<Action<AppCommon>> wait = new List<Action<AppCommon>>(uploader_wait.Count);
            wait.AddRange(uploader_wait);
            uploader_wait.Clear();

            foreach (Action<AppCommon> on_answer in wait)
            {
                // An exception from one callback is logged and the remaining callbacks still run.
                try
                {
                    on_answer(uploader_app);
                }
                catch (Exception exc)
                {
                    amazon.lib.Log.Write(exc.ToString());
                }
            }
        }

        public void EnableUploaderStart()
        {
            // Taking the lock keeps the flag change ordered with the queue decisions made in
            // RequestUploaderStart and RequestUploaderStop.
            lock (uploader_wait)
            {
                uploader_disable_start = false;
            }
        }

        /// <summary>
        /// Has three cases. If a request is already pending, the answer joins the queue. If the
        /// uploader is known and connected, the answer runs at once on the caller's thread while
        /// the lock is still held. Otherwise the answer becomes the first entry and this call
        /// starts the RPC chain. Callers must expect their callback to run either synchronously or
        /// later on an RPC thread, and it may receive null.
        /// </summary>
        public void RequestUploaderStart(Action<AppCommon> answer)
        {
            lock (uploader_wait)
            {
                if (uploader_wait.Count > 0)
                {
                    uploader_wait.Add(answer);
                    return;
                }
                else if (uploader_app != null && uploader_app.IsConnected)
                {
                    answer(uploader_app);
                    return;
                }
                else
                {
                    uploader_wait.Add(answer);
                }

                // The queue was empty before this answer was added, so removing it leaves the
                // queue empty, and the caller gets null without any RPC.
                if (uploader_disable_start)
                {
                    uploader_wait.Remove(answer);
                    try
                    {
                        answer(null);
                    }
                    catch (Exception exc)
                    {
                        amazon.lib.Log.Write(exc.ToString());
                    }

                    return;
                }

                // Asks appShare which app is the uploader, then asks that app itself to start.
                // Waiters are answered only once this whole chain ends.
                rpc.request(appShare, "rpcRequestUploaderStart", null, (rpcRes, data) =>
                {
                    lock (uploader_wait)
                    {
                        // On failure the waiters get the unchanged uploader_app, which at this
                        // point is null or the app that was found not connected.
                        if (rpcRes != RPC.Result.OK)
                        {
                            uploader_load_answer();
                            return;
                        }

                        // The reply carries the uploader's app id as a MsgArg int, which is
                        // resolved to a local mirror.
                        int uploader_app_id = MsgArg.Deserialize(data).asInt.val;
                        AppMirrorClient _uploader_app = ServiceClient.Singleton.GetApp(uploader_app_id);
                        // When the id maps to no known app, the waiters are answered with the
                        // unchanged uploader_app.
                        if (_uploader_app != null)
                        {
                            _uploader_app.rpc.request(_uploader_app, "rpcRequestUploaderStart", null, (_rpcRes, _data) =>
                            {
                                lock (uploader_wait)
                                {
                                    // Only an OK reply from the uploader itself makes it current.
                                    // Any other result clears uploader_app, so the waiters get
                                    // null.
                                    if (_rpcRes == RPC.Result.OK)
                                    {
                                        uploader_app = _uploader_app;
                                    }
                                    else
                                    {
                                        uploader_app = null;
                                    }

                                    uploader_load_answer();
                                }
                            });
                        }
                        else
                        {
                            uploader_load_answer();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Polls through main-thread actions every 0.1 s until the app disconnects or the time
        /// budget runs out, then calls answer either way. The first check runs synchronously. For
        /// example, with 3.0 s and an app that stays connected, answer runs after about 30
        /// re-checks.
        /// </summary>
        private void waitAppStop(AppCommon app, double timeout_sec, Action answer)
        {
            if (app != null && app.IsConnected && timeout_sec > 0.0)
            {
                vim.MainThreadActions.Add(0.1, () =>
                {
                    waitAppStop(app, timeout_sec - 0.1, answer);
                });
                return;
            }

            answer();
        }

        /// <summary>
        /// The stop is shaped as an Action&lt;AppCommon&gt; so it can wait in uploader_wait. If a
        /// start is in flight, the stop runs after that start resolves and so stops the newly
        /// started uploader. Its argument is ignored.
        /// </summary>
        public void RequestUploaderStop(bool disableStart, Action answer)
        {
            Action<AppCommon> start_stop = (_app) =>
            {
                lock (uploader_wait)
                {
                    // The app is captured and the field cleared before the stop RPC is sent. Later
                    // start requests therefore launch a new uploader, or, when disableStart is
                    // true, receive null.
                    AppCommon app = uploader_app;
                    uploader_app = null;
                    uploader_disable_start = disableStart;

                    if (app != null && app.IsConnected)
                    {
                        // The stop reply's result is ignored. The code then gives the app up to 3
                        // s to disconnect before answering.
                        app.rpc.request(app, "rpcRequestUploaderStop", null, (rpcRes, data) =>
                        {
                            waitAppStop(app, 3.0, answer);
                        });
                    }
                    else
                    {
                        answer();
                    }
                }
            };

            lock (uploader_wait)
            {
                if (uploader_wait.Count > 0)
                {
                    uploader_wait.Add(start_stop);
                    return;
                }

                // No start is pending, so the stop runs immediately under the lock.
                start_stop(null);
                return;
            }
        }

        public void RequestUploadProject(amazon.lib.RevisionControl.CreateProjectParams prms, ralveto.Project project, Action<amazon.lib.ResultInfo, ralveto.Project> answer, ralveto.ProgressAsyncInterface progress, bool answerInMainThread = true)
        {
            // Feeds each progress report from the RPC task into ScoreCounter and forwards its
            // value and debug text to the caller's progress.
            ralveto.ProgressAsyncInterface wrapProgress = new ralveto.ProgressAsync((prs) =>
            {
                long phase, phase_target;
                var operation = prs.GetOperation(out phase, out phase_target);
                amazon.lib.ScoreCounter.SetScoreInfo(operation, phase, phase_target);

                string dbg_str_info;
                var value = prs.Get(out dbg_str_info);
                progress.set(value, dbg_str_info);
            });

            // A cancel from the caller's progress is forwarded to wrapProgress, the object handed
            // to the RPC task.
            Action progressCancel = () =>
            {
                wrapProgress.CancelRequest();
            };
            progress.AddCancelRequestListener(progressCancel);

            // Every outcome passes through here, so the cancel listener is always removed before
            // the caller hears back. The answer is posted to the main thread when
            // answerInMainThread is true.
            Action<amazon.lib.ResultInfo, ralveto.Project> doAnswer = (resultInfo, prj) =>
            {
                progress.RemCancelRequestListener(progressCancel);

                if (answerInMainThread)
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        answer(resultInfo, prj);
                    });
                }
                else
                {
                    answer(resultInfo, prj);
                }
            };

            RequestUploaderStart((uploader) =>
            {
                // With no uploader, the caller gets ErrorMysql together with its original project.
                if (uploader == null)
                {
                    doAnswer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql), project);
                    return;
                }

                // Combines the project's folder with the name, license and storage settings from
                // prms.
                vim.UpdaterArgs args = new vim.UpdaterArgs
                {
                    folder = project.GetProjectReference().FolderName,

                    cr_name = prms.name,
                    cr_lic_id = prms.license.id,
                    cr_lic_name = prms.license.name,
                    cr_lic_role = (int)prms.license.role,
                    cr_lic_region = prms.license.region,
                    cr_lic_frozen = prms.license.frozen,
                    cr_is_cloud = prms.is_cloud,
                    cr_shared_location_path = prms.shared_location_path,
                    cr_lic_clashAutomation = prms.license.clashAutomation,
                    cr_lic_allowClashBCFExport = prms.license.allowClashBCFExport
                };

                // Sets the counter to PrepareCommit before the task starts reporting progress
                // through wrapProgress.
                amazon.lib.ScoreCounter.Init(0, amazon.lib.SyncOperation.PrepareCommit);
                uploader.rpc.task(uploader, "rpcTaskUploaderUpload", vim.UpdaterArgs.SerializeToBytes(args), (rpcRes, data) =>
                {
                    if (rpcRes != RPC.Result.OK)
                    {
                        string msg = String.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                        doAnswer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg), project);
                        return;
                    }

                    // The task reply is a serialized ResultInfo.
                    amazon.lib.ResultInfo resultInfo = amazon.lib.ResultInfo.Deserialize(data);
                    if (resultInfo.IsOk)
                    {
                        // переоткрытие проекта т.к. после успешной загрузки, файл проекта перезаписан и живые таблицы обновлены неактуальны

                        ralveto.ProjectReference projectReference = new ralveto.ProjectReference(project.ParamAsString(ralveto.db.ProjectParamType.bucket_name), project.GetProjectReference().FilePath);

                        // From here on, the caller's project object is disposed. If reopening
                        // fails, the caller gets a null project with ErrorIO.
                        project.Dispose();
                        project = null;

                        try
                        {
                            project = amazon.lib.RevisionControl.OpenProject(projectReference);
                            project.Prj4_selectViewerRevision();

                            // Copies the license values from prms onto the reopened project's
                            // Params.
                            project.Params.license_id = prms.license.id;
                            project.Params.license_role = prms.license.role;
                            project.Params.clashAutomation = prms.license.clashAutomation;
                            project.Params.allowClashBCFExport = prms.license.allowClashBCFExport;
                        }
                        catch (Exception exc)
                        {
                            amazon.lib.Log.Write(exc.ToString());
                            resultInfo = new amazon.lib.ResultInfo(amazon.lib.Result.ErrorIO, exc.Message, exc);
                        }

                        doAnswer(resultInfo, project);
                        return;
                    }

                    // A non-OK result returns the original project, which is still open.
                    doAnswer(resultInfo, project);

                }, wrapProgress);
            });
        }

        /// <summary>
        /// Unless alreadyLocked is set, this first requests the remote lock rpcLockHostDB for the
        /// host project folder. When the lock is granted, on_lock runs on a pool thread and asks
        /// the uploader to sync. When another peer holds it, on_busy opens the project locally.
        /// When the lock request fails, the caller gets ErrorMysql. In every path the third answer
        /// argument is false.
        /// </summary>
        public void RequestSync(ralveto.Project project, ralveto.ProjectReference projectReference, int revision, Action<ralveto.Project, amazon.lib.ResultInfo, bool> answer, ralveto.ProgressAsyncInterface progress, bool alreadyLocked = false, bool checkPermissions = true)
        {
            // This stays null when alreadyLocked is true. on_lock then runs under the caller's
            // lock and releases nothing itself.
            ralveto.ProgressAsyncInterface lockProgress = null;
            // Uses the same progress wrapping as RequestUploadProject.
            ralveto.ProgressAsyncInterface wrapProgress = new ralveto.ProgressAsync((prs) =>
            {
                long phase, phase_target;
                var operation = prs.GetOperation(out phase, out phase_target);
                amazon.lib.ScoreCounter.SetScoreInfo(operation, phase, phase_target);

                string dbg_str_info;
                var value = prs.Get(out dbg_str_info);
                progress.set(value, dbg_str_info);
            });

            Action progressCancel = () =>
            {
                wrapProgress.CancelRequest();
            };
            progress.AddCancelRequestListener(progressCancel);

            // Cancelling lockProgress ends the held lock, which is logged as END LOCK. The on_busy
            // and lock-error paths call answer directly and do not go through here.
            Action<ralveto.Project, amazon.lib.ResultInfo, bool> doAnswer = (prj, resultInfo, updated) =>
            {
                if (lockProgress != null)
                {
                    lockProgress.CancelRequest();
                    amazon.lib.Log.Write("END LOCK SyncV4");
                }
                progress.RemCancelRequestListener(progressCancel);
                answer(prj, resultInfo, updated);
            };

            // on_lock is declared first so the lambda can null its own variable. Null then means
            // the lock outcome has already been handled.
            Action on_lock = null;
            on_lock = () =>
            {
                // Cleared first so that any later busy, grant or error callback from the lock
                // request finds it null and does nothing.
                on_lock = null;

                try
                {
                    // The lock is held either through lockProgress or by the caller when
                    // alreadyLocked is true.
                    if (lockProgress != null || alreadyLocked)
                    {
                        amazon.lib.Log.Write("BEGIN LOCK SyncV4");

                        RequestUploaderStart((uploader) =>
                        {
                            if (uploader == null)
                            {
                                doAnswer(project, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql), false);
                                return;
                            }

                            // update_only is true when the caller passed no project. The project
                            // is then opened from the location the uploader reports back.
                            vim.UpdaterArgs args = new vim.UpdaterArgs
                            {
                                bucket = projectReference.BucketName,
                                folder = projectReference.FolderName,
                                shared_location_path = projectReference.LocalStoragePath,
                                update_only = (project == null),
                                revision = revision,
                                check_permission = checkPermissions
                            };

                            amazon.lib.ScoreCounter.Init(0, amazon.lib.SyncOperation.PrepareUpdate);
                            uploader.rpc.task(uploader, "rpcTaskUploaderSync", vim.UpdaterArgs.SerializeToBytes(args), (rpcRes, data) =>
                            {
                                if (rpcRes != RPC.Result.OK)
                                {
                                    string msg = String.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                                    doAnswer(project, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg), false);
                                    return;
                                }

                                vim.UpdaterArgs args_result = vim.UpdaterArgs.Deserialize(data);
                                amazon.lib.ResultInfo resultInfo = new amazon.lib.ResultInfo((amazon.lib.Result)args_result.result, args_result.result_info);

                                // Both OK and UpdatedOnly count as success for opening the
                                // project.
                                if (resultInfo.res == amazon.lib.Result.OK ||
                                    resultInfo.res == amazon.lib.Result.UpdatedOnly)
                                {
                                    // A project passed in by the caller is returned as it is. Only
                                    // a missing one is opened here.
                                    if (project == null)
                                    {
                                        project = amazon.lib.RevisionControl.TryOpenProject(new ralveto.ProjectReference(args_result.bucket, ralveto.ProjectReference.MakeFilePath(args_result.folder), args_result.shared_location_path));
                                        if (project != null)
                                        {
                                            // For a cleared project the revision and flag
                                            // parameters are skipped, but the license id and role
                                            // are still set.
                                            if (!project.IsCleared)
                                            {
                                                project.Prj4_selectViewerRevision();
                                                project.Params.RegularIssuesCreationDisabled = project.ParamAsBool(ralveto.db.ProjectParamType.regularIssuesCreationDisabled);
                                                project.Params.ownerFullName = project.ParamAsString(ralveto.db.ProjectParamType.ownerFullName);
                                                project.Params.clashAutomation = project.ParamAsBool(ralveto.db.ProjectParamType.clashAutomation);
                                                project.Params.allowClashBCFExport = project.ParamAsBool(ralveto.db.ProjectParamType.allowClashBCFExport);
                                            }

                                            project.Params.license_id = args_result.license_id;
                                            project.Params.license_role = (vim.UserInfo.UserRole)args_result.license_role;
                                        }
                                    }
                                }

                                doAnswer(project, resultInfo, false);
                            }, wrapProgress);
                        });
                    }
                }
                catch (Exception exc)
                {
                    // An exception thrown while starting the sync is reported with a null project
                    // and ErrorException, which still goes through doAnswer so the lock is
                    // released.
                    amazon.lib.Log.Write(exc.ToString());
                    doAnswer(null, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException, exc.ToString()), false);
                }
            };

            // Runs when another peer holds the lock. It cancels the lock request, detaches the
            // cancel listener and, if no project was passed in, tries to open one locally. A
            // non-cloud project is opened from FilePath. A cloud project with a path goes through
            // RevisionControl.Update. A cloud project without a path stays null.
            Action<ralveto.ProgressAsyncInterface, Int32/*peerId*/> on_busy = (prs, peerId) =>
            {
                prs.CancelRequest();
                progress.RemCancelRequestListener(progressCancel);

                if (project == null)
                {
                    try
                    {
                        if (!projectReference.IsCloudProject())
                        {
                            project = ralveto.Project.TryOpen(projectReference.FilePath);
                        }
                        else if (!string.IsNullOrEmpty(projectReference.FilePath))
                        {
                            amazon.lib.ResultInfo resInfo;
                            bool updated;
                            project = amazon.lib.RevisionControl.Update(projectReference, out resInfo, out updated, revision: revision);
                        }

                        if (project != null)
                        {
                            // A project whose params version sorts before
                            // ProjectParams.ClassVersion (a string comparison) is disposed and
                            // treated as not opened.
                            if (String.Compare(project.Params.version, ralveto.ProjectParams.ClassVersion) < 0)
                            {
                                project.Dispose();
                                project = null;
                            }
                            else
                            {
                                project.Prj4_selectViewerRevision();
                            }
                        }

                        // OK when a project was opened, otherwise ErrorAppUploaderStart. The
                        // updated value from Update is not passed on.
                        answer(project, new amazon.lib.ResultInfo(project != null ? amazon.lib.Result.OK : amazon.lib.Result.ErrorAppUploaderStart), false);
                    }
                    catch (Exception exc)
                    {
                        amazon.lib.Log.Write(exc.ToString());
                        answer(project, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorAppUploaderStart), false);
                    }
                }
                else
                {
                    // The caller's own project is returned with ErrorAppUploaderStart, meaning no
                    // sync took place.
                    answer(project, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorAppUploaderStart), false);
                }
            };

            if (!alreadyLocked)
            {
                // The lock key is the host project folder name taken from the file path, sent as a
                // MsgArg string.
                string hostProjectFolder = ralveto.ProjectReference.GetFolderName(projectReference.FilePath);

                // The callbacks are, in order: busy (another peer holds the lock), granted, one
                // that is ignored, and request error. The returned progress later serves doAnswer
                // to release the lock.
                lockProgress = appShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg { asString = hostProjectFolder }),
                    (prs, peerId) =>
                    {
                        // Reacts only while on_lock is still set, and clears it so a grant that
                        // arrives later does not also start a sync.
                        if (on_lock != null)
                        {
                            on_lock = null;
                            ThreadPool.QueueUserWorkItem((_state) =>
                            {
                                on_busy(prs, peerId);
                            });
                        }
                    },
                    (prs) =>
                    {
                        // on_lock is checked again on the pool thread because a busy or error
                        // callback may have cleared it in the meantime.
                        if (on_lock != null)
                        {
                            ThreadPool.QueueUserWorkItem((_state) =>
                            {
                                if (on_lock != null)
                                    on_lock();
                            });
                        }
                    },
                    (prs, peerId) => { }, (res) =>
                    {
                        // A failed lock request answers with a null project and ErrorMysql, once
                        // only.
                        if (on_lock != null)
                        {
                            on_lock = null;
                            string msg = String.Format("DorviLin rpc.error {0}", res.ToString());
                            answer(null, new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg), false);
                        }
                    });
            }
            else
            {
                // The caller already holds the lock, so lockProgress stays null and doAnswer has
                // nothing to release.
                ThreadPool.QueueUserWorkItem((_state) =>
                {
                    on_lock();
                });
            }
        }

        /// <summary>
        /// Asks the uploader to run conversion step 2 for prj4. Every outcome, including a missing
        /// uploader, first passes through RevisionControl.RequestConvert425InvokeAnswer with both
        /// projects, and only then reaches doAnswer.
        /// </summary>
        public void RequestConvert425Step2(ralveto.Project prj4, ralveto.Project prj5, bool notArchive425, Action<amazon.lib.ResultInfo, ralveto.Project> answer, ralveto.ProgressAsyncInterface progress)
        {
            ralveto.ProgressAsyncInterface wrapProgress = new ralveto.ProgressAsync((prs) =>
            {
                long phase, phase_target;
                var operation = prs.GetOperation(out phase, out phase_target);
                amazon.lib.ScoreCounter.SetScoreInfo(operation, phase, phase_target);

                string dbg_str_info;
                var value = prs.Get(out dbg_str_info);
                progress.set(value, dbg_str_info);
            });

            Action progressCancel = () =>
            {
                wrapProgress.CancelRequest();
            };
            progress.AddCancelRequestListener(progressCancel);

            Action<amazon.lib.ResultInfo, ralveto.Project> doAnswer = (resultInfo, prj) =>
            {
                progress.RemCancelRequestListener(progressCancel);
                answer(resultInfo, prj);
            };

            RequestUploaderStart((uploader) =>
            {
                if (uploader == null)
                {
                    // With no uploader, the result is ErrorException, the caller's own progress is
                    // used, and the answer is not moved to the window thread. The answer project
                    // is null.
                    amazon.lib.RevisionControl.RequestConvert425InvokeAnswer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException), prj4, prj5, (resAnswer) =>
                    {
                        doAnswer(resAnswer, null);
                    }, progress, answerInWinThread: false);

                    return;
                }

                ralveto.ProjectReference projectReference = prj4.GetProjectReference();

                // Bucket and folder come from prj4's reference, and the license id and role from
                // prj4's Params.
                vim.UpdaterArgs args = new vim.UpdaterArgs
                {
                    bucket = projectReference.BucketName,
                    folder = projectReference.FolderName,

                    cr_lic_id = prj4.Params.license_id,
                    cr_lic_role = (int)prj4.Params.license_role,
                    notArchive425 = notArchive425
                };

                uploader.rpc.task(uploader, "rpcTaskUploaderConvert425Step2", vim.UpdaterArgs.SerializeToBytes(args), (rpcRes, data) =>
                {
                    // All reply handling, including reopening the project, is posted to the main
                    // thread.
                    vim.MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.OK)
                        {
                            string msg = String.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                            amazon.lib.RevisionControl.RequestConvert425InvokeAnswer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg), prj4, prj5, (resAnswer) =>
                            {
                                doAnswer(resAnswer, null);
                            }, wrapProgress, answerInWinThread: false);
                            return;
                        }

                        vim.UpdaterArgs args_result = vim.UpdaterArgs.Deserialize(data);
                        amazon.lib.ResultInfo resultInfo = new amazon.lib.ResultInfo((amazon.lib.Result)args_result.result, args_result.result_info);

                        ralveto.Project project = null;
                        if (resultInfo.IsOk)
                        {
                            // переоткрытие проекта т.к. после успешной загрузки, файл проекта перезаписан и живые таблицы обновлены неактуальны
                            ralveto.ProjectReference projectReference2 = new ralveto.ProjectReference(prj5.ParamAsString(ralveto.db.ProjectParamType.bucket_name), prj5.GetProjectReference().FilePath);

                            try
                            {
                                project = amazon.lib.RevisionControl.OpenProject(projectReference2);
                                project.Prj4_selectViewerRevision();

                                project.Params.license_id = prj4.Params.license_id;
                                project.Params.license_role = prj4.Params.license_role;
                            }
                            catch (Exception exc)
                            {
                                amazon.lib.Log.Write(exc.ToString());
                                resultInfo = new amazon.lib.ResultInfo(amazon.lib.Result.ErrorIO, exc.Message, exc);
                            }
                        }

                        // After a failed task or a failed reopen, project stays null. Here the
                        // answer is requested on the window thread.
                        amazon.lib.RevisionControl.RequestConvert425InvokeAnswer(resultInfo, prj4, prj5, (resAnswer) =>
                        {
                            doAnswer(resAnswer, project);
                        }, wrapProgress, answerInWinThread: true);
                    });
                }, wrapProgress);
            });
        }

        /// <summary>
        /// Answers null when there is no uploader. Otherwise it passes on the reply data as
        /// received, without looking at rpcRes.
        /// </summary>
        public void RequestClipboardGetImage(Action<byte[]> answer)
        {
            RequestUploaderStart((uploader) =>
            {
                if (uploader == null)
                {
                    answer(null);
                    return;
                }

                uploader.rpc.request(uploader, "rpcRequestClipboardGetImage", null, (rpcRes, data) =>
                {
                    answer(data);
                });
            });
        }

        public void RequestExportToExcel(ralveto.ProjectReference projectReference, string projectTitle, List<vim.Marker> markers, string path, Action<amazon.lib.ResultInfo> _answer)
        {
            // Every result of this method is delivered on the main thread.
            Action<amazon.lib.ResultInfo> answer = (res) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    _answer(res);
                });
            };

            RequestUploaderStart((uploader) =>
            {
                if (uploader == null)
                {
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException));
                    return;
                }

                vim.UpdaterArgs args = new vim.UpdaterArgs
                {
                    bucket = projectReference.BucketName,
                    folder = projectReference.FolderName,
                    path = path,
                    cr_name = projectTitle,
                };

                // With null markers no names are sent. Otherwise the marker GUIDs are sent as
                // strings in list order.
                if (markers != null)
                {
                    args.names = new List<String>(markers.Count);
                    foreach (vim.Marker marker in markers)
                    {
                        args.names.Add(marker.GUID.ToString());
                    }
                }

                uploader.rpc.request(uploader, "rpcRequestExportToExcel", vim.UpdaterArgs.SerializeToBytes(args), (rpcRes, data) =>
                {
                    if (rpcRes != RPC.Result.OK)
                    {
                        string msg = String.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                        return;
                    }

                    vim.UpdaterArgs args_result = vim.UpdaterArgs.Deserialize(data);
                    amazon.lib.ResultInfo resultInfo = new amazon.lib.ResultInfo((amazon.lib.Result)args_result.result, args_result.result_info);

                    answer(resultInfo);
                });
            });
        }

        /// <summary>
        /// Runs in four stages: start the export at path, append tests, then groups, then clashes
        /// in batches of 50, then finalize. The first failing step answers and ends the sequence.
        /// Every answer is posted to the main thread.
        /// </summary>
        public void RequestExportClashesToExcel(ralveto.ProjectReference projectReference, string projectTitle, List<Evvirel.Clashes.SClashesTestWrapper> tests, List<Evvirel.Clashes.SGroupWrapper> groups, List<Evvirel.Clashes.SClashWrapper> clashes, string path, Action<amazon.lib.ResultInfo> _answer)
        {
            Action<amazon.lib.ResultInfo> answer = (res) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    _answer(res);
                });
            };

            // The async lambda runs synchronously up to its first await, which may be while
            // RequestUploaderStart still holds the uploader_wait lock. The rest continues later
            // without that lock.
            RequestUploaderStart(async (uploader) => 
            {
                if (uploader == null)
                {
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException));
                    return;
                }

                amazon.lib.Log.Write($"Start export clashes to {path}");
                {
                    // Only this start call passes the uploader as an argument. The append and
                    // finalize calls use the requestAsync overload without it.
                    var response = await uploader.rpc.requestAsync(uploader, "RpcRequest_Export_StartToExcel", Evvirel.Clashes.StartArgs.SerializeToBytes(new Evvirel.Clashes.StartArgs { Path = path }));
                    if (response.status != RPC.Result.OK)
                    {
                        var msg = $"DorviLin rpc.error {response.status}";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                        return;
                    }

                    if (response.data == null)
                    {
                        var msg = $"StartToExcel returned no data";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException, msg));
                        return;
                    }

                    // The RPC status must be OK and the exporter must answer Initialized before any
                    // data is sent.
                    var obj = Evvirel.Clashes.ExportProtocolResponse.Deserialize(response.data);
                    if (obj.Status != Evvirel.Clashes.ExportProtocolStatus.Initialized)
                    {
                        var msg = $"RpcRequest_Export_StartToExcel: {obj.ErrorMessage}";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException, msg));
                        return;
                    }
                }

                amazon.lib.Log.Write("Send data for clashes export");
                // Sends batches of at most 50 using GetRange. For example, 120 tests go out as
                // ranges (0, 50), (50, 50) and (100, 20). An empty list sends no request.
                for (int passedTests = 0, len = tests.Count; passedTests < len; passedTests += 50)
                {
                    int testsCount = Math.Min(50, tests.Count - passedTests);
                    var response = await uploader.rpc.requestAsync(
                        "RpcRequest_Export_AppendData", 
                        Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(
                            new Evvirel.Clashes.AppendDataToExportArgs { Tests = tests.GetRange(passedTests, testsCount) }));

                    if (response.status != RPC.Result.OK)
                    {
                        var msg = $"DorviLin append data rpc.error {response.status}";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                        return;
                    }
                }
                // Groups are sent only after every test batch has succeeded, using the same
                // batching.
                for (int passedGroups = 0, len = groups.Count; passedGroups < len; passedGroups += 50)
                {
                    int groupsCount = Math.Min(50, groups.Count - passedGroups);
                    var response = await uploader.rpc.requestAsync(
                        "RpcRequest_Export_AppendData",
                        Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(
                            new Evvirel.Clashes.AppendDataToExportArgs { Groups = groups.GetRange(passedGroups, groupsCount) }));

                    if (response.status != RPC.Result.OK)
                    {
                        var msg = $"DorviLin append data rpc.error {response.status}";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                        return;
                    }
                }
                // Clashes go last, with the same batch size and the same failure handling.
                for (int passedClashes = 0, len = clashes.Count; passedClashes < len; passedClashes += 50)
                {
                    int clashesCount = Math.Min(50, clashes.Count - passedClashes);
                    var response = await uploader.rpc.requestAsync(
                        "RpcRequest_Export_AppendData", 
                        Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(
                            new Evvirel.Clashes.AppendDataToExportArgs { Clashes = clashes.GetRange(passedClashes, clashesCount) }));

                    if (response.status != RPC.Result.OK)
                    {
                        var msg = $"DorviLin append data rpc.error {response.status}";
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                        return;
                    }
                }

                amazon.lib.Log.Write("Finalize export to Excel");
                // The finalize reply's RPC status and data are checked before it is deserialized.
                var _response = await uploader.rpc.requestAsync("RpcRequest_Export_FinalizeExport");
                if (_response.status != RPC.Result.OK)
                {
                    var msg = $"DorviLin finalize rpc.error {_response.status}";
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorMysql, msg));
                    return;
                }

                if (_response.data == null)
                {
                    var msg = $"FinalizeExport returned no data";
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorException, msg));
                    return;
                }

                // The final result code and error message come from the finalize reply, decoded as
                // a SimpleResponse.
                amazon.lib.SimpleResponse args_result = amazon.lib.SimpleResponse.Deserialize(_response.data);
                amazon.lib.ResultInfo resultInfo = new amazon.lib.ResultInfo(args_result.Result, args_result.ErrorMessage);
                answer(resultInfo);
            });
        }

        //--- server ---

        public override void OnConnected(AppClient app)
        {
            // The base handling and the web share handling run for every connected app before the
            // viewer-specific step.
            base.OnConnected(app);

            webShareOnlineOnConnected(app);

            // viewer
            if (this == app)
            {
                PostBroadcast(MsgViewer.SerializeToBytes(new MsgViewer
                {
                    code = MsgViewer.Code.HWND,
                    hwnd = hwnd
                }));
            }
        }

        /// <summary>
        /// Broadcasts ProjectOpened with the current bucket and file path. The title is added only
        /// for a loaded project that is not disposed, and the positioning only when its scene
        /// description and that description's Data both exist.
        /// </summary>
        protected virtual void OnProjectAfterLoad()
        {
            MsgViewer viewerMsg = new MsgViewer
            {
                code = MsgViewer.Code.ProjectOpened,
                projectRef = new ProjectRef
                {
                    bucketName = vim.Marker.api.CurrentProjectReference().BucketName,
                    filePath = vim.Marker.api.CurrentProjectReference().FilePath
                }
            };

            ralveto.Project project = vim.Marker.api.CurrentProject();
            if (project != null && !project.IsDisposed)
            {
                viewerMsg.projectTitle = project.Title;
                ralveto.Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc(null);
                if (sceneDesc != null && sceneDesc.Data != null)
                    viewerMsg.projectPositioning = (int)sceneDesc.Data.positioning;
            }

            PostBroadcast(MsgViewer.SerializeToBytes(viewerMsg));
        }

        /// <summary>
        /// Broadcasts ProjectClosed with no other fields set.
        /// </summary>
        protected virtual void OnProjectBeforeClose()
        {
            MsgViewer viewerMsg = new MsgViewer
            {
                code = MsgViewer.Code.ProjectClosed
            };

            PostBroadcast(MsgViewer.SerializeToBytes(viewerMsg));
        }

        //--- новый mirror ---

        public static AppMirrorClient newAppMirror(MsgConnect msgConnect)
        {
            // A null config, or any type not listed below, falls through to
            // ServiceClient.NewAppMirror.
            if (msgConnect.config != null)
            {
                switch (msgConnect.config.type)
                {
                    // Each of these plugin types gets an AppCadMirror built from the router id and
                    // the config.
                    case AppType.CadPlugin:
                    case AppType.ArchicadPlugin:
                    case AppType.Twinmotion:
                    case AppType.Navisworks:
                    case AppType.Unreal:
                    case AppType.ProEngineer:
                    case AppType.Sketchup:
                    case AppType.TeklaPlugin:
                        {
                            return new AppCadMirror(msgConnect.router_id, msgConnect.config);
                        }
                }
            }

            return ServiceClient.NewAppMirror(msgConnect);
        }

        /// <summary>
        /// Set by the constructor and sent in the HWND broadcast.
        /// </summary>
        UInt64 hwnd = 0;
    }
}

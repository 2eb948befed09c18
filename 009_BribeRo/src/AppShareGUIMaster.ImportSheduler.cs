// New in the build: the scheduler's members that AppShareGUIMaster_markers.cs (its start and end),
// NightWindow and AppShareGUIMaster.BrowserProtocol.cs call and no file declares: the pass over the local projects
// that runs the due night exports one after another and answers the service the next wake-up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using DorviLin;
using ralveto;
using ralveto.db;
using vim;
using Project = ralveto.Project;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        public partial class ImportSheduler
        {
            readonly AppShareGUIMaster THIS;
            Action<byte[]> _onEnd;
            WorkingFolderDB wfDB;
            // the first pass after the start also looks at tasks whose time passed while nothing ran
            bool checkLongMarker;

            /// <summary>The night export that runs now; null between tasks.</summary>
            public ImportTask CurrentTask { get; private set; }

            /// <summary>Night exports due within this much of their time still start.</summary>
            static readonly TimeSpan longMarker = TimeSpan.FromHours(12);

            void checkLogin()
            {
                SLog.Write("ImportSheduler: login {0}", vim.UserInfo.IsLogin ? "ok" : "none");
            }

            /// <summary>
            /// One pass: the earliest due task of the local projects runs, then the next pass
            /// follows; with none due, the scheduler ends and answers the next task's time (or
            /// sleeps while the night window is open).
            /// </summary>
            void Exec(bool activateGUI)
            {
                if (IsEnded)
                    return;
                if (activateGUI)
                    THIS.requestActivateImportShedulerGUI();
                CurrentState = State.Task;
                DateTime now = DateTime.Now;
                DateTime next_wakeup = DateTime.MaxValue;
                ImportTaskDefine due = null;
                var cads = scheduledCads().ToList();
                foreach (var cad in cads)
                {
                    bool isExcluded;
                    DateTime dt = NextImportDateTime(cad.import_local, ImportMarkerDate(cad), isSkipInPeriod(cad), ImportEnd(), false, out isExcluded);
                    if (dt == DateTime.MinValue)
                        continue;
                    if (dt <= now && (checkLongMarker || now - dt < longMarker))
                    {
                        if (due == null || dt < due.date)
                            due = new ImportTaskDefine(dt, cad);
                    }
                    else if (dt > now && dt < next_wakeup)
                        next_wakeup = dt;
                }
                foreach (var pr in cads.Select(cad => cad.project).Distinct())
                    pr.Dispose();
                checkLongMarker = false;
                if (due != null)
                {
                    Run(due);
                    return;
                }
                if (next_wakeup != DateTime.MaxValue)
                    tryEnd(next_wakeup);
                else
                    tryEnd();
            }

            /// <summary>The CADs with an active schedule in the local projects (each project left open for the caller).</summary>
            IEnumerable<Project.Cad> scheduledCads()
            {
                var result = new List<Project.Cad>();
                if (!Directory.Exists(RevisionControl.cloudProjectsPath))
                    return result;
                foreach (var dir in new DirectoryInfo(RevisionControl.cloudProjectsPath).GetDirectories())
                {
                    if (dir.Name.StartsWith("."))
                        continue;
                    try
                    {
                        var pr = Project.TryOpen(dir.FullName, null);
                        if (pr == null || pr.IsCleared)
                            continue;
                        pr.Prj4_selectViewerRevision();
                        bool any = false;
                        foreach (var cad in pr.Prj4_GetCads(null))
                        {
                            if (cad.import_local != null && (cad.import_local.days_of_week & Tabs.NightTab.night_Active) != 0)
                            {
                                result.Add(cad);
                                any = true;
                            }
                        }
                        if (!any)
                            pr.Dispose();
                    }
                    catch (Exception e)
                    {
                        SLog.Write("ImportSheduler: project '{0}': {1}", dir.Name, e.Message);
                    }
                }
                return result;
            }

            /// <summary>Runs one night export now; its outcome is kept in the import history, then the next pass follows.</summary>
            public void Run(ImportTaskDefine taskDefine)
            {
                var task = new ImportTask(THIS, () => MainThreadActions.Add(() =>
                {
                    var ended = CurrentTask;
                    CurrentTask = null;
                    saveImport(ended);
                    if (CurrentState != State.Ended)
                        Exec(false);
                }));
                CurrentTask = task;
                task.Begin(taskDefine);
            }

            /// <summary>Starts a pass now (schedules changed, a task was run or skipped by hand).</summary>
            public void Activate()
            {
                if (IsEnded || CurrentTask != null)
                    return;
                Exec(false);
            }

            void saveImport(ImportTask task)
            {
                if (task?.TaskDefinition == null)
                    return;
                var def = task.TaskDefinition;
                var import = new Import
                {
                    type = ImportRecordType.ExportPublish,
                    date = def.date,
                    bucketName = def.bucketName,
                    folderName = def.folderName,
                    cad_uuid = def.cad_uuid,
                    result = (int)task.TaskResult.res,
                    result_info = task.TaskResult.info,
                    user_info = task.TaskResultCustom,
                };
                (wfDB ?? new WorkingFolderDB()).try_transaction_commit(dbc =>
                {
                    dbc.Insert(import);
                    return ResultInfo.Ok;
                });
            }

            Import lastImport(Project.Cad cad)
            {
                Import last = null;
                var db = wfDB ?? new WorkingFolderDB();
                db.try_transaction_rollback(dbc =>
                {
                    var rows = dbc.Table<Import>().Where(row => row.type == ImportRecordType.ExportPublish);
                    foreach (var row in rows)
                        if ((cad == null || string.Equals(row.cad_uuid, cad.external_uuid)) && (last == null || row.date > last.date))
                            last = row;
                    return ResultInfo.Ok;
                });
                return last;
            }

            /// <summary>The time of the last night export that ran (MinValue when none has).</summary>
            public DateTime ImportMarkerDate()
            {
                return lastImport(null)?.date ?? DateTime.MinValue;
            }

            DateTime ImportMarkerDate(Project.Cad cad)
            {
                var last = lastImport(cad);
                return last != null ? last.date : DateTime.Now - longMarker;
            }

            /// <summary>When the last night export ended (its time and its stages), MinValue when none ran.</summary>
            public DateTime ImportEnd()
            {
                var last = lastImport(null);
                if (last == null)
                    return DateTime.MinValue;
                return last.date + new TimeSpan(last.update_time + last.export_time + last.convert_time + last.commit_time);
            }

            /// <summary>The CAD's task of the marker's period ran already, so the next one is looked for after it.</summary>
            public bool isSkipInPeriod(Project.Cad cad)
            {
                var last = lastImport(cad);
                return last != null && last.date >= ImportMarkerDate(cad);
            }

            /// <summary>
            /// The first scheduled time after last (at last too, unless skipLast) and not before
            /// importEnd: a day whose bit is set in days_of_week (Sunday 1 … Saturday 64) at
            /// time_of_day; MinValue when the schedule is not active or has no day. A day in
            /// days_exclude is passed over, or answered with isExcluded when includeExcluded.
            /// </summary>
            public static DateTime NextImportDateTime(ImportLocalLocation ill, DateTime last, bool skipLast, DateTime importEnd, bool includeExcluded, out bool isExcluded)
            {
                isExcluded = false;
                if (ill == null || (ill.days_of_week & Tabs.NightTab.night_Active) == 0 || (ill.days_of_week & 127) == 0)
                    return DateTime.MinValue;
                DateTime from = last > importEnd ? last : importEnd;
                for (int i = 0; i < 7 * 54; i++)
                {
                    DateTime day = from.Date.AddDays(i);
                    if ((ill.days_of_week & (1 << (int)day.DayOfWeek)) == 0)
                        continue;
                    DateTime dt = day + new TimeSpan(ill.time_of_day);
                    if (dt < from || (skipLast && dt == last))
                        continue;
                    bool excluded = ill.days_exclude != null && ill.days_exclude.Contains(day.Ticks);
                    if (excluded && !includeExcluded)
                        continue;
                    isExcluded = excluded;
                    return dt;
                }
                return DateTime.MinValue;
            }
        }
    }
}

/*
 * Provides the v2 statistics session. It fixes a UTC start time on first use, resolves a device
 * id, reports a "Start Session" event and keeps the start timestamp as the session id, which later
 * sync statistics send. Device id storage can be supplied from outside through read and write
 * hooks; the defaults return a fixed placeholder id and do nothing. Session start is serialized by
 * a lock and wrapped in the shared Try helper, while sync reporting posts one request per
 * operation.
 */
using System;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;

using amazon.lib.WebStorage;

namespace amazon.lib.v2
{
    public static class RevisionControl
    {
        public static readonly string API_VerV2 = "v2/";
        
        static DateTime? statStartTime = null;
        /// <summary>
        /// Captured in UTC on the first read and then reused on every read, so the reported
        /// timestamp and SessionId refer to the same moment.
        /// </summary>
        public static DateTime StatStartTime
        {
            get
            {
                if (!statStartTime.HasValue)
                    statStartTime = DateTime.Now.ToUniversalTime();
                return statStartTime.Value;
            }
            private set
            {
                statStartTime = value;
            }
        }
        /// <summary>
        /// Set only after a successful session start, to the start timestamp string; it is null
        /// before that.
        /// </summary>
        public static string SessionId { get; private set; }

        public static string GetDefaultDeviceId() { return "unknown_device_id"; }
        static Func<string> readDeviceIdFunc = null;
        /// <summary>
        /// Falls back to GetDefaultDeviceId while no hook is set, so the getter never returns a
        /// null delegate.
        /// </summary>
        public static Func<string> ReadDeviceIdFunc
        {
            get
            {
                return readDeviceIdFunc ?? GetDefaultDeviceId;
            }
            set
            {
                readDeviceIdFunc = value;
            }
        }

        static void writeDeviceIdPlaceHolder(string id) { }
        static Action<string> writeDeviceIdFunc = null;
        /// <summary>
        /// Falls back to a writer that does nothing while no hook is set.
        /// </summary>
        public static Action<string> WriteDeviceIdFunc
        {
            get
            {
                return writeDeviceIdFunc ?? writeDeviceIdPlaceHolder;
            }
            set
            {
                writeDeviceIdFunc = value;
            }
        }

        /// <summary>
        /// WPF and Linux hosts read the id from the global config. Other hosts ask the read hook,
        /// and on an empty answer they create a new id and pass it to the write hook for storage.
        /// Any exception is logged and the id read so far, possibly null, is returned; si stays
        /// null when the id came from the hook.
        /// </summary>
        public static string TryReadDeviceId(out ralveto.Utils.SystemInfo si)
        {
            string deviceId = null;
            si = null;

            try
            {
                if (Amazon.Util.UnityHelper.Runtime == vim.HostApp.Runtime.WPF || Amazon.Util.UnityHelper.Runtime == vim.HostApp.Runtime.Linux)
                {
                    deviceId = ralveto.Utils.GlobalConfig.GetDeviceId(out si);
                }
                else
                {
                    deviceId = ReadDeviceIdFunc();
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        deviceId = ralveto.Utils.CreateDeviceId(out si);
                        WriteDeviceIdFunc(deviceId);
                    }
                }
            }
            catch (Exception ex) { Log.Write("Exception at TryReadDeviceId : {0}", ex.Message); }

            return deviceId;
        }

        internal static object sessionStartLock = new object();

        public static Result StatsSessionStart(string t = null)
        {
            return StatsSessionStart2(t).res;
        }

        public static ResultInfo StatsSessionStart2(string t = null)
        {
            if (Web.API_Ver < Web.ApiVer.v2)
                return new ResultInfo(Result.InvalidParams, "api ver is less than v2");

            // Serializes session starts so that concurrent callers do not interleave.
            lock (sessionStartLock)
            {
                return amazon.lib.RevisionControl.Try(() =>
                {
                    ralveto.Utils.SystemInfo si;
                    string deviceId = TryReadDeviceId(out si);
                    // Guards against an empty id from TryReadDeviceId by creating a fresh one.
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        deviceId = ralveto.Utils.CreateDeviceId(out si);
                        Log.Write("empty device_id = {0}", deviceId);
                    }

                    // The same start time becomes both the reported timestamp and, on success,
                    // SessionId.
                    var start_time = amazon.lib.RevisionControl.ConvertToUnixTimestamp(RevisionControl.StatStartTime).ToString();
                    var revision = Evvirel.Revision.revisionN;

                    string product = null;
                    // Any host id not listed here is reported as "editor".
                    switch (vim.HostApp.id)
                    {
                        case vim.HostApp.Id.Standalone:
                            product = "viewer";
                            break;
                        case vim.HostApp.Id.IssueTrackerStandalone:
                            product = "issue_tracker_standalone";
                            break;
                        case vim.HostApp.Id.IssueTrackerAutocad:
                            product = "issue_tracker_autocad";
                            break;
                        case vim.HostApp.Id.IssueTrackerNavisworks:
                            product = "issue_tracker_navisworks";
                            break;
                        case vim.HostApp.Id.IssueTrackerRevit:
                            product = "issue_tracker_revit";
                            break;
                        default:
                            product = "editor";
                            break;
                    }

                    var parameters = new List<string>()
                    {
                        "device_id", deviceId,
                        "product", product,
                        "version", revision,
                        "timestamp", start_time,
                    };

                    // Trial flag: "1" adds istrial=true, and any other non-empty value except "0"
                    // adds istrial=false.
                    if (!string.IsNullOrEmpty(t) && t != "0")
                    {
                        parameters.Add("istrial"); parameters.Add(t == "1" ? "true" : "false");
                    }

                    ResultInfo ri;
                    try
                    {
                        // The event payload is a JSON array holding one object whose id is "Start
                        // Session".
                        var json = new LitJson.JsonData();
                        var item = new LitJson.JsonData();
                        item["id"] = "Start Session";
                        json.Add(item);
                        ri = Web.Stats.TrackEvent(json);
                    }
                    catch(Exception ex)
                    {
                        Log.Write("FAILED [Amplitude] Start Session : '{0}'", ex.Message);
                        // A failed send becomes a NotConnected result carrying the exception
                        // message instead of being thrown on.
                        ri = new ResultInfo(Result.NotConnected, ex.Message);
                    }

                    if (ri.IsSucceeded)
                    {
                        RevisionControl.SessionId = start_time;
                    }

                    return ri;
                }, "StatsSessionStart");
            }
        }

        /// <summary>
        /// Update counts as a download, and every other operation as an upload. Average
        /// speed is truncated to an int, and all errors are swallowed.
        /// </summary>
        internal static void StatsSyncProject(amazon.lib.SyncOperation op, string projectId, string startTimeStamp)
        {
            string type = (op == SyncOperation.Update) ? "download" : "upload";

            try
            {
                Result res;
                var si = ScoreCounter.GetScoreInfo();
                var parameters = new List<string>()
                {
                    "project_id",   projectId,
                    "type",         type,
                    "created",      startTimeStamp,
                    "average_speed", ((int)ScoreCounter.GetAvgSpeed()).ToString(),
                    "size",         si.transferredBytes.ToString()
                };

                // The session id from StatsSessionStart2 is appended last; it is null if no
                // session start has succeeded.
                parameters.Add("session_id"); parameters.Add(SessionId);

                Web.Request(Web.Methods.statisticsSyncProject, 2000, out res, parameters.ToArray());
            }
            catch { }
        }
    }
}

/*
 * Declares the callback and worker delegate shapes, result containers and a task interface used by
 * the RevisionControl static partial class, plus a small log entry type. The public Shared*
 * delegates return nothing and take an Action callback, so their outcome arrives only when the
 * implementation invokes answer. The private Delegate_* types describe synchronous project,
 * report, team and license-role operations. Each returns a Result or ResultInfo, and some also
 * fill a caller-supplied list, result object or out parameter. LogJournalEntry records who did
 * what and stamps its creation time.
 */
using System;
using System.Collections.Generic;
using LitJson;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;
using DorviLin;
using ralveto;
using System.Threading.Tasks;
using System.Collections;
using amazon.lib.WebStorage;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// The outcome of the two-factor step is reported only through answer, since the delegate
        /// itself returns nothing.
        /// </summary>
        public delegate void SharedOnline2faDelegate(string userName, vim.ServerNode region, bool rememberMy, string key, string code, string method, Action<ResultInfo> answer);

        public delegate void SharedOnlineSSODelegate(vim.ServerNode region, string email, ITicket ticket, Action<ResultInfo> answer);

        /// <summary>
        /// Unlike SharedOnlineLoginDelegate, answer here carries two extra strings besides the
        /// ServerNode and ResultInfo.
        /// </summary>
        public delegate void SharedOnlineLogin2faDelegate(string userName, char[] password, vim.ServerNode region, bool rememberMy, Action<vim.ServerNode, string, string, ResultInfo> answer);

        public delegate void SharedOnlineLoginDelegate(string userName, char[] password, vim.ServerNode region, bool rememberMy, Action<vim.ServerNode, ResultInfo> answer);

        public delegate void SharedOnlineLoginFinishDelegate(Action<ResultInfo> answer);

        public delegate void SharedOnlineLogoutDelegate(Action<ResultInfo> answer);

        /// <summary>
        /// Reports status as the Result and hands the payload back through the out parameter.
        /// </summary>
        public delegate Result UserDataFunc(out JsonData data);


        /// <summary>
        /// page and commentsAtPage select the slice to return, total comes back through an out
        /// parameter, and res carries the status alongside the returned collection.
        /// </summary>
        private delegate System.Collections.Generic.ICollection<amazon.lib.WebStorage.ProjectInfo> Delegate_ListProjects(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects);

        private delegate ResultInfo Delegate_LicenseRole(int licenseId, int role_id, EdAccessRole role);
        private delegate ResultInfo Delegate_LicenseRoleCreate(int licenseId, EdAccessRole role);
        private delegate ResultInfo Delegate_LicenseRoleDelete(int licenseId, int role_id, int migrate_id);
        private delegate ResultInfo Delegate_LicenseRoleEdit(int licenseId, EdAccessRole role);
        /// <summary>
        /// Headers land in the caller-supplied list, and the return value carries only status; the
        /// report-member and team delegates below follow the same pattern.
        /// </summary>
        private delegate ResultInfo Delegate_LicenseRoleList(int licenseId, List<EdAccessRoleHeader> list);
        private delegate ResultInfo Delegate_ProjectChangeOwner(ProjectReference projectReference, string uid, int role_id);
        private delegate Result     Delegate_ProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active);
        private delegate Result     Delegate_ProjectReportMembersDelete(ProjectReference projectReference, string email);
        private delegate Result     Delegate_ProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting);
        private delegate Result     Delegate_ProjectReportSend(ProjectReference projectReference);
        private delegate Result     Delegate_ProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list);
        private delegate Result     Delegate_ProjectGet(ProjectReference projectReference, out JsonData data);
        private delegate Result     Delegate_ProjectTeam(ProjectReference projectReference, bool all, List<ralveto.Project.TeamUser> team);
        private delegate ResultInfo Delegate_ProjectTeamRoleDelete(ProjectReference projectReference, string uid);
        private delegate ResultInfo Delegate_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id);
        /// <summary>
        /// Per-invitation outcomes are written into the passed ProjectTeamRoleInviteResult, while
        /// the return value reports overall status.
        /// </summary>
        private delegate ResultInfo Delegate_ProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, ProjectTeamRoleInviteResult result);

        /// <summary>
        /// Holds one ResultInfo per clearing step, so each step's outcome can be inspected
        /// separately.
        /// </summary>
        public struct ClearCacheResults
        {
            public ResultInfo Delete;
            public ResultInfo ClearDB;
            public ResultInfo ClearExportSettings;
            public ResultInfo ClearContent;

            public ResultInfo ClearCDEsDB;
            public ResultInfo ClearCDEsContent;

            public ResultInfo ClearMarkerssDB;
            public ResultInfo ClearMarkesContent;
        }

        public interface ITaskSheetsUnlinkFromCDE
        {
            /// <summary>
            /// Awaitable; the status comes back wrapped in TaskSheetsUnlinkFromCDERes rather than
            /// as a bare ResultInfo.
            /// </summary>
            Task<TaskSheetsUnlinkFromCDERes> DoAsync(List<ralveto.Project.Sheet> sheets, bool tryLoad, ralveto.ProgressAsyncInterface progress);
        }

        public struct TaskSheetsUnlinkFromCDERes
        {
            public ResultInfo resInfo;
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    class LogJournalEntry
    {
        public static string ver = "v0.241";

        public string nick;
        public string user;
        public string action;
        DateTime date;
        /// <summary>
        /// The timestamp is taken in local time when the entry is constructed, not when it is
        /// written anywhere.
        /// </summary>
        public LogJournalEntry()
        {
            date = DateTime.Now;
        }
        public DateTime GetDate() { return date; }

        /// <summary>
        /// Serializes the entry with LitJson's JsonMapper, so the text is JSON rather than a
        /// readable line.
        /// </summary>
        public override string ToString()
        {
            var ret = JsonMapper.ToJson(this);
            return ret;
        }
    }
}

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using LitJson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using vim;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Fetches the role headers of a licence in the background and reports them together with
        /// the licence id. The id lets one handler serve several licences at once.
        /// </summary>
        public static void Request_LicenseRoleList(int licenseId, Action<ResultInfo, int, List<EdAccessRoleHeader>> answer)
        {
            var list = new List<EdAccessRoleHeader>();
            var func = new Delegate_LicenseRoleList(doLicenseRoleList);
            // Work runs on a thread-pool thread through BeginInvoke. The callback then posts the
            // answer to MainThreadActions, so the answer always runs on the main thread and never
            // on the worker. The list is created here and filled by the worker, and it reaches the
            // answer even when the call throws.
            func.BeginInvoke(licenseId, list, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, licenseId, list);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            // Even on an exception the list is passed on, not null. It may be
                            // empty or hold entries added before the failure.
                            answer(new ResultInfo(Result.Internal, ex.Message, ex), licenseId, list);
                        });
                }
            }, null);
        }

        private static ResultInfo doLicenseRole(int licenseId, int role_id, EdAccessRole role)
        {
            return Try(() =>
            {
                ResultInfo res;
                // The role is requested by its id within the licence. The reply body is applied to
                // the existing role object rather than replacing it.
                var ret = Web.Request(Web.Methods.licenseRole, out res, new[]
                {
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "id", role_id.ToString(),
                });
                // The role is filled only on success with a body. On any other outcome the answer
                // receives the role built from the header alone, without permissions.
                if (res.res == Result.Ok && ret != null)
                {
                    role.set(ret);
                }

                return res;
            }, "doLicenseRole", -1, false);
        }

        public static void Request_LicenseRole(int licenseId, EdAccessRoleHeader role_header, Action<ResultInfo, EdAccessRole> answer)
        {
            // The role starts from the header it was requested with, so the answer always returns
            // an object carrying that header.
            var role = new EdAccessRole(role_header);
            var func = new Delegate_LicenseRole(doLicenseRole);
            func.BeginInvoke(licenseId, role_header.Id, role, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, role);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            // On an exception the answer gets null instead of the partly filled
                            // role, so handlers must null-check the role whenever the result is
                            // not Ok.
                            answer(new ResultInfo(Result.Internal, ex.Message, ex), null);
                        });
                }
            }, null);
        }

        public static Task<(ResultInfo resInfo, EdAccessRole role)> GetLicenseRoleAsync(int licenseId, EdAccessRoleHeader role_header)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, EdAccessRole)>();
            // The task completes on the main thread when the answer is posted there. It never
            // faults: both server errors and exceptions come back as the resInfo part of the
            // tuple.
            Request_LicenseRole(licenseId, role_header, (resInfo, role) =>
            {
                tcs.SetResult((resInfo, role));
            });
            return tcs.Task;
        }

        private static ResultInfo doLicenseRoleCreate(int licenseId, EdAccessRole role)
        {
            return Try(() =>
            {
                //POST /v1/licenses/{license_id}/edaccess/roles
                ResultInfo res;
                var ret = Web.Request(Web.Methods.licenseRoleCreate, out res, new[]
                {
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "name", role.header.Name,
                    "permissions", role.permissions.toJson(),
                });
                // The create reply is an array, and only its first element is used, to build the
                // new header. The name is copied from the request because the header built from
                // the reply may not carry it.
                if (res.res == Result.Ok && ret != null && ret.Count > 0)
                {
                    var i = ret[0];
                    var h = new EdAccessRoleHeader(i);
                    h.Name = role.header.Name;
                    // The caller's role object is updated in place. The answer then gets back the
                    // same instance with the server-assigned header.
                    role.set(h);
                }

                return res;
            }, "doLicenseRoleCreate", -1, false);
        }

        public static void Request_LicenseRoleCreate(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
        {
            var func = new Delegate_LicenseRoleCreate(doLicenseRoleCreate);
            func.BeginInvoke(licenseId, role, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, role);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            // The answer gets null here even though the caller passed in a role.
                            // Handlers must not rely on receiving their own instance back after a
                            // failure.
                            answer(new ResultInfo(Result.Internal, ex.Message, ex), null);
                        });
                }
            }, null);
        }

        private static ResultInfo doLicenseRoleEdit(int licenseId, EdAccessRole role)
        {
            return Try(() =>
            {
                //PUT /v1/licenses/{license_id}/edaccess/roles/{id}
                ResultInfo res;
                // The role's current name and its full permission set are sent together. Nothing
                // from the reply is applied back, so the answer returns the role exactly as it was
                // sent.
                var ret = Web.Request(Web.Methods.licenseRoleEdit, out res, new[]
                {
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "id", role.header.Id.ToString(),
                    "name", role.header.Name,
                    "permissions", role.permissions.toJson(),
                });
                if (res.res == Result.Ok)
                {
                }

                return res;
            }, "doLicenseRoleEdit", -1, false);
        }

        public static void Request_LicenseRoleEdit(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
        {
            var func = new Delegate_LicenseRoleEdit(doLicenseRoleEdit);
            func.BeginInvoke(licenseId, role, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, role);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex), null);
                        });
                }
            }, null);
        }

        private static ResultInfo doLicenseRoleDelete(int licenseId, int role_id, int migrate_id)
        {
            return Try(() =>
            {
                //DELETE / v1 / licenses / {license_id} / edaccess / roles / {id}
                ResultInfo res;
                JsonData ret;
                // A migrate_id of 0 means no target role, and the "migrateId" parameter is left
                // out of the request entirely. Any non-zero value is sent as the role that takes
                // over the deleted role's members.
                if (migrate_id != 0)
                {
                    ret = Web.Request(Web.Methods.licenseRoleDelete, out res, new[]
                    {
                        Web.LICENSE_ID_TAG, licenseId.ToString(),
                        "id", role_id.ToString(),
                        "migrateId", migrate_id.ToString()
                    });
                }
                else
                {
                    ret = Web.Request(Web.Methods.licenseRoleDelete, out res, new[]
                    {
                        Web.LICENSE_ID_TAG, licenseId.ToString(),
                        "id", role_id.ToString()
                    });
                }

                if (res.res == Result.Ok)
                {
                }

                return res;
            }, "doLicenseRoleDelete", -1, false);
        }

        public static void Request_LicenseRoleDelete(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer)
        {
            var func = new Delegate_LicenseRoleDelete(doLicenseRoleDelete);
            func.BeginInvoke(licenseId, role_id, migrate_id, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex));
                        });
                }
            }, null);
        }

        private static ResultInfo doProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id)
        {
            return Try(() =>
            {
                ResultInfo res;
                //PUT /v1/projects/{projectId}/roles
                //An Organization non-Owner member cannot change permissions of a
                //team member with a higher license role.

                //An error 409 (Conflict)
                //	250	You cannot change the role for the owner of the project
                //	251	You cannot change the role on this license
                //	252	You cannot get project permissions of this team member. Probably he has a higher license role than you do.
                //	253	You cannot change project permissions of this license role. Probably this team member has a higher license role than you do.
                //	254	The limit of the number of the users with one role was exceeded

                //	255	The limit of the number of project observers was exceeded
                //	256	The limit of the number of project participants was exceeded
                //	257	The limit of the number of project executors was exceeded
                //	258	The limit of the number of project managers was exceeded
                //An error 404 (Not Found)
                //	51	Project for the specified path not found
                var ret = Web.Request(Web.Methods.projectTeamRoleEdit, out res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "role_id", role_id.ToString(),
                    "member_id", uid,
                });
                return res;
            }, "doProgectTeamRoleEdit", -1, false);
        }

        public static void Request_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
        {
            // Team, invite and ownership calls need a cloud project, because the request is keyed
            // by its BucketName as the project id.
            if (!projectReference.IsCloudProject())
            {
                // A project that is not a cloud project is rejected at once. In that case answer
                // runs synchronously on the caller's thread instead of through MainThreadActions,
                // so callers must not assume a deferred callback.
                if (answer != null) answer(new ResultInfo(Result.Internal, null, null));
                return;
            }

            var func = new Delegate_ProjectTeamRoleEdit(doProjectTeamRoleEdit);
            func.BeginInvoke(projectReference, uid, role_id, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex));
                        });
                }
            }, null);
        }

        private static ResultInfo doProjectTeamRoleDelete(ProjectReference projectReference, string uid)
        {
            return Try(() =>
            {
                ResultInfo res;
                //DELETE /v1/projects/{projectId}/roles
                //An Organization non-Owner member cannot change permissions of a
                //team member with a higher license role.

                //An error 409 (Conflict)
                //	250	You cannot change the role for the owner of the project
                //	251	You cannot change the role on this license
                //	252	You cannot get project permissions of this team member. Probably he has a higher license role than you do.
                //	253	You cannot change project permissions of this license role. Probably this team member has a higher license role than you do.
                //An error 404 (Not Found)
                //	51	Project for the specified path not found
                var ret = Web.Request(Web.Methods.projectTeamRoleDelete, out res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "member_id", uid
                });
                return res;
            }, "doProjectTeamRoleDelete", -1, false);
        }

        public static void Request_ProjectTeamRoleDelete(ProjectReference projectReference, string uid, Action<ResultInfo> answer)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null) answer(new ResultInfo(Result.Internal, null, null));
                return;
            }

            var func = new Delegate_ProjectTeamRoleDelete(doProjectTeamRoleDelete);
            func.BeginInvoke(projectReference, uid, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex));
                        });
                }
            }, null);
        }

        private static Result doProjectTeam(ProjectReference projectReference, bool all, List<global::ralveto.Project.TeamUser> team)
        {
            return Try(() =>
            {
                // Unlike most requests here, this one reports a bare Result, and so does its
                // answer.
                var ret = Web.Request(Web.Methods.projectFullTeam, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                });
                // Members are read only from the "entities" array. A reply without it, or where it
                // is not an array, leaves the team list empty while res may still be Ok.
                if (res == Result.Ok && ret != null &&
                    ret.TryGetValue("entities", out JsonData ent) && ent.IsArray)
                {
                    for (var i = 0; i < ent.Count; ++i)
                    {
                        var v = new global::ralveto.Project.TeamUser(ent[i]);
                        // If all is false, entries that fail IsValid are dropped. If all is true,
                        // every entity in the reply is kept.
                        if (all || v.IsValid())
                            team.Add(v);
                    }
                }

                return res;
            }, "doProjectFullTeam", -1, false);
        }

        public static void Request_ProjectTeam(ProjectReference projectReference, Action<Result, ProjectReference, List<global::ralveto.Project.TeamUser>> answer, bool all = false)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null) answer(Result.Internal, projectReference, null);
                return;
            }

            // The team list is filled on the worker thread and must not be read until the answer
            // runs.
            var team = new List<global::ralveto.Project.TeamUser>();
            var func = new Delegate_ProjectTeam(doProjectTeam);
            func.BeginInvoke(projectReference, all, team, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, projectReference, team);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            // Unlike the role requests, the failure path still passes the team
                            // list. It may already hold members added before the exception.
                            answer(Result.Internal, projectReference, team);
                        });
                }
            }, null);
        }

        private static ResultInfo doProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, ProjectTeamRoleInviteResult result)
        {
            return Try(() =>
            {
                //PUT /v1/projects/{projectId}/
                //          An Organization non-Owner member cannot change permissions
                //          of a team member with a higher license role.

                //          An error 409 (Conflict)
                //              250	You cannot change the role for the owner of the project
                //              251	You cannot change the role on this license
                //              252	You cannot get project permissions of this team member.
                //                  Probably he has a higher license role than you do.
                //              253	You cannot change project permissions of this license role.
                //                  Probably this team member has a higher license role than you do.
                //	            254	The limit of the number of the users with one role was exceeded
                //              255	The limit of the number of project observers was exceeded
                //              256	The limit of the number of project participants was exceeded
                //              257	The limit of the number of project executors was exceeded
                //              258	The limit of the number of project managers was exceeded
                //An error 404 (Not Found)
                //              51	Project for the specified path not found
                //An error 400
                //              1       Invitations parameter is the wrong JSON
                //              169     Bad email found in Invitation
                var ret = Web.Request(Web.Methods.projectTeamRoleInvite, out ResultInfo res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "role_id", role_id.ToString(),
                    "invitations", LitJson.JsonMapper.ToJson(emails),
                });
                if (ret != null)
                {
                    // The slot counts come from the reply's "slots" object. A slot covers a
                    // participant, an executor or a project manager, and the owner also takes one.
                    // Observers need no slot. For example, busy 3 and total 5 leaves room for two
                    // more slot-holding members.
                    ret.TryGetValue("link", out result.link);

                    // Each slot includes Owner. Observer hasn't slot.
                    // Slot grants you a right to have a participant, an executor or a project manager.
                    if (ret.TryGetValue("slots", out JsonData slots))
                    {
                        slots.TryGetValue("busy", out result.slots_busy);
                        slots.TryGetValue("total", out result.slots_total);
                    }

                    Action<string, ProjectTeamRoleInviteResult.Member.Category> addMembers = (string key, ProjectTeamRoleInviteResult.Member.Category category) =>
                    {
                        if (!ret.TryGetValue(key, out JsonData members) || members.Count == 0)
                            return;
                        foreach (JsonData j in members)
                        {
                            var m = new ProjectTeamRoleInviteResult.Member();
                            m.category = category;
                            j.TryGetValue("email", out m.email);
                            var code = 0;
                            // code stays 0 when the member entry has no "code" field. Whatever
                            // Web.convertResult makes of 0 then becomes that member's result.
                            j.TryGetValue("code", out code);
                            m.result = Web.convertResult(code);
                            result.members.Add(m);
                        }
                    };
                    addMembers("invited", ProjectTeamRoleInviteResult.Member.Category.Invited);
                    addMembers("added", ProjectTeamRoleInviteResult.Member.Category.Added);
                    addMembers("guests", ProjectTeamRoleInviteResult.Member.Category.Guests);
                    addMembers("changed", ProjectTeamRoleInviteResult.Member.Category.Changed);
                }

                return res;
            }, "doProjectTeamRoleInvite", -1, false);
        }

        public static void Request_ProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, Action<ResultInfo, ProjectTeamRoleInviteResult> answer)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null) answer(new ResultInfo(Result.Internal, null, null), null);
                return;
            }

            // The result object is created before the request starts so that the worker can fill
            // it. On an exception the answer receives null instead of it.
            var result = new ProjectTeamRoleInviteResult();
            var func = new Delegate_ProjectTeamRoleInvite(doProjectTeamRoleInvite);
            func.BeginInvoke(projectReference, emails, role_id, result, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, result);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex), null);
                        });
                }
            }, null);
        }

        private static ResultInfo doProjectChangeOwner(ProjectReference projectReference, string uid, int role_id)
        {
            return Try(() =>
            {
                ResultInfo res;
                //POST /v1/projects/{projectId}/owner
                //
                //The owner can change the role of a team member manually if
                //all the following assumptions are true.
                //  * The team member is an Organization non-Owner.
                //  * The value of this team member has a lower license role than yours.

                //  The role_id parameter wasn't provided:
                //  * The owner must have his role at least as High as Viewer
                //  * The ex-owner becomes a Manager

                //      An error 409 (Conflict)
                //          250	You cannot change the role for the owner of the project
                //          251	You cannot change the role on this license
                //          253	You cannot change project permissions of this license role.
                //              Probably this team member has a higher license role than you do.
                //          254	The limit of the number of the users with one role was exceeded
                //          255	The limit of the number of project observers was exceeded
                //          258	There is already a maximum number of managers in the project

                //      An error 404 (Not Found)
                //          51	Project for the specified path not found

                //  The role_id parameter was provided:
                //    * the owner must be an Organization non-Owner
                //    * a member with role_id must be an Organization non-Owner

                //    An error 409 (Conflict)
                //        259   The current owner must be an Organization non-Owner when manually changing the role option is allowed
                //        255	The limit of the number of project observers was exceeded
                //        256	The limit of the number of project participants was exceeded
                //        257	The limit of the number of project executors was exceeded
                //        258	The limit of the number of project managers was exceeded
                if (role_id > 0)
                {
                    // Both branches pass the new owner's member id as "team_member_id".
                    Web.Request(Web.Methods.projectChangeOwner, out res, new[]
                    {
                        Web.PROJECT_ID_TAG, projectReference.BucketName,
                        "team_member_id", uid,
                        "newOwnerRole_id", role_id.ToString(),
                    });
                }
                else
                {
                    Web.Request(Web.Methods.projectChangeOwner, out res, new[]
                    {
                        Web.PROJECT_ID_TAG, projectReference.BucketName,
                        "team_member_id", uid,
                    });
                }

                return res;
            }, "doProjectChangeOwner", -1, false);
        }

        public static void Request_ProjectChangeOwner(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null) answer(new ResultInfo(Result.Internal, null, null));
                return;
            }

            var func = new Delegate_ProjectChangeOwner(doProjectChangeOwner);
            func.BeginInvoke(projectReference, uid, role_id, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Internal, ex.Message, ex));
                        });
                }
            }, null);
        }

        private static Result doProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list)
        {
            return Try(() =>
            {
                var ret = Web.Request(Web.Methods.projectReportMembersGet, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                });

                // The recipients reply is expected to be a bare JSON array. Any other shape leaves
                // the list empty.
                if (res == Result.Ok && ret != null && ret.IsArray)
                {
                    var cnt = ret.Count;
                    for (int i = 0; i < cnt; ++i)
                    {
                        list.Add(new ProjectReportMember(ret[i]));
                    }
                }

                return res;
            }, "doProjectReportMembersGet", -1, false);
        }

        public static void Request_ProjectReportMembersGet(ProjectReference projectReference, Action<Result, List<ProjectReportMember>> answer)
        {
            var func = new Delegate_ProjectReportMembersGet(doProjectReportMembersGet);
            // The list is filled by the worker and handed to the answer only after EndInvoke.
            var list = new List<ProjectReportMember>();
            func.BeginInvoke(projectReference, list, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res, list);
                        });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            // On an exception the answer receives null instead of the list, so
                            // callers must handle both an empty list and null.
                            answer(Result.Internal, null);
                        });
                }
            }, null);
        }

        private static Result doProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active)
        {
            return Try(() =>
            {
                var ret = Web.Request(Web.Methods.projectReportMembersEdit, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "changes", "[{\"email\":\"" + email + "\",\"period\":" + period + ",\"active\":" + (active ? "true" : "false") + "}]",
                });
                if (res == Result.Ok)
                {
                }

                return res;
            }, "doProjectReportMembersEdit", -1, false);
        }

        public static void Request_ProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active, Action<Result> answer)
        {
            var func = new Delegate_ProjectReportMembersEdit(doProjectReportMembersEdit);
            func.BeginInvoke(projectReference, email, period, active, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(Result.Internal);
                        });
                }
            }, null);
        }

        private static Result doProjectReportMembersDelete(ProjectReference projectReference, string email)
        {
            return Try(() =>
            {
                var ret = Web.Request(Web.Methods.projectReportMembersDelete, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "members", "[\"" + email + "\"]",
                });
                if (res == Result.Ok)
                {
                }

                return res;
            }, "doProjectReportMembersDelete", -1, false);
        }

        public static void Request_ProjectReportMembersDelete(ProjectReference projectReference, string email, Action<Result> answer)
        {
            var func = new Delegate_ProjectReportMembersDelete(doProjectReportMembersDelete);
            func.BeginInvoke(projectReference, email, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(Result.Internal);
                        });
                }
            }, null);
        }

        private static Result doProjectReportSend(ProjectReference projectReference)
        {
            return Try(() =>
            {
                var ret = Web.Request(Web.Methods.projectReportSend, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                });
                if (res == Result.Ok)
                {
                }

                return res;
            }, "doProjectReportSend", -1, false);
        }

        public static void Request_ProjectReportSend(ProjectReference projectReference, Action<Result> answer)
        {
            var func = new Delegate_ProjectReportSend(doProjectReportSend);
            func.BeginInvoke(projectReference, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(Result.Internal);
                        });
                }
            }, null);
        }

        private static Result doProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting)
        {
            return Try(() =>
            {
                // from, till and sorting are passed to the server exactly as the caller gives
                // them. Their format is up to the caller.
                var ret = Web.Request(Web.Methods.projectReportHistorySend, out Result res, new[]
                {
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "from", from,
                    "sorting", sorting,
                    "till", till
                });
                if (res == Result.Ok)
                {
                }

                return res;
            }, "doProjectReportHistorySend", -1, false);
        }

        public static void Request_ProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting, Action<Result> answer)
        {
            var func = new Delegate_ProjectReportHistorySend(doProjectReportHistorySend);
            func.BeginInvoke(projectReference, from, till, sorting, ar =>
            {
                try
                {
                    var res = func.EndInvoke(ar);
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(res);
                        });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        MainThreadActions.Add(() =>
                        {
                            answer(Result.Internal);
                        });
                }
            }, null);
        }

        public static void PostStatisticProjectOpen(global::ralveto.Project project)
        {
            // Statistics are posted only for ClouderProject instances. Any other project type is
            // ignored without an error.
            if (project is ClouderProject cloudProject)
                cloudProject.PostStatisticProject(StatisticProjectEvent.Open, DateTime.UtcNow);
        }

        /// <summary>
        /// The cached licence of the current user is used first, and the server is asked only when
        /// it is not found there. On a cache hit the method never makes a request.
        /// </summary>
        private static ResultInfo TryGetLicenseById(int id, out UserInfo.License lic)
        {
            var l = UserInfo.CurrentUser.GetLicenseById(id);
            if (l != null)
            {
                lic = l.Value;
                return ResultInfo.Ok;
            }

            JsonData ret = null;
            // ret is captured from inside the lambda so that the JSON body is still available
            // after Try returns.
            var res = Try(() =>
            {
                ret = Web.Request(Web.Methods.licenseGet, out ResultInfo info, new[]
                {
                    Web.LICENSE_ID_TAG, id.ToString()
                });
                return info;
            }, "RequestLicenseGet", -1, false);
            // lic is always assigned because it is an out parameter. When the request fails, the
            // caller gets a default License, so it must check the returned result before using
            // lic.
            lic = new UserInfo.License();
            if (res.IsOk)
            {
                lic.Set(ret);
            }

            return res;
        }
    }
}

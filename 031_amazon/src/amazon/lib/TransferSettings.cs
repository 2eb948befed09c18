/*
 * Exchanges per-project transfer settings with the web service. Request holds, for each content
 * category, an action and often a conflict policy, and turns them into a JsonData of integer
 * codes; Responce reads a JsonData of integer codes back into Right values. RequestNewProject,
 * RequestRequest and RequestShow each queue a closure on vim.MainThreadActions that calls
 * Web.RequestTry with the project's bucket name under Web.PROJECT_ID_TAG. The completion callback
 * queues a second closure on MainThreadActions that wraps the response and calls answer. When the
 * service returns a null response, answer receives null in place of settings, together with the
 * ResultInfo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using ralveto;
using vim;
using LitJson;
using amazon.lib.WebStorage;

namespace amazon.lib
{
    public static class TransferSettings
    {
        /// <summary>
        /// Read-only view of the rights granted for one project; each property is set once in the
        /// constructor and has no public setter.
        /// </summary>
        public class Responce
        {
            /// <summary>
            /// Declared order gives DENY 0, ALLOW 1, ALLOW_ONLY_YOURS 2 and ALLOW_ONLY_PUBLIC 3,
            /// which are the integer codes fromJson accepts.
            /// </summary>
            public enum Right : int
            {
                DENY,
                ALLOW,
                ALLOW_ONLY_YOURS,
                ALLOW_ONLY_PUBLIC
            }

            /// <summary>
            /// Project UUID these rights belong to; null for settings built by RequestNewProject.
            /// </summary>
            public string UUID { get; private set; }
            public Right Members { get; private set; }
            public Right FilterPresets { get; private set; }
            public Right Tags { get; private set; }
            public Right StampsTemplates { get; private set; }
            public Right ClashSyncs { get; private set; }
            public Right Dashboards { get; private set; }
            public Right Reports { get; private set; }
            public Right SearchSets { get; private set; }
            public Right FavoritePropertySet { get; private set; }
            public Right CustomPropertySet { get; private set; }
            public Right Viewpoints { get; private set; }

            /// <summary>
            /// Maps the integer stored under key to a Right and falls back to DENY. A missing key,
            /// or any code other than 1, 2 or 3, yields DENY: for example 2 gives ALLOW_ONLY_YOURS,
            /// while 0 or 7 both give DENY.
            /// </summary>
            private Right fromJson(JsonData json, string key)
            {
                Right result = Right.DENY;
                int tic;
                if (json.TryGetValue(key, out tic))
                {
                    switch (tic)
                    {
                        case 1 : result = Right.ALLOW; break;
                        case 2 : result = Right.ALLOW_ONLY_YOURS; break;
                        case 3 : result = Right.ALLOW_ONLY_PUBLIC; break;
                    }
                }
                return result;
            }

            /// <summary>
            /// Reads each category through fromJson, so a reply that lacks a key leaves that
            /// category at DENY instead of failing. The keys are camelCase and match the keys
            /// Request.ToJson writes, including clashSyncs.
            /// </summary>
            public Responce(string uuid, JsonData json)
            {
                this.UUID = uuid;
                
                this.Members = fromJson(json, "members");
                this.FilterPresets = fromJson(json, "filterPresets");
                this.Tags = fromJson(json, "tags");
                this.StampsTemplates = fromJson(json, "stampsTemplates");
                this.ClashSyncs = fromJson(json, "clashSyncs");
                this.Dashboards = fromJson(json, "dashboards");
                this.Reports = fromJson(json, "reports");
                this.SearchSets = fromJson(json, "searchSets");
                this.FavoritePropertySet = fromJson(json, "favoritePropertySet");
                this.CustomPropertySet = fromJson(json, "customPropertySet");
                this.Viewpoints = fromJson(json, "viewpoints");
            }
        }

        /// <summary>
        /// Transfer choices for one project, sent by RequestRequest. Every property stays at its
        /// enum's zero value (NONE, RECEIVER_ROLES, KEEP, KEEP_BOTH) until the caller sets it.
        /// </summary>
        public class Request
        {
            /// <summary>
            /// Sent as its integer position: NONE 0, ALL 1, ONLY_MY 2, ONLY_PUBLIC 3.
            /// </summary>
            public enum Act : int
            {
                NONE,
                ALL,
                ONLY_MY,
                ONLY_PUBLIC
            }

            /// <summary>
            /// Explicit values pin the integers that ToJson sends for this enum and the two below.
            /// </summary>
            public enum MembersConflictEnum : int
            {
                RECEIVER_ROLES = 0,
                DONOR_ROLES = 1,
            }

            public enum MembersExistEnum : int
            {
                KEEP = 0,
                REMOVE = 1,
            }

            public enum ConflictEnum : int
            {
                KEEP_BOTH = 0,
                REPLACE = 1,
            }

            public string UUID { get; set; }

            public Act Members { get; set; }
            public MembersConflictEnum MembersConflict { get; set; }
            public MembersExistEnum MembersExist { get; set; }

            public Act FilterPresets { get; set; }
            public ConflictEnum FilterPresetsConflict { get; set; }

            public Act Tags { get; set; }

            public Act StampsTemplates { get; set; }
            public ConflictEnum StampsTemplatesConflict { get; set; }

            public Act ClashSync { get; set; }

            public Act Dashboards { get; set; }
            public ConflictEnum DashboardsConflict { get; set; }

            public Act Reports { get; set; }
            public ConflictEnum ReportsConflict { get; set; }

            public Act SearchSets { get; set; }
            public ConflictEnum SearchSetsConflict { get; set; }

            public Act FavoritePropertySet { get; set; }
            public ConflictEnum FavoritePropertySetConflict { get; set; }

            public Act CustomPropertySet { get; set; }
            public ConflictEnum CustomPropertySetConflict { get; set; }

            public Act Viewpoints { get; set; }
            public ConflictEnum ViewpointsConflict { get; set; }

            /// <summary>
            /// Builds one request object with the project UUID under projectUuid and every enum
            /// cast to int. Tags and ClashSync have no conflict policy, so only their action is
            /// written.
            /// </summary>
            public JsonData ToJson()
            {
                var result = new JsonData();
                result["projectUuid"] = UUID;
                
                result["members"] = (int)Members;
                result["membersConflict"] = (int)MembersConflict;
                // The wire key is membersExists, with a trailing s, while the property is
                // MembersExist.
                result["membersExists"] = (int)MembersExist;

                result["filterPresets"] = (int)FilterPresets;
                result["filterPresetsConflict"] = (int)FilterPresetsConflict;

                result["tags"] = (int)Tags;

                result["stampsTemplates"] = (int)StampsTemplates;
                result["stampsTemplatesConflict"] = (int)StampsTemplatesConflict;

                // The singular ClashSync property is written under the plural key clashSyncs, the
                // same key Responce reads.
                result["clashSyncs"] = (int)ClashSync;

                result["dashboards"] = (int)Dashboards;
                result["dashboardsConflict"] = (int)DashboardsConflict;

                result["reports"] = (int)Reports;
                result["reportsConflict"] = (int)ReportsConflict;

                result["searchSets"] = (int)SearchSets;
                result["searchSetsConflict"] = (int)SearchSetsConflict;

                result["favoritePropertySet"] = (int)FavoritePropertySet;
                result["favoritePropertySetConflict"] = (int)FavoritePropertySetConflict;

                result["customPropertySet"] = (int)CustomPropertySet;
                result["customPropertySetConflict"] = (int)CustomPropertySetConflict;

                result["viewpoints"] = (int)Viewpoints;
                result["viewpointsConflict"] = (int)ViewpointsConflict;

                return result;
            }
        }

        /// <summary>
        /// Asks the service for the settings of a new project under the given license; only the
        /// bucket name of prjRef and license_uuid are sent. The whole reply is parsed as one
        /// settings object with a null UUID.
        /// </summary>
        public static void RequestNewProject(ProjectReference prjRef, string license_uuid, Action<ResultInfo, Responce> answer)
        {
            vim.MainThreadActions.Add(
                () =>
                {
                    Web.RequestTry(Web.Methods.projectTransferSettingsNewProject, 
                        (resInfo, response, CompletedSynchronously) => 
                        { 
                            // Without an answer callback the request still runs, but its result is
                            // dropped.
                            if (answer != null)
                            {
                                vim.MainThreadActions.Add(
                                    () =>
                                    {
                                        Responce projectSettings = null;
                                        if (response != null)
                                        {
                                            // The JsonData is handed to Responce as a whole, not
                                            // looked up by project UUID as in the two methods
                                            // below.
                                            projectSettings = new Responce(null, response);
                                        }
                                        answer(resInfo, projectSettings);
                                    }
                                );
                            }
                        },
                        Web.PROJECT_ID_TAG, prjRef.BucketName,
                        "license_uuid", license_uuid
                    );
                }
            );
        }

        /// <summary>
        /// Submits transfer choices for several projects in one call and returns the settings the
        /// service reports for them. The request list is serialized when the first queued closure
        /// runs and read again when the reply arrives, so changes the caller makes to it before
        /// then show up in both places.
        /// </summary>
        public static void RequestRequest(ProjectReference prjRef, List<Request> projectRequests, Action<ResultInfo, List<Responce>> answer)
        {
            vim.MainThreadActions.Add(
                () =>
                {
                    // Joins the individual JSON objects into a JSON array by hand: three requests
                    // give [a,b,c], one gives [a], and an empty list gives [].
                    StringBuilder projects = new StringBuilder();
                    projects.Append("[");
                    var cnt = projectRequests.Count;
                    for (var ik = 0; ik < cnt; ik++)
                    {
                        projects.Append(LitJson.JsonMapper.ToJson(projectRequests[ik].ToJson()));
                        // A comma follows every item except the last, so no trailing comma is
                        // written.
                        if(cnt > 1 && ik < (cnt - 1))
                            projects.Append(",");
                    }
                    projects.Append("]");

                    Web.RequestTry(Web.Methods.projectTransferSettingsRequest, 
                        (resInfo, response, CompletedSynchronously) => 
                        { 
                            if (answer != null)
                            {
                                vim.MainThreadActions.Add(
                                    () =>
                                    {
                                        // The reply is an object keyed by project UUID. Results
                                        // keep the order of projectRequests, and a request whose
                                        // UUID is absent or maps to null is skipped, so the list
                                        // can be shorter than the request list.
                                        List<Responce> projectSettings = null;
                                        if (response != null)
                                        {
                                            projectSettings = new List<Responce>();
                                            foreach (var prjRequest in projectRequests) {
                                                JsonData responceItem;
                                                if(response.TryGetValue(prjRequest.UUID, out responceItem) && responceItem != null) {
                                                    projectSettings.Add(new Responce(prjRequest.UUID, responceItem));
                                                }
                                            }
                                        }
                                        answer(resInfo, projectSettings);
                                    }
                                );
                            }
                        },
                        Web.PROJECT_ID_TAG, prjRef.BucketName,
                        "projects", projects.ToString()
                    );
                }
            );
        }

        /// <summary>
        /// Fetches current settings for the given project UUIDs, sent as a JSON array under uuids.
        /// The reply is matched back by UUID as in RequestRequest: order follows projectUUIDs and
        /// missing or null entries are skipped.
        /// </summary>
        public static void RequestShow(ProjectReference prjRef, List<string> projectUUIDs, Action<ResultInfo, List<Responce>> answer)
        {
            vim.MainThreadActions.Add(
                () =>
                {
                    Web.RequestTry(Web.Methods.projectTransferSettingsShow, 
                        (resInfo, response, CompletedSynchronously) => 
                        { 
                            if (answer != null)
                            {
                                vim.MainThreadActions.Add(
                                    () =>
                                    {
                                        List<Responce> projectSettings = null;
                                        if (response != null)
                                        {
                                            projectSettings = new List<Responce>();
                                            foreach (var prjUUID in projectUUIDs) {
                                                JsonData responceItem;
                                                if(response.TryGetValue(prjUUID, out responceItem) && responceItem != null) {
                                                    projectSettings.Add(new Responce(prjUUID, responceItem));
                                                }
                                            }
                                        }
                                        answer(resInfo, projectSettings);
                                    }
                                );
                            }
                        },
                        Web.PROJECT_ID_TAG, prjRef.BucketName,
                        "uuids", LitJson.JsonMapper.ToJson(projectUUIDs)
                    );
                }
            );
        }
    }
}

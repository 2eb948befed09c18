// Stand-in of the product's cloud API: projects. A project is created by projectCreate; a
// revision is opened by projectAddRevision, filled by projectAdd{Contents,Documents,...} and
// numbered by projectCommitRevision; projectGet{Revisions,Contents,...} page the rows of the
// committed revisions from..to. Blobs go to the storage folder, handed out as local storage.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// Handlers are registered on the Server by method name, and projects are kept in
    /// store.Projects. A revision stays uncommitted while its Number is 0, and only uncommitted
    /// revisions accept rows. The rows are kept per kind in project.Rows, each tagged with
    /// revision_uuid. Committing numbers the revision one past project.Last, and the get handlers
    /// return only rows of committed revisions in the from..to range through Store.Page. Every
    /// project reports itself as local, with the storage folder as its path, and the owner gets
    /// value 7 for every permission name.
    /// </summary>
    static class Projects
    {
        static readonly string[] rowKinds = { "Contents", "Documents", "DocumentContents", "DocumentParts", "DocumentPartContents" };

        const int Owner = 4;

        /// <summary>
        /// Names of the permissions the client reads; the owner may do all (author, assigned and user: 7).
        /// </summary>
        static readonly string[] permissions = ("createMarker createTag createComment deleteMarker changeReporter changeTitle changeStatus changePriority " +
            "changeAssigned changeWatchers watchMarker changeVisibility changeTags changeDeadline changeMarkup closeIssue edit3d append3d edit2d append2d " +
            "changeVideotracks changeViewpoints viewPublicIssue manageProjectRights revertProjectToOlderRevision changeProjectOwner createProject deleteProject " +
            "changeMetadata controlSyncVimed archiveProject manageIssueTagsAcrossProject changeCamera changeSelections changeSectioncuts changeClash " +
            "changeVisibilitySelection changePhaseSelection changeColorSelection changeSheet manageIssueFilterSet manageExportSheetsToPdf manageExportProjectToExe " +
            "exportToIfc changeInternalProperties editIssueStampColor editIssueStampAbbr editIssueStampScale manageIssuePreset editIssuePin attachCDELink " +
            "detachCDELink manageSearchSet manageFavoritePropertySet manageObjectProperties assignObjectProperties manageAppearanceTemplates " +
            "attachProjectToProcore detachProjectFromProcore changeProjectConnectionToProcore attachIssueToProcore detachIssueFromProcore " +
            "attachProjectToBox detachProjectFromBox changeConnectedShortcutsToExternalService attachProjectToForge detachProjectFromForge").Split(' ');

        public static void Register(Server server)
        {
            var store = server.Store;
            server.On("projectCreate", r =>
            {
                var project = new Project { Id = Store.NewId(), Uuid = Guid.NewGuid().ToString(), Title = r.Need("title"), Owner = r.User, LicenseId = r.Int("license_id", 0), Created = DateTime.UtcNow, Updated = DateTime.UtcNow };
                store.Projects.Add(project);
                return new JObject { ["id"] = project.Id, ["uuid"] = project.Uuid, ["isLocal"] = true, ["localPath"] = store.StorageDir };
            });
            server.On("projectGetList", r => Store.Page(store.Projects.FindAll(p => p.Owner == r.User), r, p => toJson(store, p)));
            server.On("projectGet", r => toJson(store, store.ProjectOf(r)));
            server.On("projectGetAccess", r =>
            {
                store.ProjectOf(r);
                return new JObject { ["isLocal"] = true, ["localPath"] = store.StorageDir };
            });
            server.On("projectPermissions", r =>
            {
                store.ProjectOf(r);
                var data = new JObject();
                foreach (var name in permissions)
                    data[name] = 7;
                return data;
            });
            server.On("projectEdit", r =>
            {
                var project = store.ProjectOf(r);
                if (r["title"] != null)
                    project.Title = r["title"];
                project.Updated = DateTime.UtcNow;
                return new JObject();
            });
            server.On("projectAddRevision", r =>
            {
                var project = store.ProjectOf(r);
                var uuid = r.Need("uuid");
                if (project.Revisions.Exists(x => x.Uuid == uuid && x.Number > 0))
                    throw new ApiException(409, "revision already committed");
                // A revision sent again starts over: the rows of the earlier attempt are dropped.
                project.Revisions.RemoveAll(x => x.Uuid == uuid);
                foreach (var rows in project.Rows.Values)
                    rows.RemoveAll(row => (string)row["revision_uuid"] == uuid);
                project.Revisions.Add(new Revision { Uuid = uuid, Notes = r["notes"] ?? "", Description = r["description"] ?? "", ProjectVersion = r["project_version"] ?? "", Author = r.User, Created = DateTime.UtcNow });
                return new JObject { ["uuid"] = uuid };
            });
            foreach (var kind in rowKinds)
            {
                var rowKind = kind;
                server.On("projectAdd" + rowKind, r => addRows(store, r, rowKind));
                server.On("projectGet" + rowKind, r =>
                {
                    var project = store.ProjectOf(r);
                    var uuids = committed(project, r);
                    List<JObject> rows;
                    if (!project.Rows.TryGetValue(rowKind, out rows))
                        rows = new List<JObject>();
                    return Store.Page(rows.FindAll(row => uuids.Contains((string)row["revision_uuid"])), r, row => row);
                });
            }
            server.On("projectGetRevisions", r =>
            {
                var project = store.ProjectOf(r);
                var uuids = committed(project, r);
                var list = project.Revisions.FindAll(x => uuids.Contains(x.Uuid));
                list.Sort((a, b) => a.Number - b.Number);
                return Store.Page(list, r, x => new JObject
                {
                    ["uuid"] = x.Uuid, ["number"] = x.Number, ["author"] = x.Author.Email, ["created"] = Store.Date(x.Created), ["notes"] = x.Notes,
                    ["description"] = x.Description, ["project_version"] = x.ProjectVersion, ["home_viewpoint_uuid"] = x.HomeViewpointUuid,
                });
            });
            server.On("projectCommitRevision", r =>
            {
                var project = store.ProjectOf(r);
                var uuid = r.Need("uuid");
                var revision = project.Revisions.Find(x => x.Uuid == uuid && x.Number == 0);
                if (revision == null)
                    throw new ApiException(404, "revision not added");
                var last = project.Last;
                // The client names the revision its change is based on; another commit came first.
                if (last != null && !string.IsNullOrEmpty(r["last_revision_uuid"]) && r["last_revision_uuid"] != last.Uuid)
                    throw new ApiException(409, "the project has a newer revision");
                revision.Number = last == null ? 1 : last.Number + 1;
                revision.HomeViewpointUuid = r["home_viewpoint_uuid"] ?? "";
                revision.Created = DateTime.UtcNow;
                project.Updated = revision.Created;
                return revisionJson(store, project, revision);
            });
        }

        static JToken addRows(Store store, Request r, string kind)
        {
            var project = store.ProjectOf(r);
            var uuid = r.Need("revision_uuid");
            if (!project.Revisions.Exists(x => x.Uuid == uuid && x.Number == 0))
                throw new ApiException(404, "revision not added");
            List<JObject> rows;
            if (!project.Rows.TryGetValue(kind, out rows))
                project.Rows[kind] = rows = new List<JObject>();
            var data = JArray.Parse(r.Need("data"));
            foreach (JObject row in data)
            {
                row["revision_uuid"] = uuid;
                rows.Add(row);
            }
            return new JObject { ["count"] = data.Count };
        }

        /// <summary>
        /// Uuids of the committed revisions numbered from..to (both included).
        /// </summary>
        static HashSet<string> committed(Project project, Request r)
        {
            int from = r.Int("from", 0), to = r.Int("to", int.MaxValue);
            var uuids = new HashSet<string>();
            foreach (var x in project.Revisions)
                if (x.Number > 0 && x.Number >= from && x.Number <= to)
                    uuids.Add(x.Uuid);
            return uuids;
        }

        static JObject revisionJson(Store store, Project project, Revision x)
        {
            return new JObject
            {
                ["number"] = x.Number, ["author"] = x.Author.ToJson(), ["created"] = Store.Date(x.Created), ["notes"] = x.Notes,
                ["description"] = x.Description, ["project_version"] = x.ProjectVersion, ["size"] = size(Path.Combine(store.StorageDir, project.Id)),
            };
        }

        static long size(string dir)
        {
            long sum = 0;
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    sum += new FileInfo(file).Length;
            return sum;
        }

        static JObject toJson(Store store, Project p)
        {
            var last = p.Last;
            var tags = new JArray();
            foreach (var tag in p.Tags)
                tags.Add(tag);
            return new JObject
            {
                ["id"] = p.Id, ["uuid"] = p.Uuid, ["title"] = p.Title, ["created"] = Store.Date(p.Created), ["updated"] = Store.Date(p.Updated),
                ["accessLevel"] = Owner, ["owner"] = p.Owner.ToJson(), ["license_id"] = p.LicenseId, ["isLocal"] = true, ["localPath"] = store.StorageDir,
                ["preview"] = null, ["smallPreview"] = null, ["issueTags"] = tags,
                ["revision"] = last == null ? null : revisionJson(store, p, last),
            };
        }
    }
}

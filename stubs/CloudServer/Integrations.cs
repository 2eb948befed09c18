// Stand-in of the product's cloud API: the user's connections to Box, Autodesk Forge and Procore, and
// a plain stand-in of those services' APIs where the viewer calls them itself (settings BELDELIN_BOX_URL,
// BELDELIN_FORGE_URL, BELDELIN_PROCORE_URL = {server}box/, {server}forge/, {server}procore/).
// {service}LoggedIn is the page a browser opens to sign in to the service: the sign-in service is not
// rebuilt, the page connects the ticket's user (forgeLoggedIn, opened with no ticket: the user who
// last asked for it by userRegionSetDefault) and hands out a bearer token for that service.
// What each service holds is read from <data folder>/<service>.json: box {"items": [{"type", "id",
// "name", "parent"}]} (folder "0" is the root), forge {"hubs": [{"id", "name", "projects": [{"id",
// "name"}]}]}, procore {"companies": [{"id", "name", "projects": [{"id", "name", "users": [{"id", "login",
// "name", "permission"}], "default_manager", "rfis": [{"id", "number", "subject", "question", "manager"}]}]}]}.
// A Procore project's RFIs are those of the file and those made here by markerCreateProcore; a user's RFI rights
// follow the permission of the user with the signed-in user's e-mail as login ("admin": create open RFIs and
// respond; "standard": drafts and respond; other or none: nothing); the RFI managers are its admin users.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// Handlers are registered on the Server by name, and connections live in store.Connections
    /// under "userId/service" keys whose values are the bearer tokens. tokenOf turns a missing
    /// connection into a 403, so the Procore, attach and list handlers only work after the matching
    /// LoggedIn page was opened. A project's Procore link (relatedId) picks the Procore project.
    /// Its RFIs are copied into store.Rfis on first use, so RFIs added later persist for the
    /// process. elevate writes the RFI into each issue's procore field and reports it through
    /// Markers.changed. Serve answers the services' own paths under a lock on the store.
    /// </summary>
    static class Integrations
    {
        const int Ok = 1; // ExternalServiceOperationStatus.ok

        static readonly string[] services = { "box", "forge", "procore" };

        public static void Register(Server server)
        {
            var store = server.Store;
            User forgeAsker = null;
            foreach (var service in services)
            {
                var name = service;
                server.On(name + "LoggedIn", r =>
                {
                    var user = r.User ?? forgeAsker;
                    if (user == null)
                        throw new ApiException(401, "ticket is missing or invalid");
                    store.Connections[user.Id + "/" + name] = Store.NewId();
                    return new JObject { ["service"] = name, ["status"] = Ok };
                });
                server.On(name + "TokenInformation", r => new JObject { ["token"] = tokenOf(store, r.User, name) });
            }
            server.On("userRegionSetDefault", r =>
            {
                forgeAsker = r.User;
                return new JObject();
            });
            server.On("externalServiceConnections", r =>
            {
                var list = new JArray();
                foreach (var service in services)
                    if (store.Connections.ContainsKey(r.User.Id + "/" + service))
                        list.Add(new JObject { ["service"] = service, ["status"] = Ok, ["userInfo"] = new JObject { ["name"] = r.User.FullName, ["login"] = r.User.Email } });
                return list;
            });
            // the service's name comes as project_id
            server.On("externalServiceConnectionDelete", r =>
            {
                if (!store.Connections.Remove(r.User.Id + "/" + r.Need("project_id")))
                    throw new ApiException(404, "not connected");
                return new JObject();
            });
            registerLinks(server);
            registerRfis(server);
            server.On("procoreCompanies", r =>
            {
                tokenOf(store, r.User, "procore");
                var list = new JArray();
                foreach (JObject company in data(store, "procore", "companies"))
                    list.Add(new JObject { ["id"] = company["id"], ["name"] = company["name"] });
                return new JObject { ["entities"] = list };
            });
            server.On("procoreProjects", r =>
            {
                tokenOf(store, r.User, "procore");
                var list = new JArray();
                foreach (JObject company in data(store, "procore", "companies"))
                    if ((string)company["id"] == r.Need("project_id"))
                        foreach (JObject project in (JArray)company["projects"] ?? new JArray())
                            list.Add(new JObject { ["id"] = project["id"], ["name"] = project["name"] });
                return new JObject { ["entities"] = list };
            });
        }

        // A project's links to the services (projectAttach/Detach{Box,Forge,Procore}, projectChangeShortcutsBox,
        // projectChangeProcore): kept on the project under the service's name, the answer is the service's link.
        static void registerLinks(Server server)
        {
            var store = server.Store;
            foreach (var service in new[] { "Box", "Forge", "Procore" })
            {
                var name = service.ToLowerInvariant();
                server.On("projectAttach" + service, r =>
                {
                    var project = store.ProjectOf(r);
                    tokenOf(store, r.User, name);
                    var link = form(r);
                    project.Links[name] = link;
                    return link;
                });
                server.On("projectDetach" + service, r =>
                {
                    if (!store.ProjectOf(r).Links.Remove(name))
                        throw new ApiException(404, "not linked to " + name);
                    return new JObject();
                });
            }
            server.On("projectChangeProcore", r =>
            {
                var link = linkOf(store.ProjectOf(r), "procore");
                link.Merge(form(r));
                return link;
            });
            // a folder's shortcut added or removed ("action")
            server.On("projectChangeShortcutsBox", r =>
            {
                var link = linkOf(store.ProjectOf(r), "box");
                var shortcuts = (JArray)link["shortcuts"];
                var shortcut = (JObject)form(r)["shortcuts"][0];
                foreach (var old in shortcuts.Where(x => (string)x["path_id"] == (string)shortcut["path_id"]).ToList())
                    old.Remove();
                if (r.Need("action") == "add")
                    shortcuts.Add(shortcut);
                return link;
            });
        }

        // RFIs of the Procore project linked to the cloud project (project_id), and issues elevated to them
        static void registerRfis(Server server)
        {
            var store = server.Store;
            server.On("getRfiPrmissionsProcore", r =>
            {
                var level = permission(procoreProject(store, r), r.User);
                return new JObject { ["add_response"] = mayDraft(level), ["create_draft"] = mayDraft(level), ["create_open"] = level == "admin" };
            });
            server.On("rfiManagersProcore", r =>
            {
                var list = new JArray();
                foreach (JObject user in users(procoreProject(store, r)).Where(u => (string)u["permission"] == "admin"))
                    list.Add(new JObject { ["id"] = user["id"], ["login"] = user["login"], ["name"] = user["name"] });
                return list;
            });
            server.On("rfiListProcore", r =>
            {
                var filter = r["filter"] ?? "";
                var list = new JArray();
                foreach (var rfi in rfis(store, procoreProject(store, r)))
                    if (((string)rfi["number"] ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || ((string)rfi["subject"] ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                        list.Add(rfi);
                return list;
            });
            server.On("markerCreateProcore", r =>
            {
                var project = store.ProjectOf(r);
                var procore = procoreProject(store, r);
                var level = permission(procore, r.User);
                if (!mayDraft(level))
                    throw new ApiException(403, "no rights to create an RFI in Procore");
                var manager = r["manager"] ?? (string)procore["default_manager"];
                if (manager == null)
                    throw new ApiException(400, "the Procore project has no default RFI manager");
                if (!users(procore).Any(u => (string)u["id"] == manager && (string)u["permission"] == "admin"))
                    throw new ApiException(400, "not an RFI manager: " + manager);
                var list = rfis(store, procore);
                var rfi = new JObject
                {
                    ["id"] = list.Select(x => (long)x["id"]).DefaultIfEmpty(0).Max() + 1,
                    ["subject"] = r.Need("subject"), ["question"] = r.Need("question"), ["manager"] = long.Parse(manager),
                    // only who may open an RFI gives it a number; the others make a draft
                    ["number"] = level == "admin" ? (list.Select(x => int.TryParse((string)x["number"], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString() : null,
                    ["issueUuids"] = new JArray(), ["attachmentUploadUuids"] = new JArray(),
                };
                list.Add(rfi);
                return new JObject { ["procoreLink"] = elevate(store, project, procore, rfi, r) };
            });
            server.On("markerAttachProcore", r =>
            {
                var project = store.ProjectOf(r);
                var procore = procoreProject(store, r);
                var level = permission(procore, r.User);
                if (!mayDraft(level))
                    throw new ApiException(403, "no rights to respond to the RFI in Procore");
                var rfi = rfis(store, procore).FirstOrDefault(x => (string)x["id"] == r.Need("rfi"));
                if (rfi == null)
                    throw new ApiException(404, "RFI not found");
                return new JObject { ["procoreLink"] = elevate(store, project, procore, rfi, r) };
            });
        }

        // the request's issues given to the RFI: each issue's procore field names it
        static string elevate(Store store, Project project, JObject procore, JObject rfi, Request r)
        {
            var link = store.Url + "procore/projects/" + procore["id"] + "/rfis/" + rfi["id"];
            var issues = JArray.Parse(r.Need("issues")).Values<string>().ToList();
            var markers = issues.Select(uuid => project.Markers.Find(m => m.Uuid == uuid) ?? throw new ApiException(404, "issue not found: " + uuid)).ToList();
            foreach (var marker in markers)
            {
                if (!((JArray)rfi["issueUuids"]).Values<string>().Contains(marker.Uuid))
                    ((JArray)rfi["issueUuids"]).Add(marker.Uuid);
                var number = (string)rfi["number"];
                marker.Fields["procore"] = new JObject
                {
                    ["value"] = new JObject
                    {
                        ["id"] = rfi["id"].ToString(), ["type"] = "rfi", ["link"] = link, ["RFILink"] = link, ["status"] = number == null ? "draft" : "open",
                        ["RFINumber"] = number, ["RFIDraft"] = number == null, ["RFISubject"] = rfi["subject"],
                    },
                    ["timestamp"] = Store.Date(DateTime.UtcNow),
                };
                Markers.changed(project, marker);
            }
            return link;
        }

        // the Procore project linked to the request's cloud project
        static JObject procoreProject(Store store, Request r)
        {
            var related = (string)linkOf(store.ProjectOf(r), "procore")["relatedId"];
            tokenOf(store, r.User, "procore");
            foreach (JObject company in data(store, "procore", "companies"))
                foreach (JObject project in (JArray)company["projects"] ?? new JArray())
                    if ((string)project["id"] == related)
                        return project;
            throw new ApiException(404, "Procore project not found: " + related);
        }

        static IEnumerable<JObject> users(JObject procore) => ((JArray)procore["users"] ?? new JArray()).Cast<JObject>();

        static string permission(JObject procore, User user) =>
            (string)users(procore).FirstOrDefault(u => string.Equals((string)u["login"], user.Email, StringComparison.OrdinalIgnoreCase))?["permission"];

        // an RFI permission that makes drafts and responses
        static bool mayDraft(string level) => level == "admin" || level == "standard";

        // the Procore project's RFIs: those of the file, then those made here
        static List<JObject> rfis(Store store, JObject procore)
        {
            List<JObject> list;
            if (!store.Rfis.TryGetValue((string)procore["id"], out list))
                store.Rfis[(string)procore["id"]] = list = ((JArray)procore["rfis"] ?? new JArray()).Cast<JObject>().ToList();
            return list;
        }

        static JObject linkOf(Project project, string service)
        {
            JObject link;
            if (!project.Links.TryGetValue(service, out link))
                throw new ApiException(404, "not linked to " + service);
            return link;
        }

        static JObject form(Request r)
        {
            var json = new JObject();
            foreach (var pair in r.Form)
                if (pair.Key != "ticket" && pair.Key != "project_id" && pair.Key != "action")
                    set(json, pair.Key, pair.Value[0]);
            return json;
        }

        // a form key such as shortcuts[0][name] as the path it names
        static void set(JObject json, string key, string value)
        {
            var names = key.Replace("]", "").Split('[');
            JToken node = json;
            for (int i = 0; i < names.Length; i++)
            {
                bool last = i == names.Length - 1;
                int index;
                JToken next = last ? (JToken)value : int.TryParse(names[i + 1], out index) ? (JToken)new JArray() : new JObject();
                if (node is JArray array)
                {
                    int at = int.Parse(names[i]);
                    while (array.Count <= at)
                        array.Add(next.DeepClone());
                    node = last ? (array[at] = next) : array[at];
                }
                else
                {
                    var obj = (JObject)node;
                    if (last || obj[names[i]] == null)
                        obj[names[i]] = next;
                    node = obj[names[i]];
                }
            }
        }

        static string tokenOf(Store store, User user, string service)
        {
            string token;
            if (!store.Connections.TryGetValue(user.Id + "/" + service, out token))
                throw new ApiException(403, "not connected to " + service);
            return token;
        }

        static JArray data(Store store, string service, string list)
        {
            var path = Path.Combine(store.DataDir, service + ".json");
            return File.Exists(path) ? (JArray)JObject.Parse(File.ReadAllText(path))[list] ?? new JArray() : new JArray();
        }

        /// <summary>
        /// A request to a service's own API ({server}{service}/...): answered here with its status; false for the cloud's.
        /// </summary>
        public static bool Serve(Store store, HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (Array.IndexOf(services, path[0]) < 0)
                return false;
            int status = 200;
            JToken answer;
            lock (store)
            {
                var bearer = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                // Any token handed out for any service and any user passes this check, whatever
                // service the path names, whereas the real Box and Forge APIs each accept only
                // their own tokens.
                if (!store.Connections.ContainsValue(bearer) || bearer.Length == 0)
                    answer = error(ref status, 401, "invalid token");
                else if (path[0] == "box")
                    answer = box(store, path, ref status);
                else if (path[0] == "forge")
                    answer = forge(store, path, ref status);
                else
                    answer = error(ref status, 404, "not found");
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return true;
        }

        static JToken error(ref int status, int code, string message)
        {
            status = code;
            return new JObject { ["status"] = code, ["message"] = message };
        }

        // box/2.0/folders/{id}: the folder with its path and items
        static JToken box(Store store, string[] path, ref int status)
        {
            if (path.Length != 4 || path[2] != "folders")
                return error(ref status, 404, "not found");
            var items = data(store, "box", "items");
            // Folder "0" is always the root named "All Files", as in Box, and it is never read
            // from box.json.
            Func<string, JObject> find = id => id == "0" ? new JObject { ["type"] = "folder", ["id"] = "0", ["name"] = "All Files" }
                : (JObject)items.FirstOrDefault(i => (string)i["id"] == id && (string)i["type"] == "folder");
            var folder = find(path[3]);
            if (folder == null)
                return error(ref status, 404, "folder not found");
            var parents = new JArray();
            for (var parent = (string)folder["parent"]; parent != null; )
            {
                var above = find(parent);
                parents.Insert(0, new JObject { ["type"] = "folder", ["id"] = parent, ["name"] = above?["name"] });
                parent = parent == "0" ? null : (string)above?["parent"];
            }
            var entries = new JArray();
            foreach (JObject item in items)
                if ((string)item["parent"] == path[3])
                    entries.Add(new JObject { ["type"] = item["type"], ["id"] = item["id"], ["name"] = item["name"] });
            // The whole folder comes back as one page with offset 0 and limit 1000, whatever
            // offset or limit the query asks for, unlike Box, which pages the items by them.
            return new JObject
            {
                ["type"] = "folder", ["id"] = folder["id"], ["name"] = folder["name"],
                ["path_collection"] = new JObject { ["total_count"] = parents.Count, ["entries"] = parents },
                ["item_collection"] = new JObject { ["total_count"] = entries.Count, ["entries"] = entries, ["offset"] = 0, ["limit"] = 1000 },
            };
        }

        // forge/project/v1/hubs[/{hub}/projects] as JSON:API documents
        static JToken forge(Store store, string[] path, ref int status)
        {
            var hubs = data(store, "forge", "hubs");
            var list = new JArray();
            if (path.Length == 4 && path[3] == "hubs")
            {
                // Every hub reports the region "US" here, whereas Forge gives each hub its own
                // region.
                foreach (JObject hub in hubs)
                    list.Add(new JObject { ["type"] = "hubs", ["id"] = hub["id"], ["attributes"] = new JObject { ["name"] = hub["name"], ["region"] = "US" } });
            }
            else if (path.Length == 6 && path[3] == "hubs" && path[5] == "projects")
            {
                foreach (JObject hub in hubs)
                    if ((string)hub["id"] == path[4])
                        foreach (JObject project in (JArray)hub["projects"] ?? new JArray())
                            list.Add(new JObject { ["type"] = "projects", ["id"] = project["id"], ["attributes"] = new JObject { ["name"] = project["name"] },
                                ["relationships"] = new JObject { ["hub"] = new JObject { ["data"] = new JObject { ["type"] = "hubs", ["id"] = hub["id"] } } } });
            }
            else
                return error(ref status, 404, "not found");
            return new JObject { ["jsonapi"] = new JObject { ["version"] = "1.0" }, ["data"] = list };
        }
    }
}

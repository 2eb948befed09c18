// Stand-in of the product's cloud API: what the server holds. Users, tickets, projects with their
// revisions and rows, issues and presets live in memory; project blobs live in the storage folder
// under the data folder, which projectGetAccess hands out as local storage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class User
    {
        public int Id;
        public string Uuid, Email, Password, FirstName, LastName;

        public string FullName => (FirstName + " " + LastName).Trim();

        public JObject ToJson()
        {
            return new JObject { ["id"] = Id, ["uuid"] = Uuid, ["email"] = Email, ["firstname"] = FirstName, ["lastname"] = LastName, ["fullname"] = FullName, ["avatar"] = "", ["role"] = "user" };
        }
    }

    public class Revision
    {
        public string Uuid, Notes, Description, ProjectVersion, HomeViewpointUuid;
        /// <summary>
        /// 0 until committed.
        /// </summary>
        public int Number;
        public User Author;
        public DateTime Created;
    }

    public class Marker
    {
        public int Id, Version;
        public DateTime Changed;
        public string Uuid;
        public User Author;
        public DateTime Created;
        public JObject Fields = new JObject();
        public readonly List<JObject> Comments = new List<JObject>();
    }

    public class Project
    {
        public string Id, Uuid, Title;
        public User Owner;
        public int LicenseId;
        public DateTime Created, Updated;
        public readonly List<Revision> Revisions = new List<Revision>();
        /// <summary>
        /// Rows posted by projectAdd{Contents,Documents,...}, by kind, each with its revision_uuid.
        /// </summary>
        public readonly Dictionary<string, List<JObject>> Rows = new Dictionary<string, List<JObject>>();
        public readonly List<Marker> Markers = new List<Marker>();
        /// <summary>
        /// Time of the last change of an issue; every change gets its own second.
        /// </summary>
        public DateTime MarkerChanged = new DateTime(2000, 1, 1);
        public readonly List<string> Tags = new List<string>();
        /// <summary>
        /// Links to outside services by the service's name.
        /// </summary>
        public readonly Dictionary<string, JObject> Links = new Dictionary<string, JObject>();

        public Revision Last
        {
            get
            {
                Revision last = null;
                foreach (var r in Revisions)
                    if (r.Number > 0 && (last == null || r.Number > last.Number))
                        last = r;
                return last;
            }
        }
    }

    public class Store
    {
        public readonly string DataDir, StorageDir, Url;
        public readonly List<User> Users = new List<User>();
        public readonly Dictionary<string, User> Tickets = new Dictionary<string, User>();
        public readonly List<Project> Projects = new List<Project>();
        /// <summary>
        /// Presets and search sets: family/project key -> entities by "uuid".
        /// </summary>
        public readonly Dictionary<string, List<JObject>> Entities = new Dictionary<string, List<JObject>>();
        public readonly Dictionary<string, string> Orders = new Dictionary<string, string>();
        /// <summary>
        /// Connections to outside services: "{user id}/{service}" -> the service's bearer token.
        /// </summary>
        public readonly Dictionary<string, string> Connections = new Dictionary<string, string>();
        /// <summary>
        /// RFIs by Procore project id.
        /// </summary>
        public readonly Dictionary<string, List<JObject>> Rfis = new Dictionary<string, List<JObject>>();

        public Store(string dataDir, string url)
        {
            DataDir = Path.GetFullPath(dataDir);
            StorageDir = Path.Combine(DataDir, "storage");
            Directory.CreateDirectory(StorageDir);
            Url = url;
        }

        public static string Date(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public User UserOfTicket(string ticket)
        {
            User user;
            return ticket != null && Tickets.TryGetValue(ticket, out user) ? user : null;
        }

        /// <summary>
        /// The project as its member sees it; only the owner is a member.
        /// </summary>
        public Project ProjectOf(Request request, string key = "project_id")
        {
            var id = request.Need(key);
            var project = Projects.Find(p => p.Id == id || p.Uuid == id);
            if (project == null)
                throw new ApiException(404, "project not found");
            if (project.Owner != request.User)
                throw new ApiException(403, "not a member of the project");
            return project;
        }

        public List<JObject> EntitiesOf(string family, string projectKey)
        {
            List<JObject> list;
            if (!Entities.TryGetValue(family + "/" + projectKey, out list))
                Entities[family + "/" + projectKey] = list = new List<JObject>();
            return list;
        }

        /// <summary>
        /// A page of items and the page count ({data, pages}); limit 0 means the default of 100.
        /// </summary>
        public static JObject Page<T>(List<T> items, Request request, Func<T, JToken> toJson, string listName = "data")
        {
            int limit = request.Int("limit", 100);
            if (limit <= 0)
                limit = 100;
            int page = Math.Max(0, request.Int("page", 0));
            var list = new JArray();
            for (int i = page * limit; i < items.Count && i < (page + 1) * limit; i++)
                list.Add(toJson(items[i]));
            return new JObject { [listName] = list, ["pages"] = Math.Max(1, (items.Count + limit - 1) / limit), ["count"] = items.Count, ["limit"] = limit, ["total"] = items.Count };
        }
    }
}

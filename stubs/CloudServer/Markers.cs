// Stand-in of the product's cloud API: issues ("markers") of a project with their comments and
// tags, issue presets, filter presets and search sets. Every change of an issue gets its own
// time (a second after the project's last change at the earliest); markerList answers the issues
// changed after the "synchronized" time the client sends and gives the last change time back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    static class Markers
    {
        public static void Register(Server server)
        {
            var store = server.Store;
            server.On("markerAdd", r =>
            {
                var project = store.ProjectOf(r);
                var uuid = r.Need("uuid");
                if (project.Markers.Exists(m => m.Uuid == uuid))
                    throw new ApiException(409, "issue exists");
                int id = 0;
                foreach (var m in project.Markers)
                    id = Math.Max(id, m.Id);
                var marker = new Marker { Id = id + 1, Uuid = uuid, Version = r.Int("version", 0), Author = r.User, Created = DateTime.UtcNow, Fields = JObject.Parse(r.Need("fields")) };
                project.Markers.Add(marker);
                return changed(project, marker);
            });
            server.On("markerSync", r =>
            {
                var project = store.ProjectOf(r);
                var marker = markerOf(project, r);
                foreach (var field in JObject.Parse(r.Need("fields")).Properties())
                    marker.Fields[field.Name] = field.Value;
                return changed(project, marker);
            });
            server.On("markerGet", r => toJson(markerOf(store.ProjectOf(r), r)));
            server.On("markerDelete", r =>
            {
                var project = store.ProjectOf(r);
                var marker = markerOf(project, r);
                marker.Fields["status"] = new JObject { ["value"] = "deleted", ["timestamp"] = Store.Date(DateTime.UtcNow) };
                changed(project, marker);
                return new JObject();
            });
            foreach (var method in new[] { "markerRead", "markerReadComments" })
                server.On(method, r => { markerOf(store.ProjectOf(r), r); return new JObject(); });
            server.On("markerList", r =>
            {
                var project = store.ProjectOf(r);
                DateTime after;
                if (!DateTime.TryParse(r["synchronized"], CultureInfo.InvariantCulture, DateTimeStyles.None, out after))
                    after = DateTime.MinValue;
                var page = Store.Page(project.Markers.FindAll(m => m.Changed > after), r, toJson);
                page["synchronized"] = Store.Date(project.MarkerChanged);
                return page;
            });
            server.On("markerCommentAdd", r =>
            {
                var project = store.ProjectOf(r);
                var marker = markerOf(project, r, "issue_uuid");
                var results = new JArray();
                foreach (JObject comment in JArray.Parse(r.Need("comments")))
                {
                    comment["id"] = marker.Comments.Count + 1;
                    comment["author"] = new JObject { ["email"] = r.User.Email };
                    comment["created"] = Store.Date(DateTime.UtcNow);
                    marker.Comments.Add(comment);
                    results.Add(new JObject { ["result"] = 0, ["message"] = "", ["data"] = comment });
                }
                changed(project, marker);
                return results;
            });
            server.On("markerCommentList", r =>
            {
                var marker = markerOf(store.ProjectOf(r), r);
                int offset = r.Int("offset", 0);
                return Store.Page(marker.Comments.FindAll(c => (int)c["id"] > offset), r, c => c);
            });

            server.On("projectListMarkerTags", r => new JArray(store.ProjectOf(r).Tags.ToArray()));
            server.On("projectAddMarkerTags", r =>
            {
                var tags = store.ProjectOf(r).Tags;
                foreach (var tag in JArray.Parse(r.Need("tags")))
                    if (!tags.Contains((string)tag))
                        tags.Add((string)tag);
                return new JObject();
            });
            server.On("projectEditMarkerTags", r =>
            {
                var tags = store.ProjectOf(r).Tags;
                int i = tags.IndexOf(r.Need("old"));
                if (i < 0)
                    throw new ApiException(404, "tag not found");
                tags[i] = r.Need("new");
                return new JObject();
            });
            server.On("projectDelMarkerTags", r =>
            {
                var tags = store.ProjectOf(r).Tags;
                foreach (var tag in r.All("old[]"))
                    tags.Remove(tag);
                if (!string.IsNullOrEmpty(r["new"]) && !tags.Contains(r["new"]))
                    tags.Add(r["new"]);
                return new JObject();
            });

            // Issue presets: lists are answered bare; getAll pages with "count".
            server.On("markerPresetGetAll", r => Store.Page(entities(r, "markerPreset"), r, e => e, "entities"));
            foreach (var method in new[] { "markerPresetAdd", "markerPresetEdit" })
                server.On(method, r => put(entities(r, "markerPreset"), r.Need("entities")));
            server.On("markerPresetDelete", r => remove(entities(r, "markerPreset"), uuidsOf(JArray.Parse(r.Need("entities")))));

            // Filter presets: answered as {entities}, with the order (base64) kept as sent.
            server.On("markerFilterPresetGetAll", r =>
            {
                var project = store.ProjectOf(r);
                var data = new JObject { ["entities"] = new JArray(store.EntitiesOf("markerFilterPreset", project.Id).ToArray()) };
                string order;
                if (store.Orders.TryGetValue("markerFilterPreset/" + project.Id, out order))
                    data["order"] = order;
                return data;
            });
            foreach (var method in new[] { "markerFilterPresetAdd", "markerFilterPresetEdit", "markerFilterPresetVisibility" })
                server.On(method, r => new JObject { ["entities"] = put(entities(r, "markerFilterPreset"), r.Need("entities")) });
            server.On("markerFilterPresetDelete", r => new JObject
            {
                ["entities"] = remove(entities(r, "markerFilterPreset"), uuidsOf(JArray.Parse(r.Need("entities")))),
            });
            server.On("markerFilterPresetReorder", r =>
            {
                store.Orders["markerFilterPreset/" + store.ProjectOf(r).Id] = r.Need("order");
                return new JObject { ["order"] = r["order"] };
            });

            // Search sets belong to the project's uuid; getAll pages with "limit" and "total".
            server.On("markerSearchSetGetAll", r => Store.Page(entities(r, "markerSearchSet", "project_uuid"), r, e => e, "entities"));
            foreach (var method in new[] { "markerSearchSetAdd", "markerSearchSetEdit" })
                server.On(method, r => put(entities(r, "markerSearchSet", "project_uuid"), r.Need("entities")));
            server.On("markerSearchSetDelete", r => remove(entities(r, "markerSearchSet", "project_uuid"), JArray.Parse(r.Need("uuids")).Values<string>().ToList()));

            // The presets or search sets of the project that the request names.
            List<JObject> entities(Request r, string family, string key = "project_id") => store.EntitiesOf(family, store.ProjectOf(r, key).Id);
        }

        static Marker markerOf(Project project, Request r, string key = "id")
        {
            var uuid = r.Need(key);
            var marker = project.Markers.Find(m => m.Uuid == uuid);
            if (marker == null)
                throw new ApiException(404, "issue not found");
            return marker;
        }

        internal static JObject changed(Project project, Marker marker)
        {
            var now = DateTime.UtcNow;
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond);
            project.MarkerChanged = marker.Changed = now > project.MarkerChanged ? now : project.MarkerChanged.AddSeconds(1);
            return (JObject)toJson(marker);
        }

        static JToken toJson(Marker m)
        {
            var json = (JObject)m.Fields.DeepClone();
            json["uuid"] = m.Uuid;
            json["id"] = m.Id;
            json["version"] = m.Version;
            json["author"] = new JObject { ["email"] = m.Author.Email };
            json["comments"] = m.Comments.Count;
            json["created"] = new JObject { ["value"] = Store.Date(m.Created) };
            return json;
        }

        /// <summary>
        /// Adds the entities, or changes the fields sent of those with the same uuid; answers them as stored.
        /// </summary>
        static JArray put(List<JObject> list, string entities)
        {
            var answer = new JArray();
            foreach (JObject entity in JArray.Parse(entities))
            {
                var uuid = (string)entity["uuid"];
                if (string.IsNullOrEmpty(uuid))
                    throw new ApiException(400, "entity without uuid");
                var stored = list.Find(e => (string)e["uuid"] == uuid);
                if (stored == null)
                    list.Add(stored = entity);
                else
                    stored.Merge(entity, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                answer.Add(stored);
            }
            return answer;
        }

        static List<string> uuidsOf(JArray entities)
        {
            var uuids = new List<string>();
            foreach (var entity in entities)
                uuids.Add((string)entity["uuid"]);
            return uuids;
        }

        static JArray remove(List<JObject> list, List<string> uuids)
        {
            var answer = new JArray();
            foreach (var uuid in uuids)
            {
                var stored = list.Find(e => (string)e["uuid"] == uuid);
                if (stored == null)
                    throw new ApiException(404, "entity not found: " + uuid);
                list.Remove(stored);
                answer.Add(stored);
            }
            return answer;
        }
    }
}

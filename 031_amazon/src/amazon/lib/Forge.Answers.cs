using System;
using System.Collections.Generic;
using LitJson;

namespace amazon.lib {
	/// <summary>
	/// Answers of the Autodesk Data Management API (JSON:API documents: "data", "included",
	/// "links"). Each answer keeps the parsed document in json, so ToJson gives the body that is
	/// cached in the forge* tables and read back through the same constructor.
	/// </summary>
	public partial class Forge
	{
		static string str(JsonData j, string key) {
			return j.TryGetValue(key, out JsonData value) && value != null ? value.ToString() : null;
		}

		static JsonData node(JsonData j, params string[] path) {
			foreach (var key in path)
				if (!j.TryGetValue(key, out j))
					return null;
			return j;
		}

		static IEnumerable<JsonData> list(JsonData j) {
			if (j == null)
				yield break;
			if (j.IsArray) {
				for (int i = 0; i < j.Count; i++)
					yield return j[i];
			} else if (j.IsObject) {
				yield return j;
			}
		}

		public class Hub {
			public string id;
			public string name;
			public string region;

			public Hub() { }
			internal Hub(JsonData d) {
				id = str(d, "id");
				name = str(node(d, "attributes"), "name");
				region = str(node(d, "attributes"), "region");
			}
		}

		public class Project {
			public string id;
			public string name;
			public string hub_id;

			public Project() { }
			internal Project(JsonData d) {
				id = str(d, "id");
				name = str(node(d, "attributes"), "name");
				hub_id = str(node(d, "relationships", "hub", "data"), "id");
			}
		}

		public class VersionInfo {
			public string id;
			public string item_id;
			public string name;
			public string displayName;
			public int versionNumber;
			public long storageSize;
			public string fileType;
			public string storage_id;
			public DateTime createTime;
			public DateTime lastModifiedTime;

			public VersionInfo() { }
			internal VersionInfo(JsonData d) {
				id = str(d, "id");
				var a = node(d, "attributes");
				name = str(a, "name");
				displayName = str(a, "displayName");
				int.TryParse(str(a, "versionNumber"), out versionNumber);
				long.TryParse(str(a, "storageSize"), out storageSize);
				fileType = str(a, "fileType");
				DateTime.TryParse(str(a, "createTime"), out createTime);
				DateTime.TryParse(str(a, "lastModifiedTime"), out lastModifiedTime);
				item_id = str(node(d, "relationships", "item", "data"), "id");
				storage_id = str(node(d, "relationships", "storage", "data"), "id");
			}
		}

		public class FolderInfo {
			public string id;
			public string project_id;
			public string name;
			public string displayName;
			public string parent_folder_id;
			public bool hidden;
			public DateTime createTime;
			public DateTime lastModifiedTime;
			public string createUserName;

			public FolderInfo() { }
			internal FolderInfo(JsonData d) {
				id = str(d, "id");
				var a = node(d, "attributes");
				name = str(a, "name");
				displayName = str(a, "displayName") ?? name;
				bool.TryParse(str(a, "hidden"), out hidden);
				DateTime.TryParse(str(a, "createTime"), out createTime);
				DateTime.TryParse(str(a, "lastModifiedTime"), out lastModifiedTime);
				createUserName = str(a, "createUserName");
				parent_folder_id = str(node(d, "relationships", "parent", "data"), "id");
			}
		}

		public class ItemInfo {
			public string id;
			public string project_id;
			public string displayName;
			public bool hidden;
			public string version_id;
			public VersionInfo version;
			public string thumbnail;
			/// <summary>
			/// The downloaded file in the CDE cache, when there is one.
			/// </summary>
			public System.IO.FileInfo file;
			public string file_id { get { return id; } }
			public DateTime createTime;
			public DateTime lastModifiedTime;
			public string createUserName;
			public string lastModifiedUserName;

			public ItemInfo() { }
			internal ItemInfo(JsonData d, Dictionary<string, VersionInfo> versions) {
				id = str(d, "id");
				var a = node(d, "attributes");
				displayName = str(a, "displayName");
				bool.TryParse(str(a, "hidden"), out hidden);
				DateTime.TryParse(str(a, "createTime"), out createTime);
				DateTime.TryParse(str(a, "lastModifiedTime"), out lastModifiedTime);
				createUserName = str(a, "createUserName");
				lastModifiedUserName = str(a, "lastModifiedUserName");
				version_id = str(node(d, "relationships", "tip", "data"), "id");
				if (version_id != null && versions != null)
					versions.TryGetValue(version_id, out version);
				thumbnail = str(node(d, "relationships", "thumbnails", "meta", "link"), "href");
			}
		}

		static Dictionary<string, VersionInfo> includedVersions(JsonData json) {
			var versions = new Dictionary<string, VersionInfo>();
			foreach (var d in list(node(json, "included"))) {
				if (str(d, "type") == "versions") {
					var v = new VersionInfo(d);
					versions[v.id] = v;
				}
			}
			return versions;
		}

		public abstract class Answer {
			public JsonData json;

			protected Answer(string body) {
				json = JsonMapper.ToObject(body);
			}

			public string ToJson() {
				return json.ToJson();
			}
		}

		public class AnswerHubs : Answer {
			public List<Hub> hubs = new List<Hub>();

			public AnswerHubs(string body) : base(body) {
				foreach (var d in list(node(json, "data")))
					hubs.Add(new Hub(d));
			}
		}

		public class AnswerProjects : Answer {
			public List<Project> projects = new List<Project>();

			public AnswerProjects(string body) : base(body) {
				foreach (var d in list(node(json, "data")))
					projects.Add(new Project(d));
			}
		}

		public class AnswerTopFolders : Answer {
			public List<FolderInfo> folders = new List<FolderInfo>();

			public AnswerTopFolders(string body) : base(body) {
				foreach (var d in list(node(json, "data")))
					folders.Add(new FolderInfo(d));
			}
		}

		public class AnswerFolderInfo : Answer {
			public FolderInfo folder;

			public AnswerFolderInfo(string body) : base(body) {
				folder = new FolderInfo(node(json, "data"));
			}
		}

		/// <summary>
		/// One page of a folder's contents (folders and items, with the items' tip versions in
		/// "included"); further pages are added with Append.
		/// </summary>
		public class AnswerFolderContents : Answer {
			public List<FolderInfo> folders = new List<FolderInfo>();
			public List<ItemInfo> items = new List<ItemInfo>();

			public AnswerFolderContents(string body, bool withHidden) : base(body) {
				if (json.IsObject && !json.ContainsKey("links"))
					json["links"] = new JsonData();
				var links = json["links"];
				if (links.IsObject && !links.ContainsKey("next"))
					links["next"] = null;
				var versions = includedVersions(json);
				foreach (var d in list(node(json, "data"))) {
					var type = str(d, "type");
					if (type == "folders") {
						var f = new FolderInfo(d);
						if (withHidden || !f.hidden)
							folders.Add(f);
					} else if (type == "items") {
						var i = new ItemInfo(d, versions);
						if (withHidden || !i.hidden)
							items.Add(i);
					}
				}
			}

			public void Append(AnswerFolderContents part) {
				folders.AddRange(part.folders);
				items.AddRange(part.items);
				var data = node(json, "data");
				var partData = node(part.json, "data");
				if (data != null && data.IsArray && partData != null && partData.IsArray)
					for (int i = 0; i < partData.Count; i++)
						data.Add(partData[i]);
				var included = node(json, "included");
				var partIncluded = node(part.json, "included");
				if (partIncluded != null && partIncluded.IsArray) {
					if (included == null || !included.IsArray) {
						json["included"] = partIncluded;
					} else {
						for (int i = 0; i < partIncluded.Count; i++)
							included.Add(partIncluded[i]);
					}
				}
				json["links"] = part.json["links"];
			}
		}

		public class AnswerItemInfo : Answer {
			public ItemInfo item;

			public AnswerItemInfo(string body) : base(body) {
				item = new ItemInfo(node(json, "data"), includedVersions(json));
			}
		}

		public class AnswerItemVersions : Answer {
			public List<VersionInfo> versions = new List<VersionInfo>();

			public AnswerItemVersions(string body) : base(body) {
				foreach (var d in list(node(json, "data")))
					versions.Add(new VersionInfo(d));
			}
		}

		/// <summary>
		/// A direct request to the API for a project with the user's token.
		/// </summary>
		public class RequestArgs : Web.SendRequestAsyncArgs {
			public ralveto.Project project;
			public string token;

			public RequestArgs(ralveto.Project project, string token) {
				this.project = project;
				this.token = token;
				method = "GET";
				accept = "application/vnd.api+json";
			}
		}
	}
}

// New in the build: written from its callers (vimexp.Scene, EntityExport and EntityStorage in 002, ExportToIFC's
// IfcTypeDeducer).
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Display names of the built-in property categories and names, by internal name. They start in English;
	/// EntityStorage hands in the localized ones (InitLocalized). An unknown internal name is its own display name.
	/// </summary>
	public static class Constants
	{
		static readonly Dictionary<string, string> displayNames = new Dictionary<string, string>
		{
			{"LcOaNode", "Item"},
			{"LcOaSceneBaseUserName", "Name"},
			{"LcRevitData_Type", "Type"}
		};

		public static string CategoryDisplayName => "Category";

		public static string TypeDisplayName => DisplayName("LcRevitData_Type");

		public static string ItemNameDisplayName => DisplayName("LcOaSceneBaseUserName");

		public static void InitLocalized(Dictionary<string, string> localized)
		{
			lock (displayNames)
				foreach (var kv in localized)
					displayNames[kv.Key] = kv.Value;
		}

		public static string DisplayName(string name)
		{
			if (name == null)
				return null;
			lock (displayNames)
				return displayNames.TryGetValue(name, out var displayName) ? displayName : name;
		}
	}
}

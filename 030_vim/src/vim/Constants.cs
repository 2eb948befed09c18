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
			{"LcRevitData_Type", "Type"},
			{"LcRevitData_Level", "Level"},
			{"LcRevitData_NoLevel", "No level"},
			{"LcRevitData_Family", "Family"},
			{"LcRevitData_ElementId", "Element ID"},
			{"LcRevitData_Value", "Value"}
		};

		public static string CategoryDisplayName => "Category";

		public static string TypeDisplayName => DisplayName("LcRevitData_Type");

		public static string ItemNameDisplayName => DisplayName("LcOaSceneBaseUserName");

		// the Revit plug-in's hierarchy and property names
		public static string LevelDisplayName => DisplayName("LcRevitData_Level");

		public static string NoLevelDisplayName => DisplayName("LcRevitData_NoLevel");

		public static string FamilyDisplayName => DisplayName("LcRevitData_Family");

		public static string ElementIdDisplayName => DisplayName("LcRevitData_ElementId");

		public static string ValueDisplayName => DisplayName("LcRevitData_Value");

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

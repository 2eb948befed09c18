/*
 * Declares enumerations nested in SMarker, two sets of power-of-two bit values, and small plain
 * holder classes. Only CDELinkWrap has logic: it copies CDELink values member by member in both
 * directions and converts whole lists.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class SMarker 
    {
		/// <summary>Kind of a snapshot's sub-markups (sub_markups_type).</summary>
		public enum PinMarkupType
		{
			None = 0,
			Snapshot = 1,
		}

		public enum MarkupType
		{
			None = 0 ,
			Arrow = 1 ,
			Rect = 2 ,
			Ellipse = 3 ,
			Text = 4 ,
			Callout = 5 ,
			Polyline = 6 ,
			Pen = 7 ,
			OpenPolyline = 8 ,
		}
		
		public enum MarkupAlignment
		{
			Left = 0 ,
			Center = 1 ,
			Right = 2 ,
		}
		
		public enum PriorityEnum
		{
			None = 0 ,
			Trivial = 1 ,
			Minor = 2 ,
			Major = 3 ,
			Critical = 4 ,
			Blocker = 5 ,
		}
		
		public enum StatusEnum
		{
			Open = 0 ,
			InProgress = 1 ,
			Solved = 2 ,
			Closed = 3 ,
			Deleted = 4 ,
		}
		
		public enum VisibilityEnum
		{
			All = 0 ,
			Watchers = 1 ,
		}
		
		
			/// <summary>
			/// Every member except None is a distinct power of two, so values can be combined with
			/// | and tested with &amp;; for example Title | Status is 24. There is no Flags
			/// attribute, so ToString on such a combination prints the number.
			/// </summary>
			public enum Field0 {
			None = 0,
			Header = 1,
			Reporter = 2,
			Lines = 4,
			Title = 8,
			Status = 16,
			Assigned = 32,
			WatcherS = 64,
			Visibility = 128,
			Tags = 256,
			Deadline = 512,
			Markups = 1024,
			Camera = 2048,
			Snapshot = 4096,
			Selections = 8192,
			Sectioncuts = 16384,
			Sheet = 32768,
			Clash = 65536,
			VisSelect = 131072,
			ColorSelect = 262144,
			PhaseSelect = 524288,
			Priority = 1048576,
			Bind3d = 2097152,
			InternalProperties = 4194304,
			StampColor = 8388608,
			StampAbbr = 16777216,
			StampScale = 33554432,
			Procore = 67108864,
			Pin = 134217728,
			CDELinks = 268435456,
			CompareSheet = 536870912,
			VisualOperations = 1073741824,
		}
		
			/// <summary>
			/// Uses the same power-of-two scheme as Field0.
			/// </summary>
			public enum Field1 {
			None = 0,
			SelectionNames = 1,
			RClash = 2,
			Prop = 4,
		}
		
		
		public class MarkupsAndGUID
		{
			public List<Markup> markups;
			public string guid;
		}
        
		public class Base64Wrap
		{
			public string protoBase64;
		}
		
		public class Bind3dWrap
		{
			public string scene_id;
			public string cad_id;
			public string instance_cad_part_id;
		}
		
		public class CDELinkWrap
		{
			public string provider;
			public string externalProjectId;
			public string externalCompanyId;
			public string externalFileId;
			/// <summary>
			/// The only member with a default. Neither create nor the copying constructor touches
			/// it, so it stays empty when built from a CDELink and is not carried into one.
			/// </summary>
			public string externalFileVersionId = String.Empty;
			public string externalFileUrl;
			public string name;

			public CDELink create()
			{
				return new CDELink
				{
					provider = provider,
					project_id = externalProjectId,
					company_id = externalCompanyId,
					file_id = externalFileId,
					url = externalFileUrl,
					name = name
				};
			}

			public CDELinkWrap(CDELink s)
			{
				provider = s.provider;
				externalProjectId = s.project_id;
				externalCompanyId = s.company_id;
				externalFileId = s.file_id;
				externalFileUrl = s.url;
				name = s.name;
			}
			public CDELinkWrap() { }

			/// <summary>
			/// Null maps to null and an empty list to an empty list, so callers can tell an absent
			/// list from an empty one. fromWrap below mirrors this.
			/// </summary>
			public static List<CDELinkWrap> toWrap(List<CDELink> s)
			{
				if (s == null)
					return null;
				var ret = new List<CDELinkWrap>();
				foreach (var d in s)
					ret.Add(new CDELinkWrap(d));
				return ret;
			}

			public static List<CDELink> fromWrap(List<CDELinkWrap> s)
			{
				if (s == null)
					return null;
				var ret = new List<CDELink>();
				foreach (var d in s)
					ret.Add(d.create());
				return ret;
			}
		}
		
	}
}

/*
 * Builds the entries of a positioning selector and finds the position of a given positioning type
 * among them. Each item pairs a `PositioningType` with a name, and its `ToString` returns the text
 * the list shows. The helper first lists the positionings the host plugin supports. When a CAD
 * client is available, it asks over RPC for custom positionings and appends them after the
 * built-in ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LocResources;
using DorviLin;
using static DorviLin.RPC;
using vim;

namespace BribeRo.Positioning
{
	public class PositioningComboBoxItem
	{
		public PositioningType PositioningType { get; }

		public string Name { get; }

		public string LocalizedName { get; }

		/// <summary>
		/// Built-in entry: `Name` keeps the enum name, and `LocalizedName` is then replaced by the
		/// resource string.
		/// </summary>
		public PositioningComboBoxItem(PositioningType positioningType) : this(positioningType, positioningType.ToString())
		{
			LocalizedName = GetLocalizedPositioningName(positioningType);
		}

		/// <summary>
		/// Used for custom positionings, which have no resource text, so the given name serves as
		/// both `Name` and display text.
		/// </summary>
		public PositioningComboBoxItem(PositioningType positioningType, string name)
		{
			this.PositioningType = positioningType;
			this.Name = name;
			this.LocalizedName = name;
		}

		/// <summary>
		/// List controls that show items through `ToString` display the localized text.
		/// </summary>
		public override string ToString()
		{
			return LocalizedName;
		}

		private static string GetLocalizedPositioningName(PositioningType pos)
		{
			switch (pos)
			{
				case PositioningType.Origin: return Resources.Positioning_Origin;
				case PositioningType.ProjectBase: return Resources.Positioning_ProjectBase;
				case PositioningType.SharedCoordinates: return Resources.Positioning_Shared;
				case PositioningType.SurveyPoint: return Resources.Positioning_SurveyPoint;
				case PositioningType.SiteLocation: return Resources.Positioning_SiteLocation;
				case PositioningType.BasePoint: return Resources.Positioning_BasePoint;
				case PositioningType.UserOrigin: return Resources.Positioning_UserOrigin;
				// An enum value with no resource is logged and shown by its enum name.
				default:
					amazon.lib.Log.Write($"{nameof(GetLocalizedPositioningName)}: unknown positioning '{pos}'");
					return pos.ToString();
			}
		}
	}

	internal static class PositioningHelper
	{
		internal static async Task<List<PositioningComboBoxItem>> GetPositioningComboBoxItemsAsync(HostApp.Id id, AppCadMirrorClient appCad)
		{
			var baseItems = HostApp.PluginPositioningEnum(id)
				.Select(x => new PositioningComboBoxItem(x));

			// Without a CAD client only the built-in positionings are offered.
			if (appCad == null)
				return baseItems.ToList();

			const string request = "RpcRequest_Positionings_RpcGetCustomPositionings";

			var response = await appCad.rpc.requestAsync(request, null);
			// A failed request or an empty payload falls back to the built-in list rather than
			// throwing.
			if (response.status != Result.Ok || response.data == null)
				return baseItems.ToList();

			var positionings = Positionings.Deserialize(response.data).list;
			// Each custom positioning becomes a `Custom` item named after it, so all custom items
			// share one `PositioningType`.
			var customItems = positionings
				.Select(p => new PositioningComboBoxItem(PositioningType.Custom, p.Name));

			return baseItems.Concat(customItems).ToList();
		}

		internal static int GetPositioningComboBoxItemIndex(IEnumerable<PositioningComboBoxItem> items, PositioningType positioningType)
		{
			var index = 0;
			foreach (var item in items)
			{
				if (item.PositioningType == positioningType)
					return index;
				index++;
			}
			amazon.lib.Log.Write($"{nameof(GetPositioningComboBoxItemIndex)}: positioningType '{positioningType}' not found");
			// An unmatched type returns 0, selecting the first item. With several `Custom` items,
			// the first one is returned.
			return 0;
		}
	}
}

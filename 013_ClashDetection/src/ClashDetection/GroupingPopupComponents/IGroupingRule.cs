/*
 * Grouping rule contract extending the brick interface; it converts itself to a display name, an
 * API GroupingItem and a name-format item.
 */
using Evvirel;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents
{
	public interface IGroupingRule : GroupNameBricks.IBrick
	{
		bool				HasBrick							{ get; }

		string				GetGroupingName						( );
		GroupingItem		ConvertToAPIGroupingItem			( );
		SClashesNameFormatItem GetAsNameFormat					( );
	}
}

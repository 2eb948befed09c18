/*
 * Grouping rule for rooms. It converts to the Room grouping type and uses its brick text both as
 * the grouping name and as the name format item's text under the Room key. BrickName is a static
 * field, so changing it affects every instance.
 */
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents {
  public class RoomsGroupingRule : IGroupingRule, GroupNameBricks.IBrick {
    public static string BrickName = "Room";

    public bool HasBrick => true;

    public GroupingItem ConvertToAPIGroupingItem() {
      return new GroupingItem(Evvirel.Clashes.SClashesTestGrouping.TypeEnum.Room);
    }

    public string GetBrickName() {
      return RoomsGroupingRule.BrickName;
    }

    public string GetGroupingName() {
      return GetBrickName();
    }

    public Evvirel.Clashes.SClashesNameFormatItem GetAsNameFormat() {
      return new Evvirel.Clashes.SClashesNameFormatItem() {
        Key = (int)Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.Room,
        Text = GetBrickName()
      };
    }
  }
}

/*
 * Grouping rule for zones. It converts to the Zone grouping type and supplies the static BrickName
 * both as the grouping name and as the text of a name format item under the Zone key. Changing
 * BrickName affects every instance.
 */
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents {
  public class ZonesGroupingRule : IGroupingRule, GroupNameBricks.IBrick {
    public static string BrickName = "Zone";

    public bool HasBrick => true;

    public GroupingItem ConvertToAPIGroupingItem() {
      return new GroupingItem(Evvirel.Clashes.SClashesTestGrouping.TypeEnum.Zone);
    }

    public string GetBrickName() {
      return ZonesGroupingRule.BrickName;
    }

    public string GetGroupingName() {
      return GetBrickName();
    }

    public Evvirel.Clashes.SClashesNameFormatItem GetAsNameFormat() {
      return new Evvirel.Clashes.SClashesNameFormatItem() {
        Key = (int)Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.Zone,
        Text = GetBrickName()
      };
    }
  }
}

/*
 * Grouping rule for spaces. It converts to the Space grouping type and supplies the static
 * BrickName both as the grouping name and as the text of a name format item under the Space key.
 * Changing BrickName affects every instance.
 */
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents {
  public class SpaceGroupingRule : IGroupingRule, GroupNameBricks.IBrick {
    public static string BrickName = "Space";
    public bool HasBrick => true;

    public GroupingItem ConvertToAPIGroupingItem() {
      return new GroupingItem(Evvirel.Clashes.SClashesTestGrouping.TypeEnum.Space);
    }

    public Evvirel.Clashes.SClashesNameFormatItem GetAsNameFormat() {
      return new Evvirel.Clashes.SClashesNameFormatItem() {
        Key = (int)Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.Space,
        Text = GetBrickName()
      };
    }

    public string GetBrickName() {
      return SpaceGroupingRule.BrickName;
    }

    public string GetGroupingName() {
      return GetBrickName();
    }
  }
}

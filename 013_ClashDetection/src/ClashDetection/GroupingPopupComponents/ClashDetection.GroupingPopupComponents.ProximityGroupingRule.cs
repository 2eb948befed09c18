/*
 * Describes a proximity grouping rule and converts it to and from the clashes API items. A regular
 * rule has one distance; a chained rule has a distance plus a maximum chain length. Values are
 * kept in feet and are turned into metres only when a caption is built under non-feet unit
 * settings. It adds nothing to group names: it reports no brick, an empty brick name and a default
 * name format item.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents {
  public class ProximityGroupingRule : IGroupingRule, GroupNameBricks.IBrick {
    public bool HasBrick => false;

    public bool IsRegular { get; private set; }

    public float Distance { get; private set; }
    public float MaxLength { get; private set; }
    public ProximityGroupingRule() { }

    /// <summary>
    /// Building from an API item and then calling ConvertToAPIGroupingItem gives back an item of
    /// the same kind with the same values.
    /// </summary>
    public ProximityGroupingRule(GroupingByProximity rule) {
      IsRegular = true;
      Distance = rule.Proximity.Distance;
    }

    public ProximityGroupingRule(GroupingByChainedProximity rule) {
      IsRegular = false;
      Distance = rule.ChainedProximity.Distance;
      MaxLength = rule.ChainedProximity.MaxChainLength;
    }

    public void SetIsRegular(bool value) {
      IsRegular = value;
    }

    public void SetDistance(float feets) {
      Distance = feets;
    }

    public void SetMaxLength(float feets) {
      MaxLength = feets;
    }

    public string GetBrickName() {
      return string.Empty;
    }

    public string GetGroupingName() {
      if (IsRegular)
        return aux.UserText.ClashDetection_GroupingPopups_Proximity + " (" + GetDistanceCaption(Distance) + GetUnitsSuffix() + ")";
      
      // The first format placeholder receives the Distance caption and the second the MaxLength
      // caption. For example, Distance 10 and MaxLength 100 under feet settings give 10ft and
      // 100ft.
      string maxLen   = GetDistanceCaption(Distance)  + GetUnitsSuffix();
      string distance = GetDistanceCaption(MaxLength) + GetUnitsSuffix();
      return string.Format(aux.UserText.ClashDetection_GroupingPopup_ChainedProximityRuleCaption, maxLen, distance);
    }

    /// <summary>
    /// Dividing by 3.28084 turns feet into metres, so a stored 50 is shown as about 15.24.
    /// </summary>
    private string GetDistanceCaption(float distance) {
      if (IsCurrentSettingsFeets())
        return distance.ToString();
      else
        return (distance / 3.28084f).ToString();
    }

    private string GetUnitsSuffix() {
      if (IsCurrentSettingsFeets())
        return "ft";
      else
        return "m";
    }

    /// <summary>
    /// Millimeters also returns false, so captions show metres. Any other unit logs an error and
    /// also falls back to metres.
    /// </summary>
    private bool IsCurrentSettingsFeets() {
      switch (UnitsConverter.CurrentLinearUnits) {
        case settings.UnitsEnum.Feet_And_Inches:
        case settings.UnitsEnum.Decimal_Feet:
          return true;
        case settings.UnitsEnum.Meters:
        case settings.UnitsEnum.Millimeters:
          return false;
        default:
          UnityEngine.Debug.LogError("Unhandled units");
          return false;
      }
    }

    public GroupingItem ConvertToAPIGroupingItem() {
      if (IsRegular)
        return new GroupingByProximity(new SGroupingByProximity() { Distance = Distance });
      else
        return new GroupingByChainedProximity(new SGroupingByChainedProximity() { Distance = Distance, MaxChainLength = MaxLength });
    }

    public SClashesNameFormatItem GetAsNameFormat() {
      return new SClashesNameFormatItem();
    }
  }
}

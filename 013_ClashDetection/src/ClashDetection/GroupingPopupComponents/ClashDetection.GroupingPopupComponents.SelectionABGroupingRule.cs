/*
 * Grouping rule that groups by one of the four A/B selection values and converts that value to and
 * from the clashes API selection item. Its brick name, also used as the grouping name, is a fixed
 * label per value. GetAsNameFormat pairs that label with the matching name format key.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents {
  public class SelectionABGroupingRule : IGroupingRule, GroupNameBricks.IBrick {
    public eSelectionABValue Value { get; private set; }

    public bool HasBrick => true;

    public SelectionABGroupingRule(eSelectionABValue value) {
      Value = value;
    }

    public SelectionABGroupingRule(GroupingBySelection rule) {
      // The API's integer Select is cast straight to the enum, and ConvertToAPIGroupingItem casts
      // it back, so the integer values on both sides must match.
      Value = (eSelectionABValue)rule.Selection.Select;
    }

    public string GetGroupingName() {
      return GetBrickName();
    }

    public string GetBrickName() {
      switch (Value) {
        case eSelectionABValue.ElementA:
          return "Element A";
        case eSelectionABValue.GeometryA:
          return "Geometry A";
        case eSelectionABValue.ElementB:
          return "Element B";
        case eSelectionABValue.GeometryB:
          return "Geometry B";
        // A value outside the four known members logs an error and yields an empty name.
        default:
          Debug.LogError("Unhandled value");
          return string.Empty;
      }
    }

    public void SetValue(eSelectionABValue value) {
      Value = value;
    }

    public GroupingItem ConvertToAPIGroupingItem() {
      return new GroupingBySelection(new SGroupingBySelection() { Select = (int)Value });
    }

    public SClashesNameFormatItem GetAsNameFormat() {
      // Values not listed below keep the Unknown key, and their text is then empty as well.
      var key = Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.Unknown;
      switch (Value) {
        case eSelectionABValue.ElementA:
          key = Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.ElementA;
          break;
        case eSelectionABValue.ElementB:
          key = Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.ElementB;
          break;
        case eSelectionABValue.GeometryA:
          key = Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.GeometryA;
          break;
        case eSelectionABValue.GeometryB:
          key = Evvirel.Clashes.SClashesTestGrouping.NameFormatKeys.GeometryB;
          break;
      }
      return new SClashesNameFormatItem() {
        Key = (int)key,
        Text = GetBrickName()
      };
    }
  }
}

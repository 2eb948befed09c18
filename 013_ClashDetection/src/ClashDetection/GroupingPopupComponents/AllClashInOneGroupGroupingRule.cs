/*
 * Groups every clash into one group. It maps to the API's AllInOneGroup grouping type, reports no
 * name brick (HasBrick is false), and takes both its brick and grouping name from one localized
 * user text.
 */
using aux;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class AllClashInOneGroupGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public bool HasBrick => false;

        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.AllInOneGroup);
        }

        public string GetBrickName()
        {
            return UserText.ClashDetection_GroupingPopups_AllClashesInOneGroup_RuleName;
        }
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            // Returns an item with no key and no text set.
            return new SClashesNameFormatItem{};
        }
    }
}

/*
 * Groups clashes by area. It maps to the API's Area grouping type and, because HasBrick is true,
 * supplies a name-format item keyed by the Area name-format key whose text is the brick name.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class AreaGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        /// <summary>
        /// Public, static and not readonly, so assigning it changes the brick name, grouping name
        /// and name-format text of every instance.
        /// </summary>
        public static string BrickName = "Area";

        public bool HasBrick => true;
        
        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.Area);
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.Area,
                Text = GetBrickName()
            };
        }

        public string GetBrickName()
        {
            return BrickName;
        }
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }
    }
}

/*
 * Groups clashes by grid intersection. It maps to the API's GridIntersection grouping type and,
 * because HasBrick is true, supplies a name-format item keyed by GridIntersection whose text is
 * the brick name.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class GridIntersectionGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        /// <summary>
        /// Public, static and not readonly, so assigning it changes the brick name, grouping name
        /// and name-format text of every instance.
        /// </summary>
        public static string BrickName = "Grid";

        public bool HasBrick => true;
        
        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.GridIntersection);
        }

        public string GetBrickName()
        {
            return BrickName;
        }
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.GridIntersection,
                Text = GetBrickName()
            };
        }
    }
}

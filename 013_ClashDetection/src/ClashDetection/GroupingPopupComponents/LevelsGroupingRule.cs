/*
 * Groups clashes by level. It maps to the API's Level grouping type and supplies a Level-keyed
 * name-format item whose text is the brick name.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class LevelsGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        /// <summary>
        /// Public, static and not readonly, so assigning it changes the names of every instance.
        /// </summary>
        public static string BrickName = "Level";

        public bool HasBrick => true;

        /// <summary>
        /// Settable only through SetUseProjectLevels.
        /// </summary>
        public bool UseProjectLevels { get; private set; }
        
        public void SetUseProjectLevels(bool value)
        {
            UseProjectLevels = value;
        }
        
        public string GetBrickName()
        {
            return BrickName;
        }
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.Level);
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.Level,
                Text = GetBrickName()
            };
        }
        
    }
}

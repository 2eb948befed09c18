/*
 * Groups clashes by one property of element or geometry side A or B. It holds an attribute and a
 * selection value, and builds display names from the attribute's category and property display
 * names plus an A/B suffix. It converts itself to an API GroupingByProperty whose condition is a
 * contains test on the attribute's category, property and value type. The second constructor
 * rebuilds a rule from such an API rule, reading the attribute back from the condition and casting
 * Select to the enum, so the enum and the API integer must share values.
 */
using System.Collections.Generic;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.PropertyCondition;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class PropertyGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        
        /// <summary>
        /// Chooses element or geometry, side A or B, and is sent to the API as an int.
        /// </summary>
        public eSelectionABValue SelectionABValue { get; private set; }

        public bool HasBrick => true;

        
        public AttribBase Attrib { get; private set; }

        public PropertyGroupingRule(AttribBase attrib, eSelectionABValue value)
        {
            Attrib = attrib;
            SelectionABValue = value;
        }

        public PropertyGroupingRule(GroupingByProperty rule)
        {
            // Reverses ConvertToAPIGroupingItem: the attribute comes from the condition and Select
            // is cast back to the enum.
            Attrib = rule.Property.Condition.GetAttrib();
            SelectionABValue = (eSelectionABValue)rule.Property.Select;
        }

        public void SetAttrib(AttribBase att)
        {
            Attrib = att;
        }

        public void SetSelectionABValue(eSelectionABValue value)
        {
            SelectionABValue = value;
        }

        public string GetGroupingName()
        {
            // Attrib must be set. Example: category "Walls", property "Height" and ElementA give
            // "Walls → Height A".
            var category = Attrib.category_display_name;
            var prop = Attrib.display_name;
            var selectionSuffix = GetSelectionSuffix(SelectionABValue);
            return $"{category} → {prop} {selectionSuffix}";
        }

        public string GetBrickName()
        {
            var category = Attrib.category_display_name;
            var prop = Attrib.display_name;
            var selectionSuffix = GetSelectionSuffix(SelectionABValue);
            // Same parts without the arrow, giving "Walls Height A" for the same example.
            return $"{category} {prop} {selectionSuffix}";
        }

        public GroupingItem ConvertToAPIGroupingItem()
        {
            var apiRule = new Evvirel.Clashes.ClashesAPI.GroupingByProperty(
                new SGroupingByProperty()
            {
                Select = (int)SelectionABValue,
                Condition = GetCondition(),
            });

            return apiRule;
        }

        private PropertyCondition GetCondition()
        {
            var flags = HelperV5.GetDefaultPropertyConditionFlags();
            var conditionName = Attrib.CategoryAsNameType;
            var valueName = Attrib.PropertyAsNameType;
            // The data type carries an empty value list; the condition is identified by category,
            // property and value type.
            var dataType = new DataType(Attrib.ValueTypeAsDataTypeEnum, new List<ralveto.Project.Props5.Value>());
            var condition = TestEnum.contains;
            var propCondition = new PropertyCondition(flags, conditionName, valueName, dataType, condition);
            return propCondition;
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            // ElementsA is also the fallback for any selection value not listed below.
            var nameFormatKey = SClashesTestGrouping.NameFormatKeys.ElementsA;
            switch (SelectionABValue)
            {
                case eSelectionABValue.ElementA:
                    nameFormatKey = SClashesTestGrouping.NameFormatKeys.ElementsA;
                    break;
                case eSelectionABValue.ElementB:
                    nameFormatKey = SClashesTestGrouping.NameFormatKeys.ElementsB;
                    break;
                case eSelectionABValue.GeometryA:
                    nameFormatKey = SClashesTestGrouping.NameFormatKeys.GeometryA;
                    break;
                case eSelectionABValue.GeometryB:
                    nameFormatKey = SClashesTestGrouping.NameFormatKeys.GeometryB;
                    break;
            }

            // Unlike the other rules, this item carries a condition instead of text.
            return new SClashesNameFormatItem
            {
                Key = (int)nameFormatKey,
                Condition = GetCondition(),
            };
        }
        
        public static string GetSelectionSuffix(eSelectionABValue selection)
        {
            switch (selection)
            {
                case eSelectionABValue.ElementA:
                case eSelectionABValue.GeometryA:
                    return "A";
                case eSelectionABValue.ElementB:
                case eSelectionABValue.GeometryB:
                    return "B";
            }
            // Any value not listed returns "Unhandled".
            return "Unhandled";
        }
        
        /// <summary>
        /// The same mapping for name-format keys, so a key from GetAsNameFormat yields the same
        /// suffix as its selection.
        /// </summary>
        public static string GetSelectionSuffix(SClashesTestGrouping.NameFormatKeys selection)
        {
            switch (selection)
            {
                case SClashesTestGrouping.NameFormatKeys.ElementsA:
                case SClashesTestGrouping.NameFormatKeys.GeometryA:
                    return "A";
                case SClashesTestGrouping.NameFormatKeys.ElementsB:
                case SClashesTestGrouping.NameFormatKeys.GeometryB:
                    return "B";
            }
            return "Unhandled";
        }
    }
}

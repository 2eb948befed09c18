/*
 * Holds one row of the properties panel: an attribute's category, name and value text formatted by
 * UnitsConverter, recomputed when display units change.
 */
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;

namespace PropsHelper
{
    public class PropertyData
    {
        public string Category;
        public string Name;
        public string Value;
        public AttribValue attribValue;

        public PropertyData(AttribValue attValue)
        {
            attribValue = attValue;
            Category = attValue.Attrib.category_display_name;
            Name = attValue.Attrib.display_name;
            Value = UnitsConverter.FormatValueToString(attValue.Value);
        }
        
        /// <summary>
        /// Rows built here have no attribValue.
        /// </summary>
        public PropertyData(string cat, string name, string value)
        {
            Category = cat;
            Name = name;
            Value = value;
        }
        
        /// <summary>
        /// Uses the stored AttribValue.
        /// </summary>
        public void RefreshDispalyUnits()
        {
            Value = UnitsConverter.FormatValueToString(attribValue.Value);
        }
    }
}

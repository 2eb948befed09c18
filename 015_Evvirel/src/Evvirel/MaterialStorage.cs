/*
 * Collects material-related attribute name/value pairs per entity during a hierarchy walk, keeping
 * one list per started entity on a stack. StartEntity and PopEntity must bracket each entity.
 * OnAttribute adds to the most recently started list only while the last name passed to
 * UpdateLastCategoryName contains "material", or for the attribute IsRevitMaterialAttrib matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using static Autodesk.Navisworks.Api.ComApi.ComApiBridge;
using ModelItem = Autodesk.Navisworks.Api.ModelItem;
using VimUtils = ralveto.Utils;

namespace Evvirel
{
    public class MaterialStorage
    {
        private Stack<List<KeyValuePair<string, string>>> _Properties = new Stack<List<KeyValuePair<string, string>>>();
        private List<KeyValuePair<string, string>> _Top = null;

        internal readonly Dictionary<string, TextureDesc> TexturePathToIdMapping = new Dictionary<string, TextureDesc>();

        public IEnumerable<KeyValuePair<string, string>> GetProperties()
        {
            // The latest entity's own pairs win when it has any. Otherwise all levels are
            // flattened bottom of the stack first, because Reverse undoes the stack's top-first
            // enumeration.
            if ( _Top?.Count > 0) { return _Top; }
            return from x in _Properties.Reverse() from kv in x select kv;
        }

        public IEnumerable<KeyValuePair<string, string> > GetTextureFromHierarchy()
        {
            // Skip(1) leaves out the top list and keeps only values containing jpg, png or tga.
            return from x in _Properties.Skip(1) from kv in x where IsPicture( kv ) select kv;
        }

        public void StartEntity()
        {
            _Top = new List<KeyValuePair<string, string>>();
            _Properties.Push(_Top);
        }

        public void PopEntity()
        {
            _Properties.Pop();
        }

        private bool IsRevitMaterialAttrib(ralveto.db.AttribBase attrib)
        {
            return attrib.category_name == "LcRevitData_Type" && attrib.name == "lcldrevit_parameter_-1002110";
        }

        private bool _lastCategoryNameContainsMaterial = false;

        public void UpdateLastCategoryName(string categoryName)
        {
            // The match ignores case, and the flag holds until the next call: "Revit Material"
            // sets it and "Geometry" clears it.
            _lastCategoryNameContainsMaterial = categoryName.ToLowerInvariant().Contains("material");
        }

        public void OnAttribute<T>(ralveto.db.AttribBase attrib, T value)
        {
            if (_lastCategoryNameContainsMaterial || IsRevitMaterialAttrib(attrib))
            {
                _Top.Add(new KeyValuePair<string, string>(attrib.name, value.ToString()));
            }
        }

        public static bool IsPicture(KeyValuePair<string, string> property)
        {
            string sValue = property.Value.ToLower();
            return sValue.Contains("jpg") || sValue.Contains("png") || sValue.Contains("tga");
        }
    }
}

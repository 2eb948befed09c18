/*
 * Turns Revit documents, elements and element types into named attributes on an entity storage.
 * ExportEntityAttributes and ExportRevitTypeEntityAttributes are the entry points. They add their
 * elapsed time to the current scene's props timing, set _currentUnits from the current document
 * for ParseDoubleParams, and reset it to null in finally. Element parameters go through
 * WriteElementProps, which picks a category for each parameter and hands it to AddNativeProperty,
 * where the Revit storage type decides the attribute's value type. LoadDefinitionUnitTypes has to
 * run first so that the shared unit-type table is set.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using Autodesk.Revit.DB;
using ralveto.db;
using static ralveto.Utils;
using Document = Autodesk.Revit.DB.Document;

namespace RevitToBeldelin
{
    public class RevitEntityExport : vimexp.EntityExport
    {
        /// <summary>
        /// ThreadStatic gives each thread its own builder, which WriteElementProps reuses to turn
        /// group enum names into labels. The field starts null on every thread, so it is created
        /// lazily.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _stringBuilder;
        /// <summary>
        /// Counts the double-valued parameters seen; only PrintUnitStats reads it.
        /// </summary>
        private int _dbgTotalDoubleProps;
        /// <summary>
        /// Units of the document being exported, used by UnitFormatUtils.Format. The entry points
        /// set it and their finally blocks reset it to null.
        /// </summary>
        private Units _currentUnits;
        /// <summary>
        /// Cached label for ID_PARAM, looked up once per instance by ExportPhaseInfo.
        /// </summary>
        private string _idKey;

        /// <summary>
        /// Static and shared by all instances; null until LoadDefinitionUnitTypes runs.
        /// </summary>
        private static DefinitionUnitTypes DefinitionUnitTypes { get; set; }
        private Dictionary<UnitType, int> UnitTypeStats { get; } = new Dictionary<UnitType, int>();

        public RevitEntityExport(vimexp.EntityStorage storage) : base(storage)
        {
        }

        /// <summary>
        /// Replaces the shared table for every instance. Call it before exporting double parameters
        /// whose unit type is not angle, area, length or volume.
        /// </summary>
        internal static void LoadDefinitionUnitTypes()
        {
            DefinitionUnitTypes = new DefinitionUnitTypes();
            DefinitionUnitTypes.Load();
        }

        internal void ExportDocAttributes(int itemId, Document doc, string docPathName, string linkNum)
        {
            // A null path falls back to the document's name, so the name and source-file
            // attributes get a value either way.
            docPathName = docPathName ?? CommonUtils.GetDocName(doc);
            string myName;
            // If Path.GetFileName throws, the whole string is used as the name. For example,
            // C:\m\a.rvt gives a.rvt.
            try
            {
                myName = Path.GetFileName(docPathName);
            }
            catch
            {
                myName = docPathName;
            }

            // The link number is written only when it is non-empty.
            if (!string.IsNullOrEmpty(linkNum))
            	storage.AddAttribute(itemId, EntityAttributes.RevitLinkNumberAttrib, linkNum);
            storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, myName);
            storage.AddAttribute(itemId, EntityAttributes.NwSourceFileNameAttrib, docPathName);
        }

        internal void ExportEntityAttributes(
            int itemId,
            Element element,
            string itemName,
            string typeName,
            string nullName = "n/a")
        {
            // The elapsed time is added in finally, so it is counted even when the export throws.
            long t1 = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
            {
                storage.AddAttribute(
                    itemId,
                    EntityAttributes.NwTypeAttrib,
                    typeName ?? "Element");
                // With no element, or with property export turned off by log flag, only the name
                // attribute is written. It is the given itemName, otherwise GetItemName's result,
                // which is nullName for a null element.
                if (element == null || GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.DisablePropExport))
                {
                    string newItemName = itemName ?? GetItemName(element, nullName);
                    storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, newItemName);
                }
                else
                {
                    // ExportElementProps writes the name itself, together with the id, phases,
                    // ownership and parameters.
                    ExportElementProps(itemId, element, itemName);
                }
            }
            finally
            {
                DocumentStack.GetCurrentScene().stats.timings.props += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - t1;
            }
        }

        internal void ExportRevitTypeEntityAttributes(int itemId, Element element)
        {
            long t1 = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
            {
                // Returning early still runs finally, which records the timing and clears the
                // units.
                if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.DisablePropExport))
                    return;

                Document doc = DocumentStack.GetCurrentDocument();
                // Units must be set before WriteElementProps, because double parameters of
                // unmapped unit types are formatted with them.
                _currentUnits = CommonUtils.GetUnits(doc);

                //Type of family
                var categoryName = "LcRevitData_Type";
                var categoryDisplayName = vim.Constants.DisplayName(categoryName);
                // The type's id and name go into the type category ahead of the type's own
                // parameters.
                AddNativeProperty(itemId, null, categoryDisplayName, null, "Id", element.Id.IntegerValue.ToString(), AttribBase.ValueType.VT_STRING);
                AddNativeProperty(itemId, null, categoryDisplayName, "LcOaSceneBaseUserName", vim.Constants.DisplayName("LcOaSceneBaseUserName"), element.Name, AttribBase.ValueType.VT_STRING);

                // Passing a categoryName places every type parameter in the type category instead
                // of in its parameter group.
                WriteElementProps(itemId, element, doc, categoryName, categoryDisplayName);
            }
            finally
            {
                _currentUnits = null;
                DocumentStack.GetCurrentScene().stats.timings.props += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - t1;
            }
        }

        /// <summary>
        /// Conditional removes calls to this method unless DEBUG_DOUBLE_PROPS is defined where it
        /// is called.
        /// </summary>
        [Conditional("DEBUG_DOUBLE_PROPS")]
        internal void PrintUnitStats()
        {
            using (var dbgPrint = LogStopwatch.New("Double propery units stats"))
            {
                Log.Write($"{"totalDoubleProps",-32} : {_dbgTotalDoubleProps}");
                foreach (var kvp in UnitTypeStats)
                {
                    Log.Write($"{kvp.Key,-32} : {kvp.Value}");
                }
            }
        }

        /// <summary>
        /// Maps a double parameter's unit type to a value type. Angle, area, length and volume get
        /// fixed numeric types; other unit types are looked up in DefinitionUnitTypes. If the
        /// lookup fails, the result is VT_STRING and value holds the number formatted with
        /// _currentUnits. value stays null for every numeric result.
        /// </summary>
        private AttribBase.ValueType ParseDoubleParams(Parameter param, out string value)
        {
            value = null;
            AttribBase.ValueType vtype;

            switch (param.Definition.UnitType)
            {
                case UnitType.UT_Angle: vtype = AttribBase.ValueType.VT_FLOAT_ANGLE; break;
                case UnitType.UT_Area: vtype = AttribBase.ValueType.VT_FLOAT_AREA; break;
                case UnitType.UT_Length: vtype = AttribBase.ValueType.VT_FLOAT_DISTANCE; break;
                case UnitType.UT_Volume: vtype = AttribBase.ValueType.VT_FLOAT_VOLUME; break;
                default:

                    if (!DefinitionUnitTypes.TryGet(param.Definition.UnitType, out vtype))
                    {
                        vtype = AttribBase.ValueType.VT_STRING;
                        try
                        {
                            // If Format throws, the raw double's ToString text is used instead.
                            value = UnitFormatUtils.Format(_currentUnits, param.Definition.UnitType, param.AsDouble(), false, false);
                        }
                        catch(Exception)
                        {
                            value = param.AsDouble().ToString();
                        }
                    }
                    break;
            }
            return vtype;
        }

        private static Dictionary<BuiltInParameter, string> RevitToNavisBip { get; set; }

        /// <summary>
        /// Returns a fixed native name for five built-in parameters, and both phase parameters
        /// share one name. Any other parameter gets lcldrevit_parameter_ followed by its enum
        /// integer, so a value of 42 gives lcldrevit_parameter_42. The table is built lazily on the
        /// first call.
        /// </summary>
        private static string GetNativeName(BuiltInParameter key)
        {
            if (RevitToNavisBip == null)
                RevitToNavisBip = new Dictionary<BuiltInParameter, string>
                {
                    {BuiltInParameter.ELEM_CATEGORY_PARAM_MT, "LcRevitPropertyElementCategory"},
                    {BuiltInParameter.ID_PARAM, "LcRevitPropertyElementId"},
                    {BuiltInParameter.SYMBOL_NAME_PARAM, "LcRevitPropertyElementName"},
                    {BuiltInParameter.PHASE_CREATED, "LcRevitData_Parameter"},
                    {BuiltInParameter.PHASE_DEMOLISHED, "LcRevitData_Parameter"}
                };

            return RevitToNavisBip.TryGetValue(key, out var val)
                ? val
                : string.Format("lcldrevit_parameter_{0}", (int)key);
        }

        private void AddNativeProperty(int itemId, string categoryName, string categoryDisplayName, string key, string keyDisplayName, Parameter param)
        {
            AttribBase attrib = TempAttrib;
            attrib.category_name = categoryName;
            // A null display name falls back to vim.Constants.DisplayName of the matching key.
            attrib.category_display_name = categoryDisplayName ?? vim.Constants.DisplayName(categoryName);
            attrib.name = key;
            attrib.display_name = keyDisplayName ?? vim.Constants.DisplayName(attrib.name);
            var storageType = param.StorageType;
            switch (storageType)
            {
                case StorageType.Integer:
                    // Integer parameters: a Yes/No parameter becomes a bool. One with a non-empty
                    // display string becomes that string. Only otherwise is the raw integer
                    // written.
                    if (ParameterType.YesNo == param.Definition.ParameterType)
                    {
                        attrib.value_type = (int)AttribBase.ValueType.VT_BOOL;
                        storage.AddAttribute(itemId, attrib, param.AsInteger());
                    }
                    else if (!string.IsNullOrEmpty(param.AsValueString()))
                    {
                        var value = param.AsValueString();
                        attrib.value_type = (int)AttribBase.ValueType.VT_STRING;
                        storage.AddAttribute(itemId, attrib, value);
                    }
                    else
                    {
                        attrib.value_type = (int)AttribBase.ValueType.VT_INTEGER;
                        storage.AddAttribute(itemId, attrib, param.AsInteger());
                    }
                    break;
                case StorageType.ElementId:
                    var elementId = param.AsElementId();
                    // An invalid id writes nothing. A non-negative id resolves to the referenced
                    // element's name, or to the number if no element is found. A negative id uses
                    // the parameter's display string.
                    if (elementId != ElementId.InvalidElementId)
                    {
                        if (elementId.IntegerValue >= 0)
                        {
                            var element = DocumentStack.GetCurrentDocument().GetElement(param.AsElementId());
                            attrib.value_type = (int)AttribBase.ValueType.VT_STRING;
                            storage.AddAttribute(itemId, attrib, element != null ? element.Name : elementId.IntegerValue.ToString());
                        }
                        else
                        {
                            attrib.value_type = (int)AttribBase.ValueType.VT_STRING;
                            storage.AddAttribute(itemId, attrib, param.AsValueString());
                        }
                    }
                    break;
                case StorageType.Double:
                    // A VT_STRING result writes the formatted text from ParseDoubleParams. Angles
                    // are converted from radians to degrees, so π/2 gives 90. Other numeric types
                    // keep the raw value.
                    _dbgTotalDoubleProps++;
                    var value2 = string.Empty;
                    attrib.value_type = (int)ParseDoubleParams(param, out value2);

                    if (attrib.value_type == (int)AttribBase.ValueType.VT_STRING)
                    {
                        storage.AddAttribute(itemId, attrib, value2);
                    }
                    else if (attrib.value_type == (int)AttribBase.ValueType.VT_FLOAT_ANGLE)
                    {
                        storage.AddAttribute(itemId, attrib, param.AsDouble() * 180.0 / Math.PI);
                    }
                    else
                    {
                        storage.AddAttribute(itemId, attrib, param.AsDouble());
                    }
                    break;
                case StorageType.String:
                    var value3 = param.AsString();
                    // Null or empty strings are skipped, so no attribute is created for them.
                    if (!string.IsNullOrEmpty(value3))
                    {
                        attrib.value_type = (int)AttribBase.ValueType.VT_STRING;
                        storage.AddAttribute(itemId, attrib, value3);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the phase element's parameters under the phase parameter's label, then the phase
        /// id under the same category. If the phase element is missing, a message goes through
        /// Log.WriteOnce and only the id is written.
        /// </summary>
        private void ExportPhaseInfo(int itemId, BuiltInParameter category, ElementId phaseId)
        {
            var categoryDisplayName = LabelUtils.GetLabelFor(category);
            var phaseElement = DocumentStack.GetCurrentDocument().GetElement(phaseId);
            if (phaseElement != null)
            {
                var categoryName = GetNativeName(category);
                WriteElementProps(itemId, phaseElement, null, categoryName, categoryDisplayName);
            }
            else
            {
                Log.WriteOnce(3, "phaseElement not found (id={0})", phaseId.IntegerValue);
            }
            // The ID label is looked up on the first phase export and then reused from _idKey.
            if(_idKey == null)
                _idKey = LabelUtils.GetLabelFor(BuiltInParameter.ID_PARAM);
            var idKey = GetNativeName(BuiltInParameter.ID_PARAM);
            AddNativeProperty(itemId, null, categoryDisplayName, null, _idKey, phaseId.IntegerValue.ToString(), AttribBase.ValueType.VT_STRING);
        }

        private void WriteElementProps(int itemId, Element element, Document doc, string categoryName = null, string categoryDisplayName = null)
        {
            doc = doc ?? DocumentStack.GetCurrentDocument();
            // Parameters without a value are skipped, as are the parameter named Render Appearance
            // Properties and MATERIAL_ARRAY_ID.
            foreach (Parameter parameter in element.Parameters)
            {
                if (!parameter.HasValue)
                    continue;

                if (parameter.Definition.Name == "Render Appearance Properties")
                    continue;

                if (parameter.Definition is InternalDefinition revitParam)
                {
                    if (revitParam.BuiltInParameter == BuiltInParameter.MATERIAL_ARRAY_ID)
                        continue;
                    GetNativeName(revitParam.BuiltInParameter);
                }
                else
                {
                    var nativeName = parameter.Definition.Name;
                }

                var displayName = parameter.Definition.Name;
                // Without a categoryName, each parameter goes under its parameter group. The
                // group's localized label is used when the group is INVALID or localized groups
                // are configured. Otherwise the enum name loses its first three characters and
                // underscores become spaces, so PG_IDENTITY_DATA gives IDENTITY DATA.
                if (string.IsNullOrEmpty(categoryName))
                {
                    string categoryDisplayName2;
                    if (parameter.Definition.ParameterGroup == BuiltInParameterGroup.INVALID
                        || GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups)
                    {
                        categoryDisplayName2 = LabelUtils.GetLabelFor(parameter.Definition.ParameterGroup);
                    }
                    else
                    {
                        // The thread-static builder is created on a thread's first use and cleared
                        // on later uses.
                        if (_stringBuilder == null)
                            _stringBuilder = new StringBuilder();
                        else
                            _stringBuilder.Clear();
                        _stringBuilder.Append(parameter.Definition.ParameterGroup.ToString()).Remove(0, 3).Replace('_', ' ');
                        categoryDisplayName2 = _stringBuilder.ToString();
                    }

                    string value = null;
                    // For this parameter id, the value is resolved through
                    // CommonUtils.GetWorksetByParameter and written as a string instead of the raw
                    // parameter.
                    if (-1002053 == parameter.Id.IntegerValue)
                    {
                        value = CommonUtils.GetWorksetByParameter(parameter, doc);
                        AddNativeProperty(itemId, null, categoryDisplayName2, null, displayName, value, AttribBase.ValueType.VT_STRING);
                    }
                    else
                    {
                        AddNativeProperty(itemId, null, categoryDisplayName2, null, displayName, parameter);
                    }
                }
                else
                {
                    // With a categoryName, every parameter goes under categoryDisplayName, and the
                    // same parameter id gets the same workset handling.
                    if (-1002053 == parameter.Id.IntegerValue)
                    {
                        var worksetName = CommonUtils.GetWorksetByParameter(parameter, doc);
                        AddNativeProperty(itemId, null, categoryDisplayName, null, displayName, worksetName, AttribBase.ValueType.VT_STRING);
                    }
                    else
                    {
                        AddNativeProperty(itemId, null, categoryDisplayName, null, displayName, parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the model-updates status, checkout status, creator, owner and last editor under
        /// one category. An exception is sent to Log.WriteOnce, and the properties after the
        /// failing call are not written.
        /// </summary>
        private void ExportOwnershipProps(int itemId, Element element)
        {
            try
            {
                var ownershipCategory = LocResources.Resources.ElementWorksharingInfo;
                var modelUpdatesStatus = WorksharingUtils.GetModelUpdatesStatus(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipCategory, null, 
                    LocResources.Resources.ModelUpdatesStatus, modelUpdatesStatus.ToString(), AttribBase.ValueType.VT_STRING);
                var checkoutStatus = WorksharingUtils.GetCheckoutStatus(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipCategory, null, 
                    LocResources.Resources.CheckoutStatus, checkoutStatus.ToString(), AttribBase.ValueType.VT_STRING);
                var worksharingTooltipInfo = WorksharingUtils.GetWorksharingTooltipInfo(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipCategory, 
                    null, LocResources.Resources.Creator, worksharingTooltipInfo.Creator, AttribBase.ValueType.VT_STRING);
                AddNativeProperty(itemId, null, ownershipCategory, 
                    null, LocResources.Resources.Owner, worksharingTooltipInfo.Owner, AttribBase.ValueType.VT_STRING);
                AddNativeProperty(itemId, null, ownershipCategory, 
                    null, LocResources.Resources.LastChangedBy, worksharingTooltipInfo.LastChangedBy, AttribBase.ValueType.VT_STRING);
            }
            catch (Exception e)
            {
                Log.WriteOnce("Export ownership propetry exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Ownership export runs outside the try and catches its own exceptions, so a failure there
        /// does not stop the rest. The try block writes the id, the name, the phases and then the
        /// parameters. An exception is logged and skips the later steps, and _currentUnits is reset
        /// in either case.
        /// </summary>
        private void ExportElementProps(int itemId, Element element, string itemName)
        {
            if (element != null)
            {
                var doc = DocumentStack.GetCurrentDocument();
                ExportOwnershipProps(itemId, element);
                try
                {
                    _currentUnits = CommonUtils.GetUnits(doc);
                    AddNativeProperty(itemId, null, vim.Constants.ElementIdDisplayName, 
                        null, vim.Constants.ValueDisplayName, element.Id.IntegerValue.ToString(), AttribBase.ValueType.VT_STRING);
                    storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, itemName ?? GetItemName(element));

                    // Phase info is written only for valid phase ids.
                    if (element.CreatedPhaseId != ElementId.InvalidElementId)
                    {
                        ExportPhaseInfo(itemId, BuiltInParameter.PHASE_CREATED, element.CreatedPhaseId);
                    }
                    if (element.DemolishedPhaseId != ElementId.InvalidElementId)
                    {
                        ExportPhaseInfo(itemId, BuiltInParameter.PHASE_DEMOLISHED, element.DemolishedPhaseId);
                    }

                    WriteElementProps(itemId, element, doc);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.WriteError("PropComponent.Getting", ex);
                }
                finally
                {
                    _currentUnits = null;
                }
            }
        }

        /// <summary>
        /// Names are tried in this order: a type's family name, a family instance's symbol name,
        /// the element's own name, and finally nullName. An element type with an empty FamilyName
        /// and the name Wall 1 therefore yields Wall 1.
        /// </summary>
        private static string GetItemName(Element element, string nullName = "n/a")
        {
            if(element == null)
                return nullName;

            if (element is ElementType elemType && !string.IsNullOrEmpty(elemType.FamilyName))
            {
                return elemType.FamilyName;
            }
            if (element is FamilyInstance instance && instance.Symbol != null)
            {
                return instance.Symbol.Name;
            }
            if (!string.IsNullOrEmpty(element.Name))
            {
                return element.Name;
            }
            return nullName;
        }
    }
}

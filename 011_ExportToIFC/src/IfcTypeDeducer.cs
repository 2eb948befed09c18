/*
 * Picks an IFC entity type name for each exported object. A JSON mapping file, if one sits in the
 * working folder, is loaded once when the class is first used. GetIfcObjectType tries these steps
 * in order and stops at the first that gives an answer: the mapping file, an explicit
 * IfcEntityType property, the type from a source IFC file, the composite sub-part default, and
 * keyword matching over the object's properties. If none of them gives a type, it returns
 * IfcBuildingElementProxy. PropertyCondition, TypeMapping and IfcTypeMappingFile are the shape
 * that the JSON is read into and written from.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Newtonsoft.Json;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using vimed;

#nullable enable

namespace ExportToIFC
{
    public static class IfcTypeDeducer
    {
        /// <summary>
        /// The file name is joined to GlobalConfig.WorkingFolder, so each working folder can carry
        /// its own mapping.
        /// </summary>
        private const string MappingFile = "ifc_type_mapping.txt";
        
        /// <summary>
        /// Stays null when no mapping file exists; GetIfcObjectType then skips the whole
        /// mapping-file stage.
        /// </summary>
        public static IfcTypeMappingFile MappingFromFile { get; }

        /// <summary>
        /// Runs once, before the first use of the class. A malformed JSON file makes the
        /// deserializer throw, and that exception surfaces as a TypeInitializationException on
        /// first use.
        /// </summary>
        static IfcTypeDeducer()
        {
            var filePath = Path.Combine(GlobalConfig.WorkingFolder, MappingFile);

            if (File.Exists(filePath))
            {
                Log.Write("Use existing mapping from file");
                MappingFromFile = IfcTypeMappingFile.FromFile(filePath);
            }
        }
        
        /// <summary>
        /// Fallback for any object whose type cannot be resolved, and for every object when the
        /// mapping file sets SkipTyping.
        /// </summary>
        private const string DefaultIfcEntityType = "IfcBuildingElementProxy";
        /// <summary>
        /// Given to meshes that have a composite parent, unless the mapping file turns on composite
        /// subtyping.
        /// </summary>
        private const string DefaultCompositeSubobjectIfcEntityType = "IfcBuildingElementPart";
        
        /// <summary>
        /// Turns free text such as a category or type name into an IFC type. It lowercases the text
        /// and tests keyword substrings in a fixed order, so the first rule that matches wins. It
        /// returns null when nothing matches, which lets the caller move on to the next attribute.
        /// </summary>
        private static string? GetIfcTypeFromTypeString(ArgsExportIFC.IFCType ifcType, string typeString)
        {
            if (string.IsNullOrWhiteSpace(typeString)) return null;

            // Lowercasing with the invariant culture makes the matching case-insensitive, and the
            // substring tests let "Basic Wall" match on "wall".
            var lower = typeString.ToLowerInvariant();

            // These names exist only in IFC4 and IFC4X3, so they are tested only for those
            // versions. They must come first; otherwise the general rules below would catch
            // "Standard Beam" as IfcBeam.
            if (ifcType is ArgsExportIFC.IFCType.IFC4 or ArgsExportIFC.IFCType.IFC4X3)
            {
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "beam")) return "IfcBeamStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "column")) return "IfcColumnStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "door")) return "IfcDoorStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "member")) return "IfcMemberStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "opening")) return "IfcOpeningStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "plate")) return "IfcPlateStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "slab")) return "IfcSlabStandardCase";
                if (lower.Contains(value: "standard")
                    && lower.Contains(value: "window")) return "IfcWindowStandardCase";
                if (lower.Contains(value: "chimney")) return "IfcChimney";
                if (lower.Contains(value: "civil")
                    && lower.Contains(value: "element")) return "IfcCivilElement";
                if (lower.Contains(value: "topograph")) return "IfcGeographicElement";
                if (lower.Contains(value: "discrete")
                    && lower.Contains(value: "accessory")) return "IfcDiscreteAccessory";
                if (lower.Contains(value: "elemented") && lower.Contains(value: "slab")) return "IfcSlabElementedCase";
                if (lower.Contains(value: "elemented") && lower.Contains(value: "wall")) return "IfcWallElementedCase";
                if (lower.Contains(value: "shading")
                    && lower.Contains(value: "device")) return "IfcShadingDevice";
                if (lower.Contains(value: "spatial")
                    && lower.Contains(value: "zone")) return "IfcSpatialZone";
                if (lower.Contains(value: "spatial")
                    && lower.Contains(value: "external")
                    && lower.Contains(value: "element")) return "IfcExternalSpatialElement";
                if (lower.Contains(value: "tendon")
                    && lower.Contains(value: "anchor")) return "IfcTendonAnchor";
                if (lower.Contains(value: "voiding")
                    && lower.Contains(value: "feature")) return "IfcVoidingFeature";
            }
            
            
            // Tested before every general rule, so any text containing "room" becomes IfcSpace
            // whatever else it holds. For example, "Plant Room Slab" gives IfcSpace, not IfcSlab.
            if (lower.Contains(value: "room"))
            {
                return "IfcSpace"; // Rooms are better represented as spaces in IFC.
            }

            // For IFC2X3, "Standard Beam" skips the IFC4-only branch and lands here as IfcBeam.
            if (lower.Contains(value: "beam")) return "IfcBeam";
            // The two "building element" rules need all three words, so a plain "Building" does
            // not match either of them.
            if (lower.Contains(value: "building")
                && lower.Contains(value: "element")
                && lower.Contains(value: "part"))
                return DefaultCompositeSubobjectIfcEntityType;
            if (lower.Contains(value: "building")
                && lower.Contains(value: "element")
                && lower.Contains(value: "proxy"))
                return DefaultIfcEntityType;
            if (lower.Contains(value: "column")) return "IfcColumn";
            if (lower.Contains(value: "covering")) return "IfcCovering";
            // Placed before the wall rules, so "Curtain Wall" gives IfcCurtainWall rather than
            // IfcWall.
            if (lower.Contains(value: "curtain")) return "IfcCurtainWall";
            if (lower.Contains(value: "door")) return "IfcDoor";
            // The three distribution element rules come before the flow device rules, so
            // "Distribution Flow Element" gives IfcDistributionFlowElement and not a flow type.
            if (lower.Contains(value: "distribution")
                && lower.Contains(value: "element")
                && lower.Contains(value: "chamber"))
                return "IfcDistributionChamberElement";
            if (lower.Contains(value: "distribution")
                && lower.Contains(value: "element")
                && lower.Contains(value: "control"))
                return "IfcDistributionControlElement";
            if (lower.Contains(value: "distribution")
                && lower.Contains(value: "element")
                && lower.Contains(value: "flow"))
                return "IfcDistributionFlowElement";
            if (lower.Contains(value: "distribution")
                && lower.Contains(value: "port")) return "IfcDistributionPort";
            if (lower.Contains(value: "element")
                && lower.Contains(value: "assembly")) return "IfcElementAssembly";
            if (lower.Contains(value: "element")
                && lower.Contains(value: "opening")) return "IfcOpeningElement";
            if (lower.Contains(value: "energy")
                && lower.Contains(value: "conversion")
                && lower.Contains(value: "device"))
                return "IfcEnergyConversionDevice";
            // The two fastener rules split on "mechanical", so each fastener name matches exactly
            // one of them.
            if (lower.Contains(value: "fastener") && !lower.Contains(value: "mechanical")) return "IfcFastener";
            if (lower.Contains(value: "fastener") && lower.Contains(value: "mechanical")) return "IfcMechanicalFastener";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "device")
                && lower.Contains(value: "moving"))
                return "IfcFlowMovingDevice";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "device")
                && lower.Contains(value: "storage"))
                return "IfcFlowStorageDevice";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "device")
                && lower.Contains(value: "treatment"))
                return "IfcFlowTreatmentDevice";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "controller"))
                return "IfcFlowController";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "fitting"))
                return "IfcFlowFitting";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "segment"))
                return "IfcFlowSegment";
            if (lower.Contains(value: "flow")
                && lower.Contains(value: "terminal"))
                return "IfcFlowTerminal";
            if (lower.Contains(value: "footing")) return "IfcFooting";
            if (lower.Contains(value: "furnishing")
                && lower.Contains(value: "element"))
                return "IfcFurnishingElement";
            // Plain "furniture" is accepted as well, because furniture names seldom contain
            // "furnishing element".
            if (lower.Contains("furniture")) return "IfcFurnishingElement";
            if (lower.Contains(value: "member")) return "IfcMember";
            if (lower.Contains(value: "pile")) return "IfcPile";
            if (lower.Contains(value: "plate")) return "IfcPlate";
            if (lower.Contains(value: "rail")) return "IfcRailing";
            // Ramp and stair rules split on "flight": "Ramp Flight" gives IfcRampFlight, while
            // "Ramp" alone gives IfcRamp.
            if (lower.Contains(value: "ramp")
                && !lower.Contains(value: "flight"))
                return "IfcRamp";
            if (lower.Contains(value: "ramp")
                && lower.Contains(value: "flight"))
                return "IfcRampFlight";
            if (lower.Contains(value: "reinforcing")
                && lower.Contains(value: "bar"))
                return "IfcReinforcingBar";
            if (lower.Contains(value: "reinforcing")
                && lower.Contains(value: "mesh"))
                return "IfcReinforcingMesh";
            // The roof rule precedes the slab rule, so "Roof Slab" gives IfcRoof.
            if (lower.Contains(value: "roof")) return "IfcRoof";
            if (lower.Contains(value: "slab")) return "IfcSlab";
            if (lower.Contains(value: "space")) return "IfcSpace";
            if (lower.Contains(value: "stair")
                && !lower.Contains(value: "flight"))
                return "IfcStair";
            if (lower.Contains(value: "stair")
                && lower.Contains(value: "flight"))
                return "IfcStairFlight";
            if (lower.Contains(value: "tendon")) return "IfcTendon";
            if (lower.Contains(value: "geographic")
                && lower.Contains(value: "element"))
                return "IfcGeographicElement";
            if (lower.Contains(value: "transport")
                && lower.Contains(value: "element"))
                return "IfcTransportElement";
            // Wall rules split on "standard". For IFC4, "Standard Wall" finds no IFC4-only rule
            // and reaches IfcWallStandardCase here, while "Basic Wall" gives IfcWall.
            if (lower.Contains(value: "wall")
                && !lower.Contains(value: "standard"))
                return "IfcWall";
            if (lower.Contains(value: "wall")
                && lower.Contains(value: "standard"))
                return "IfcWallStandardCase";
            if (lower.Contains(value: "window")) return "IfcWindow";
            if (lower.Contains(value: "insulation")) return "IfcCovering"; // Insulation is often represented as a covering

            return null; // Return null if no type is found.
        }

        /// <summary>
        /// Accepts text that is already an IFC type name. The match is exact and case-sensitive, so
        /// "ifcwall" is not accepted. The IFC4-only names pass only for IFC4 and IFC4X3; for other
        /// versions, "IfcChimney" falls to the default. Any unknown name becomes
        /// IfcBuildingElementProxy, so the result is never null.
        /// </summary>
        private static string GetExactIfcTypeFromTypeString(ArgsExportIFC.IFCType ifcVersion, string typeString)
        {
            if (ifcVersion is ArgsExportIFC.IFCType.IFC4 or ArgsExportIFC.IFCType.IFC4X3)
            {
                switch (typeString)
                {
                    case "IfcBeamStandardCase":
                    case "IfcColumnStandardCase":
                    case "IfcDoorStandardCase":
                    case "IfcMemberStandardCase":
                    case "IfcOpeningStandardCase":
                    case "IfcPlateStandardCase":
                    case "IfcSlabStandardCase":
                    case "IfcWindowStandardCase":
                    case "IfcChimney":
                    case "IfcCivilElement":
                    case "IfcGeographicElement":
                    case "IfcDiscreteAccessory":
                    case "IfcSlabElementedCase":
                    case "IfcWallElementedCase":
                    case "IfcShadingDevice":
                    case "IfcSpatialZone":
                    case "IfcExternalSpatialElement":
                    case "IfcTendonAnchor":
                    case "IfcVoidingFeature":
                        return typeString;
                }
            }
            
            // IfcSite is accepted here even though the keyword matcher never produces it, so it
            // can only come from an explicit property or from the source file.
            switch (typeString)
            {
                case "IfcBeam":
                case DefaultIfcEntityType:
                case DefaultCompositeSubobjectIfcEntityType:
                case "IfcColumn":
                case "IfcCovering":
                case "IfcCurtainWall":
                case "IfcDoor":
                case "IfcWindow":
                case "IfcDistributionChamberElement":
                case "IfcDistributionControlElement":
                case "IfcDistributionFlowElement":
                case "IfcDistributionPort":
                case "IfcElementAssembly":
                case "IfcOpeningElement":
                case "IfcEnergyConversionDevice":
                case "IfcFastener":
                case "IfcMechanicalFastener":
                case "IfcFlowMovingDevice":
                case "IfcFlowStorageDevice":
                case "IfcFlowTreatmentDevice":
                case "IfcFlowController":
                case "IfcFlowFitting":
                case "IfcFlowSegment":
                case "IfcFlowTerminal":
                case "IfcFooting":
                case "IfcFurnishingElement":
                case "IfcMember":
                case "IfcPile":
                case "IfcPlate":
                case "IfcRailing":
                case "IfcRamp":
                case "IfcRampFlight":
                case "IfcReinforcingBar":
                case "IfcReinforcingMesh":
                case "IfcRoof":
                case "IfcSite":
                case "IfcSlab":
                case "IfcSpace":
                case "IfcStair":
                case "IfcStairFlight":
                case "IfcTendon":
                case "IfcTransportElement":
                case "IfcWall":
                case "IfcWallStandardCase":
                    return typeString;
                default: return DefaultIfcEntityType;
            }
        }

        /// <summary>
        /// The order of the stages is the priority order. A mapping-file match overrides the
        /// object's own IfcEntityType property, and that property overrides everything derived from
        /// the source file or from keywords.
        /// </summary>
        public static string GetIfcObjectType(ArgsExportIFC.IFCType ifcVersion, IObject obj)
        {
            if (MappingFromFile is not null)
            {
                // With SkipTyping set, no other stage runs. Objects get only the proxy type, or
                // the part type when they are composite children and subtyping is off.
                if (MappingFromFile.SkipTyping)
                {
                    return obj is MeshObject { CompositeParent: not null } _ && !MappingFromFile.EnableCompositeSubtyping
                        ? DefaultCompositeSubobjectIfcEntityType
                        : DefaultIfcEntityType;
                }

                // The first TypeMapping whose conditions all hold wins, so the order of entries in
                // the JSON matters.
                if (MappingFromFile.TryGetTypeFor(obj, out var mappedIfcType))
                {
                    return mappedIfcType;
                }
            }
            
            // Only the first property with display name IfcEntityType is read. A non-empty value
            // is taken as the final answer. An unrecognized name becomes the proxy type, not a
            // keyword guess.
            var propertiesAssociativeAttribute =
                obj.props.Find(attrib => attrib.Attrib.display_name == "IfcEntityType");
            if (!string.IsNullOrEmpty(propertiesAssociativeAttribute?.Value?.String))
            {
                return GetExactIfcTypeFromTypeString(ifcVersion, propertiesAssociativeAttribute.Value.String);
            }
            
            // For objects that came from an IFC file, the type recorded in the object's hierarchy
            // is passed through the exact-name check for the target version.
            if (obj.IsSourceFileIfc)
            {
                var sourceExactType = obj.IfcTypeFromHierarchy;
                var sourceDeterminedType = GetExactIfcTypeFromTypeString(ifcVersion, sourceExactType);
                if (sourceDeterminedType is not null)
                    return sourceDeterminedType;
            }

            // When there is no mapping file, the null-conditional comparison gives null != true,
            // which is true. Composite children therefore get IfcBuildingElementPart unless a
            // mapping file explicitly enables subtyping.
            if (obj is MeshObject { CompositeParent: not null } _ &&
                MappingFromFile?.EnableCompositeSubtyping != true)
            {
                return DefaultCompositeSubobjectIfcEntityType;
            }

            // Matching attributes are sorted into buckets so that they can be tried by kind rather
            // than in the order the properties happen to appear.
            var revitCategories = new List<AttribValue>();
            var revitElementNames = new List<AttribValue>();
            var revitTypeNames = new List<AttribValue>();
            var evvirelNames = new List<AttribValue>();
            
            foreach (var attrib in obj.props)
            {
                // Attributes without metadata, or whose value has no string form, are skipped in
                // every pass.
                var propValue = attrib?.Value?.AsObject?.ToString();
                if (attrib?.Attrib == null || propValue == null) continue;

                switch (attrib.Attrib.category_name)
                {
                    case "LcOaNode" when attrib.Attrib.name == "LcRevitPropertyElementCategory":
                        revitCategories.Add(attrib);
                        continue;
                    case "LcOaNode" when attrib.Attrib.name == "LcOaSceneBaseClassUserName":
                        revitElementNames.Add(attrib);
                        continue;
                    case "LcOaNode" when attrib.Attrib.name == "LcOaSceneBaseUserName":
                    // LcOaSceneBaseUserName and evvirel_name share the last bucket, so both are
                    // tried after the type names.
                    case "evvirel" when attrib.Attrib.name == "evvirel_name":
                        evvirelNames.Add(attrib);
                        continue;
                }

                // This point is reached only when no bucket case matched and continued. The
                // type-name test then uses either the internal name or the shared display name.
                if (attrib.Attrib.name == "LcRevitData_Type" || attrib.Attrib.display_name == Constants.TypeDisplayName)
                {
                    revitTypeNames.Add(attrib);
                }
            }

            // Buckets are tried category first. For example, if the category is "Walls" and the
            // type name is "Door", the object becomes IfcWall, because "walls" contains "wall" and
            // not "standard".
            foreach (var attrib in revitCategories
                        .Concat(revitElementNames)
                        .Concat(revitTypeNames)
                        .Concat(evvirelNames))
            {
                var type = GetIfcTypeFromTypeString(ifcVersion, attrib.Value.AsObject.ToString());
                if (type is not null) return type;
            }

            // check the attribute won't contain the type but the name of the attribute will...
            // e.g., if the value is "1" but the attribute name is "Model category"
            foreach (var attrib in obj.props)
            {
                var propValue = attrib?.Value?.AsObject?.ToString();
                if (attrib?.Attrib == null || propValue == null) continue;

                if (attrib.Attrib.category_name == Constants.TypeDisplayName ||
                    attrib.Attrib.category_display_name == Constants.TypeDisplayName)
                {
                    var type = GetIfcTypeFromTypeString(ifcVersion, propValue);
                    if (type is not null) return type;
                }
            }

            // check the attribute won't contain the type but the name of the attribute will...
            // e.g., if the value is "1" but the attribute name is "Model category"
            foreach (var attrib in obj.props)
            {
                var propValue = attrib?.Value?.AsObject?.ToString();
                if (attrib?.Attrib == null || propValue == null) continue;

                if (attrib.Attrib.category_name == "LcOaSceneBaseUserName"
                    || attrib.Attrib.category_display_name == Constants.CategoryDisplayName
                    || attrib.Attrib.category_display_name == Constants.ItemNameDisplayName || !string.IsNullOrEmpty(attrib.Attrib.category_name) && attrib.Attrib.category_name.Contains(Constants.TypeDisplayName) || !string.IsNullOrEmpty(attrib.Attrib.category_display_name) &&
                    attrib.Attrib.category_display_name.Contains(Constants.TypeDisplayName))
                {
                    var type = GetIfcTypeFromTypeString(ifcVersion, propValue);
                    if (type is not null) return type;
                }
            }

            foreach (var attrib in obj.props)
            {
                var propValue = attrib?.Value?.AsObject?.ToString();
                if (attrib?.Attrib == null || propValue == null) continue;

                if (attrib.Attrib.category_name == "evvirel" &&
                    attrib.Attrib.name == "evvirel_name")
                {
                    var type = GetIfcTypeFromTypeString(ifcVersion, propValue);
                    if (type is not null) return type;
                }
            }

            // Reached when no pass finds a keyword, for example when an object has no properties
            // at all.
            return DefaultIfcEntityType;
        }

    }
    
    /// <summary>
    /// One test against an object's properties, read from the mapping JSON.
    /// </summary>
    public class PropertyCondition
    {
        public string? Property { get; set; }
        public string? Value { get; set; }
        public bool Negate { get; set; }
        
        /// <summary>
        /// A property counts when Property equals its display name or its "category &gt; display
        /// name" form, for example "Element &gt; Category". The condition holds when any such
        /// property's value string equals Value. If no property has that name, the result is false,
        /// so only a negated condition passes. Negate flips the result through the inequality: a
        /// match with Negate false gives true.
        /// </summary>
        public bool Satisfied(IObject o)
        {
            var propValue = o.props
                .Where(prop => prop.Attrib.display_name == Property || prop.Attrib.category_display_name + " > " + prop.Attrib.display_name == Property)
                .Any(prop => prop.Value?.AsObject?.ToString() == Value);

            return propValue != Negate;
        }
    }

    
    /// <summary>
    /// One mapping entry. IfcType is returned as is when every condition holds, and it is not
    /// checked against the exact-name list.
    /// </summary>
    public class TypeMapping
    {
        public string? IfcType { get; set; }
        public List<PropertyCondition>? Conditions { get; set; }

        /// <summary>
        /// Conditions are ANDed and the loop stops at the first failure. A null or empty list
        /// matches every object, so such an entry catches all objects that reach it.
        /// </summary>
        public bool Satisfied(IObject o)
        {
            foreach (var c in Conditions ?? Enumerable.Empty<PropertyCondition>())
            {
                if(!c.Satisfied(o)) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The root of the JSON mapping file. The property names here are the keys Newtonsoft.Json
    /// reads and writes.
    /// </summary>
    public class IfcTypeMappingFile
    {
        public bool SkipTyping { get; set; }
        public bool EnableCompositeSubtyping { get; set; }
        public List<TypeMapping>? TypeMappings { get; set; }

        /// <summary>
        /// Reads the whole file and deserializes it. Keys that are absent keep their defaults:
        /// false for both flags and null for TypeMappings.
        /// </summary>
        public static IfcTypeMappingFile FromFile(string path)
        {
            return JsonConvert.DeserializeObject<IfcTypeMappingFile>(File.ReadAllText(path));
        }

        /// <summary>
        /// Writes indented JSON in the same shape that FromFile reads, so a written file can be
        /// loaded back.
        /// </summary>
        public void ToFile(string path)
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Walks the mappings in file order and returns the first one that matches. A null
        /// TypeMappings list is treated as empty.
        /// </summary>
        public bool TryGetTypeFor(IObject obj, out string mappedType)
        {
            foreach (var mapping in TypeMappings ?? Enumerable.Empty<TypeMapping>())
            {
                if (mapping.Satisfied(obj))
                {
                    mappedType = mapping.IfcType;
                    return true;
                }
            }
            
            // On a miss, the out value is an empty string. Callers should go by the boolean
            // result, not by this value.
            mappedType = string.Empty;
            return false;
        }
    }
} 

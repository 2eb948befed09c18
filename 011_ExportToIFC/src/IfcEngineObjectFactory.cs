/*
 * Turns scene objects and their attributes into IFC entities through the engine's sdai calls on
 * the model held by ModelFactory. GetMeshes gathers an object's already exported fragment shells,
 * and Generate wraps them in a product whose body is a mapped representation transformed by the
 * object's location matrix. GenerateComposite makes an aggregating parent whose relation collects
 * children. ParseProperties writes an element's Name, GlobalId and property sets; Generate sets
 * neither Name nor GlobalId, so the two are used on the same element. The geometric context,
 * building placement, owner history and degree unit are shared by every entity one factory
 * creates.
 */
using System;
using ExportToIFC.Builders;
using ExportToIFC.Models;
using System.Collections.Generic;
using System.Text;
using IfcEngine;
using vim;
using static vim.ArgsExportIFC;
using vimed;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using Value = ralveto.Project.Props5.Value;
using Utils = ralveto.Utils;

namespace ExportToIFC
{
    public class IfcEngineObjectFactory
    {
        /// <summary>
        /// Pairs an IfcPropertySet (GroupInstance) with its HasProperties aggregate (PropsSet),
        /// which is where property values are appended.
        /// </summary>
        private class GroupDef
        {
            public readonly long GroupInstance;
            public readonly long PropsSet;
            public GroupDef(long groupInstance, long propsSet)
            {
                GroupInstance = groupInstance;
                PropsSet = propsSet;
            }
        }
        public readonly IFCType Type;
        public readonly IfcRepresentationType RepresentationType;
        public readonly IfcFileFactory ModelFactory;
        public readonly long Context;
        public readonly long BuildingPlacement;
        /// <summary>
        /// Read from the registry with a default of true. When set, an IFC-category GLOBALID
        /// attribute becomes the element's GlobalId instead of being exported as a property.
        /// </summary>
        public readonly bool KeepIfcGlobalId = ralveto.Utils.GetRegistryFlag("ExportToIFC", "KeepGlobalId", true);
        public IfcEngineObjectFactory(IfcFileFactory modelFactory, long geometricRepresentationContext, long buildingPlacement, IFCType type, long ownerHistory)
        {
            ModelFactory = modelFactory;
            Context = geometricRepresentationContext;
            BuildingPlacement = buildingPlacement;
            OwnerHistory = ownerHistory;
            Type = type;

            // Shared building elements and proxies get SweptSolid shape representations; every
            // other type gets Brep.
            RepresentationType = type == IFCType.IFCSharedBuildingElement || type == IFCType.IFCBuildingElementProxy
                                     ? IfcRepresentationType.SweptSolid
                                     : IfcRepresentationType.Brep;
        }
        public long OwnerHistory { get; set; }
        /// <summary>
        /// Unit instance attached to angle-valued properties in ParseProperties; it stays 0 until
        /// assigned.
        /// </summary>
        public long DegreesUnit { get; set; }
        // if toZero the placement is not relative to the building placement.
        public long? Generate(MeshObject obj, IfcEngineModel.IfcLevelDef? storey, double scale, List<InstantiableFragment<long>> foundShells, long subcontext = 0, bool toZero = false)
        {
            // Creates a product for a mesh object only when foundShells is non-empty; otherwise
            // nothing is created and null is returned. The shells form a shape representation
            // inside a representation map, and an IfcMappedItem places that map with the object's
            // transform. The result is appended to the product's definition shape.
            try
            {
                if (foundShells.Count > 0)
                {
                    string type = IfcTypeDeducer.GetIfcObjectType(Type, obj);
                    long instance = ModelFactory.CreateInstance(type);

                    // A zero subcontext makes a new Body/Model subcontext under Context for this
                    // call alone. A caller can pass one in to share it across objects.
                    if (subcontext == 0)
                    {
                        subcontext = ModelFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
                        x86_64.sdaiPutAttrBN(subcontext, "ContextIdentifier", x86_64.sdaiSTRING, "Body");
                        x86_64.sdaiPutAttrBN(subcontext, "ContextType", x86_64.sdaiSTRING, "Model");
                        x86_64.sdaiPutAttrBN(subcontext, "ParentContext", x86_64.sdaiINSTANCE, Context);
                        x86_64.sdaiPutAttrBN(subcontext, "TargetView", x86_64.sdaiENUM, "MODEL_VIEW");
                    }

                    x86_64.sdaiPutAttrBN(instance, "OwnerHistory", x86_64.sdaiINSTANCE, OwnerHistory);

                    // toZero leaves PlacementRelTo as instance 0, so the placement is absolute
                    // rather than relative to the building.
                    long buildingPlacement = toZero ? 0 : BuildingPlacement;
                    // This origin placement is also used as the MappingOrigin below, so the
                    // placement and the mapped geometry share one zero-offset frame.
                    long position = ModelFactory.CreateAxis2Placement3DInstance(0, 0, 0);
                    long instancePlacement = ModelFactory.CreateInstance("IFCLOCALPLACEMENT");
                    x86_64.sdaiPutAttrBN(instancePlacement, "PlacementRelTo", x86_64.sdaiINSTANCE, buildingPlacement);
                    x86_64.sdaiPutAttrBN(instancePlacement, "RelativePlacement", x86_64.sdaiINSTANCE, position);
                    x86_64.sdaiPutAttrBN(instance, "ObjectPlacement", x86_64.sdaiINSTANCE, instancePlacement);

                    // The out value is the product shape's representation aggregate; the mapped
                    // shape is appended to it at the end.
                    long productDefinitionShape = ModelFactory.CreateProductDefinitionShape(out long shapeRepresentationIfcInstance);
                    x86_64.sdaiPutAttrBN(instance, "Representation", x86_64.sdaiINSTANCE, productDefinitionShape);
                    // The shells are not attached directly. They go into a representation map, so
                    // the object's own transform is applied through the mapped item.
                    long shapeRepresentation = ModelFactory.CreateShapeRepresentationInstance(subcontext, this.RepresentationType, foundShells);
                    long representationMap = x86_64.sdaiCreateInstanceBN(ModelFactory.ModelInstance, "IfcRepresentationMap");
                    x86_64.sdaiPutAttrBN(representationMap, "MappingOrigin", x86_64.sdaiINSTANCE, position);
                    x86_64.sdaiPutAttrBN(representationMap, "MappedRepresentation", x86_64.sdaiINSTANCE, shapeRepresentation);
                    long mappedItem = x86_64.sdaiCreateInstanceBN(ModelFactory.ModelInstance, "IfcMappedItem");
                    // MappingTarget carries the axes, per-axis scales and origin built by
                    // ObjectTransform from the mesh's location matrix.
                    x86_64.sdaiPutAttrBN(mappedItem, "MappingTarget", x86_64.sdaiINSTANCE, ObjectTransform(obj, scale));
                    x86_64.sdaiPutAttrBN(mappedItem, "MappingSource", x86_64.sdaiINSTANCE, representationMap);
                    long shape = x86_64.sdaiCreateInstanceBN(ModelFactory.ModelInstance, "IfcShapeRepresentation");
                    x86_64.sdaiPutAttrBN(shape, "ContextOfItems", x86_64.sdaiINSTANCE, subcontext);
                    x86_64.sdaiPutAttrBN(shape, "RepresentationType", x86_64.sdaiSTRING, "MappedRepresentation");
                    x86_64.sdaiPutAttrBN(shape, "RepresentationIdentifier", x86_64.sdaiSTRING, "Body");
                    x86_64.sdaiAppend(x86_64.sdaiCreateAggrBN(shape, "Items"), x86_64.sdaiINSTANCE, mappedItem);
                    // Only after this append does the product's Representation contain any
                    // geometry.
                    x86_64.sdaiAppend(shapeRepresentationIfcInstance, x86_64.sdaiINSTANCE, shape);

                    return instance;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null; instances already created in the model
                // stay there.
                Utils.WriteToLog($"Exception in Generate: {ex}");
            }

            return null;
        }

        // Composite object only with delegator - in IFC aggregation relation
        public CompositeObject<long, long> GenerateComposite(IObject obj, long subcontext = 0)
        {
            // Creates the parent of an IFC aggregation: an instance of the deduced type placed at
            // the origin relative to BuildingPlacement. It also creates an IFCRELAGGREGATES with a
            // fresh GlobalId, and returns that relation's RelatedObjects aggregate for children to
            // be appended to. Returns null after logging if any step throws.
            try
            {
                string type = IfcTypeDeducer.GetIfcObjectType(Type, obj);
                long parentInstance = ModelFactory.CreateInstance(type);

                if (subcontext == 0)
                {
                    subcontext = ModelFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
                    x86_64.sdaiPutAttrBN(subcontext, "ContextIdentifier", x86_64.sdaiSTRING, "Body");
                    x86_64.sdaiPutAttrBN(subcontext, "ContextType", x86_64.sdaiSTRING, "Model");
                    x86_64.sdaiPutAttrBN(subcontext, "ParentContext", x86_64.sdaiINSTANCE, Context);
                    x86_64.sdaiPutAttrBN(subcontext, "TargetView", x86_64.sdaiENUM, "MODEL_VIEW");
                }

                long position = ModelFactory.CreateAxis2Placement3DInstance(0, 0, 0);
                long instancePlacement = ModelFactory.CreateInstance("IFCLOCALPLACEMENT");
                // There is no toZero option here: the parent is always placed relative to the
                // building.
                x86_64.sdaiPutAttrBN(instancePlacement, "PlacementRelTo", x86_64.sdaiINSTANCE, BuildingPlacement);
                x86_64.sdaiPutAttrBN(instancePlacement, "RelativePlacement", x86_64.sdaiINSTANCE, position);
                x86_64.sdaiPutAttrBN(parentInstance, "ObjectPlacement", x86_64.sdaiINSTANCE, instancePlacement);

                long parent = x86_64.sdaiCreateInstanceBN(ModelFactory.ModelInstance, "IFCRELAGGREGATES");
                // The relation's GlobalId is a fresh compressed GUID written as UTF-16 bytes, the
                // same form CompressedGuidFactory.New returns.
                x86_64.sdaiPutAttrBN(parent, "GlobalId", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
                x86_64.sdaiPutAttrBN(parent, "RelatingObject", x86_64.sdaiINSTANCE, parentInstance);
                long relatedObjects = x86_64.sdaiCreateAggrBN(parent, "RelatedObjects");

                return new CompositeObject<long, long>(obj, parentInstance, relatedObjects);
            }
            catch (Exception ex)
            {
                Utils.WriteToLog($"Exception in GenerateComposite: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Builds a non-uniform transformation operator from loc. Columns 1-3 of its upper-left 3x3
        /// give Axis1-Axis3. Each column's length times the object's model scale on that axis gives
        /// Scale, Scale2 and Scale3, and the fourth column gives LocalOrigin. Example: a first
        /// column (2, 0, 0) with ModelScaleX 0.5 gives Axis1 (2, 0, 0) and Scale 2 × 0.5 = 1.
        /// </summary>
        private long ObjectTransform(MeshObject meshObj, double scale)
        {
            long objectTransform = x86_64.sdaiCreateInstanceBN(ModelFactory.ModelInstance, "IfcCartesianTransformationOperator3DnonUniform");

            long axis = ModelFactory.CreateDirectionInstance(meshObj.loc._11, meshObj.loc._21, meshObj.loc._31);
            long refDirection = ModelFactory.CreateDirectionInstance(meshObj.loc._12, meshObj.loc._22, meshObj.loc._32);
            long thirdDirection = ModelFactory.CreateDirectionInstance(meshObj.loc._13, meshObj.loc._23, meshObj.loc._33);

            x86_64.sdaiPutAttrBN(objectTransform, "Axis1", x86_64.sdaiINSTANCE, axis);
            x86_64.sdaiPutAttrBN(objectTransform, "Axis2", x86_64.sdaiINSTANCE, refDirection);
            x86_64.sdaiPutAttrBN(objectTransform, "Axis3", x86_64.sdaiINSTANCE, thirdDirection);

            double sqxAxis = GeometryHelper.SquareLength(meshObj.loc._11, meshObj.loc._21, meshObj.loc._31);
            double sqyAxis = GeometryHelper.SquareLength(meshObj.loc._12, meshObj.loc._22, meshObj.loc._32);
            double sqzAxis = GeometryHelper.SquareLength(meshObj.loc._13, meshObj.loc._23, meshObj.loc._33);

            double xScale = Math.Sqrt(sqxAxis) * meshObj.ModelScaleX;
            double yScale = Math.Sqrt(sqyAxis) * meshObj.ModelScaleY;
            double zScale = Math.Sqrt(sqzAxis) * meshObj.ModelScaleZ;

            x86_64.sdaiPutAttrBN(objectTransform, "Scale", x86_64.sdaiREAL, ref xScale);
            x86_64.sdaiPutAttrBN(objectTransform, "Scale2", x86_64.sdaiREAL, ref yScale);
            x86_64.sdaiPutAttrBN(objectTransform, "Scale3", x86_64.sdaiREAL, ref zScale);

            // The scale argument applies only to the translation, not to the axis scales. Example:
            // _14 = 10, scale 0.3048 and ModelScaleX 1 give an origin x of 3.048.
            long origin = ModelFactory.CreateCartesianPointInstance(
                meshObj.loc._14 * scale * meshObj.ModelScaleX,
                meshObj.loc._24 * scale * meshObj.ModelScaleY,
                meshObj.loc._34 * scale * meshObj.ModelScaleZ);

            x86_64.sdaiPutAttrBN(objectTransform, "LocalOrigin", x86_64.sdaiINSTANCE, origin);
            return objectTransform;
        }
        /// <summary>
        /// Writes an element's property sets, Name and GlobalId in one pass over props, followed by
        /// a name fallback pass. GUID attributes are taken as the GlobalId instead of becoming
        /// properties. Each other attribute becomes an IfcPropertySingleValue in a property set per
        /// category display name, and attributes without a category go into one shared set. Each
        /// set is then linked to the element by its own IfcRelDefinesByProperties.
        /// </summary>
        internal void ParseProperties(List<Props5.AttribValue> props, long element)
        {
            string name = null;
            long propsSet = 0;
            Dictionary<string, GroupDef> groupMap = new Dictionary<string, GroupDef>();
            // Name given to the category-less set when no name attribute is found.
            string propsSetName = "IfcPropertySet";
            long propsArrinstance = 0;
            string guid = null;

            foreach (var property in props)
            {
                // A GUID attribute of the name category is captured, and so is IFC/GLOBALID when
                // KeepIfcGlobalId is set. If several match, the last one wins.
                bool exportAsEntityProps =
                    property.Attrib.display_name == "GUID" && property.Attrib.category_name == EntityAttributes.NwNameAttrib.category_name;

                if (KeepIfcGlobalId)
                {
                    exportAsEntityProps = exportAsEntityProps || (property.Attrib.display_name == "GLOBALID" && property.Attrib.category_display_name == "IFC");
                }

                if (exportAsEntityProps)
                {
                    guid = property.Value.ToString();
                    continue;
                }

                // The evvirel_name attribute sets both the element name and the category-less
                // set's name ("_" + name), and it is not exported as a property.
                if (property.Attrib.name == "evvirel_name" && property.Attrib.category_name == "evvirel")
                {
                    name = property.Value?.AsObject?.ToString();
                    propsSetName = "_" + name;
                    continue;
                }

                long valueInstance = ModelFactory.CreateInstance("IfcPropertySingleValue");
                x86_64.sdaiPutAttrBN(valueInstance, "Name", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(property.Attrib.display_name));

                // The value type picks the IFC measure type of NominalValue. The length, area and
                // volume cases convert feet-based values to metric.
                switch (property.Value.Type)
                {
                    case AttribBase.ValueType.Long:
                    case AttribBase.ValueType.Int64:
                        long longValue = property.Value.Long;
                        long longObject = x86_64.sdaiCreateADB(x86_64.sdaiINTEGER, ref longValue);
                        x86_64.sdaiPutADBTypePath(longObject, 1, "IFCINTEGER");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, longObject);
                        break;
                    case AttribBase.ValueType.Double:
                        double doubleValue = property.Value.Double;
                        long doubleObject = x86_64.sdaiCreateADB(x86_64.sdaiREAL, ref doubleValue);
                        x86_64.sdaiPutADBTypePath(doubleObject, 1, "IFCREAL");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, doubleObject);
                        break;
                    case AttribBase.ValueType.Bool:
                        // Booleans are read through the Long field: 0 becomes IFC logical F,
                        // anything else T.
                        string boolValue = property.Value.Long == 0 ? "F" : "T";
                        long boolObject = x86_64.sdaiCreateADB(x86_64.sdaiLOGICAL, boolValue);
                        x86_64.sdaiPutADBTypePath(boolObject, 1, "IFCLOGICAL");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, boolObject);
                        break;
                    case AttribBase.ValueType.DoubleLength:
                        double valueLength = property.Value.Double;
                        valueLength = valueLength * 0.3048; // ft to m
                        long lengthObject = x86_64.sdaiCreateADB(x86_64.sdaiREAL, ref valueLength);
                        x86_64.sdaiPutADBTypePath(lengthObject, 1, "IFCLENGTHMEASURE");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, lengthObject);
                        break;
                    case AttribBase.ValueType.DoubleAngle:
                        double valueAngle = property.Value.Double;
                        long angleObject = x86_64.sdaiCreateADB(x86_64.sdaiREAL, ref valueAngle);
                        x86_64.sdaiPutADBTypePath(angleObject, 1, "IFCPLANEANGLEMEASURE");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, angleObject);
                        // Angles are not converted; they are written as given and tagged with
                        // DegreesUnit.
                        x86_64.sdaiPutAttrBN(valueInstance, "Unit", x86_64.sdaiINSTANCE, DegreesUnit);
                        break;
                    case AttribBase.ValueType.DoubleArea:
                        double valueArea = property.Value.Double;
                        valueArea = valueArea * 0.09290304; // sq ft to sq m
                        long areaObject = x86_64.sdaiCreateADB(x86_64.sdaiREAL, ref valueArea);
                        x86_64.sdaiPutADBTypePath(areaObject, 1, "IFCAREAMEASURE");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, areaObject);
                        break;
                    case AttribBase.ValueType.DoubleVolume:
                        double valueVolume = property.Value.Double;
                        // 0.028316846592 equals 0.3048 cubed, so this converts cubic feet to cubic
                        // metres; for example, 10 becomes about 0.283.
                        valueVolume = valueVolume * 0.028316846592000004;
                        long volumeObject = x86_64.sdaiCreateADB(x86_64.sdaiREAL, ref valueVolume);
                        x86_64.sdaiPutADBTypePath(volumeObject, 1, "IFCVOLUMEMEASURE");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, volumeObject);
                        break;
                    case AttribBase.ValueType.String:
                    case AttribBase.ValueType.DateTime:
                    default:
                        // Strings, dates and any other type go out as IFCTEXT; a null value
                        // becomes empty text.
                        string value = property.Value?.AsObject?.ToString() ?? "";
                        long textObject = x86_64.sdaiCreateADB(x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(value));
                        x86_64.sdaiPutADBTypePath(textObject, 1, "IFCTEXT");
                        x86_64.sdaiPutAttrBN(valueInstance, "NominalValue", x86_64.sdaiADB, textObject);
                        break;
                }

                // Category-less values share one set created on first use. It is registered under
                // "_nogroup_" so it also gets a relation below, and its Name is written after the
                // loop.
                if (string.IsNullOrEmpty(property.Attrib.category_display_name))
                {
                    if (propsArrinstance == 0)
                    {
                        propsSet = ModelFactory.CreateInstance("IfcPropertySet");
                        x86_64.sdaiPutAttrBN(propsSet, "OwnerHistory", x86_64.sdaiINSTANCE, OwnerHistory);
                        x86_64.sdaiPutAttrBN(propsSet, "GlobalId", x86_64.sdaiUNICODE, CompressedGuidFactory.New());
                        x86_64.sdaiPutAttrBN(propsSet, "Description", x86_64.sdaiSTRING, "Property Set");
                        propsArrinstance = x86_64.sdaiCreateAggrBN(propsSet, "HasProperties");
                        groupMap.Add("_nogroup_", new GroupDef(propsSet, propsArrinstance));
                    }

                    x86_64.sdaiAppend(propsArrinstance, x86_64.sdaiINSTANCE, valueInstance);
                }
                else
                {
                    // Later values of a known category are appended to that set's HasProperties
                    // aggregate.
                    if (groupMap.TryGetValue(property.Attrib.category_display_name, out var group))
                    {
                        x86_64.sdaiAppend(group.PropsSet, x86_64.sdaiINSTANCE, valueInstance);
                        continue;
                    }

                    // The first value of a category creates a set named after the category display
                    // name, already holding that value.
                    long groupInstance = ModelFactory.CreateInstance("IfcPropertySet");
                    x86_64.sdaiPutAttrBN(groupInstance, "OwnerHistory", x86_64.sdaiINSTANCE, OwnerHistory);
                    x86_64.sdaiPutAttrBN(groupInstance, "Name", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(property.Attrib.category_display_name));
                    x86_64.sdaiPutAttrBN(groupInstance, "GlobalId", x86_64.sdaiUNICODE, CompressedGuidFactory.New());
                    long groupsArrInstance = x86_64.sdaiCreateAggrBN(groupInstance, "HasProperties");
                    x86_64.sdaiAppend(groupsArrInstance, x86_64.sdaiINSTANCE, valueInstance);

                    groupMap.Add(property.Attrib.category_display_name, new GroupDef(groupInstance, groupsArrInstance));
                }
            }
        
            // Without an evvirel_name, any of these name attributes supplies the name. The loop
            // does not stop at the first match, so the last match in props wins.
            if (string.IsNullOrEmpty(name)) 
            {
                foreach (var property in props)
                {
                    if (property.Attrib.name == "LcOaSceneBaseUserName" || property.Attrib.name == "evvirel_name" || property.Attrib.name == "Name" || property.Attrib.display_name == "Name")
                    { 
                        name = property.Value?.AsObject?.ToString();
                        propsSetName = "_" + name;
                    }
                }
            }
            
            // With no usable name the element is called P1. The category-less set keeps whatever
            // propsSetName holds: "IfcPropertySet" if nothing matched, or "_" if a matched value
            // was null or empty.
            if (string.IsNullOrEmpty(name))
            { 
                name = "P1";
            }
            // propsSet is nonzero only when at least one category-less value was exported.
            if (propsSet != 0) 
            {
                x86_64.sdaiPutAttrBN(propsSet, "Name", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(propsSetName));
            }
            x86_64.sdaiPutAttrBN(element, "Name", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(name));
            // The captured GUID text is used as given; otherwise a new compressed GUID is
            // generated.
            x86_64.sdaiPutAttrBN(element, "GlobalId", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes(guid ?? CompressedGuidFactory.Build()));
            // One relation is made per set, each relating only this element; the sets were all
            // created in this call.
            foreach (var kv in groupMap)
            {
                long relProps = ModelFactory.CreateInstance("IfcRelDefinesByProperties");
                x86_64.sdaiPutAttrBN(relProps, "Name", x86_64.sdaiUNICODE, Encoding.Unicode.GetBytes("Property Association"));
                x86_64.sdaiAppend(x86_64.sdaiCreateAggrBN(relProps, "RelatedObjects"), x86_64.sdaiINSTANCE, element);
                x86_64.sdaiPutAttrBN(relProps, "RelatingPropertyDefinition", x86_64.sdaiINSTANCE, kv.Value.GroupInstance);
            }
        }
        /// <summary>
        /// Collects the fragment shells of meshObj by looking up indexes fragment_index to
        /// fragment_index + fragment_count - 1 in scene.TfsDict, skipping indexes that have no
        /// entry. Example: index 10 and count 3 check 10, 11 and 12. An empty result makes Generate
        /// return null.
        /// </summary>
        public List<InstantiableFragment<long>> GetMeshes(MeshObject meshObj, IfcEngineModel scene)
        {
            List<InstantiableFragment<long>> foundShells = new List<InstantiableFragment<long>>();
            for (int i = 0; i < meshObj.def.fragment_count; ++i)
            {
                if (scene.TfsDict.TryGetValue(meshObj.def.fragment_index + i, out var mesh))
                {
                    foundShells.Add(mesh);
                }
            }

            return foundShells;
        }
    }
}

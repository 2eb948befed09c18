/*
 * Turns IFC instances, read through the IfcEngine native calls, into stored entities that carry a
 * name, a type and grouped properties. StartEntity(long, ...) is the entry point for each
 * instance. It works out whether the instance has children and geometry, opens an entity, fills it
 * through ExportEntityAttributes and pushes a path item to the id generator.
 * ExportEntityAttributes reads the instance's own attributes, then adds material, property-set,
 * quantity and location data. The active project, site, building and storey names are kept in
 * fields between calls, so the Location group an element gets depends on which containers were
 * exported before it. Other overloads write file-header properties and plain named group entities.
 */
using static IfcEngine.x86_64;
using amazon;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ralveto.db;
using vim;
using vimexp;

namespace ImportIFC
{
    /// <summary>
    /// This class derives from EntityExport which takes care of writing to the storage. This class exports custom attributes of the IFC entities
    /// </summary>
    /// 
    public sealed class IFCEntityExport : EntityExport
    {
        /// <summary>
        /// Path-item recorder built from the same storage. Every use goes through the
        /// null-conditional operator, so if Create yields null, entities are still written but no
        /// path items are pushed.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        /// <summary>
        /// This is the current level. When an IfcItem that is a level is exported Scene.AddLevel is called with the current level and 
        /// the current level is updated
        /// </summary>
        string current_storey;
        public static readonly object balanceLock = new object();

        /// <summary>
        /// Created anew at the start of each per-instance ExportEntityAttributes call and passed to
        /// Utils.BuildPropertyAtt for single-value properties, both direct and type-level. Its
        /// contents therefore span only one entity's property sets.
        /// </summary>
        private HashSet<string> checkerForSameValues;
        /// <summary>
        /// Names of the containers most recently exported. Exporting a container sets its own name
        /// and clears every level below it. For example, a new IfcSite clears the building and the
        /// storey but keeps the project.
        /// </summary>
        private string _acive_level, _acive_Building, _active_Site, _active_Project;
        /// <summary>
        /// The constructor must call the base constructor, and should initialize any additional context that is 
        /// needed by the derived class
        /// </summary>
        /// <param name="storage"></param>
        public IFCEntityExport(EntityStorage storage) : base(storage)
        {
            // The generator is tied to the storage passed to the base class, so the path items and
            // the attributes refer to the same entity ids.
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        /// <summary>
        /// Static factory with the same effect as the constructor.
        /// </summary>
        public static IFCEntityExport Create(EntityStorage storage)
        {
            return new IFCEntityExport(storage);
        }
        /// <summary>
        /// Construct the entity with custom group that contains the NwNameAttrib and NwTypeAttrib
        /// </summary>
        /// <param name="item_id">the entity id</param>
        /// <param name="group_name">the group name of the entity</param>
        public void ExportEntityAttributes(int item_id, string group_name)
        {
            // A plain group entity is named after the group and typed "Group". It does not go
            // through the IFC attribute reading below.
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, group_name);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Group");
            // Case-insensitive substring match on the group name. For example, "Basic Wall" or
            // "Roof Slab" both match and get the collision attribute with value 1, while "Doors"
            // gets none.
            if (group_name.ToLower().Contains("wall") ||
                group_name.ToLower().Contains("slab") ||
                group_name.ToLower().Contains("column") ||
                group_name.ToLower().Contains("stair") ||
                group_name.ToLower().Contains("roof"))
            {
                //tag with the collision detection attrib
                // if detection should be switched off use the value 0
                storage.AddAttribute(item_id, EntityAttributes.EvvirelCollisionTypeAttrib, 1);
            }
        }
        /// <summary>
        /// Construct the entity with the IFC custom attributes
        /// </summary>
        /// <param name="item_id">The entity id</param>
        /// <param name="iInstance">The ifc instance</param>
        /// <param name="sType">out parameter -- ifc entity type</param>
        /// <param name="Name">out parameter -- entity name</param>
        /// <seealso cref="https://technical.buildingsmart.org/standards/ifc/ifc-browser/">https://technical.buildingsmart.org/standards/ifc/ifc-browser/</seealso>
        /// <seealso cref="https://docs.ifcopenshell.org/classifcopenshell.html#a835b6dc551d4fd1e72f44f7e6b5f5ae7">https://docs.ifcopenshell.org/classifcopenshell.html#a835b6dc551d4fd1e72f44f7e6b5f5ae7</seealso>
        /// <seealso cref="https://docs.ifcopenshell.org/ifcopenshell/entities/index.html">https://docs.ifcopenshell.org/ifcopenshell/entities/index.html</seealso>
        /// <seealso cref="https://www.steptools.com/stds/step/IFC4_add2.html">https://www.steptools.com/stds/step/IFC4_add2.html</seealso>
        public string ExportEntityAttributes(int item_id, long iInstance, out string sType, out string Name)
        {
            // Resetting here keeps single-value properties of one entity from being filtered
            // against those of the previous entity.
            checkerForSameValues = new HashSet<string>();
            // Elevations are divided by this scale before a level is added. See the storey branch
            // below.
            double scale = Export.GetScene().SceneDesc.GetUnitScale();
            sType = null;
            Name = null;

            // A zero handle stands for no instance. The method returns null, and both out values
            // stay null, so StartEntity pushes a path item with null id, type and name.
            if (0 == iInstance)
            { // ignore null reference
                DorviLin.SLog.Write("Warning: iInstanceId is 0");
                return null;
            }
            string group_property = null;

            // Get the Type
            IntPtr entityNamePtr;
            // Reads the name of the instance's entity type as a UTF-16 string, for example
            // "IfcWall". Everything below branches on this value.
            engiGetEntityName(sdaiGetInstanceType(iInstance), 11 /* TYPE_STRING */, out entityNamePtr);
            sType = Marshal.PtrToStringUni(entityNamePtr);
            // group_property stays null for the whole method, so every AddGroupProperty call here
            // passes the same null group.
            AddGroupProperty("IfcEntityType", sType, group_property, item_id);

            // Building type
            string typevalue = null;
            IntPtr typename;
            // ObjectType is optional. It is recorded only when the engine returns a non-zero
            // pointer, and it then takes priority over the IFC type name for NwTypeAttrib on
            // non-space elements.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("ObjectType"), 11 /* TYPE_STRING */, out typename);
            if (typename != IntPtr.Zero)
            {
                typevalue = Marshal.PtrToStringUni(typename);
                AddGroupProperty("ObjectType", typevalue, group_property, item_id);
            }


            bool hasSpace = false;
            // Spaces are typed "Space" and flagged as rooms. hasSpace switches the naming to the
            // "LongName [Number]" form below.
            if (sType == "IfcSpace")
            {// rooms
             // Type IFC Space
                storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Space");
                // Room flag
                storage.AddAttribute(item_id, EntityAttributes.EvvirelRoomFlagAttrib, 1);
                // Non-space elements use ObjectType when it is non-empty, otherwise the entity
                // type string read above.
                hasSpace = true;
            }
            else
            {//everything else is IfcElement
             // Type IFC Element -- let's use ObjectType first if available
                storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, string.IsNullOrEmpty(typevalue) ? sType : typevalue);
            }

            // Name
            IntPtr entityName;
            // Marshal.PtrToStringUni returns null for a zero pointer, so a missing Name or
            // LongName arrives here as null and is handled by the IsNullOrEmpty checks.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), 11 /* TYPE_STRING */, out entityName);
            Name = Marshal.PtrToStringUni(entityName);

            // LongName
            IntPtr longname;
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("LongName"), 11 /* TYPE_STRING */, out longname);
            // LongName is read for every instance, but only the naming rules below use it.
            var lngname = Marshal.PtrToStringUni(longname);

            // Fill Name
            if (hasSpace == false)
            {
                // Naming for non-spaces. If only LongName is set, it is used as the name. If both
                // are set and differ, Name "W-01" with LongName "Exterior wall" becomes "Exterior
                // wall[W-01]". If both are empty, the type is used, for example "IfcWall". If only
                // Name is set, or both are equal, Name is kept.
                if (string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(lngname))
                {
                    Name = lngname;
                }
                else if (!string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(lngname) && Name != lngname)
                {
                    Name = lngname + "[" + Name + "]";
                }
                else if (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(lngname))
                {
                    Name = sType;
                }
            }
            else
            {
                // Add entity number to list of properties
                if (!string.IsNullOrEmpty(Name))
                {
                    // For a space, Name holds the room number. Name "101" with LongName "Office"
                    // records Number "101", and the displayed name becomes "Office [101]", with a
                    // space before the bracket, unlike the non-space form.
                    AddGroupProperty("Number", Name, group_property, item_id);
                }

                // Building Space [number]
                Name = lngname + " [" + Name + "]";
            }

            // The name is written only after the naming rules above have run, so the stored name
            // is the combined value.
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Name);

            // GlobalId
            IntPtr gId;
            // This GlobalID string is what the method returns, and StartEntity passes it to the id
            // generator.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("GlobalID"), 11 /* TYPE_STRING */, out gId);
            var globalIdAutodesk = Marshal.PtrToStringUni(gId);
            // The attribute pointer is converted a second time here, and the result is stored as
            // the GUID property.
            AddGroupProperty("GUID", Marshal.PtrToStringUni(gId), group_property, item_id);

            // Material
            AddMaterialLayer(iInstance, item_id);

            // Tag
            IntPtr tag;
            // Tag is recorded only when present.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Tag"), 11 /* TYPE_STRING */, out tag);
            if (tag != IntPtr.Zero)
            {
                AddGroupProperty("Tag", Marshal.PtrToStringUni(tag), group_property, item_id);
            }

            // Height
            IntPtr atr;
            // This read only tests whether OverallHeight exists. Utils.AddLENGTHProp reads and
            // stores the value itself.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("OverallHeight"), 11 /* TYPE_STRING */, out atr);
            if (atr != IntPtr.Zero)
            {
                Utils.AddLENGTHProp(iInstance, "OverallHeight", this.storage, item_id);
            }

            // Width
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("OverallWidth"), 11 /* TYPE_STRING */, out atr);
            // Same presence test for OverallWidth, reusing the pointer variable from the height
            // check.
            if (atr != IntPtr.Zero)
            {
                Utils.AddLENGTHProp(iInstance, "OverallWidth", this.storage, item_id);
            }

            // Description
            IntPtr description;
            // Unlike Tag, Description is added without a presence check, so its value can be null.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Description"), 11 /* TYPE_STRING */, out description);
            AddGroupProperty("Description", Marshal.PtrToStringUni(description), group_property, item_id);

            // LEVEL
            if ("IfcBuildingStorey" == sType)
            {
                // Elevation
                IntPtr elevation;
                // For a storey, the active level is set to Name even when Name is empty.
                // current_storey falls back to "Building Storey" in that case.
                sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Elevation"), 11 /* TYPE_STRING */, out elevation);
                _acive_level = Name;
                current_storey = string.IsNullOrEmpty(Name) ? "Building Storey" : Name;
                // A level is added to the scene only when the storey has an Elevation. A storey
                // without one still becomes the active level for Location.
                if (elevation != IntPtr.Zero)
                {
                    var stringlevel = Marshal.PtrToStringUni(elevation);
                    AddGroupProperty("Elevation", stringlevel, group_property, item_id);

                    // The level's name and id are both the storey name, or "Building Storey". The
                    // elevation is parsed with the invariant culture and divided by the unit
                    // scale: "3000.0" with a scale of 1000 gives 3.0. A string that double.Parse
                    // cannot read throws out of this method.
                    vim.LevelDef new_level = new vim.LevelDef()
                    {
                        name = string.IsNullOrEmpty(Name) ? "Building Storey" : Name,
                        id = string.IsNullOrEmpty(Name) ? "Building Storey" : Name,

                        elevation = (float)(double.Parse(stringlevel, CultureInfo.InvariantCulture) / scale)
                    };
                    // Adds the level to the scene returned by Export.GetScene().
                    Export.GetScene().AddLevel(new_level);
                }
            }
            // Property sets, quantities and type properties are written after the base attributes.
            // The set reset at the start of this method is shared by this call.
            AddMoreProperties(iInstance, item_id);
            // Location must run after the storey branch above, because for storeys the active
            // level is set there and not in AddLocationGroup.
            AddLocationGroup(iInstance, item_id, sType, Name);
            // Returns the GlobalID string read above, or null when the attribute was missing.
            return globalIdAutodesk;
        }
        /// <summary>
        /// Updates the active container names and writes a Location group on non-container
        /// elements. Example: after Project P, Site S, Building B and Storey L1 are exported, a
        /// wall gets Building storey L1, Building B, Site S and Project P. If a new IfcBuilding is
        /// then exported, the storey is cleared, so later elements get no Location group until
        /// another storey is exported.
        /// </summary>
        void AddLocationGroup(long iInstance, int item_id, string sType, string Name)
        {
            // Group name shared by all four location properties.
            string location = "Location";
            //Site
            if ("IfcBuilding" == sType)
            {
                _acive_Building = Name;
                _acive_level = null;
            }
            else if ("IfcSite" == sType)
            {
                _active_Site = Name;
                _acive_Building = null;
                _acive_level = null;
            }
            else if ("IfcProject" == sType)
            {
                _active_Project = Name;
                _active_Site = null;
                _acive_Building = null;
                _acive_level = null;
            }
            // Containers never get a Location group. An element gets one only while a storey is
            // active. Building, site and project are added only if they are set at that moment, so
            // each may be left out.
            if ("IfcBuildingStorey" != sType
                && "IfcBuilding" != sType
                && "IfcSite" != sType
                && "IfcProject" != sType
                && _acive_level != null)
            {
                AddGroupProperty("Building storey", _acive_level, location, item_id);
                if (_acive_Building != null)
                {

                    AddGroupProperty("Building", _acive_Building, location, item_id);
                }
                if (_active_Site != null)
                {

                    AddGroupProperty("Site", _active_Site, location, item_id);
                }
                if (_active_Project != null)
                {

                    AddGroupProperty("Project", _active_Project, location, item_id);
                }
            }
        }
        /// <summary>
        /// Walks the instance's HasAssociations, keeps the IfcRelAssociatesMaterial relations, and
        /// records material data under "Material Layers". Any exception is logged and swallowed, so
        /// a material problem never stops the rest of the entity export.
        /// </summary>
        private void AddMaterialLayer(long iInstance, int item_id)
        {
            // this section is adding custom properties
            try
            {
                string Material_group = "Material Layers";

                // Check if material association exist
                long tPSetModel = Export.GetIfcMOdel().Model;
                // Entity handle used to compare against each association's instance type.
                long tIfcMaterialAssociatePattern = sdaiGetEntity(tPSetModel, Encoding.Unicode.GetBytes("IFCRELASSOCIATESMATERIAL"));

                long iAssociatedMaterial = 0;
                // Zero means the instance has no associations aggregate, and the whole material
                // step is skipped.
                sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("HasAssociations"), sdaiAGGR, out iAssociatedMaterial);

                // So we have IFCRELASSOCIATESMATERIAL
                if (0 != iAssociatedMaterial)
                {
                    long tIfcMaterialPattern = sdaiGetEntity(tPSetModel, "IFCMATERIAL");
                    long tIfcMaterialLayerSetUsagePattern = sdaiGetEntity(tPSetModel, Encoding.Unicode.GetBytes("IFCMATERIALLAYERSETUSAGE"));
                    long tIfcMaterialLayerSetPattern = sdaiGetEntity(tPSetModel, Encoding.Unicode.GetBytes("IFCMATERIALLAYERSET"));
                    long tIfcMaterialLayerPattern = sdaiGetEntity(tPSetModel, Encoding.Unicode.GetBytes("IFCMATERIALLAYER"));

                    // IfcMaterial
                    long iRelatingMaterial = 0;
                    // Each aggregate member is fetched by index and tested for the
                    // material-relation type. Other association kinds are passed over.
                    long ilMemberCount = sdaiGetMemberCount(iAssociatedMaterial);
                    for (int iMem = 0; iMem < ilMemberCount; iMem++)
                    {
                        long iIfcRelAssociatesMaterial = 0;

                        // get next instance
                        engiGetAggrElement(iAssociatedMaterial, iMem, sdaiINSTANCE, out iIfcRelAssociatesMaterial);

                        // Exact type comparison: only instances whose entity is exactly
                        // IfcRelAssociatesMaterial are handled.
                        long ctype = sdaiGetInstanceType(iIfcRelAssociatesMaterial);

                        // checking the instance is IfcRelAssociatesMaterial
                        if (ctype == tIfcMaterialAssociatePattern)
                        {
                            // IfcMaterial, IfcMaterialLayerSetUsage, IfcMaterialLayerSet, IfcMaterialLayer
                            iRelatingMaterial = 0;
                            // Reset before each read, so a failed read cannot reuse the material
                            // from the previous relation.
                            sdaiGetAttrBN(iIfcRelAssociatesMaterial, Encoding.Unicode.GetBytes("RelatingMaterial"), sdaiINSTANCE, out iRelatingMaterial);
                            if (0 != iRelatingMaterial)
                            {
                                // Only a layer-set usage has its layers expanded. Other material
                                // kinds go straight to the Name lookup below.
                                if (IsInstanceOf(iRelatingMaterial, "IFCMATERIALLAYERSETUSAGE"))
                                {
                                    long iForLayerSet = default;
                                    // query for IfcMaterialLayerSet
                                    if (sdaiGetAttrBN(iRelatingMaterial, Encoding.Unicode.GetBytes("ForLayerSet"), sdaiINSTANCE, out iForLayerSet) != 0)
                                    {
                                        // query for "MaterialLayers" Onwards
                                        long iMaterialLayers = default;
                                        // The non-zero return of sdaiGetAttrBN is used as the
                                        // presence test here, unlike the null-pointer tests
                                        // elsewhere.
                                        if (sdaiGetAttrBN(iForLayerSet, Encoding.Unicode.GetBytes("MaterialLayers"), sdaiAGGR, out iMaterialLayers) != 0)
                                        {
                                            // loop all "MaterialLayers"
                                            long layerCount = sdaiGetMemberCount(iMaterialLayers);
                                            for (int iLayer = 0; iLayer < layerCount; iLayer++)
                                            {
                                                // get element .. IfcMaterialLayer
                                                long iMeasure = default;
                                                // Each aggregate member is an IfcMaterialLayer
                                                // instance, despite the variable name.
                                                engiGetAggrElement(iMaterialLayers, iLayer, sdaiINSTANCE, out iMeasure);
                                                // query for "Material"
                                                long iMaterial = default;
                                                // Stays 0 if LayerThickness cannot be read, so such
                                                // a layer is recorded with a thickness of 0.
                                                double dMeasure = default;
                                                // double has been choosen here beacuse this is "LayerThickness"

                                                sdaiGetAttrBN(iMeasure, Encoding.Unicode.GetBytes("LayerThickness"), sdaiREAL, out dMeasure);


                                                // query name from material
                                                IntPtr sMaterial = IntPtr.Zero;
                                                // Short-circuit evaluation means the material's Name
                                                // is read only after the Material instance itself
                                                // was read successfully.
                                                if (sdaiGetAttrBN(iMeasure, Encoding.Unicode.GetBytes("Material"), sdaiINSTANCE, out iMaterial) != 0 && sdaiGetAttrBN(iMaterial, Encoding.Unicode.GetBytes("Name"), 11 /* TYPE_STRING */, out sMaterial) != 0)
                                                {
                                                    string sMaterialName = Marshal.PtrToStringUni(sMaterial);
                                                    if (!string.IsNullOrEmpty(sMaterialName))
                                                    {
                                                        // The property is named after the material, and its
                                                        // value is the thickness. dMeasure.ToString() uses
                                                        // the current culture, so 0.2 can appear as "0,2".
                                                        // Two layers of the same material produce two calls
                                                        // with the same property name.
                                                        AddGroupProperty(sMaterialName, dMeasure.ToString(), Material_group, item_id);
                                                    }

                                                }

                                            }

                                        }
                                    }
                                }

                                IntPtr name;
                                // Name is read from the relating material whatever its kind,
                                // including a layer-set usage, and recorded as "Material Name",
                                // possibly as null.
                                sdaiGetAttrBN(iRelatingMaterial, Encoding.Unicode.GetBytes("Name"), 11 /* TYPE_STRING */, out name);

                                // Assigning IFC Material
                                AddGroupProperty("Material Name", Marshal.PtrToStringUni(name), Material_group, item_id);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and returns. Properties already added for this entity stay in
                // storage.
                Log.Write("Exception occurred in AddMaterialLayer: {0}", ex);
            }
        }
        /// <summary>
        /// Reads IsDefinedBy and sends each relation to the matching loader: property relations to
        /// LoadRelDefinesByProperties, type relations to LoadRelDefinesByType. All other relation
        /// kinds are ignored.
        /// </summary>
        void AddMoreProperties(long iChildInstance, int item_id)
        {
            IntPtr propertiesPtr;
            sdaiGetAttrBN(iChildInstance, Encoding.Unicode.GetBytes("IsDefinedBy"), sdaiAGGR, out propertiesPtr);
            // The aggregate pointer is cast to the long handle form the engine calls expect.
            long pMemberCount = sdaiGetMemberCount((long)propertiesPtr);
            for (long i = 0; i < pMemberCount; i++)
            {
                long iPsetDef = 0;
                engiGetAggrElement((long)propertiesPtr, i, sdaiINSTANCE, out iPsetDef);
                if (IsInstanceOf(iPsetDef, "IFCRELDEFINESBYPROPERTIES"))
                {
                    this.LoadRelDefinesByProperties(iPsetDef, item_id);
                }
                else if (IsInstanceOf(iPsetDef, "IFCRELDEFINESBYTYPE"))
                {
                    this.LoadRelDefinesByType(iPsetDef, item_id);
                }
            }
        }

        /// <summary>
        /// Reads the property sets attached to the element's type object and records their
        /// single-value properties. Each set becomes a group named by Utils.BuildItemText.
        /// </summary>
        void LoadRelDefinesByType(long iInstance, int item_id)
        {
            long iRelatingType;
            // A missing RelatingType leaves the handle at 0, and nothing is recorded.
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("RelatingType"), sdaiINSTANCE, out iRelatingType);
            if (iRelatingType != 0)
            {
                IntPtr globalIdPtr;
                sdaiGetAttrBN(iRelatingType, Encoding.Unicode.GetBytes("GlobalID"), 11 /* TYPE_STRING */, out globalIdPtr);
                string relatingTypeGlobalId = Marshal.PtrToStringUni(globalIdPtr);
                long iHasPropertySets;
                // A non-zero return means the type object has a HasPropertySets aggregate.
                if (sdaiGetAttrBN(iRelatingType, Encoding.Unicode.GetBytes("HasPropertySets"), sdaiAGGR, out iHasPropertySets) != 0)
                {
                    long pMemberCount = sdaiGetMemberCount(iHasPropertySets);
                    for (long i = 0; i < pMemberCount; i++)
                    {
                        long iPsetDef = 0;
                        engiGetAggrElement(iHasPropertySets, i, sdaiINSTANCE, out iPsetDef);
                        string group_pset = null;
                        // A zero member is skipped, but the loop carries on with the next set.
                        if (iPsetDef != 0)
                        {
                            group_pset = Utils.BuildItemText(iPsetDef);
                            IntPtr hasProperties;
                            sdaiGetAttrBN(iPsetDef, Encoding.Unicode.GetBytes("HasProperties"), sdaiAGGR, out hasProperties);
                            // A set without HasProperties adds nothing, not even its group name.
                            if (hasProperties != IntPtr.Zero)
                            {
                                long hpMemberCount = sdaiGetMemberCount((long)hasProperties);
                                for (long j = 0; j < hpMemberCount; j++)
                                {
                                    long iHp = 0;
                                    engiGetAggrElement((long)hasProperties, j, sdaiINSTANCE, out iHp);
                                    if (IsInstanceOf(iHp, "IFCPROPERTYSINGLEVALUE"))
                                    {
                                        // Shares checkerForSameValues with the direct property
                                        // sets, so type-level and instance-level single values of
                                        // one entity pass through the same set.
                                        Utils.BuildPropertyAtt(iHp, "IFCPROPERTYSINGLEVALUE", storage, group_pset, item_id, checkerForSameValues);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// https://ifc43-docs.standards.buildingsmart.org/IFC/RELEASE/IFC4x1/HTML/lexical/IfcRelDefinesByProperties.htm 
        /// </summary>
        /// <param name="iInstance"></param>
        /// <param name="item_id"></param>
        void LoadRelDefinesByProperties(long iInstance, int item_id)
        {
            // Handles the two definition kinds. An element quantity records its length, area,
            // volume, count, weight and time quantities. A property set records its single values
            // and complex properties. Any other definition kind is ignored.
            IntPtr ifcRelDefPtr;
            sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("RelatingPropertyDefinition"), sdaiINSTANCE, out ifcRelDefPtr);
            string group_qset = string.Empty;
            //IfcElementQuantity
            if (IsInstanceOf((long)ifcRelDefPtr, "IFCELEMENTQUANTITY"))
            {
                // The group is named after the quantity set by Utils.BuildItemText.
                group_qset = Utils.BuildItemText((long)ifcRelDefPtr);
                IntPtr quantity;
                sdaiGetAttrBN((long)ifcRelDefPtr, Encoding.Unicode.GetBytes("Quantities"), sdaiAGGR, out quantity);
                // No quantities aggregate ends the method early, which is safe here because
                // nothing follows the branch.
                if (quantity == IntPtr.Zero) return;
                long hpMemberCount = sdaiGetMemberCount((long)quantity);
                for (long j = 0; j < hpMemberCount; j++)
                {
                    long iHp = 0;
                    engiGetAggrElement((long)quantity, j, sdaiINSTANCE, out iHp);
                    if (IsInstanceOf(iHp, "IFCQUANTITYLENGTH"))
                    {
                        // Quantities pass null instead of checkerForSameValues. Each quantity kind
                        // is matched by exact type, and any other kind is skipped.
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYLENGTH", storage, group_qset, item_id, null);
                    }
                    else if (IsInstanceOf(iHp, "IFCQUANTITYAREA"))
                    {
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYAREA", storage, group_qset, item_id, null);
                    }
                    else if (IsInstanceOf(iHp, "IFCQUANTITYVOLUME"))
                    {
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYVOLUME", storage, group_qset, item_id, null);
                    }
                    else if (IsInstanceOf(iHp, "IFCQUANTITYCOUNT"))
                    {
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYCOUNT", storage, group_qset, item_id, null);
                    }
                    else if (IsInstanceOf(iHp, "IFCQUANTITYWEIGHT"))
                    {
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYWEIGHT", storage, group_qset, item_id, null);
                    }
                    else if (IsInstanceOf(iHp, "IFCQUANTITYTIME"))
                    {
                        Utils.BuildPropertyAtt(iHp, "IFCQUANTITYTIME", storage, group_qset, item_id, null);
                    }
                }

            }
            else if (IsInstanceOf((long)ifcRelDefPtr, "IFCPROPERTYSET"))
            {
                // The group is named after the property set.
                group_qset = Utils.BuildItemText((long)ifcRelDefPtr);
                IntPtr hasProperties;

                sdaiGetAttrBN((long)ifcRelDefPtr, Encoding.Unicode.GetBytes("HasProperties"), sdaiAGGR, out hasProperties);
                // An early return, as for quantities, when the set has no HasProperties aggregate.
                if (hasProperties == IntPtr.Zero) return;
                long hpMemberCount = sdaiGetMemberCount((long)hasProperties);
                for (long j = 0; j < hpMemberCount; j++)
                {
                    long iHp = 0;
                    engiGetAggrElement((long)hasProperties, j, sdaiINSTANCE, out iHp);
                    if (IsInstanceOf(iHp, "IFCPROPERTYSINGLEVALUE"))
                    {
                        // Direct single values use the per-entity set, like type-level properties.
                        Utils.BuildPropertyAtt(iHp, "IFCPROPERTYSINGLEVALUE", storage, group_qset, item_id, checkerForSameValues);
                    }
                    else if (IsInstanceOf(iHp, "IFCCOMPLEXPROPERTY"))
                    {
                        // https://docs.ifcopenshell.org/ifcopenshell/entities/ifccomplexproperty.html
                        // Create group name with the complex property name 
                        var complex_proprty_group = Utils.BuildItemText(iHp);
                        // Records the complex property's name inside the property-set group. Its
                        // nested values then go into a separate group named after the complex
                        // property.
                        AddGroupProperty("ComplexProperty", complex_proprty_group, group_qset, item_id);

                        // The inline out variable holds the nested HasProperties aggregate. Only
                        // its single-value members are recorded, and deeper nested complex
                        // properties are skipped.
                        if (sdaiGetAttrBN(iHp, Encoding.Unicode.GetBytes("HasProperties"), sdaiAGGR, out long iHs) != 0)
                        {
                            long hsMemberCount = sdaiGetMemberCount(iHs);
                            for (long k = 0; k < hsMemberCount; k++)
                            {
                                engiGetAggrElement(iHs, k, sdaiINSTANCE, out long iHk);
                                if (IsInstanceOf(iHk, "IFCPROPERTYSINGLEVALUE"))
                                {
                                    Utils.BuildPropertyAtt(iHk, "IFCPROPERTYSINGLEVALUE", storage, complex_proprty_group, item_id, checkerForSameValues);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check if iInstance is of strType Ex: (iInstance, "IFCPROPERTYSINGLEVALUE")
        /// </summary>
        /// <param name="iInstance"></param>
        /// <param name="strType"></param>
        /// <returns></returns>
        bool IsInstanceOf(long iInstance, string strType)
        {
            // Looks up the entity by name on each call and compares it with the instance's exact
            // type, so a subtype instance returns false. The names passed in are upper-case, for
            // example "IFCPROPERTYSET".
            if (sdaiGetInstanceType(iInstance) == sdaiGetEntity(Export.GetIfcMOdel().Model, Encoding.Unicode.GetBytes(strType)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Construct the entity with custom attributes describing the IFC file before parsing the entities.
        /// </summary>
        /// <param name="item_id">The entity id</param>
        /// <param name="model">the IFC model</param>
        public void ExportEntityAttributes(int item_id, IFCModel model)
        {
            // The entity name is the bare file name, and the full path goes into the source-file
            // attribute.
            string filename = Path.GetFileName(model.FilePath);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, filename);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, model.FilePath);

            string headerpropgroup = "File Header";
            IntPtr description;
            int pos = 0;
            // pos++ in the condition means the first item is read at index 0 but labelled
            // "Description 1". With two descriptions, the third call returns non-zero and ends the
            // loop after "Description 1" and "Description 2".
            while (GetSPFFHeaderItem(model.Model, 0, pos++, 11 /* TYPE_STRING */, out description) == 0)
            {
                AddGroupProperty(string.Format("Description {0}", pos), Marshal.PtrToStringUni(description), headerpropgroup, item_id);
            }

            pos = 0;
            IntPtr authorPtr;
            // Every author is added under the same property name "Author", one call per header
            // entry.
            while (GetSPFFHeaderItem(model.Model, 4, pos++, 11 /* TYPE_STRING */, out authorPtr) == 0)
            {
                AddGroupProperty("Author", Marshal.PtrToStringUni(authorPtr), headerpropgroup, item_id);
            }

            IntPtr impLevelPtr;

            // Single-valued header items are read once at index 0. The return code is not checked,
            // and the result is recorded under the name paired with that header index.
            GetSPFFHeaderItem(model.Model, 1, 0, 11 /* TYPE_STRING */, out impLevelPtr);
            AddGroupProperty("ImplementationLevel", Marshal.PtrToStringUni(impLevelPtr), headerpropgroup, item_id);


            IntPtr namePtr;
            GetSPFFHeaderItem(model.Model, 2, 0, 11 /* TYPE_STRING */, out namePtr);
            AddGroupProperty("Project Name", Marshal.PtrToStringUni(namePtr), headerpropgroup, item_id);
            IntPtr timestampPtr;
            GetSPFFHeaderItem(model.Model, 3, 0, 11 /* TYPE_STRING */, out timestampPtr);
            AddGroupProperty("Time Stamp", Marshal.PtrToStringUni(timestampPtr), headerpropgroup, item_id);
            // pos is reset before each repeated item. The organization loop stores each entry
            // under "Organization".
            pos = 0;
            IntPtr ptr;
            while (GetSPFFHeaderItem(model.Model, 5, pos++, 11 /* TYPE_STRING */, out ptr) == 0)
            {
                AddGroupProperty("Organization", Marshal.PtrToStringUni(ptr), headerpropgroup, item_id);
            }
            IntPtr preprocessorPtr;
            GetSPFFHeaderItem(model.Model, 6, 0, 11 /* TYPE_STRING */, out preprocessorPtr);
            AddGroupProperty("PreprocessorVersion", Marshal.PtrToStringUni(preprocessorPtr), headerpropgroup, item_id);
            IntPtr systemPtr;
            GetSPFFHeaderItem(model.Model, 7, 0, 11 /* TYPE_STRING */, out systemPtr);
            AddGroupProperty("OriginatingSystem", Marshal.PtrToStringUni(systemPtr), headerpropgroup, item_id);
            IntPtr authPtr;
            GetSPFFHeaderItem(model.Model, 8, 0, 11 /* TYPE_STRING */, out authPtr);
            AddGroupProperty("Authorization", Marshal.PtrToStringUni(authPtr), headerpropgroup, item_id);
            pos = 0;
            // Each schema entry is added as its own "FileSchemas" property, following the same
            // loop pattern as authors.
            while (GetSPFFHeaderItem(model.Model, 9, pos++, 11 /* TYPE_STRING */, out ptr) == 0)
            {
                AddGroupProperty("FileSchemas", Marshal.PtrToStringUni(ptr), headerpropgroup, item_id);
            }
        }
        //set custom attributes for the current entity.
        void ExportPropertyAttributes(int item_id, ralveto.db.Attrib att, string pValue)
        {
            // Thin wrapper that forwards an attribute and value to storage for the given entity.
            storage.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// This is the main function that exports the IFC entities. Called  by the importers serialization routine on every ifc entity.
        /// This method calls ExportEntityAttributes and constructs the model entity and sub-entities.
        /// </summary>
        /// <param name="iChildInstance">the entity represented by the ifc instance</param>
        /// <param name="model">the ifc model reference</param>
        /// <returns>the entity id</returns>
        public int StartEntity(long iChildInstance, IFCModel model, bool isForceGeometry = false)
        {
            // hasGeom stays false for instances with children. Geometry is retrieved only for leaf
            // instances found in model.Items.
            bool hasGeom = false;
            bool hasChilds = Scene.isChildsExists(iChildInstance);
            if (!hasChilds)
            {
                if (model.Items.Keys.Contains(iChildInstance))
                {
                    IFCItem item = model.Items[iChildInstance];
                    // RetrieveGeometry is expected to fill item.hasGeometry, which is read on the
                    // next line.
                    model.RetrieveGeometry(model.Model, item);
                    hasGeom = item.hasGeometry;
                }
            }
            // Forcing geometry treats the instance as a leaf with geometry, whatever the checks
            // above found.
            if (isForceGeometry)
            {
                hasGeom = true;
                hasChilds = false;
            }
            // The entity id comes from the base class before any attributes are written. Every
            // later call refers to this id.
            var child_id = StartEntity();
            var globalIdAutodesk = ExportEntityAttributes(child_id, iChildInstance, out var ifcEntityType, out var ifcEntityName);
            //only save ids of the visible ifc entities types that may end up in scene.AddNode
            _evvirelIdGenerator?.PushPathItemFor(child_id, globalIdAutodesk, ifcEntityType, ifcEntityName, hasGeom, hasChilds);

            // Returns the new entity's id to the caller.
            return child_id;
        }

        /// <summary>
        /// Channel to the base method. Stores meta-information for custom group.
        /// </summary>
        /// <param name="node_name"></param>
        /// <returns></returns>
        public new int StartEntity(string node_name)
        {
            // Because this method uses new rather than override, a call made through an
            // EntityExport reference runs the base method and skips these attributes and the path
            // item.
            int entid = base.StartEntity();
            ExportEntityAttributes(entid, node_name);
            // A group has only a name, so the path item carries no GlobalID, type or geometry
            // flags.
            _evvirelIdGenerator?.PushPathItemFor(entid, node_name);
            return entid;
        }

        /// <summary>
        /// This function passes the vim.LevelDefCollection and vim.GridDefCollection to the storage.
        /// </summary>
        /// <param name="gridSystemName"></param>
        /// <param name="levels"></param>
        /// <param name="grids"></param>
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            // Hands the grid system name, levels and grids to storage unchanged.
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }
    }
}

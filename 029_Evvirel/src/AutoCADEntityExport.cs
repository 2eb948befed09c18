/*
 * Converts AutoCAD drawing objects into attributes held in an EntityStorage under integer item
 * ids. StartEntity opens an item through the base class, writes its name attributes and pushes a
 * path item on the id generator. DoneEntity closes the item and pops that path item, so the two
 * calls must be paired. The property gatherers read ProcessPower part sizes and ports, Civil part
 * data, AEC property sets and property-inspector categories, and write each value under a group
 * name. Typed helpers fill storage.TempAttrib, scaling lengths and areas by Utils.GetScale, and
 * gatherer failures are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ralveto.db;
using vimexp;

namespace Evvirel
{
    public sealed partial class AutoCADEntityExport : EntityExport
    {
        /// <summary>
        /// Every use below goes through ?., so a null generator just skips path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        private bool isFabricationApp;

        /// <summary>
        /// Builds the path-id generator over the same storage and reads the fabrication-app flag
        /// once, when the object is built.
        /// </summary>
        public AutoCADEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
            this.isFabricationApp = Utils.IsFabricationApp();
        }

        void ExportPropertyAttributes(int item_id, Attrib att)
        {
        }

        public void ExportEntityAttributes(int item_id, LayerTableRecord layer)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, layer.Name);
        }

        /// <summary>
        /// The name attribute gets only the file name, while the source-file attribute gets the
        /// full doc.Name; for a document named ...\site.dwg the name is site.dwg.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            string name = System.IO.Path.GetFileName(doc.Name);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, doc.Name);
        }

        /// <summary>
        /// Splits the point cloud's active file name the same way as the document overload: file
        /// name as the name, full string as the source file.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Autodesk.AutoCAD.DatabaseServices.PointCloudEx pcex)
        {
            string name = System.IO.Path.GetFileName(pcex.ActiveFileName);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, pcex.ActiveFileName);
        }

        void GettingAttributes(Autodesk.AutoCAD.DatabaseServices.Entity entity, int item_id)
        {
        }

        /// <summary>
        /// Only a ProcessPower part adds anything here. Its part-size values are stored as text
        /// under a group chosen by property name, and its port values go under a per-port group.
        /// Any exception is logged and stops the remaining properties of this entity.
        /// </summary>
        void GetPlant3DEntityProperies(Autodesk.AutoCAD.DatabaseServices.Entity ent, int item_id)
        {
            try
            {
                Autodesk.ProcessPower.PnP3dObjects.Part pnpPart = ent as Autodesk.ProcessPower.PnP3dObjects.Part;

                if (pnpPart != null)
                {
                    // This starting value is always replaced by the switch below before it is
                    // used.
                    string sgroup = "PartSize Properties";

                    foreach (string propName in pnpPart.PartSizeProperties.PropNames)
                    {
                        object propVal = pnpPart.PartSizeProperties.PropValue(propName);
                        // A value that is not a double, string or int keeps this single space, so
                        // the property is still listed.
                        string sval = " ";

                        if (propVal is System.Double)
                        {
                            double dval = (double)propVal;
                            sval = dval.ToString();
                        }
                        else if (propVal is System.String)
                        {
                            sval = (string)propVal;
                        }
                        else if (propVal is System.Int32)
                        {
                            int ival = (int)propVal;
                            sval = ival.ToString();
                        }

                        // Picks the group from the property name: for example "Spec" goes to
                        // "Plant 3D", "LineNumberTag" to "Tag", and a name not listed, such as
                        // "Length", to "Part Geometry".
                        switch (propName)
                        {
                            case "Class":
                            case "Spec":
                            case "Size":
                                sgroup = "Plant 3D";
                                break;
                            case "Tag":
                            case "LineNumberTag":
                                sgroup = "Tag";
                                break;
                            case "Material":
                            case "MaterialCode":
                            case "MaterialClass":
                                sgroup = "Part Data";
                                break;

                            default:
                                sgroup = "Part Geometry";
                                break;
                        }

                        AddGroupProperty(propName, sval, sgroup, item_id);
                    }

                    foreach (string portName in pnpPart.PartSizeProperties.PortNames)
                    {
                        Autodesk.ProcessPower.PnP3dObjects.SpecPort port = pnpPart.PartSizeProperties.Port(portName);
                        // Each port gets its own group, e.g. port "S1" gives "Port Properties S1".
                        sgroup = "Port Properties " + portName;

                        foreach (string propName in port.PropNames)
                        {
                            object propVal = port.PropValue(propName);
                            string sval = "";

                            // Unlike the part-size loop, port doubles and ints are stored as typed
                            // attributes rather than text, and values of any other type are not
                            // stored.
                            if (propVal is System.Double)
                            {
                                // TempAttrib is filled in full before each AddAttribute; name and
                                // category_name are null, so only the display names are set.
                                AttribBase pv = storage.TempAttrib;
                                pv.category_display_name = sgroup;
                                pv.category_name = null;
                                pv.display_name = propName;
                                pv.name = null;
                                pv.value_type = (int)AttribBase.ValueType.Double;

                                storage.AddAttribute(item_id, pv, (double)propVal);
                            }
                            else if (propVal is System.String)
                            {
                                sval = (string)propVal;
                                AddGroupProperty(propName, sval, sgroup, item_id);
                            }
                            else if (propVal is System.Int32)
                            {
                                int ival = (int)propVal;
                                sval = ival.ToString();

                                AttribBase pv = storage.TempAttrib;
                                pv.category_display_name = sgroup;
                                pv.category_name = null;
                                pv.display_name = propName;
                                pv.name = null;
                                pv.value_type = (int)AttribBase.ValueType.Int64;

                                // The int is widened to long to match the Int64 value type.
                                storage.AddAttribute(item_id, pv, (long)((int)propVal));
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("Exception occured in GetPlant3DEntityProperies: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Converts an angle in radians to "N/S deg° min' sec\" E/W". The sign picks N or S, and a
        /// magnitude over 90° picks W. Negative angles between 0 and -90 get 90 added, and
        /// magnitudes over 90 have 90 taken from the degree part. Traced: π/4 gives N45° 0' 0" E,
        /// 120° gives N30° 0' 0" W, -30° gives S60° 0' 0" E, and -120° gives S30° 0' 0" W.
        /// </summary>
        string BearingToString(double bearing)
        {
            double dDecDeg = ((double)(180.0 * bearing)) / Math.PI;

            string strDir = (dDecDeg >= 0.0) ? "N" : "S";
            string strDirEW = (Math.Abs(dDecDeg) > 90.0) ? "W" : "E";
            dDecDeg = ((dDecDeg < 0.0) && (dDecDeg > -90.0)) ? (dDecDeg + 90.0) : dDecDeg;
            // Rounding to whole seconds before splitting lets a value such as 44.99999°
            // (161999.96") carry up to 45° 0' 0" instead of being cut short.
            Int32 dSec = (Int32)Math.Round(dDecDeg * 3600.0);
            Int32 iDeg = dSec / 3600;
            // % keeps the sign of a negative total, so Abs keeps minutes and seconds non-negative;
            // the degree part keeps its sign until the next step.
            dSec = Math.Abs(dSec % 3600);
            Int32 iMin = dSec / 60;
            dSec = dSec % 60;
            // Only the size of the whole degrees is printed; the direction comes from the letters.
            dDecDeg = (Math.Abs(dDecDeg) > 90.0) ? (Math.Abs(iDeg) - 90.0) : (Math.Abs(iDeg));

            return string.Format("{0}{1}° {2}' {3}\" {4}", strDir, (int)dDecDeg, (int)iMin, (int)dSec, strDirEW);
        }

        /// <summary>
        /// Writes a Civil part's type, subtype, description, size name and each of its catalog data
        /// fields, all under "Part Data".
        /// </summary>
        void GettingPartData(Autodesk.Civil.DatabaseServices.Part part, int item_id)
        {
            PartDataRecord record = part.PartData;
            string sgroup = "Part Data";
            AddGroupProperty("Part Type", part.PartType.ToString(), sgroup, item_id);
            AddGroupProperty("Part Subtype", part.PartSubType.ToString(), sgroup, item_id);
            AddGroupProperty("Part Description", part.PartDescription, sgroup, item_id);

            // Reading the size name can throw; the failure is ignored and that property is left
            // out.
            try
            {
                AddGroupProperty("Part Size Name", part.PartSizeName, sgroup, item_id);
            }
            catch (System.Exception)
            {
            }

            foreach (PartDataField field in record.GetAllDataFields())
            {
                // Labels the field with its description when it has one, otherwise with its name.
                string fieldName = string.IsNullOrEmpty(field.Description) ? field.Name : field.Description;

                // Non-null doubles are stored as scaled lengths and other non-null values as text,
                // while fields with a null value are skipped.
                if (field.Value != null && field.DataType == Autodesk.Civil.DatabaseServices.PartCatalogDataType.Double)
                {
                    AddLenghtProperty(sgroup, fieldName, (double)field.Value, item_id);
                }
                else
                {
                    if (field.Value != null)
                        AddGroupProperty(fieldName, field.Value.ToString(), sgroup, item_id);
                }

            }
        }

        /// <summary>
        /// Stores a length as DoubleLength after dividing by the drawing scale, e.g. 2500 with a
        /// scale of 1000 is stored as 2.5.
        /// </summary>
        private void AddLenghtProperty(string sgroup, string sname, double dval, int item_id)
        {
            double scale = Utils.GetScale();

            AttribBase pv = storage.TempAttrib;
            pv.category_display_name = sgroup;
            pv.category_name = null;
            pv.display_name = sname;
            pv.name = null;
            pv.value_type = (int)AttribBase.ValueType.DoubleLength;
            dval = dval / scale;
            storage.AddAttribute(item_id, pv, dval);
        }

        /// <summary>
        /// Areas are divided by the square of the scale: 2,000,000 with a scale of 1000 becomes 2.
        /// </summary>
        private void AddAreaProperty(string sgroup, string sname, double dval, int item_id)
        {
            double scale = Utils.GetScale();

            AttribBase pv = storage.TempAttrib;
            pv.category_display_name = sgroup;
            pv.category_name = null;
            pv.display_name = sname;
            pv.name = null;
            pv.value_type = (int)AttribBase.ValueType.DoubleArea;
            dval = dval / (scale * scale);
            storage.AddAttribute(item_id, pv, dval);
        }

        /// <summary>
        /// The int is widened to long and stored as Int64.
        /// </summary>
        private void AddIntProperty(string sgroup, string sname, int ival, int item_id)
        {
            AttribBase pv = storage.TempAttrib;
            pv.category_display_name = sgroup;
            pv.category_name = null;
            pv.display_name = sname;
            pv.name = null;
            pv.value_type = (int)AttribBase.ValueType.Int64;
            storage.AddAttribute(item_id, pv, (long)ival);
        }

        /// <summary>
        /// Stored as given, with no scaling, unlike the length and area helpers.
        /// </summary>
        private void AddDoubleProperty(string sgroup, string sname, double dval, int item_id)
        {
            AttribBase pv = storage.TempAttrib;
            pv.category_display_name = sgroup;
            pv.category_name = null;
            pv.display_name = sname;
            pv.name = null;
            pv.value_type = (int)AttribBase.ValueType.Double;
            storage.AddAttribute(item_id, pv, dval);
        }
        private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
        {
            storage.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// Collects AEC property sets in three passes. Each definition the entity uses becomes a
        /// group with all its property names set to null, and each attached property set fills the
        /// group whose definition name matches. Then every name is written, including any still
        /// null. Export.m_transaction must be open. A repeated definition or property name makes
        /// Add throw, which the outer catch logs, ending the method.
        /// </summary>
        void GatherAECProprtySet(Autodesk.AutoCAD.DatabaseServices.Entity ent, int item_id)
        {
            try
            {
                Dictionary<string, Dictionary<string, string>> propertyDict = new Dictionary<string, Dictionary<string, string>>();
                foreach (ObjectId id in Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySetDefinitionsUsed(ent))
                {
                    Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition ob = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
                    if (ob != null)
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        propertyDict.Add(ob.Name, dic);
                        foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition property in ob.Definitions)
                        {
                            dic.Add(property.Name, null);
                        }
                    }
                }

                foreach (ObjectId id in Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(ent))
                {
                    Autodesk.Aec.PropertyData.DatabaseServices.PropertySet ob = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
                    if (ob != null)
                    {
                        Dictionary<string, string> dic = null;
                        if (propertyDict.TryGetValue(ob.PropertySetDefinitionName, out dic))
                        {
                            // Loops by index with ElementAt instead of foreach because writing
                            // dic[key] during a foreach over the same dictionary can invalidate
                            // the enumerator.
                            for (int i = 0; i < dic.Count; i++)
                            {
                                string key = dic.Keys.ElementAt(i);
                                int ik = ob.PropertyNameToId(key);
                                // A property that throws or reads as null stays null and is still
                                // emitted in the last pass.
                                try
                                {
                                    if (ob.GetAt(ik) != null)
                                    {
                                        dic[key] = ob.GetAt(ik).ToString();
                                    }
                                }
                                catch (System.Exception) { };
                            }
                        }
                    }
                }
                foreach (KeyValuePair<string, Dictionary<string, string>> pdic in propertyDict)
                {
                    string sgroup = pdic.Key;
                    foreach (KeyValuePair<string, string> dic in pdic.Value)
                    {
                        AddGroupProperty(dic.Key, dic.Value, sgroup, item_id);
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("Exception occured in GatherAutoCADProprtySet: {0}", e.ToString());
            }

        }


        /// <summary>
        /// Gathers property-inspector values grouped by category, preceded by the AEC property sets
        /// when Export.isArch3D_Support is set. The inspector adds nothing if the entity yields no
        /// IUnknown pointer or no categories, and any exception is logged.
        /// </summary>
        void GatherAutoCADProprtySet(Autodesk.AutoCAD.DatabaseServices.Entity ent, int item_id)
        {
            if (Export.isArch3D_Support)
            {
                GatherAECProprtySet(ent, item_id); //if Arch Mode set proerty data 
            }

            try
            {
                System.IntPtr ptr = Autodesk.AutoCAD.Internal.PropertyInspector.ObjectPropertyManagerPropertyUtility.GetIUnknownFromObjectId(ent.Id);
                Dictionary<String, object> dic = new Dictionary<string, object>();
                if (ptr != System.IntPtr.Zero)
                {
                    Autodesk.AutoCAD.Internal.PropertyInspector.CollectionVector categories = Autodesk.AutoCAD.Internal.PropertyInspector.ObjectPropertyManagerProperties.GetProperties(ent.Id, false, false);
                    int categorie_count = categories.Count();

                    if (categorie_count != 0)
                    {
                        for (int i = 0; i < categorie_count; i++)
                        {
                            using (Autodesk.AutoCAD.Internal.PropertyInspector.CategoryCollectable coll = categories.Item(i) as Autodesk.AutoCAD.Internal.PropertyInspector.CategoryCollectable)
                            {
                                string sgroup = coll.Name;

                                // Skips the "General" category and the one with id -15, which the
                                // trailing comment names.
                                if (sgroup == "General" || coll.CategoryId == -15) //ID_CATEGORY_PROPERTYSETS
                                {
                                    continue;
                                }

                                Autodesk.AutoCAD.Internal.PropertyInspector.CollectionVector collectable = coll.Properties;
                                for (int propCount = collectable.Count(), propIndex = 0; propIndex < propCount; propIndex++)
                                {
                                    // The using block disposes each property collectable once it
                                    // has been read.
                                    using (Autodesk.AutoCAD.Internal.PropertyInspector.PropertyCollectable pc = collectable.Item(propIndex) as Autodesk.AutoCAD.Internal.PropertyInspector.PropertyCollectable)
                                    {
                                        object retval = null;
                                        if (pc == null)
                                        {
                                            continue;
                                        }

                                        // The key is the property name joined to the category
                                        // name, so a name repeated within one category keeps its
                                        // first non-null value. Properties whose GetValue fails or
                                        // yields null are skipped.
                                        if (pc.GetValue(ptr, ref retval) && (retval != null) && !dic.ContainsKey(pc.Name + sgroup))
                                        {
                                            AddGroupProperty(pc.Name, retval.ToString(), sgroup, item_id);
                                            dic[pc.Name + sgroup] = retval;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("Exception occured in ObjectPropertyManagerPropertyUtility: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Factory that only calls the constructor.
        /// </summary>
        public static AutoCADEntityExport Create(EntityStorage storage)
        {
            return new AutoCADEntityExport(storage);
        }
        /// <summary>
        /// Opens a new item for a layer, writes its name and pushes its path item. A DoneEntity
        /// call must follow to pop it.
        /// </summary>
        public int StartEntity(LayerTableRecord layer)
        {
            int itemId = base.StartEntity();
            ExportEntityAttributes(itemId, layer);
            _evvirelIdGenerator?.PushPathItemFor(itemId, layer);
            return itemId;
        }
        /// <summary>
        /// Same as the layer overload, for a drawing entity.
        /// </summary>
        public int StartEntity(Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            int itemId = base.StartEntity();
            ExportEntityAttributes(itemId, entity);
            _evvirelIdGenerator?.PushPathItemFor(itemId, entity);
            return itemId;
        }
        /// <summary>
        /// Declared with new, so it hides the base DoneEntity. Only a call made through an
        /// AutoCADEntityExport reference pops the path item; a call through an EntityExport
        /// reference skips the pop.
        /// </summary>
        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
    }
}

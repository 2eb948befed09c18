/*
 * Reads IFC entity data through the IfcEngine native calls and turns it into scene attributes and
 * placement transforms. BuildPropertyAtt takes one quantity or single-value property instance and
 * stores a typed attribute where the value's kind allows it, rescaling lengths, areas and volumes
 * by the scene's unit scale. Otherwise it falls back to a display string with the unit name
 * appended. AddLENGTHProp and BuildItemText each read one named attribute. GetObjectPlacement and
 * GetSiteLocation follow instance references down to a placement's Location and RefDirection and
 * build a transform from them, and GetAvailablePositionings offers the site transform next to an
 * identity origin. Unit names and scale factors come from the scene returned by Export.GetScene(),
 * and every attribute is filled in on the storage's TempAttrib object before it is passed to
 * AddAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using amazon.lib;
using ralveto.db;
using vimexp;
using vim;
using Vector3d = vim.Vector3d;

namespace ImportIFC
{
    class Utils
    {
        /// <summary>
        /// Value-kind codes for the engine: sdaiREAL, sdaiINTEGER, sdaiBOOLEAN and sdaiENUM are
        /// compared with the kind that sdaiGetADBType reports, and the aggregate, instance and real
        /// codes are passed to attribute and aggregate reads.
        /// </summary>
        private const long sdaiAGGR = 2;
        private const long sdaiBOOLEAN = 4;
        private const long sdaiENUM = 5;
        private const long sdaiINSTANCE = 6;
        private const long sdaiINTEGER = 7;
        private const long sdaiREAL = 9;

        /// <summary>
        /// Build property by type and value and create attributes
        /// </summary>
        public static void BuildPropertyAtt(Int64 iInstance, string strProperty, EntityStorage storage, string sGroup, int item_id, HashSet<string> checkerForSameValues)
        {
            // The attribute is the storage's TempAttrib, filled in field by field and passed to
            // AddAttribute. The group name becomes the category display name, and the instance's
            // Name becomes the display name.
            var attr = storage.TempAttrib;
            attr.category_display_name = sGroup;
            attr.category_name = null;

            
            double intResult;
            string strResult = String.Empty;

            // A null instance adds nothing, although the category fields have already been written
            // to the temp attribute.
            if (iInstance == 0)
            {
                return;
            }

            IntPtr ptrName = new IntPtr();
            IfcEngine.x86_64.engiGetEntityName(IfcEngine.x86_64.sdaiGetInstanceType(iInstance), 11, out ptrName);
            Marshal.PtrToStringUni(ptrName);

            IntPtr ptrStr = new IntPtr();
            IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), 11, out ptrStr);

            // A missing Name gives a null display name, since PtrToStringUni returns null for a
            // zero pointer.
            string str = Marshal.PtrToStringUni(ptrStr);
            attr.display_name = str;
            attr.name = null;

            string strValue = string.Empty;
            // The instance's own Unit takes priority. The per-case lookups in the scene's
            // _dicUnits fill strValue only while it is still empty.
            IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Unit"), 11, out ptrStr);
            if (ptrStr != IntPtr.Zero)
            {
                strValue = Marshal.PtrToStringUni(ptrStr);
            }
            string strValueDouble = string.Empty;
            // Each recognised type reads its value attribute as text. Length, area, volume and
            // count store a typed double and return, so they never reach the duplicate check
            // below. Weight, time, and single-value properties that got no typed value fall
            // through to the string attribute, and any other type name throws.
            switch (strProperty)
            {
                case "IFCQUANTITYLENGTH":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("LengthValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    if (string.IsNullOrEmpty(strValue) && Export.GetScene()._dicUnits.Keys.Contains("LENGTHUNIT"))
                    {
                        strValue = Export.GetScene()._dicUnits["LENGTHUNIT"].Name;
                    }
                    
                    attr.value_type_enum = AttribBase.ValueType.DoubleLength;
                    if (double.TryParse(strValueDouble, out intResult))
                    {
                        // Lengths are divided by the scene's unit scale. Text that does not parse
                        // as a double adds nothing and still returns.
                        intResult /= Export.GetScene().SceneDesc.GetUnitScale();
                        storage.AddAttribute(item_id, attr, intResult);
                    }
                    return;
                
                case "IFCQUANTITYAREA":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("AreaValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    if (string.IsNullOrEmpty(strValue) && Export.GetScene()._dicUnits.Keys.Contains("AREAUNIT"))
                    {
                        strValue = Export.GetScene()._dicUnits["AREAUNIT"].Name;
                    }
                    
                    attr.value_type_enum = AttribBase.ValueType.DoubleArea;
                    if (double.TryParse(strValueDouble, out intResult))
                    {
                        // Area is divided by the square of IFCSceneDesc.scale: with a scale of
                        // 1000, an AreaValue of 2500000 is stored as 2.5.
                        intResult /= IFCSceneDesc.scale * IFCSceneDesc.scale;
                        storage.AddAttribute(item_id, attr, intResult);
                    }
                    return;
                
                case "IFCQUANTITYVOLUME":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("VolumeValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    if (string.IsNullOrEmpty(strValue) && Export.GetScene()._dicUnits.Keys.Contains("VOLUMEUNIT"))
                    {
                        strValue = Export.GetScene()._dicUnits["VOLUMEUNIT"].Name;
                    }
                    
                    attr.value_type_enum = AttribBase.ValueType.DoubleVolume;
                    if (double.TryParse(strValueDouble, out intResult))
                    {
                        // Volume is divided by the cube of the scale: with a scale of 10, a
                        // VolumeValue of 3000 is stored as 3.
                        intResult /= IFCSceneDesc.scale * IFCSceneDesc.scale * IFCSceneDesc.scale;
                        storage.AddAttribute(item_id, attr, intResult);
                    }
                    return;
                
                case "IFCQUANTITYCOUNT":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("CountValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    
                    // Counts are stored as plain doubles, with no unit scaling.
                    attr.value_type_enum = AttribBase.ValueType.Double;
                    if (double.TryParse(strValueDouble, out intResult))
                    {
                        storage.AddAttribute(item_id, attr, intResult);
                    }
                    return;
                
                case "IFCQUANTITYWEIGHT":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("WeightValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    if (string.IsNullOrEmpty(strValue) && Export.GetScene()._dicUnits.Keys.Contains("MASSUNIT"))
                    {
                        strValue = Export.GetScene()._dicUnits["MASSUNIT"].Name;
                    }
                    // Weight and time leave the switch with their raw text and unit name, and are
                    // stored below as a display string.
                    break;

                case "IFCQUANTITYTIME":
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("TimeValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    if (string.IsNullOrEmpty(strValue) && Export.GetScene()._dicUnits.Keys.Contains("TIMEUNIT"))
                    {
                        strValue = Export.GetScene()._dicUnits["TIMEUNIT"].Name;
                    }
                    break;
                    
                case "IFCPROPERTYSINGLEVALUE":
                    try{
                    
                        IntPtr propAttrType;
                        // NominalValue is first read as an ADB handle so that its IFC type name
                        // and its value kind can be inspected. A zero handle skips straight to the
                        // string fallback.
                        IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("NominalValue"), 1, out propAttrType);
                        if (propAttrType != IntPtr.Zero)
                        {
                            IntPtr attrNameType;
                            IfcEngine.x86_64.sdaiGetADBTypePath(propAttrType.ToInt64(), 0, out attrNameType);
                            string attrType = Marshal.PtrToStringUni(attrNameType);
                            long valueTypeNum =  IfcEngine.x86_64.sdaiGetADBType(propAttrType.ToInt64());
                            // The IFC type name picks the attribute's value type, and any unlisted
                            // type name defaults to a display string.
                            switch (attrType)
                            {
                                case "IFCLABEL":
                                case "IFCIDENTIFIER":
                                case "IFCTEXT":
                                    attr.value_type_enum = AttribBase.ValueType.DisplayString;
                                    break;
                                case "IFCPLANEANGLEMEASURE":
                                    attr.value_type_enum = AttribBase.ValueType.DoubleAngle;
                                    break;
                                case "IFCLENGTHMEASURE":
                                    attr.value_type_enum = AttribBase.ValueType.DoubleLength;
                                    break;
                                case "IFCAREAMEASURE":
                                    attr.value_type_enum = AttribBase.ValueType.DoubleArea;
                                    break;
                                case "IFCVOLUMEMEASURE":
                                    attr.value_type_enum = AttribBase.ValueType.DoubleVolume;
                                    break;
                                case "IFCMASSMEASURE":
                                case "IFCREAL":    
                                    attr.value_type_enum = AttribBase.ValueType.Double;
                                    break;
                                case "IFCINTEGER":    
                                    attr.value_type_enum = AttribBase.ValueType.Int64;
                                    break;
                                case "IFCLOGICAL":
                                case "IFCBOOLEAN":    
                                    attr.value_type_enum = AttribBase.ValueType.Bool;
                                    break;
                                default:
                                    attr.value_type_enum = AttribBase.ValueType.DisplayString;
                                    break;
                            
                            }
                            // A typed value is stored only when the reported kind matches the
                            // chosen type: a real for a double type, an integer for Int64, and an
                            // enum or boolean for Bool. Any other pairing, for example an
                            // IFCINTEGER reported as a real, breaks out to the string fallback.
                            switch (valueTypeNum)
                            {
                                //check if the type is valuetype
                                case sdaiREAL:
                                case sdaiINTEGER:
                                case sdaiBOOLEAN:
                                case sdaiENUM:
                                    
                                    // Length, area and volume are rescaled exactly as in the
                                    // quantity cases. Other double types, such as angles and plain
                                    // reals, are stored as read.
                                    if (attr.IsDouble && valueTypeNum == sdaiREAL){
                                        double doubleResult;
                                        IfcEngine.x86_64.sdaiGetADBValue(propAttrType.ToInt64(), valueTypeNum, out doubleResult);
                                        switch (attr.value_type_enum){
                                            case AttribBase.ValueType.DoubleLength:
                                                doubleResult /= Export.GetScene().SceneDesc.GetUnitScale();
                                                break;
                                            case AttribBase.ValueType.DoubleArea:
                                                doubleResult /= IFCSceneDesc.scale * IFCSceneDesc.scale;
                                                break;
                                            case AttribBase.ValueType.DoubleVolume:
                                                doubleResult /= IFCSceneDesc.scale * IFCSceneDesc.scale * IFCSceneDesc.scale;
                                                break;
                                        }
                                        storage.AddAttribute(item_id, attr, doubleResult);
                                        return;
                                    } else if(attr.value_type_enum == AttribBase.ValueType.Int64 
                                    && valueTypeNum == sdaiINTEGER){    
                                        Int64 longResult;
                                        IfcEngine.x86_64.sdaiGetADBValue(propAttrType.ToInt64(), valueTypeNum, out longResult);
                                        storage.AddAttribute(item_id, attr, longResult);
                                        return;
                                    } else if((attr.value_type_enum == AttribBase.ValueType.Bool) 
                                    && (valueTypeNum == sdaiENUM || valueTypeNum == sdaiBOOLEAN)){
                                        // Boolean and logical values are re-read as text. ".F."
                                        // stores 0, any other text stores 1, and the result is
                                        // stored as a long.
                                        IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("NominalValue"), 11, out ptrStr);
                                        string innerStr = Marshal.PtrToStringUni(ptrStr);
                                        storage.AddAttribute(item_id, attr, (long)(innerStr == ".F." ? 0 : 1));
                                        return;
                                    }
                                    break;
                            } 
                        }
                     }
                     catch (Exception ex){
                        // An engine failure during the typed read is logged, and the string
                        // fallback below still runs.
                        Log.WriteError("BuildPropertyAtt", ex);
                     }
                    // The nominal value's text is then treated like a weight or time value, with
                    // the unit appended if one was found.
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("NominalValue"), 11, out ptrStr);
                    strValueDouble = Marshal.PtrToStringUni(ptrStr);
                    break;
                default:
                    throw new Exception("Unknown property.");
            }

            // When a set is passed in, a key of name, value and group that was already seen (Add
            // returns false) suppresses the attribute, and a null set lets every value through.
            // For example, Name "Width", value "300" and group "Pset_A" make the key
            // "Width300Pset_A".
            if (checkerForSameValues?.Add(str + strValueDouble + sGroup) ?? true) {
                // The value type is overwritten to DisplayString here, so a single-value property
                // whose typed read did not happen is stored as text even if its type name mapped
                // to a number.
                attr.value_type_enum = AttribBase.ValueType.DisplayString;

                strResult = strValueDouble;
                // The unit is appended after a space: value "300" with unit "MILLIMETRE" is stored
                // as "300 MILLIMETRE".
                if (strValue != string.Empty)
                {
                    strResult = strResult + " " + strValue;
                }
                storage.AddAttribute(item_id, attr, strResult);
            }
        }

        /// <summary>
        /// Reads the attribute named by prop_name as text and stores it as a length divided by the
        /// scene's unit scale. Returns false when the text is null or empty, or when an exception
        /// is logged. Returns true once text was found, even if it did not parse and nothing was
        /// added.
        /// </summary>
        public static bool AddLENGTHProp(Int64 iInstance, string prop_name, EntityStorage storage, int item_id)
        {
            try
            {
                IntPtr ptrStr = new IntPtr();
                double value = 0;
                var attr = storage.TempAttrib;
                // Only the display name and the value type are set on the temp attribute here.
                attr.display_name = prop_name;
                IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes(prop_name), 11, out ptrStr);
                string str = Marshal.PtrToStringUni(ptrStr);
                if (string.IsNullOrEmpty(str))
                {
                    return false;
                }

                attr.value_type_enum = AttribBase.ValueType.DoubleLength;
                if (double.TryParse(str, out value))
                {
                    value /= Export.GetScene().SceneDesc.GetUnitScale();
                    storage.AddAttribute(item_id, attr, value);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured during the AddLENGTHProp: {0}", ex.ToString());                
            }
            return false;
        }

        /// <summary>
        /// Returns the instance's Name text, or an empty string for a null instance. It gives null
        /// when the engine returns no string.
        /// </summary>
        static public string BuildItemText(Int64 iInstance)
        {
            if (iInstance == 0)
            {
                return string.Empty;
            }

            IntPtr ptrStr = new IntPtr();
            IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), 11, out ptrStr);

            string str = Marshal.PtrToStringUni(ptrStr);
            return str;
        }


        /// <summary>
        /// Returns two positionings in a fixed order: "Origin" with an identity transform first,
        /// then "SiteLocation" from GetSiteLocation, whose translation is divided by scale.
        /// </summary>
        public static IEnumerable<Positioning> GetAvailablePositionings(long ifcModel, double scale)
        {
            var retVal = new List<Positioning>();
            var matrix = Transform_d.CreateIdentity();

            var siteLocation = GetSiteLocation(ifcModel, scale);
            var sitePos = new Positioning
            {
                Name = "SiteLocation",
                Transform = siteLocation
            };

            var origin = new Positioning
            {
                Name = "Origin",
                Transform = Transform_d.CreateIdentity()
            };
           

            retVal.Add(origin);
            retVal.Add(sitePos);
            return retVal;
        }

    
        /// <summary>
        /// Builds a transform from the object's own placement, with Location as the origin and
        /// RefDirection as a rotation about Z. Coordinates are taken as stored, with no unit
        /// scaling, and the parent placement is not multiplied in, so the result is the local
        /// placement. If an exception is logged, whatever was built so far is returned.
        /// </summary>
        public static Transform_d GetObjectPlacement(Int64 iInstance)
        {
            var orig = new Vector3d(0d, 0d, 0d);
            Double x_direction = 0, y_direction = 0, z_direction = 0, x = 0,  y = 0,  z = 0;
            var final_mat = Transform_d.CreateIdentity();
            try
            {
                // A non-positive result from the ObjectPlacement read leaves the identity
                // transform.
                if (IfcEngine.x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("ObjectPlacement"), sdaiINSTANCE, out long geomPlacement) > 0)
                {
                    long rel_to;
                    IfcEngine.x86_64.sdaiGetAttrBN(geomPlacement, Encoding.Unicode.GetBytes("PlacementRelTo"), sdaiINSTANCE, out rel_to);
                    long relative_item;
                    IfcEngine.x86_64.sdaiGetAttrBN(geomPlacement, Encoding.Unicode.GetBytes("RelativePlacement"), sdaiINSTANCE, out relative_item);
                    long cart_point;
                    IfcEngine.x86_64.sdaiGetAttrBN(relative_item, Encoding.Unicode.GetBytes("Location"), sdaiINSTANCE, out cart_point);
                    long coordinates;
                    IfcEngine.x86_64.sdaiGetAttrBN(cart_point, Encoding.Unicode.GetBytes("Coordinates"), sdaiAGGR, out coordinates); ;
                    var count = IfcEngine.x86_64.sdaiGetMemberCount(coordinates);

                    // Missing coordinates default to 0, so a two-component point (x, y) is placed
                    // at z = 0.
                    if (count >= 1)
                        IfcEngine.x86_64.engiGetAggrElement(coordinates, 0, sdaiREAL, out x);
                    else
                        x = 0;
                    if (count >= 2)
                        IfcEngine.x86_64.engiGetAggrElement(coordinates, 1, sdaiREAL, out y);
                    else
                        y = 0;
                    if (count >= 3)
                        IfcEngine.x86_64.engiGetAggrElement(coordinates, 2, sdaiREAL, out z);
                    else
                        z = 0;

                    final_mat.Orig = new Vector3d(x, y, z);
                    long ref_direction;
                    IfcEngine.x86_64.sdaiGetAttrBN(relative_item, Encoding.Unicode.GetBytes("RefDirection"), sdaiINSTANCE, out ref_direction);
                    if (ref_direction > 0)
                    {
                        long direction_ratios;
                        IfcEngine.x86_64.sdaiGetAttrBN(ref_direction, Encoding.Unicode.GetBytes("DirectionRatios"), sdaiAGGR, out direction_ratios); ;
                        if (direction_ratios > 0)
                        {
                            count = IfcEngine.x86_64.sdaiGetMemberCount(direction_ratios);


                            if (count >= 1)
                                IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 0, sdaiREAL, out x_direction);
                            if (count >= 2)
                                IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 1, sdaiREAL, out y_direction);
                            if (count >= 3)
                                IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 2, sdaiREAL, out z_direction);
                        }

                        // Only the X and Y ratios are used, as given and not normalised, and a
                        // zero or missing direction keeps the identity basis. For example, ratios
                        // (1, 1) give BasisX (1, 1, 0) and BasisY (-1, 1, 0): a 45-degree turn
                        // whose axes have length √2.
                        if (x_direction != 0 || y_direction != 0)
                        {
                            final_mat.BasisX = new Vector3d(x_direction, y_direction, 0);
                            final_mat.BasisY = new Vector3d(-y_direction, x_direction, 0);
                            final_mat.BasisZ = new Vector3d(0, 0, 1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("Exception occuredduring getting an object placement: {0}, stack: {1}", e.Message, e.StackTrace);
            }

            return final_mat;
        }

        /// <summary>
        /// Follows the first IFCPROJECT, its first IsDecomposedBy relation, that relation's first
        /// RelatedObjects entry, and then that object's ObjectPlacement. Any missing link leaves
        /// the coordinates and the directions at zero.
        /// </summary>
        private static Transform_d GetSiteLocation(Int64 ifcModel, double scale)
        {
            Double x = 0;
            Double y = 0;
            Double z = 0;
            Double x_direction = 0, y_direction = 0, z_direction = 0;
            var _IfcProjects = IfcEngine.x86_64.sdaiGetEntityExtentBN(ifcModel, Encoding.Unicode.GetBytes("IFCPROJECT"));
            if (IfcEngine.x86_64.sdaiGetMemberCount(_IfcProjects) != 0)
            {
                Int64 ifcProjectInst = 0;
                IfcEngine.x86_64.engiGetAggrElement(_IfcProjects, 0, sdaiINSTANCE, out ifcProjectInst);
                Int64 aggrIsDecomposedBy;
                IfcEngine.x86_64.sdaiGetAttrBN(ifcProjectInst, Encoding.Unicode.GetBytes("IsDecomposedBy"), sdaiAGGR, out aggrIsDecomposedBy);
                Int64 aggrRelAggregates = 0;
                if (aggrIsDecomposedBy != 0 && IfcEngine.x86_64.sdaiGetMemberCount(aggrIsDecomposedBy) != 0)
                    IfcEngine.x86_64.engiGetAggrElement(aggrIsDecomposedBy, 0, sdaiINSTANCE, out aggrRelAggregates);
                if (aggrRelAggregates != 0)
                {
                    Int64 aggrArrRelatedObjects;
                    IfcEngine.x86_64.sdaiGetAttrBN(aggrRelAggregates, Encoding.Unicode.GetBytes("RelatedObjects"), sdaiAGGR, out aggrArrRelatedObjects);
                    if (IfcEngine.x86_64.sdaiGetMemberCount(aggrArrRelatedObjects) != 0)
                    {
                        Int64 firstIfcSite;
                        IfcEngine.x86_64.engiGetAggrElement(aggrArrRelatedObjects, 0, sdaiINSTANCE, out firstIfcSite);

                        Int64 obj_plac;
                        IfcEngine.x86_64.sdaiGetAttrBN(firstIfcSite, Encoding.Unicode.GetBytes("ObjectPlacement"), sdaiINSTANCE, out obj_plac);
                        if (obj_plac > 0)
                        {
                            Int64 rel_to;
                            IfcEngine.x86_64.sdaiGetAttrBN(obj_plac, Encoding.Unicode.GetBytes("PlacementRelTo"), sdaiINSTANCE, out rel_to);
                            // Climbs PlacementRelTo to the topmost placement, so the location read
                            // is that of the root of the chain and not the object's own relative
                            // placement. For a chain of site, then parent, then none, the parent's
                            // placement is used.
                            while (rel_to != 0)
                            {
                                obj_plac = rel_to;
                                IfcEngine.x86_64.sdaiGetAttrBN(obj_plac, Encoding.Unicode.GetBytes("PlacementRelTo"), sdaiINSTANCE, out rel_to);
                            }

                            Int64 relative_item;
                            IfcEngine.x86_64.sdaiGetAttrBN(obj_plac, Encoding.Unicode.GetBytes("RelativePlacement"), sdaiINSTANCE, out relative_item);
                            Int64 cart_point;
                            IfcEngine.x86_64.sdaiGetAttrBN(relative_item, Encoding.Unicode.GetBytes("Location"), sdaiINSTANCE, out cart_point);
                            Int64 coordinates;
                            IfcEngine.x86_64.sdaiGetAttrBN(cart_point, Encoding.Unicode.GetBytes("Coordinates"), sdaiAGGR, out coordinates);
                            var count = IfcEngine.x86_64.sdaiGetMemberCount(coordinates);

                            // Missing coordinates default to 0, as in GetObjectPlacement.
                            if (count >= 1)
                                IfcEngine.x86_64.engiGetAggrElement(coordinates, 0, sdaiREAL, out x);
                            else
                                x = 0;
                            if (count >= 2)
                                IfcEngine.x86_64.engiGetAggrElement(coordinates, 1, sdaiREAL, out y);
                            else
                                y = 0;
                            if (count >= 3)
                                IfcEngine.x86_64.engiGetAggrElement(coordinates, 2, sdaiREAL, out z);
                            else
                                z = 0;

                            Int64 ref_direction;
                            IfcEngine.x86_64.sdaiGetAttrBN(relative_item, Encoding.Unicode.GetBytes("RefDirection"), sdaiINSTANCE, out ref_direction);
                            // Without a RefDirection, both direction ratios stay 0, and no
                            // rotation basis is set below.
                            if (ref_direction > 0)
                            {
                                Int64 direction_ratios;
                                IfcEngine.x86_64.sdaiGetAttrBN(ref_direction, Encoding.Unicode.GetBytes("DirectionRatios"), sdaiAGGR, out direction_ratios);
                                if (direction_ratios > 0)
                                {
                                    count = count = IfcEngine.x86_64.sdaiGetMemberCount(direction_ratios);


                                    if (count >= 1)
                                        IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 0, sdaiREAL, out x_direction);
                                    if (count >= 2)
                                        IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 1, sdaiREAL, out y_direction);
                                    if (count >= 3)
                                        IfcEngine.x86_64.engiGetAggrElement(direction_ratios, 2, sdaiREAL, out z_direction);
                                }
                            }
                        }
                    }
                }

            }
            var mat1 = new ralveto.Matrix4(false);
            // Only the translation is divided by scale: with a scale of 1000, a location of (5000,
            // 2000, 0) becomes (5, 2, 0).
            mat1._14 = x / scale;
            mat1._24 = y / scale;
            mat1._34 = z / scale;
            var mat2 = new ralveto.Matrix4(false);
            // The rotation's rows in column-vector order: direction (0,1) gives BasisX (0,1,0) and
            // BasisY (-1,0,0).
            if (x_direction != 0 || y_direction != 0)
            {
                mat2.SetBasisX(x_direction, -y_direction, 0);
                mat2.SetBasisY(y_direction, x_direction, 0);
                mat2.SetBasisZ(0, 0, 1);
            }
            // With column vectors, mat1 * mat2 applies the rotation first and then the
            // translation, so the model origin lands on the scaled location and the rotation turns
            // about that point.
            var final_mat = mat1 * mat2;
            // Transform_d reads the row-vector layout (translation in the fourth row): the transpose.
            return new Transform_d(final_mat.transpose(), true, false);
        }
    }
}

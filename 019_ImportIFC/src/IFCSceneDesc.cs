/*
 * Builds the scene descriptor for an IFC model. It sets a fixed default camera, reads the model's
 * length unit from the first IfcProject instance, and maps that unit to an output unit and a
 * static scale factor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using vector3 = vim.Vector3;

using vim;
using ralveto;
using System.Runtime.InteropServices;

namespace ImportIFC
{
    public class IFCSceneDesc : vim.Vimexp2.SceneDescriptor
    {
        /// <summary>
        /// The value is about 3.28084, the number of feet in one metre; the unit cases below divide
        /// by it.
        /// </summary>
        double toMeters = 1 / 0.3048; // feet in meters
        /// <summary>
        /// Static, so every descriptor shares it, and it keeps its last value when a model has no
        /// LENGTHUNIT entry.
        /// </summary>
        static public double scale = 1.0;
        public readonly Dictionary<string, IFCUnit> units_collection;

        public static IFCSceneDesc NewSceneDesc(IFCModel model)
        {
            return new IFCSceneDesc(model);
        }

        public IFCSceneDesc(IFCModel model)
        {
            data.cam_pos = new vector3() { x = 0, y = 0, z = 0 };
            data.cam_up = new vector3() { x = 0, y = 1, z = 0 };
            data.cam_dir = new vector3() { x = 0, y = 0, z = 1 };

            // Determine units
            long iProject = IfcEngine.x86_64.sdaiGetEntityExtentBN(model.Model, System.Text.Encoding.Unicode.GetBytes("IfcProject"));
            long iProjectInstance = 0;
            IfcEngine.x86_64.engiGetAggrElement(iProject, 0, IfcEngine.x86_64.sdaiINSTANCE, out iProjectInstance);

            units_collection = IFCUnit.LoadUnits(model.Model, iProjectInstance);


            IFCUnit unit;
            
            // When there is no LENGTHUNIT entry, neither data.units nor scale is set here.
            if (units_collection.TryGetValue("LENGTHUNIT", out unit))
            {
                IntPtr s_SIUnitName = IntPtr.Zero;
                IntPtr s_unitPrefix = IntPtr.Zero;
                IntPtr s_unitName = IntPtr.Zero;
                double factor = IfcEngine.x86_64.getUnitConversionFactor(model.Model, "LENGTHUNIT", out s_unitPrefix, out s_unitName, out s_SIUnitName);
                
                string unitPrefix = Marshal.PtrToStringAnsi(s_unitPrefix);
                string unitName = Marshal.PtrToStringAnsi(s_unitName);
                string SIUnitName = Marshal.PtrToStringAnsi(s_SIUnitName);

                amazon.lib.Log.Write($"s_unitPrefix = {unitPrefix ?? "NULL"},s_unitName = {unitName ?? "NULL"} , s_SIUnitName = {SIUnitName ?? "NULL"}" );

                // Prefers the engine's unit name and falls back to the loaded unit's prefix plus
                // name; a prefix MILLI with name METRE would give MILLIMETRE.
                String unitType = unitName != null ? unitName.ToUpper() : (unit.Prefix + unit.Name).ToUpper();

                // Worked values: METRE gives 1/3.28084 ≈ 0.3048; MILLIMETRE with a factor of 0.001
                // gives 1000·0.001/3.28084 ≈ 0.3048; CENTIMETRE gives ≈ 30.48; INCH gives 12. Any
                // other name falls back to millimetres with a scale of 1.
                switch (unitType)
                {
                    case "MILLIMETRE": data.units = vimexp.Units.MILLIMETERS; scale = 1000 * factor / toMeters; break;
                    case "METRE": data.units = vimexp.Units.METERS; scale = 1 / toMeters; break;
                    case "CENTIMETRE": data.units = vimexp.Units.CENTIMETERS; scale = 100 / toMeters; break;
                    case "KILOMETRE": data.units = vimexp.Units.KILOMETERS; scale = 0.001 / toMeters; break;
                    case "INCH": data.units = vimexp.Units.INCHES; scale = 12; break;
                    default: data.units = vimexp.Units.MILLIMETERS; scale = 1; break;
                }
            }
        }
    }
}

/*
 * Holds the scene's id, units, location and far-scene setting, copies them into the SceneDef on
 * save, and converts feet into the chosen unit.
 */
namespace vim.Vimexp2
{
    using System;
    using amazon.lib;
    using ralveto;
    using vimexp;

    public class SceneDescriptor : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.SCENE_DESCRIPTOR; } }
        public ushort VIMEXP_object_version { get { return 1; } }

        public vimexp.SceneDesc data = new vimexp.SceneDesc { id = vimexp.Guid.NewGuid() };

        public bool Save(System.IO.BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                // Save writes nothing to the stream; it only replaces sceneDef.scene_desc with a
                // copy of these four fields, returning false if that throws.
                sceneDef.scene_desc = new vimexp.SceneDesc()
                {
                    id = data.id,
                    units = data.units,
                    location = data.location,
                    fixFarScene = data.fixFarScene
                };

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns how many of the chosen unit make one foot, e.g. MILLIMETERS gives 304.8 and
        /// YARDS one third; meter shares the METERS case, and any unlisted value falls back to 1.0
        /// as if in feet.
        /// </summary>
        public double GetUnitScale()
        {
            switch (data.units)
            {               
                case Units.METERS :         return 0.3048;
                case Units.CENTIMETERS:     return 30.48;
                case Units.MILLIMETERS:     return 304.8;
                case Units.FEET:            return 1.0;
                case Units.INCHES:          return 12.0;
                case Units.YARDS:           return 0.3333333333333333;
                case Units.KILOMETERS:      return 0.0003048;
                case Units.MILES:           return 0.00018939393939393939;
                case Units.MICROMETERS:     return 304800.0;
                case Units.MILS:            return 12000.0;
                case Units.MICROINCHES:     return 12000000.0;
                default:                    return 1.0;
            }
        }
    }
}

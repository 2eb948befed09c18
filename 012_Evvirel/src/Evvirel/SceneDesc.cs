/*
 * Builds the scene descriptor for export. It sets the sun hour to 12, maps the document's unit
 * system to the exporter's units, and records in m_scale how many model units make up one foot.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using vim;
using Environment = System.Environment;

namespace Evvirel
{
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public double m_scale = 1.0;

        public SceneDesc()
        {
            data.hour = 12;
            // Any unit system not listed falls into the default and is exported as feet with a
            // scale of 1.0.
            switch (Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case UnitSystem.Meters:
                    data.units = vimexp.Units.METERS;
                    // One foot is 0.3048 m, so 1 ft equals about 0.3048 model units in metres. The
                    // other cases are the same conversion in their own units, such as 12 for
                    // inches.
                    m_scale = 0.3047999902464003;
                    break;
                case UnitSystem.Centimeters:
                    data.units = vimexp.Units.CENTIMETERS;
                    m_scale = 30.47999902464;
                    break;
                case UnitSystem.Millimeters:
                    data.units = vimexp.Units.MILLIMETERS;
                    m_scale = 304.7999902464;
                    break;
                case UnitSystem.Inches:
                    data.units = vimexp.Units.INCHES;
                    m_scale = 12.0;
                    break;
                case UnitSystem.Yards:
                    data.units = vimexp.Units.YARDS;
                    m_scale = 0.333333;
                    break;
                case UnitSystem.Kilometers:
                    data.units = vimexp.Units.KILOMETERS;
                    m_scale = 0.0003047999902;
                    break;
                case UnitSystem.Microinches:
                    data.units = vimexp.Units.MICROINCHES;
                    m_scale = 12000000.0;
                    break;
                case UnitSystem.Microns:
                    data.units = vimexp.Units.MICROMETERS;
                    m_scale = 304799.9902464;
                    break;
                default:
                    data.units = vimexp.Units.FEET;
                    m_scale = 1.0;
                    break;
            }
        }
    }
}

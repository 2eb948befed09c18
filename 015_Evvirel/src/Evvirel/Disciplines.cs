/*
 * Maps a category name to a bit mask of disciplines by checking exact membership in five static
 * name arrays. GetDicsipline adds one discipline_type flag for each array that contains the name,
 * so one name can carry several flags.
 */
using System;

namespace Evvirel
{
    static class Disciplines
    {
        /// <summary>
        /// Bit flags, one per discipline, so masks combine with | and NONE (0) means no match; the
        /// values run 1, 2, 4, 8 and 16, so the largest mask is 31.
        /// </summary>
        public enum discipline_type
        {
            NONE = 0,

            ARCHITECTURE = 1 << 0,
            STRUCTURE = 1 << 1,
            MECHANICAL = 1 << 2,
            ELECTRICAL = 1 << 3,
            PIPES = 1 << 4,

        };

        /// <summary>
        /// Linear scan with ordinal, case-sensitive equality; a name that differs in case or
        /// spacing is not found.
        /// </summary>
        static private bool hasCategory(string [] cats, string category)
        {
            foreach(string c in cats )
            {
                if (c == category)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the mask as an int, not as the enum, and null or empty input gives 0. Examples:
        /// "Ducts" is only in mechanical, giving 4; "Walls" is in architecture and structure,
        /// giving 1|2 = 3; "Generic Models" is in all five lists, giving 31.
        /// </summary>
        static public int GetDicsipline(string category)
        {
            int disc = 0;
            if(!String.IsNullOrEmpty(category))
            {
                if(hasCategory(architecture, category))
                {
                    disc |= (int)discipline_type.ARCHITECTURE;
                }

                if (hasCategory(structure, category))
                {
                    disc |= (int)discipline_type.STRUCTURE;
                }

                if (hasCategory(mechanical, category))
                {
                    disc |= (int)discipline_type.MECHANICAL;
                }

                if (hasCategory(electrical, category))
                {
                    disc |= (int)discipline_type.ELECTRICAL;
                }

                if (hasCategory(pipes, category))
                {
                    disc |= (int)discipline_type.PIPES;
                }

            }
            return disc;

        }

        /// <summary>
        /// Names checked for ARCHITECTURE; entries are matched exactly as written, and a name may
        /// also appear in other lists.
        /// </summary>
        static string[] architecture = {
            "Areas",
            "Casework",
            "Ceilings",
            "Columns",
            "Curtain Panels",
            "Curtain Systems",
            "Curtain Wall Mullions",
            "Detail Items",
            "Doors",
            "Electrical Equipment",
            "Electrical Fixtures",
            "Entourage",
            "Floors",
            "Furniture",
            "Furniture Systems",
            "Generic Models",
            "Lighting Fixtures",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parking",
            "Parts",
            "Planting",
            "Plumbing Fixtures",
            "Railings",
            "Ramps",
            "RasterImages",
            "Roads",
            "Roofs",
            "Shaft Openings",
            "Site",
            "Speciality Equipment",
            "Stairs",
            "Structural Beam Systems",
            "Structural Columns",
            "Structural Foundation",
            "Structural Framing",
            "Topography",
            "Walls",
            "Windows",
            "Stairs Landings",
            "Stairs Runs",
            "Building Pads",
            "Gutter",
            "Fascia"
        };

        /// <summary>
        /// Names checked for STRUCTURE; entries shared with architecture, such as Columns, Floors
        /// and Walls, set both flags.
        /// </summary>
        static string[] structure = {
            "Columns",
            "Detail Items",
            "Floors",
            "Generic Models",
            "Lines",
            "Mass",
            "Parts",
            "Ramps",
            "Rater Images",
            "Roofs",
            "Shaft Openings",
            "Stairs",
            "Structural Area Reinforcement",
            "Structural Beam Systems",
            "Structural Columns",
            "Structural Connections",
            "Structural Fabric Areas",
            "Structural Fabric Reinforcement",
            "Structural Foundations",
            "Structural Framing",
            "Structural Path Reinforcement",
            "Structural Rebar",
            "Structural Stiffeners",
            "Structural Trusses",
            "Walls",
            "Building Pads"
        };


        /// <summary>
        /// Names checked for MECHANICAL; "Mechanical Equipment" also appears in architecture and
        /// pipes, giving 1|4|16 = 21.
        /// </summary>
        static string[] mechanical = {
            "Air Terminals",
            "Areas",
            "Detail Items",
            "Duct Accessories",
            "Duct Fittings",
            "Duct Insulations",
            "Duct Linings",
            "Duct PlaceHolders",
            "Ducts",
            "Flex Ducts",
            "Generic Models",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parts",
            "Raster Images",
            "Duct Terminals"
        };


        /// <summary>
        /// Names checked for ELECTRICAL; "Areas" appears here and in architecture, mechanical and
        /// pipes, giving 1|4|8|16 = 29.
        /// </summary>
        static string[] electrical = {
            "Areas",
            "Cable Tray Fittings",
            "Communication Devices",
            "Conduit Fittings",
            "Conduits",
            "Data Devices",
            "Electrical Equipment",
            "Electrical Fixtures",
            "Fire Alarm Devices",
            "Generic Models",
            "Lighting Devices",
            "Lighting Fixtures",
            "Lines",
            "Mass",
            "Nurse Call Devices",
            "Parts",
            "Raster Images",
            "Security Devices",
            "Telephone Devices",
            "Wires"
        };


        /// <summary>
        /// Names checked for PIPES; entries such as "Pipes" and "Sprinklers" appear only here and
        /// give 16.
        /// </summary>
        static string[] pipes = {
            "Areas",
            "Detail Items",
            "Flex Pipes",
            "Generic Models",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parts",
            "Pipe Accessories",
            "Pipe Fittings",
            "Pipe Insulations",
            "Pipe PlaceHolders",
            "RasterImages",
            "Sprinklers",
            "Pipes"
        };


    }



}

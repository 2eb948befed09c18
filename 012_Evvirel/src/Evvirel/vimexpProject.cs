/*
 * Static project state shared by the exporter: the scene description, the path of the opened file
 * and the project location. GetProjectLocation negates the east and north offsets, rotates them by
 * the true-north angle and returns that angle negated. InitProject replaces m_SceneDesc with a
 * fresh description, and Close returns Ok.
 */
using System;
using vimexp;
using vim;
using Rhino;

namespace Evvirel
{
    static class vimexpProject
    {
        private static vimexp.Project m_vib_project;

        public static SceneDesc m_SceneDesc = null;

        public static string m_file_opened = String.Empty;

        public static vim.SProjectLocation GetProjectLocation()
        {
            double latitude = 0.0; // in deg
            double longitude = 0.0; // in deg
            double projectElevation = 0.0;  // in m
            double trueNorthAngle = 0.0; // in deg
            double eastingOffSet = 0; //in m
            double northingOffSet = 0; // in m

            eastingOffSet = -eastingOffSet;
            northingOffSet = -northingOffSet;

            trueNorthAngle = trueNorthAngle - 0.0;
            var a = Math.Cos(trueNorthAngle);
            var b = Math.Sin(trueNorthAngle);

            // Standard 2D rotation: for offsets E and N and angle θ, E' = E·cosθ + N·sinθ and N' =
            // −E·sinθ + N·cosθ.
            double eastingOffSetRotated = eastingOffSet * a + northingOffSet * b;
            double northingOffSetRotated = eastingOffSet * -b + northingOffSet * a;


            return new vim.SProjectLocation()
            {
                EastWest = eastingOffSetRotated, //in m
                NorthSouth = northingOffSetRotated, // in m
                Angle = -trueNorthAngle, // in rad
                Elevation = projectElevation, // in m
            };
        }

        public static void InitProject(vim.ExportArgs axport_args)
        {
            m_SceneDesc = new SceneDesc();


            vim.SProjectLocation pl = new vim.SProjectLocation();
            new ModelBasePoints() { survey_point = pl };


            // The name comes from the document path, then from m_file_opened, and otherwise is
            // "unnamed"; Path.GetFileName keeps only the last part, extension included.
            var prjName = System.IO.Path.GetFileName(!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path : !String.IsNullOrEmpty(m_file_opened) ? m_file_opened : "unnamed");

        }


        public static amazon.lib.ResultInfo Close(bool cancel)
        {
            return amazon.lib.ResultInfo.Ok;
        }

    }
}

/*
 * Lists the application kinds, each identified by its numeric value.
 */
using System;

namespace DorviLin
{
    public enum AppType
    {
        /// <summary>
        /// Share starts at 0, and every later member is one higher, so inserting a member shifts
        /// every value after it.
        /// </summary>
        Unknown = -1,
        Share,
        ShareGUI,
        Console,
        Editor, 
        Viewer,
        Revit,
        Autocad,
        Navisworks,
        NavisworksClashes,
        Archicad,
        Sketchup,        
        ImportFBX,
        ImportIFC,
        Rhino,
        WelraRio,
        Tekla,
        ExportIFC,
        ImportOBJ,
        Inventor,
        VectorWorks,
        Bentley,
        ImportRVM,
        Import12d,
    }
}

/*
 * Enumerates the kinds of application or tool a component can be.
 */
namespace DorviLin
{
    public enum AppType
    {
        Unknown = -1,
        /// <summary>
        /// Numbering is implicit after Unknown = -1, so Share is 0 and each later member is one
        /// higher; inserting a member shifts every value after it.
        /// </summary>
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

/*
 * Lists the host applications and import or export modes. Unknown is -1 and Share is 0, and each
 * later member counts up by one, so inserting a member renumbers every member after it.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

using amazon.lib;
using ralveto;
using vim;
using DorviLin;
using Loc5 = LocResources.Resources;


namespace DorviLin
{
    public enum AppType
    {
        Unknown = -1,
        Share = 0,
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
    };


}

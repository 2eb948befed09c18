/*
 * Defines AppType, a set of application kinds with implicit integer values counted up from
 * Unknown.
 */
using System;
using System.Windows.Media.Media3D;
using amazon;
using amazon.lib;
using Newtonsoft.Json;
using dao;
using vim;
using vim.SyncProto;
using ralveto.db;
using ralveto;
using vizrfp;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using Point = System.Windows.Point;
using vibr;
using vimchat.watermark;
using static vimchat.watermark.FontManager;

namespace DorviLin
{
    public enum AppType
    {
        /// <summary>
        /// Unknown is -1, so Share takes 0, ShareGUI 1 and ImportFBX 11; inserting a member
        /// anywhere but the end shifts every value after it.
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

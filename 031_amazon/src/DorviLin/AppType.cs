namespace DorviLin
{
    public enum AppType : int
    {
        /// <summary>
        /// Unknown is -1, so it sits outside the 0-based range of real application types.
        /// </summary>
        Unknown = -1,
        Share = 0,
        ShareGUI = 1,
        Console = 2,
        Editor = 3,
        Viewer = 4,
        Revit = 5,
        Autocad = 6,
        Navisworks = 7,
        NavisworksClashes = 8,
        Archicad = 9,
        Sketchup = 10,
        ImportFBX = 11,
        ImportIFC = 12,
        Rhino = 13,
        WelraRio = 14,
        Tekla = 15,
        ExportIFC = 16,
        ImportOBJ = 17,
        Inventor = 18,
        VectorWorks = 19,
        Bentley = 20,
        ImportRVM = 21,
        Import12d = 22,
        CadPlugin = 23,
        TeklaPlugin = Tekla,
        ArchicadPlugin = Archicad,
        ProEngineer = 26,
        Twinmotion = 27,
        Unreal = 28,
        SP = 29,
        NavisworksCompat = 30,
    }
}

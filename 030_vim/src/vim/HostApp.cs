/*
 * Keeps the identity of the running program, a Runtime flag set and an Id, which set fixes once
 * per process. It also answers feature questions about any Id through static switch tables. The
 * capability methods read no state, so they work for any Id and not just the current one. Alias
 * members of Id share their target's value and so fall into the same switch case, while an Id not
 * named in a table takes that table's default branch. Until set runs, runtime and id hold their
 * zero values, PC and Unknown.
 */
using System;
using amazon.lib;

namespace vim
{
    public class HostApp
    {
        /// <summary>
        /// Guards set. Nothing here clears it, so the identity can be chosen only once per process.
        /// </summary>
        private static bool isInited = false;
        /// <summary>
        /// Set is independent of this flag and it is not read in this class, so any code may change
        /// it at any time.
        /// </summary>
        public static bool textureMax2048 = false;

        /// <summary>
        /// Only set assigns this. Before set the value is 0, which is PC and its alias Windows.
        /// </summary>
        public static HostApp.Runtime runtime { get; private set; }

        /// <summary>
        /// Changed only through SetIL2CPP, which has no isInited guard and may run before or after
        /// set, any number of times.
        /// </summary>
        public static bool isIL2CPP { get; private set; }

        /// <summary>
        /// Only set assigns this. It defaults to Unknown (0), a value shared by the None and none
        /// aliases.
        /// </summary>
        public static Id id { get; private set; }

        public static string IdToString(Id id)
        {
            // An alias such as REVIT or TEKLA_STRUCTURES has its target's value, so it lands on
            // the target's case and gets the same display name.
            switch (id)
            {
                case Id.Unknown: return "Unknown application";
                case Id.Viewer: return "Evvirel Viewer";
                case Id.Editor: return "Evvirel Editor";
                case Id.Clouder: return "Clouder";
                case Id.EvvirelMarkers: return "Evvirel Issue Tracker";
                case Id.Revit: return "Evvirel Plugin for Revit";
                case Id.Autocad: return "Evvirel Plugin for AutoCAD";
                case Id.Navisworks: return "Evvirel Plugin for Navisworks";
                case Id.Archicad: return "Evvirel Plugin for Archicad";
                case Id.DorviLin: return "Evvirel Service";
                case Id.BribeRo: return "Evvirel Service GUI";
                case Id.WelraRio: return "Evvirel Export Handler";
                case Id.Tekla: return "Evvirel Plugin for Tekla";
                case Id.ImportOBJ: return "Evvirel Export OBJ plugin";
                case Id.Inventor: return "Evvirel Export for Inventor";
                case Id.VectorWorks: return "Evvirel Export for VectorWorks";
                case Id.Bentley: return "Evvirel Export for Bentley Microstation";
                // Reached by Ids with no case, such as Console, Sketchup, the telemetry Ids and
                // every host numbered from 100. For a value carried by several member names, such
                // as NavisworksClashes and NavisworkClashes_i, Enum.ToString may print either
                // name.
                default: return id.ToString();
            }
        }

        /// <summary>
        /// Includes the import plugins and WelraRio. Host applications such as Viewer,
        /// Editor and Console return false. A new Id is not a plugin until it is added here.
        /// </summary>
        public static bool IdIsPlugin(Id id)
        {
            // ExportIFC, evvirel_solibri, the Standalone and IssueTracker Ids and every host
            // numbered from 100 take the default branch, so they are not plugins.
            switch(id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Sketchup:
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.Rhino:
                case Id.WelraRio:
                case Id.Tekla:
                case Id.ImportOBJ:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                case Id.ImportRVM:
                case Id.Import12d:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists the same seven Ids as IsPluginSupportSheetCoordinates. The two tables are
        /// separate, so adding an Id to one does not add it to the other.
        /// </summary>
        public static bool IsPluginSupportSheets(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Archicad:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportSheetCoordinates(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Archicad:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Revit alone. Any Id true here is also true in IsPluginSupportSheets, but not the
        /// reverse.
        /// </summary>
        public static bool IsPluginSupportSheetsDwf(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Includes Navisworks, NavisworksClashes and Rhino, which have no sheet support. It leaves
        /// out Autocad, which has sheet support.
        /// </summary>
        public static bool IsPluginSupportViewpoints(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Rhino:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Revit and Archicad only. IsPluginSupportAreas is narrower and holds Revit alone.
        /// </summary>
        public static bool IsPluginSupportRooms(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Archicad:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportAreas(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportGrids(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Tekla:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Bentley alone. Every other Id, including the other plugins, returns false.
        /// </summary>
        public static bool IsPluginSupporTriangulationQuality(Id id)
        {
            switch (id)
            {
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        [Obsolete("Currently unused, because levels exported by default")]
        public static bool IsPluginSupportLevels(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the two Navisworks Ids. Their _i aliases share those values, so they match too.
        /// </summary>
        public static bool IsPluginSupportSkipUnchangedModels(Id id)
        {
            switch (id)
            {
                case Id.Navisworks:
                case Id.NavisworksClashes:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportPhases(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mixes host plugins with the FBX and OBJ import Ids. ImportIFC, ImportRVM and Import12d
        /// are not listed.
        /// </summary>
        public static bool IsPluginSupportRenderAppearence(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportFBX:
                case Id.ImportOBJ:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This table is inverted: it lists the Ids that return false, so every unlisted Id returns
        /// true. That includes non-plugins such as Viewer and Unknown, and any Id added later, so a
        /// true result alone does not mean the Id is a plugin.
        /// </summary>
        public static bool IsPluginSupportExportViewSelection(Id id)
        {
            switch (id)
            {
                case Id.Autocad:
                case Id.Archicad:
                case Id.Sketchup:
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.ImportRVM:
                case Id.Import12d:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// None of these three Ids is in the false list of IsPluginSupportExportViewSelection, so
        /// each one also returns true there.
        /// </summary>
        public static bool IsPluginAlwaysNeedExportViewSelection(Id id)
        {
            switch (id)
            {
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Rhino:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These five Ids are exactly the ones for which PluginPositioningEnum returns more than
        /// the single Origin entry. The two switches are separate, so an Id added to one stays
        /// Origin-only or unsupported in the other until it is added there too.
        /// </summary>
        public static bool IsPluginSupportPositioning(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Archicad:
                case Id.ImportIFC:
                case Id.Tekla:
                case Id.VectorWorks:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportSwitchbackLink(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Tekla:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportLines(Id id)
        {
            switch(id)
            {
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Archicad is the only Id that returns true.
        /// </summary>
        public static bool IsPluginSupportUserProperties(Id id)
        {
            switch(id)
            {
                case Id.Archicad:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportSuppressionOfModelErrors(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new array on each call, so a caller may change it without affecting others.
        /// Origin is in every array. It is the second of three entries for Revit, the second of two
        /// for the other four listed Ids, and the only entry for any other Id.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<PositioningType> PluginPositioningEnum(Id id)
        {
            switch(id)
            {
                case Id.Archicad: return new PositioningType[] { PositioningType.SurveyPoint, PositioningType.Origin };
                case Id.Tekla: return new PositioningType[] { PositioningType.BasePoint, PositioningType.Origin };
                case Id.ImportIFC: return new PositioningType[] { PositioningType.SiteLocation, PositioningType.Origin };
                case Id.VectorWorks: return new PositioningType[] { PositioningType.UserOrigin, PositioningType.Origin };
                case Id.Revit: return new PositioningType[] { PositioningType.SharedCoordinates, PositioningType.Origin, PositioningType.ProjectBase };
                
                default: return new PositioningType[] { PositioningType.Origin };
            }
        }

        /// <summary>
        /// Only Editor and BribeRo, and neither of them is a plugin under IdIsPlugin.
        /// </summary>
        public static bool IsSceneProcessor(Id id)
        {
            switch(id)
            {
                case Id.Editor:
                case Id.BribeRo:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each of these five Ids is also listed in IdIsPlugin, so an import plugin is always a
        /// plugin. ExportIFC is not among them.
        /// </summary>
        public static bool IsImportPlugin(Id id)
        {
            switch (id)
            {
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.ImportRVM:
                case Id.Import12d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Covers all five import Ids plus six host-plugin Ids.
        /// </summary>
        public static bool IsPluginSupportScheduling(Id id)
        {
            switch(id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.Inventor:
                case Id.ImportRVM:
                case Id.Import12d:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportCoordSettings(Id id)
        {
            switch (id)
            {
                case Id.ImportFBX:
                case Id.ImportOBJ:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ImportOBJ is the only Id that is true both here and in IsPluginSupportCoordSettings.
        /// </summary>
        public static bool IsPluginSupportUnitsSettings(Id id)
        {
            switch (id)
            {
                case Id.ImportOBJ:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportPointCloud(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Autocad:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Differs from IsPluginSupportPointCloud: WelraRio is enabled without being
        /// listed as supporting point clouds. Autocad is enabled only when
        /// PointCloud.IsPointCloudExt accepts ".rcp".
        /// </summary>
        public static bool IsPluginEnabledPointCloud(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.WelraRio:
                case Id.Bentley:
                    return true;
                case Id.Autocad:
                    // Evaluated on each call, so Autocad's answer follows whatever IsPointCloudExt
                    // reports at that moment.
                    return ralveto.Utils.PointCloud.IsPointCloudExt(".rcp");
            }
            return false;
        }

        /// <summary>
        /// Lists the same five Ids as IsPluginSupportPointCloud, held in a separate table.
        /// </summary>
        public static bool IsPluginSupportLinksMerge(Id id)
        {
            switch (id)
            {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Autocad:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Members without an explicit value are numbered in declaration order from 0, so Revit is
        /// 7 and Import12d is 25. Inserting a member inside that run shifts every later value,
        /// which changes any Id stored or exchanged as a number. Members from ARCHICAD64 on count
        /// up from 100.
        /// </summary>
        public enum Id
        {
            Unknown, Viewer, Editor, Clouder, DorviLin, BribeRo, EvvirelMarkers,

            Revit, Autocad, Navisworks, NavisworksClashes, Archicad, Sketchup, ImportFBX, ImportIFC, Rhino, Console,
            WelraRio, Tekla, ExportIFC, ImportOBJ, Inventor, VectorWorks, Bentley, ImportRVM, Import12d,
            evvirel_solibri,
            // 031 telemetry: the standalone programs and the issue tracker in each host
            Standalone, IssueTrackerStandalone, IssueTrackerAutocad, IssueTrackerNavisworks, IssueTrackerRevit,
            /// <summary>
            /// Aliases take their target's value, so a switch treats REVIT exactly like Revit. A
            /// switch cannot list both an alias and its target as cases.
            /// </summary>
            None = Unknown, none = Unknown, TEKLA_STRUCTURES = Tekla, REVIT = Revit, Navisworks_i = Navisworks, NavisworkClashes_i = NavisworksClashes,
            // hosts of the wider product that the service GUI (009) names and that have none here
            ARCHICAD64 = 100, ARCHICAD_C, REVITLT, CIVIL3D, SOLIDWORKS, BIMPLUS, POINTCLOUD, CUBICO, GLDFT, NWCADSIMPORT,
            OPENROOMS, OPENSPACES, NCM_S3, BIM360, Worksharing, Rhino4, Rhino5, PUBLISHER, EXTERNAL_IMPORT,
            DYNAMO_BIM_PRODUCTION, DYNAMO_BIM_DEVELOPMENT, DYNAMO_SANDBOX, DYNAMO_SAP
        }

        public static string AppName => "Daltalia";

        /// <summary>
        /// Every Unity platform value includes the Unity bit: Web 3, Mac 5, IPad 9, Android 17, Linux 33.
        /// Testing the Unity bit therefore matches any Unity build, while PC is 0 and has no bits.
        /// </summary>
        [System.Flags]
        public enum Runtime
        {
            /// <summary>
            /// PC has no bits, so Enum.HasFlag(Runtime.PC) or HasFlag(Windows) returns true for
            /// every value. Only an equality test tells PC apart.
            /// </summary>
            PC = 0,
            Unity = 1,
            // Platforms
            Web = 2 | Unity,
            Mac = 4 | Unity,
            IPad = 8 | Unity,
            Android = 16 | Unity,
            Linux = 32 | Unity,
            /// <summary>
            /// Runtime.Editor has the value 65 and is unrelated to Id.Editor, which is 2. The two
            /// enums share some member names but not their values.
            /// </summary>
            Editor = 64 | Unity,
            Uwp = 128 | Unity,
            IOS = 256 | Unity,
            WindowsARM = 512 | Unity,
            Custom = 1024 | Unity,
            VisionApp = 2048 | Unity,
            // Hosts without Unity
            Native = 4096,
            Simple = 8192,
            Maya = 16384,
            Houdini = 32768,
            // the Rhino plug-in (Rhino 6+, RhinoCommon)
            Rhino_V41 = 16777216,
            ACAD = 65536,
            Unknown = 131072,
            // Desktop programs without Unity (031)
            WPF = 262144,
            Revit = 524288,
            WIN_STD = 1048576,
            WIN_MATE = 2097152,
            Standalone = 4194304,
            // a plug-in loaded by a native CAD binary (Vectorworks)
            Binary = 8388608,
            // a .NET plug-in of a desktop host without Unity (Navisworks)
            Esko = 33554432,
            /// <summary>
            /// Aliases: Windows equals PC (0) and WinUWP equals Uwp (128 | 1 = 129).
            /// </summary>
            Windows = PC,
            WinUWP = Uwp
        }

        /// <summary>
        /// Stores runtime and id, then logs them. A second call throws ApplicationException even
        /// with the same arguments, and the values from the first call stay in place.
        /// </summary>
        public static void set(Runtime _runtime, Id _id)
        {
            if (isInited)
            {
                throw new System.ApplicationException("Reinitialize HostApp");
            }

            isInited = true;
            runtime = _runtime;
            id = _id;
            Log.Write("Runtime:{0}, Id:{1}",_runtime,_id);
        }

        public static void SetIL2CPP(bool il2cpp)
        {
            isIL2CPP = il2cpp;
        }
    }
}

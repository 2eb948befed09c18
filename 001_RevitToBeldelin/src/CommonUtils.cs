/*
 * Collects static helpers for a Revit export add-in that turn Revit categories, parameters,
 * documents, links, views and transforms into the vim and vimexp viewer types. Several static
 * caches are shared across calls: units per document, names per document, a link path map, extra
 * texture folders and a hash collision table. Callers must reset these through ReinitUnits,
 * ClearDocNameCache or RemoveDocFromNameCache when documents change. TraverseDocs and
 * A360SearchingLocalCopyForProject fill LinkPathToAbsolutePath, which GetDocName reads, so they
 * should run before names get cached. Most conversions map a Revit point (X, Y, Z) to viewer axes
 * (-X, Z, -Y), and the camera helpers build switchback cameras and section planes from views,
 * sheets and viewports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows.Media;

using vim;

using amazon.lib;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using static Evvirel.RevitToEvvirel;
using static ralveto.Utils;
using ralveto;
using vimexp;
using System.Text;

namespace RevitToBeldelin
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Visual;
    using Autodesk.Revit.UI;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using Ifc;
    using WindowInterceptor;
    using DorviLin = DorviLin.SLog;

    public static class CommonUtils
    {
        internal const int CollisionCategoriesVer = 0;

        /// <summary>
        /// Must be set before OrthoToPerspective is called; that method returns null while this is
        /// null.
        /// </summary>
        public static UIDocument UiDocument { get; set; }
        /// <summary>
        /// TryReloadLatest and LinksOperation read this without a null check.
        /// A360SearchingLocalCopyForProject returns early when it is null.
        /// </summary>
        public static UIApplication UiApplication { get; set; }
        /// <summary>
        /// Holds the window hook manager for callers elsewhere; nothing in this class reads it.
        /// </summary>
        public static HookManager HookManager { get; set; }

        /// <summary>
        /// When true, OnFailuresProcessing deletes the elements named in error-severity failures.
        /// When false, errors are left to Revit's own handling.
        /// </summary>
        public static bool IsNightExport { get; set; }

        /// <summary>
        /// Assigned only by RemoveTemTextureFolder, so it stays null in builds where that call is
        /// compiled out.
        /// </summary>
        private static string TempTextureFolder { get; set; }
        /// <summary>
        /// Both labels are resolved once, when the type is first used, through LabelUtils, so they
        /// follow the UI language active at that moment.
        /// </summary>
        public static string RevitLabelSheetFilePath { get; } = LabelUtils.GetLabelFor(Autodesk.Revit.DB.BuiltInParameter.SHEET_FILE_PATH);
        public static string RevitLabelSheetNumber { get; } = LabelUtils.GetLabelFor(Autodesk.Revit.DB.BuiltInParameter.SHEET_NUMBER);
        /// <summary>
        /// Maps a path to another path. TraverseDocs adds link document path to user-visible
        /// absolute path, and UpdateLocalPath adds document path to local cache file. GetDocName
        /// searches the values for a document's PathName and returns the matching key.
        /// </summary>
        public static Dictionary<string, string> LinkPathToAbsolutePath { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Remembers which document id produced each integer hash, so GetSheetDocId can report two
        /// ids that collide.
        /// </summary>
        static readonly Dictionary<ulong, string> IntDocSceneIdChecker = new Dictionary<ulong, string>();
        /// <summary>
        /// Filled by SearchingAdditionalTexturePaths and searched in list order by TryGetRealPath
        /// after the fixed material folders; nothing in this class clears it.
        /// </summary>
        static readonly List<string> AdditionalTexturePaths = new List<string>();
        /// <summary>
        /// Keyed by Document reference; entries live until ReinitUnits clears the whole table.
        /// </summary>
        static readonly Dictionary<Document, Autodesk.Revit.DB.Units> Units = new Dictionary<Document, Autodesk.Revit.DB.Units>();
        /// <summary>
        /// Keyed by Document reference; emptied by ClearDocNameCache, by RemoveDocFromNameCache for
        /// one entry, and wholesale whenever a lookup or insert in GetDocName throws.
        /// </summary>
        static readonly Dictionary<Document, string> DocNames = new Dictionary<Document, string>();

        #region Scene

        /// <summary>
        /// Feeds the numeric scene id and then the document id into a hash state seeded with 0, so
        /// the result depends only on that pair as Hash computes it.
        /// </summary>
        public static ulong GetSceneId(ulong cadSceneEvvirelId, string documentId)
        {
            Hash.State64 state = Hash.Reset(0);
            state.Update(cadSceneEvvirelId);
            state.Update(documentId);

            return state.Get();
        }

        #endregion Scene

        #region Type

        /// <summary>
        /// Maps a category to a coarse object type. A null category or id gives Unknown, as does
        /// any category not listed in the switch. Some groupings are not obvious: structural
        /// framing counts as Floor, curtain wall mullions as Window, stair parts as Railing, and
        /// duct and pipe accessories share Accessory.
        /// </summary>
        public static vimexp.ObjectDesc.ObjectType ParseType(Autodesk.Revit.DB.Category cat)
        {
            if (cat == null || cat.Id == null)
            {
                return ObjectDesc.ObjectType.Unknown;
            }
            ObjectDesc.ObjectType type = ObjectDesc.ObjectType.Unknown;

            // Built-in categories have ids equal to their BuiltInCategory value, so the cast
            // matches them. Any other id matches no case and leaves type at Unknown.
            BuiltInCategory btCat = (BuiltInCategory)cat.Id.IntegerValue;
            switch (btCat)
            {
                case BuiltInCategory.OST_Topography:
                case BuiltInCategory.OST_BuildingPad:
                case BuiltInCategory.OST_Roads:
                    type = ObjectDesc.ObjectType.Terrain;
                    break;

                case BuiltInCategory.OST_Walls:
                case BuiltInCategory.OST_WallsStructure:
                case BuiltInCategory.OST_WallsSubstrate:
                case BuiltInCategory.OST_WallsInsulation:
                case BuiltInCategory.OST_WallsFinish1:
                case BuiltInCategory.OST_WallsFinish2:
                case BuiltInCategory.OST_WallsMembrane:
                case BuiltInCategory.OST_WallsDefault:
                    type = ObjectDesc.ObjectType.Wall;
                    break;

                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_FloorsStructure:
                case BuiltInCategory.OST_FloorsSubstrate:
                case BuiltInCategory.OST_FloorsInsulation:
                case BuiltInCategory.OST_FloorsFinish1:
                case BuiltInCategory.OST_FloorsFinish2:
                case BuiltInCategory.OST_FloorsMembrane:
                case BuiltInCategory.OST_FloorsDefault:
                // Structural framing is grouped with floors here; GetCollisionCategories lists it
                // alongside the floor categories too.
                case BuiltInCategory.OST_StructuralFraming:
                    type = ObjectDesc.ObjectType.Floor;
                    break;

                case BuiltInCategory.OST_Ceilings:
                case BuiltInCategory.OST_CeilingsStructure:
                case BuiltInCategory.OST_CeilingsSubstrate:
                case BuiltInCategory.OST_CeilingsInsulation:
                case BuiltInCategory.OST_CeilingsFinish1:
                case BuiltInCategory.OST_CeilingsFinish2:
                case BuiltInCategory.OST_CeilingsMembrane:
                case BuiltInCategory.OST_CeilingsDefault:
                    type = ObjectDesc.ObjectType.Ceiling;
                    break;

                case BuiltInCategory.OST_Roofs:
                case BuiltInCategory.OST_RoofsStructure:
                case BuiltInCategory.OST_RoofsSubstrate:
                case BuiltInCategory.OST_RoofsInsulation:
                case BuiltInCategory.OST_RoofsFinish1:
                case BuiltInCategory.OST_RoofsFinish2:
                case BuiltInCategory.OST_RoofsMembrane:
                case BuiltInCategory.OST_RoofsDefault:
                    type = ObjectDesc.ObjectType.Roof;
                    break;

                case BuiltInCategory.OST_Site:
                    type = ObjectDesc.ObjectType.Site;
                    break;

                // Ramps share the Stairs type with stairs; their sub-parts such as runs and
                // landings fall under Railing below.
                case BuiltInCategory.OST_Stairs:
                case BuiltInCategory.OST_Ramps:
                    type = ObjectDesc.ObjectType.Stairs;
                    break;

                case BuiltInCategory.OST_Columns:
                case BuiltInCategory.OST_StructuralColumns:
                    type = ObjectDesc.ObjectType.Column;
                    break;

                // Stair components are kept apart from OST_Stairs itself: runs, landings, supports
                // and stringers all become Railing, while the stair element stays Stairs.
                case BuiltInCategory.OST_StairsStringerCarriage:
                case BuiltInCategory.OST_StairsRailing:
                case BuiltInCategory.OST_StairsRailingBaluster:
                case BuiltInCategory.OST_StairsRailingRail:
                case BuiltInCategory.OST_StairsSupports:
                case BuiltInCategory.OST_StairsLandings:
                case BuiltInCategory.OST_StairsRuns:
                    type = ObjectDesc.ObjectType.Railing;
                    break;

                case BuiltInCategory.OST_Doors:
                    type = ObjectDesc.ObjectType.Door;
                    break;

                case BuiltInCategory.OST_Windows:
                // Mullions are reported as windows, so curtain wall grids read as glazing in the
                // viewer.
                case BuiltInCategory.OST_CurtainWallMullions:
                case BuiltInCategory.OST_CurtainWallMullionsCut:
                    type = ObjectDesc.ObjectType.Window;
                    break;

                case BuiltInCategory.OST_Furniture:
                    type = ObjectDesc.ObjectType.Furniture;
                    break;

                case BuiltInCategory.OST_Planting:
                    type = ObjectDesc.ObjectType.Planting;
                    break;

                case BuiltInCategory.OST_Entourage:
                    type = ObjectDesc.ObjectType.Entourage;
                    break;

                case BuiltInCategory.OST_DuctAccessory:
                case BuiltInCategory.OST_PipeAccessory:
                    type = ObjectDesc.ObjectType.Accessory;
                    break;
            }
            return type;
        }

        #endregion

        #region GetMinXYZ
        /// <summary>
        /// Scans all points and keeps the smallest X. The scan is seeded from points[0], so an
        /// empty list throws and callers must pass at least one point. The first point is compared
        /// with itself, which changes nothing.
        /// </summary>
        public static double GetMinX(this IList<XYZ> points)
        {
            var minX = points[0].X;
            foreach (var point in points)
            {
                minX = minX < point.X ? minX : point.X;
            }
            return minX;
        }

        /// <summary>
        /// Same scan as GetMinX but keeps the larger X; on a tie the earlier value stays.
        /// </summary>
        public static double GetMaxX(this IList<XYZ> points)
        {
            var maxX = points[0].X;
            foreach (var point in points)
            {
                maxX = maxX > point.X ? maxX : point.X;
            }
            return maxX;
        }

        /// <summary>
        /// Same single pass for Z, seeded from the first point; an empty list throws.
        /// </summary>
        public static double GetMinZ(this IList<XYZ> points)
        {
            var minZ = points[0].Z;
            foreach (var point in points)
            {
                minZ = minZ < point.Z ? minZ : point.Z;
            }
            return minZ;
        }

        /// <summary>
        /// Largest Z over the list, seeded from the first point.
        /// </summary>
        public static double GetMaxZ(this IList<XYZ> points)
        {
            var maxZ = points[0].Z;
            foreach (var point in points)
            {
                maxZ = maxZ > point.Z ? maxZ : point.Z;
            }
            return maxZ;
        }

        /// <summary>
        /// Largest Y over the list, seeded from the first point.
        /// </summary>
        public static double GetMaxY(this IList<XYZ> points)
        {
            var max = points[0].Y;
            foreach (var point in points)
            {
                max = max > point.Y ? max : point.Y;
            }
            return max;
        }

        /// <summary>
        /// Smallest Y over the list, seeded from the first point.
        /// </summary>
        public static double GetMinY(this IList<XYZ> points)
        {
            var min = points[0].Y;
            foreach (var point in points)
            {
                min = min < point.Y ? min : point.Y;
            }
            return min;
        }

        #endregion

        /// <summary>
        /// Call this when project units may have changed or documents were closed. Afterwards
        /// GetUnits rereads doc.GetUnits, and stale Document references are dropped from the cache.
        /// </summary>
        public static void ReinitUnits()
        {
            Units.Clear();
        }

        /// <summary>
        /// Returns the Units object stored on the first call for this document. A later change to
        /// the document's units is not seen until ReinitUnits runs.
        /// </summary>
        public static Autodesk.Revit.DB.Units GetUnits(Document doc)
        {
            Autodesk.Revit.DB.Units units = null;
            if (Units.TryGetValue(doc, out units))
                return units;

            // Add cannot throw on a duplicate here because TryGetValue just missed for this key.
            units = doc.GetUnits();
            Units.Add(doc, units);
            return units;
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RemoveTemTextureFolder()
        {
            // Deletes the Textures folder under the user's temp path recursively, with every file
            // in it.
            TempTextureFolder = Path.Combine(Path.GetTempPath(), "Textures");
            if (Directory.Exists(TempTextureFolder))
            {
                Directory.Delete(TempTextureFolder, true);
            }
        }

        /// <summary>
        /// Writes a display name for the parameter's group into groupParamName. The builder is
        /// cleared first, so a null parameter leaves it empty.
        /// </summary>
        public static void GetParameterGroup(Parameter parameter, StringBuilder groupParamName)
        {
            groupParamName.Clear();

            if (parameter == null)
                return;

            // For INVALID the localized label from LabelUtils is used; every other group is built
            // from its enum name.
            if (parameter.Definition.ParameterGroup == BuiltInParameterGroup.INVALID)
            {
                groupParamName.Append(LabelUtils.GetLabelFor(parameter.Definition.ParameterGroup));
            }
            else
            {
                // Remove and Replace act on the whole builder, which is why the earlier Clear
                // matters. Example: "PG_IDENTITY_DATA" becomes "IDENTITY_DATA" after Remove(0, 3),
                // then "IDENTITY DATA".
                groupParamName.Append(parameter.Definition.ParameterGroup.ToString()).Remove(0, 3).Replace('_', ' ');
            }
        }

        /// <summary>
        /// Treats the parameter's integer value as a workset id and returns that workset's name. An
        /// invalid id or a missing workset gives an empty string. Any exception, including one from
        /// a null parameter or document, is logged and also gives an empty string.
        /// </summary>
        public static string GetWorksetByParameter(Parameter parameter, Document doc)
        {
            var worksetName = string.Empty;
            try
            {
                int val = parameter.AsInteger();
                WorksetTable worksets = doc.GetWorksetTable();
                WorksetId wsId = new WorksetId(val);
                var workset = wsId == WorksetId.InvalidWorksetId ? null : worksets.GetWorkset(wsId);
                if (workset != null)
                    worksetName = workset.Name;
            }
            catch (Exception ex)
            {
                Log.Write("GetWorksetByParameter exception: {0}", ex.ToString());
            }
            return worksetName;
        }

        /// <summary>
        /// Clears val and appends a text form of the parameter based on its storage type. A null
        /// doc falls back to the current document from DocumentStack. StorageType.None matches no
        /// case and leaves val empty. The parameter itself must not be null.
        /// </summary>
        public static void GetParameterValue(Parameter parameter, Document doc, StringBuilder val)
        {
            val.Clear();
            if (doc == null)
                doc = DocumentStack.GetCurrentDocument();
            StorageType paramType = parameter.StorageType;
            switch (paramType)
            {
                case StorageType.ElementId:
                    // ElementId values show the referenced element's name; an id that resolves to
                    // no element appends nothing.
                    ElementId idParam = parameter.AsElementId();
                    Element document = doc.GetElement(idParam);
                    if (document != null)
                        val.Append(document.Name);
                    break;

                case StorageType.Double:
                    // Doubles go through the document's unit settings, so the text matches what
                    // Revit shows rather than internal units.
                    val.Append(FormatDoubleParameter(parameter, doc));
                    break;

                case StorageType.Integer:
                    // Integer values are written raw, so Yes/No parameters appear as 0 or 1.
                    val.Append(parameter.AsInteger().ToString());
                    break;

                case StorageType.String:
                    val.Append(parameter.AsString());
                    break;
            }
        }

        /// <summary>
        /// Looks up a "Location" value under the same subkey in three places: HKLM in the default
        /// view, then HKCU, then HKLM in the 64-bit view. The first string value naming an existing
        /// directory wins. Non-string values cast to null and are skipped, and an empty string
        /// means none matched.
        /// </summary>
        public static string GetLighterLocation()
        {
            var location = String.Empty;
            string regPath = @"Software\Daltalia LLC\Beldelin";

            RegistryKey localMachKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (localMachKey != null)
            {
                location = localMachKey.GetValue("Location") as string;
                if (location != null && Directory.Exists(location))
                {
                    return location;
                }
            }

            RegistryKey currentUserKey = Registry.CurrentUser.OpenSubKey(regPath, false);
            if (currentUserKey != null)
            {
                location = currentUserKey.GetValue("Location") as string;
                if (location != null && Directory.Exists(location))
                {
                    return location;
                }
            }

            // On a 32-bit process the first HKLM lookup is redirected to the 32-bit view, so this
            // explicit 64-bit view can find a value that lookup missed.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (baseKey != null)
                {
                    var regKey = baseKey.OpenSubKey(regPath, false);
                    if (regKey != null)
                    {
                        location = regKey.GetValue("Location") as string;
                        if (location != null && Directory.Exists(location))
                        {
                            return location;
                        }
                    }
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Reads extra texture folders from the user's Revit.ini, located under roaming
        /// AppData\Autodesk\Revit and the running version name. Only the first line that contains
        /// AdditionalRenderAppearancePaths is used. A missing file is logged as a warning, and any
        /// exception is logged without rethrowing.
        /// </summary>
        public static void SearchingAdditionalTexturePaths()
        {
            try
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                           "\\AutoDesk\\Revit\\" +
                           DocumentStack.GetCurrentDocument().Application.VersionName +
                           "\\Revit.ini";
                var line = string.Empty;
                if (File.Exists(path))
                {
                    Log.WriteOnce("Revit.ini was found: {0}", path);
                    using (var file = File.OpenText(path))
                    {
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.Contains("AdditionalRenderAppearancePaths"))
                            {
                                // Keeps the text after the first '='. If there is no '=', IndexOf
                                // returns -1, so Substring(0) keeps the whole line.
                                line = line.Substring(line.IndexOf('=') + 1);
                                // Entries are separated by '|'. For "X|..\Y", "X" is added as is
                                // and "..\Y" is joined to the add-in base directory.
                                // TryGetRealPath appends file names directly, so only entries
                                // ending in a separator can match there.
                                var data = line.Split('|');

                                foreach (var d in data)
                                {
                                    if (d.Contains(".."))
                                    {
                                        // Path.Combine keeps the ".." segment unresolved; the file
                                        // system resolves it when TryGetRealPath later calls
                                        // File.Exists.
                                        var dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, d);
                                        AdditionalTexturePaths.Add(dirPath);
                                        Log.WriteOnce("Additional path for textures added: {0}", dirPath);
                                    }
                                    else
                                    {
                                        AdditionalTexturePaths.Add(d);
                                        Log.WriteOnce("Additional path for textures added: {0}", d);
                                    }
                                }
                                // Stops after the first matching line, so later lines with the
                                // same key are ignored.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Log.WriteOnce("WARNING: Revit.ini was  not found: {0}", path);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("SearchingAddititonalTexturePaths", ex);
            }
        }


        /// <summary>
        /// Calls ReloadLatest on the active document up to three times. Success returns null. Each
        /// failure is logged and its message kept, and there is a 20 second pause before the next
        /// attempt. The last failure's message is returned, and the calling thread can block for
        /// about 40 seconds in the worst case.
        /// </summary>
        public static string TryReloadLatest()
        {
            var doc = UiApplication.ActiveUIDocument.Document;
            string errorMessage = null;
            int attempts = 3;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                using (new ralveto.Utils.LogStopwatch($"try {attempt} reload latest"))
                {
                    try
                    {
                        var loadOptions = new ReloadLatestOptions();
                        doc.ReloadLatest(loadOptions);
                        // Clears the message from an earlier failed attempt so a late success
                        // returns null.
                        errorMessage = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());

                        errorMessage = ex.Message;
                        // The pause is skipped after the final attempt, so a third failure returns
                        // at once.
                        if (attempt < attempts - 1)
                            Thread.Sleep(20000);
                    }
                }
            }
            Log.Write("Synchronize End");

            return errorMessage;
        }

        /// <summary>
        /// Frames the given elements in a 3D view. It joins their bounding boxes in model
        /// coordinates, places the eye one internal unit past the box's max corner on each axis,
        /// looks toward the box centre and sets the joined box as section box. If no element
        /// resolves, the view is left unchanged, and any exception is logged.
        /// </summary>
        public static void SetCameraForBcf(Document doc, View3D view, ICollection<string> atids)
        {
            try
            {
                List<Element> elems = atids.SelectedToElements(doc);
                BoundingBoxXYZ bbox = new BoundingBoxXYZ();
                // The box starts inverted (Max at MinValue, Min at MaxValue), so the first
                // element's corners replace both ends.
                bbox.Max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                bbox.Min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
                bool foundSmth = false;
                foreach (var e in elems)
                {
                    if (e != null)
                    {
                        // An element without a box in this view gives null here; the exception
                        // that follows lands in the catch below and leaves the view unchanged.
                        var box = e.get_BoundingBox(view);
                        // Box corners are local to the box transform, so both are mapped to model
                        // coordinates before they are merged.
                        var max = box.Transform.OfPoint(box.Max);
                        var min = box.Transform.OfPoint(box.Min);
                        bbox.Min = new XYZ(bbox.Min.X < min.X ? bbox.Min.X : min.X,
                            bbox.Min.Y < min.Y ? bbox.Min.Y : min.Y, bbox.Min.Z < min.Z ? bbox.Min.Z : min.Z);
                        bbox.Max = new XYZ(bbox.Max.X > max.X ? bbox.Max.X : max.X,
                            bbox.Max.Y > max.Y ? bbox.Max.Y : max.Y, bbox.Max.Z > max.Z ? bbox.Max.Z : max.Z);
                        foundSmth = true;
                    }
                }
                if (foundSmth)
                {
                    XYZ ct = bbox.Max.Add(bbox.Min) / 2;
                    var position = bbox.Max + new XYZ(1, 1, 1);
                    // ViewOrientation3D takes the eye position as its first argument, so this
                    // variable holds the eye, not the point looked at.
                    var target = position;
                    var standardL = (ct - position).Normalize();
                    // Builds an up vector perpendicular to the view direction d: (dx, dy,
                    // -(dx²+dy²)/dz) has a zero dot product with d. For d = (-1,-1,-1)/√3 this
                    // gives (-1,-1,2)/√6, which points upward. A horizontal d uses world Z
                    // instead, which is already perpendicular.
                    XYZ UpAsForSO = standardL.Z == 0
                        ? new XYZ(0, 0, 1)
                        : new XYZ(standardL.X, standardL.Y, -(standardL.X * standardL.X + standardL.Y * standardL.Y) / standardL.Z)
                            .Normalize();
                    var orientation3D = new ViewOrientation3D(target, UpAsForSO, standardL);
                    view.SetOrientation(orientation3D);
                    view.SetSectionBox(bbox);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during calculation of camera position by selected elements {0}", ex.ToString());
            }
        }

        /// <summary>
        /// For a workshared document, relinquishes everything the user holds through
        /// RelinquishOptions(true). A null or non-workshared document is ignored, and a failure is
        /// logged rather than thrown.
        /// </summary>
        public static void RelinquishDocument(Document doc)
        {
            try
            {
                if (doc != null && doc.IsWorkshared)
                {
                    Log.Write("relinquishOwnership for workshared doc..");
                    WorksharingUtils.RelinquishOwnership(doc, new RelinquishOptions(true),
                        new TransactWithCentralOptions());
                }
            }
            catch (Exception ex)
            {
                Log.Write("Relinquish Ownership fail : " + ex.Message);
            }
        }

        /// <summary>
        /// Estimates an eye point for an orthographic 3D view. It makes the view active, runs
        /// RetraceOrtho, restores the previous view and closes the view's window if it was not open
        /// before. It returns null when UiDocument or the view is null, when the view belongs to
        /// another document, or when the estimate fails early.
        /// </summary>
        public static XYZ OrthoToPerspective(View3D view3d)
        {
            XYZ position = null;
            try
            {
                if (UiDocument != null && view3d != null)
                {
                    Document doc = UiDocument.Document;
                    View activeView = UiDocument.ActiveView;
                    if (view3d.Document.Equals(doc))
                    {
                        try
                        {
                            using (LogStopwatch.New("compute pos for ortho cam '" + view3d.Name + "'"))
                            {
                                // Activate the current view
                                var viewIsNotOpen = UiDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view3d.Id) == null;
                                UiDocument.ActiveView = view3d;

                                // Do retraces to get estimate of the 'eye'
                                position = RetraceOrtho(view3d, UiDocument, position);

                                // Restore the current view
                                UiDocument.ActiveView = activeView;
                                try
                                {
                                    // A window opened only for this estimate is closed again, but
                                    // only while another view stays open.
                                    if (viewIsNotOpen && UiDocument.GetOpenUIViews().Count > 1)
                                    {
                                        foreach (UIView uv in UiDocument.GetOpenUIViews())
                                        {
                                            if (uv.ViewId == view3d.Id)
                                            {
                                                uv.Close();
                                                break;
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log.Write("Exception occurred in OrtoToPerspective by clising view : {0}", ex);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.Write("Exception occurred in OrtoToPerspective : {0}", ex);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("OrtoToPerspective", e);
            }

            return position;
        }

        /// <summary>
        /// Strips the suffix Revit adds to link instance names by keeping everything up to and
        /// including the first ".rvt", or ".ifc" if there is none, ignoring case. Example:
        /// "Tower.rvt : 2 : Shared" gives "Tower.rvt". Non-link instances, and names with neither
        /// extension, return Name unchanged.
        /// </summary>
        public static string GetLinkInstanceFileName(Instance li)
        {
            if (li is RevitLinkInstance)
            {
                var name = li.Name;

                string GetInstFileName(string ext)
                {
                    var idx = name.IndexOf(ext, StringComparison.InvariantCultureIgnoreCase);
                    // idx > 0 means a name that begins with the extension is not cut.
                    if (idx > 0)
                    {
                        idx = idx + ext.Length;
                        return name.Substring(0, idx);
                    }

                    return null;
                }

                var linkName = GetInstFileName(".rvt") ?? GetInstFileName(".ifc");
                if (linkName != null)
                {
                    return linkName;
                }
            }

            return li.Name;
        }

        /// <summary>
        /// Returns only the file-name part of GetDocName; for example "dir\Tower.rvt" gives
        /// "Tower.rvt". The fixed names for null or invalid documents come through unchanged.
        /// </summary>
        public static string GetDocId(Document document)
        {
            return Path.GetFileName(GetDocName(document));
        }

        /// <summary>
        /// Drops every cached name so the next GetDocName recomputes names with the current
        /// LinkPathToAbsolutePath contents.
        /// </summary>
        public static void ClearDocNameCache()
        {
            DocNames.Clear();
        }

        /// <summary>
        /// Removes one document's cached name, for example before that document is closed or
        /// renamed.
        /// </summary>
        public static void RemoveDocFromNameCache(Document document)
        {
            if (DocNames.ContainsKey(document))
            {
                DocNames.Remove(document);
            }
        }

        /// <summary>
        /// Returns a stable file-like name for a document. Null gives "nulldocument.rvt", an
        /// invalid object gives "invaliddocument.rvt" with a warning, and otherwise the cached
        /// value is used. On a miss, a path registered as a value in LinkPathToAbsolutePath is
        /// replaced by its key, and otherwise PathName is used. An unsaved document falls back to
        /// its Title with ".rvt" appended, or to "noname.rvt".
        /// </summary>
        public static string GetDocName(Document document)
        {
            if (document == null)
            {
                return "nulldocument.rvt";
            }
            if(!document.IsValidObject)
            {
                Log.WarningOnce(3, "GetDocName : document.IsValidObject");
                return "invaliddocument.rvt";
            }

            string docName;
            try
            {
                // A lookup that throws clears the whole cache and falls through, so the name is
                // recomputed.
                if (DocNames.TryGetValue(document, out docName))
                    return docName;
            }
            catch (Exception ex)
            {
                Log.Write("error getting docName from cache : [{0}]", ex.Message);
                DocNames.Clear();
            }

            // When no value matches, FirstOrDefault yields a default pair whose Key is null, so ??
            // falls back to PathName. If several keys map to this path, the first in dictionary
            // order wins.
            docName = LinkPathToAbsolutePath?.FirstOrDefault(pair => pair.Value == document.PathName).Key ?? document.PathName;
            if (string.IsNullOrEmpty(docName))
            {
                docName = document.Title;
                if (string.IsNullOrEmpty(docName))
                {
                    docName = "noname.rvt";
                }
                else if (!docName.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                {
                    docName += ".rvt";
                }
            }

            try
            {
                // If the insert throws, the cache is cleared, but the computed name is still
                // returned.
                DocNames.Add(document, docName);
            }
            catch (Exception ex)
            {
                Log.Write("error adding docName to cache : [{0}]", ex.Message);
                DocNames.Clear();
            }

            return docName;
        }

        /// <summary>
        /// Visits the document and then, depth first, every loaded link document under it, calling
        /// action on each. When action returns false, the traversal stops and false passes up every
        /// level. Unloaded links are skipped. A document reached through several link instances is
        /// visited once per instance. While walking, it records where a link's loaded path differs
        /// from its user-visible absolute path.
        /// </summary>
        public static bool TraverseDocs(Document doc, Func<Document, bool> action)
        {
            var collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_RvtLinks);
            // action runs before this document's links are visited, so a parent is always handled
            // before its children.
            if (!action(doc))
                return false; // break function
            foreach (var elem in collector)
            {
                var li = elem as RevitLinkInstance;
                if (li != null && li.GetLinkDocument() != null)
                {
                    var lt = doc.GetElement(li.GetTypeId()) as RevitLinkType;
                    if (lt != null)
                    {
                        try
                        {
                            var extFileRef = lt.GetExternalFileReference();
                            if (extFileRef != null)
                            {
                                var absP = ModelPathUtils.ConvertModelPathToUserVisiblePath(extFileRef.GetAbsolutePath());
                                var linkDocPath = li.GetLinkDocument().PathName;
                                if (absP != linkDocPath)
                                {
                                    // Add throws on a key already present; the empty catch keeps
                                    // the first mapping and the recursion below still runs.
                                    LinkPathToAbsolutePath.Add(linkDocPath, absP);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!TraverseDocs(li.GetLinkDocument(), action))
                        return false;
                }
            }

            return true;
        }
        /// <summary>
        /// True only for server model paths whose central server path contains "https:"; local file
        /// paths give false.
        /// </summary>
        public static bool A360IsPath(string docPath)
        {
            ModelPath documentPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(docPath);
            if (documentPath.ServerPath && documentPath.CentralServerPath.Contains("https:"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the active workshared cloud model and its loaded cloud-hosted links to their newest
        /// local copies in Revit's CollaborationCache folder for the running version. It finds the
        /// project folder by project GUID, then each model file by model GUID, and records the
        /// result through UpdateLocalPath. Non-server models are only logged, and exceptions are
        /// logged without rethrowing.
        /// </summary>
        public static void A360SearchingLocalCopyForProject()
        {
            if (UiApplication == null)
                return;

            var version = UiApplication.Application.VersionName;
            var cacheRootFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Autodesk\\Revit",
                version,
                "CollaborationCache");
            Document doc = UiApplication.ActiveUIDocument.Document;
            var projPath = doc.IsWorkshared ? doc.GetWorksharingCentralModelPath() : null;
            try
            {
                if (projPath != null && projPath.ServerPath)
                {
                    var gId = projPath.GetProjectGUID();
                    // An empty project GUID gives nothing to search for, so the method returns
                    // without changes.
                    if (gId == System.Guid.Empty)
                        return;

                    // Returns null when no folder path contains the GUID; the file search then
                    // throws into the catch below, so no links are mapped.
                    var projLocation = HierarchicalSearchProjectDir(gId.ToString(), cacheRootFolder);
                    var modelGuid = projPath.GetModelGUID();
                    // docPath is null when no cached file carries the model GUID; the host mapping
                    // is still written in that case, unlike the link mappings below.
                    var docPath = FindA360FilePathLocal(modelGuid.ToString(), projLocation, null);
                    UpdateLocalPath(doc.PathName, docPath);
                    var collector = new FilteredElementCollector(doc);
                    var links = collector.OfCategory(BuiltInCategory.OST_RvtLinks);
                    foreach (var instance in links)
                    {
                        var li = instance as RevitLinkInstance;
                        if (li != null && li.GetLinkDocument() != null)
                        {
                            var linkDoc = li.GetLinkDocument();
                            if (linkDoc.IsWorkshared)
                            {
                                var clPath = linkDoc.GetWorksharingCentralModelPath();
                                // Only links whose central model is on an https server are mapped;
                                // other workshared links keep their own paths.
                                if (clPath != null && clPath.ServerPath && clPath.CentralServerPath.Contains("https:"))
                                {
                                    modelGuid = clPath.GetModelGUID();
                                    docPath = FindA360FilePathLocal(modelGuid.ToString(), projLocation, null);
                                    if (docPath != null)
                                    {
                                        UpdateLocalPath(linkDoc.PathName, docPath);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Log.Write("Can't get suitable Model Path");
                }
            }
            catch (Exception e)
            {
                DorviLin.Write("Exception occured in A360SearchingLocalCopyForProject {0}", e.ToString());
            }
        }

        /// <summary>
        /// Maps key_path to val_path, overwriting any earlier value and logging a warning when the
        /// value changes. Identical paths are skipped so a document never maps to itself.
        /// </summary>
        static void UpdateLocalPath(string key_path, string val_path)
        {
            if (key_path == val_path)
                return;
            string p;
            if (LinkPathToAbsolutePath.TryGetValue(key_path, out p))
            {
                if (val_path != p)
                {
                    Log.Write("Warning: local path {0} was updated to {1} for doc {2}", p, val_path, key_path);
                }
            }
            LinkPathToAbsolutePath[key_path] = val_path;
        }

        /// <summary>
        /// Same pre-order, stop-on-false traversal as TraverseDocs, but also passes a transform.
        /// The caller's tr goes to the root document only, and each link document receives its own
        /// instance's GetTotalTransform unchanged.
        /// </summary>
        public static bool TraverseLinkDocs(Document doc, Transform tr, Func<Document, Transform, bool> action)
        {
            var collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_RvtLinks);
            if (!action(doc, tr))
                return false; // break function
            foreach (var elem in collector)
            {
                var li = elem as RevitLinkInstance;
                if (li != null && li.GetLinkDocument() != null)
                {
                    if (!TraverseLinkDocs(li.GetLinkDocument(), li.GetTotalTransform(), action))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a tree over a document, its links and point clouds. action is called for each
        /// node, with a null instance at the root, and returns the node that becomes the parent of
        /// that node's children. A null document marks a leaf, either an unloaded link or a point
        /// cloud. doneLink is a progress callback invoked after each document's links, after each
        /// point cloud and for each unloaded link.
        /// </summary>
        public static bool TraverseLinkDocsWithParent(Instance instance, Document document, Transform totalTransform, VimedTreeNode parent, Func<Instance, Document, Transform, VimedTreeNode, VimedTreeNode> action, Action doneLink = null)
        {
            bool isRoot = (instance == null);
            // action runs before the null check, so unloaded links and point clouds still get a
            // node.
            parent = action(instance, document, totalTransform, parent);

            if (document == null)
            {
                if (instance is RevitLinkInstance)
                {
                    if(doneLink != null)
                        doneLink();
                }
                return true;
            }

            try
            {
                var collector = new FilteredElementCollector(document);
                // The collector is not limited to one element class, so it returns link types as
                // well as link instances.
                collector.OfCategory(BuiltInCategory.OST_RvtLinks);

                RevitLinkType rlt = null;
                foreach (var elem in collector)
                {
                    if (elem is RevitLinkInstance li)
                    {
                        var linkDoc = li.GetLinkDocument();
                        // At the root, unloaded links are still visited with a null document so
                        // they appear in the tree; below the root they are skipped.
                        if ((!isRoot && linkDoc == null))
                        {
                            continue;
                        }
                        if (!TraverseLinkDocsWithParent(li, linkDoc, li.GetTotalTransform(), parent, action, doneLink))
                            return false;
                        continue;
                    }
                    else if (elem is RevitLinkType lt)
                    {
                        rlt = lt;
                    }

                    // For a link type whose attachment is Nested, its name is recorded in the
                    // parent node's nestedLinks set, which is created on first use.
                    if (parent != null && rlt != null && rlt.AttachmentType == AttachmentType.Nested)
                    {
                        if (parent.nestedLinks == null)
                        {
                            parent.nestedLinks = new HashSet<string>();
                        }
                        parent.nestedLinks.Add(elem.Name);
                    }
                }
            }
            finally
            {
                // In finally, so the progress callback still fires when a nested traversal throws.
                if (doneLink != null)
                    doneLink();
            }

            // pointcloud mgmt
            using (var collector2 = new FilteredElementCollector(document))
            {
                collector2.OfCategory(BuiltInCategory.OST_PointClouds);
                foreach (var e in collector2)
                {
                    PointCloudInstance pci = e as PointCloudInstance;
                    if (pci != null)
                    {
                        PointCloudType pct = document.GetElement(pci.GetTypeId()) as PointCloudType;
                        if (pct == null)
                        {
                            Log.Warning("pointCloudType is null");
                            continue;
                        }

                        try
                        {
                            Transform pcTt = pci.GetTotalTransform();
                            if (totalTransform != null)
                            {
                                // The point cloud's own placement is applied first, then the
                                // transform of the document that holds it.
                                pcTt = totalTransform * pcTt;
                            }
                            // Passing a null document makes the recursive call a leaf. A point
                            // cloud instance is not a RevitLinkInstance, so the doneLink call in
                            // the finally below is the only one it gets.
                            if (!TraverseLinkDocsWithParent(pci, null, pcTt, parent, action, doneLink))
                                return false;
                        }
                        finally
                        {
                            if (doneLink != null)
                                doneLink();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns every ViewSheetSet in the document, including an empty list when there are none.
        /// </summary>
        public static IList<Element> GetSheetSets(Document doc)
        {
            var collector = new FilteredElementCollector(doc);
            return collector.OfClass(typeof(ViewSheetSet)).ToElements();
        }

        /// <summary>
        /// Re-expresses a Revit transform in viewer axes, with the X flip enabled.
        /// </summary>
        public static vim.Transform_d ToViewerCs(this Transform t)
        {
            return ToEvvirelCs(t, true);
        }

        /// <summary>
        /// Exports the current view of the current document as a JPEG of pixel size 694 to
        /// thumb.jpg in the temp folder. It streams that file into the project's preview and then
        /// deletes it. Path.GetTempPath ends with a separator, so plain concatenation forms a valid
        /// path. Failures are logged, and a file written before the failure may stay behind.
        /// </summary>
        public static void CreatePreview(vimexp.Project project)
        {
            try
            {
                var tempFile = Path.GetTempPath() + "thumb.jpg";

                ImageExportOptions imageExport = new ImageExportOptions
                {
                    FilePath = tempFile,
                    FitDirection = FitDirectionType.Vertical,
                    HLRandWFViewsFileType = ImageFileType.JPEGMedium,
                    ImageResolution = ImageResolution.DPI_300,
                    ShouldCreateWebSite = false,
                    PixelSize = 694,
                };
                DocumentStack.GetCurrentDocument().ExportImage(imageExport);
                using (var stream = new FileStream(tempFile, FileMode.Open))
                {
                    project.WritePreview(stream);
                }
                if(File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch(Exception ex)
            {
                Log.Write("FAILED CreatePreview : '{0}'", ex.ToString());
            }
        }

        /// <summary>
        /// Returns six axis-aligned planes for the box in Revit axes, ignoring the box transform.
        /// Each normal points outward, and dist holds the raw face coordinate, for the negative
        /// normals too. Example: Min.X = 2 gives normal (-1,0,0) with dist 2.
        /// </summary>
        public static List<SMarker.Plane> CreatePlanesByBoundingBox(BoundingBoxXYZ bb)
        {
            var planes = new List<SMarker.Plane>();

            var p = new SMarker.Plane() {dist = (float) bb.Max.X, normal = new vim.Vector3() {x = 1, y = 0, z = 0}};
            planes.Add(p);

            p = new SMarker.Plane() {dist = (float) bb.Min.X, normal = new vim.Vector3() {x = -1, y = 0, z = 0}};
            planes.Add(p);

            p = new SMarker.Plane() {dist = (float) bb.Max.Y, normal = new vim.Vector3() {x = 0, y = 1, z = 0}};
            planes.Add(p);

            p = new SMarker.Plane() {dist = (float) bb.Min.Y, normal = new vim.Vector3() {x = 0, y = -1, z = 0}};
            planes.Add(p);

            p = new SMarker.Plane() {dist = (float) bb.Max.Z, normal = new vim.Vector3() {x = 0, y = 0, z = 1}};
            planes.Add(p);

            p = new SMarker.Plane() {dist = (float) bb.Min.Z, normal = new vim.Vector3() {x = 0, y = 0, z = -1}};
            planes.Add(p);

            return planes;
        }

        /// <summary>
        /// Returns the document's active view only when it is a 3D view; otherwise null, with
        /// nothing logged.
        /// </summary>
        public static View3D Get3DView(Document doc)
        {
            View3D view;

            if ((view = doc.ActiveView as View3D) != null)
            {
                Log.Write("ActiveView = '{0}'", view.Name);
                return view;
            }

            return null;
        }

        /// <summary>
        /// Copies the site location into the viewer type, converting latitude and longitude from
        /// radians to degrees (0.5 rad is about 28.65°). Elevation is copied unchanged.
        /// </summary>
        public static vim.SiteLocation GetSiteLocation(Document doc)
        {
            var siteLocation = doc.SiteLocation;
            if (siteLocation == null)
                return null;

            return new vim.SiteLocation
            {
                Elevation = siteLocation.Elevation,
                Latitude = FromRad(siteLocation.Latitude),
                Longitude = FromRad(siteLocation.Longitude),
                PlaceName = siteLocation.PlaceName
            };
        }

        /// <summary>
        /// false subscribes OnFailuresProcessing; true unsubscribes it unless
        /// QuitOpeningWorksetsDialog is set. Calls should be paired, because each subscription adds
        /// one more invocation of the handler.
        /// </summary>
        public static void LinksOperation(bool isReload)
        {
            if (!isReload)
            {
                UiApplication.Application.FailuresProcessing += OnFailuresProcessing;
            }
            else
            {
                if (!Evvirel.RevitToEvvirel.InternalInstance.QuitOpeningWorksetsDialog)
                {
                    UiApplication.Application.FailuresProcessing -= OnFailuresProcessing;
                }
            }
        }

        /// <summary>
        /// Uses the min corner of the first project base point element's model bounding box as its
        /// position; returns zero with a warning when the document has none.
        /// </summary>
        public static XYZ GetProjectBasePoint(Document doc)
        {

            var filter = new ElementCategoryFilter(BuiltInCategory.OST_ProjectBasePoint);
            var collector = new FilteredElementCollector(doc);
            var projectBasePoint = collector.WherePasses(filter).FirstOrDefault();

            if (projectBasePoint == null)
            {
                Log.Write("Warning! Project Base Point not found.");
                return XYZ.Zero;
            }

            // get_BoundingBox(null) asks for the model box, not one in a view.
            return projectBasePoint.get_BoundingBox(null).Min;
        }

        /// <summary>
        /// Reads the active project location's offsets and angle at the internal origin (0,0,0);
        /// null when the document has no active location.
        /// </summary>
        public static ProjectPosition GetProjectPosition(Document doc)
        {
            if (doc.ActiveProjectLocation == null)
            {
                return null;
            }

            return doc.ActiveProjectLocation.GetProjectPosition(new XYZ(0, 0, 0));
        }

        /// <summary>
        /// Survey values are filled only for a host document that has a project position; linked
        /// documents keep a default SProjectLocation. The base point is copied without axis
        /// conversion.
        /// </summary>
        public static ModelBasePoints GetModelBasePoints(Document doc)
        {
            var new_sp = new SProjectLocation();

            var projectPosition = GetProjectPosition(doc);
            if (!doc.IsLinked && projectPosition != null)
            {
                new_sp.EastWest = projectPosition.EastWest;
                new_sp.NorthSouth = projectPosition.NorthSouth;
                new_sp.Angle = projectPosition.Angle;
                new_sp.Elevation = projectPosition.Elevation;
            }

            return new ModelBasePoints()
            {
                survey_point = new_sp,
                project_base_point = ToSVector3d(GetProjectBasePoint(doc), false)
            };
        }

        #region Sheet Utils

        /// <summary>
        /// Resolves a sheet's viewport ids to Viewport elements lazily and drops any that do not
        /// resolve to one.
        /// </summary>
        public static IEnumerable<Viewport> GetAllViewports(ViewSheet viewSheet)
        {
            return viewSheet.GetAllViewports()
                .Select(sheetViewportId => viewSheet.Document.GetElement(sheetViewportId) as Viewport)
                .Where(sheetViewport => sheetViewport != null);
        }

        /// <summary>
        /// Returns the first viewport whose box outline contains the point within 0.001 internal
        /// units, or null.
        /// </summary>
        public static Viewport GetFocusedViewport(ViewSheet viewSheet, XYZ screenCenter)
        {
            return GetAllViewports(viewSheet)
                .FirstOrDefault(sheetViewport => sheetViewport.GetBoxOutline().Contains(screenCenter, 0.001));
        }

        /// <summary>
        /// Returns the first viewport on the sheet that shows the given view, or null.
        /// </summary>
        public static Viewport GetFirstCompatibleViewport(ViewSheet viewSheet, ElementId viewId)
        {
            return GetAllViewports(viewSheet).FirstOrDefault(sheetViewport => sheetViewport.ViewId == viewId);
        }

        /// <summary>
        /// Fills request's camera and section cuts from the view shown in a viewport. A null
        /// viewport does nothing. Any exception is swallowed, so request may end up partly filled.
        /// </summary>
        public static void CalculateCameraByViewport(UIApplication uiApp, vim.Switchback.ToIssue_Request request,
            Autodesk.Revit.DB.Viewport viewport, XYZ issueCenterRelative)
        {
            if (viewport == null)
                return;

            try
            {
                var viewOfViewport = viewport.Document.GetElement(viewport.ViewId) as View;
                CalculateCamera(uiApp, request, viewport, viewOfViewport, issueCenterRelative);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a switchback camera from a 3D view. ViewDirection points toward the viewer, so it
        /// is negated to get the forward direction. Position, forward, up and target are converted
        /// to viewer axes (-X, Z, -Y), and the field of view is fixed at 50. Without a target,
        /// HasTarget is false and Target is the zero vector.
        /// </summary>
        public static vim.Switchback.CameraSwitchback GetCameraTransform(
            View3D view3D, XYZ position, float viewToWorldScale, XYZ target = null)
        {
            XYZ forward = (view3D.ViewDirection * -1).Normalize();
            XYZ up = view3D.UpDirection.Normalize();

            return new vim.Switchback.CameraSwitchback
            {
                Type = view3D.IsPerspective
                    ? vim.CameraTransform5.CameraType.Perspective
                    : vim.CameraTransform5.CameraType.Orthographic,
                Position = position.ToViewer().ToVector3d(),
                Forward = forward.ToViewer().ToVector3(),
                Up = up.ToViewer().ToVector3(),
                FieldOfView = 50.0f,
                ViewToWorldScale = viewToWorldScale,
                HasTarget = target != null,
                Target = target != null ? target.ToViewer().ToVector3d() : new vim.Vector3d(0, 0, 0)
            };
        }

        /// <summary>
        /// Returns the view's section box as six planes, or null when the box is missing, disabled
        /// or inactive. Each plane keeps points on the inner side where normal·p + dist ≥ 0.
        /// Example: with an identity transform and X from 2 to 8, the planes are normal +X with
        /// dist -2 and normal -X with dist 8, and x = 5 gives 3 for both. The normal is converted
        /// with ToSVector3, an orthonormal mapping that keeps dot products when points are
        /// converted the same way.
        /// </summary>
        public static List<vim.SPlane5> GetSectionCuts(View3D view3D)
        {
            var box = view3D.GetSectionBox();
            // ReSharper disable once InvertIf
            if (box == null || !box.Enabled || !view3D.IsSectionBoxActive)
            {
                // ReSharper disable once RedundantJumpStatement
                return null;
            }

            var sectionCuts = new List<vim.SPlane5>();

            // Captures box and sectionCuts; it receives the negated outward direction and flips it
            // back for the normal.
            void ProcessSectionBoxPlane(XYZ localBasis, double magnitude)
            {
                var plane = new vim.SPlane5
                {
                    normal = ToSVector3(-localBasis),
                    dist = localBasis.DotProduct(box.Transform.Origin) + magnitude,
                };
                sectionCuts.Add(plane);
            }

            // ReSharper disable PossibleNullReferenceException
            var localBasisZ = box.Transform.BasisX.Normalize();
            ProcessSectionBoxPlane(-localBasisZ, -box.Min.X);
            ProcessSectionBoxPlane(localBasisZ, box.Max.X);

            var localBasisX = box.Transform.BasisY.Normalize();
            ProcessSectionBoxPlane(-localBasisX, -box.Min.Y);
            ProcessSectionBoxPlane(localBasisX, box.Max.Y);

            var localBasisY = box.Transform.BasisZ.Normalize();
            ProcessSectionBoxPlane(-localBasisY, -box.Min.Z);
            ProcessSectionBoxPlane(localBasisY, box.Max.Z);
            // ReSharper restore PossibleNullReferenceException
            return sectionCuts;
        }
        #endregion

        /// <summary>
        /// Signature of the plane-building callback CalculateCamera uses for its section cuts.
        /// </summary>
        internal delegate void ProcessSectionBoxPlaneDelegate(XYZ basis, double magnitude);

        /// <summary>
        /// Returns the view's crop box transform, preceded by a 90° turn about Z around the view
        /// outline's centre when the viewport is rotated. Clockwise uses +π/2 and the other
        /// rotation -π/2. tt * tr applies the rotation first and the crop transform after it.
        /// </summary>
        public static Transform RotateSheetTransform(ViewportRotation rot, View view)
        {
            Transform tt = view.CropBox.Transform;

            if (rot == ViewportRotation.None)
                return tt;

            var outline = view.Outline;
            // The outline is in sheet UV units, so it is scaled by the view scale. Example:
            // outline from (0,0) to (0.5,0.3) at scale 100 gives centre (25,15).
            var center = outline.Max.Add(outline.Min) * view.Scale / 2;
            var cp = new XYZ(center.U, center.V, 0);

            double angle = rot == ViewportRotation.Clockwise
                    ? Math.PI / 2
                    : -Math.PI / 2;

            var tr = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, cp);
            return tt * tr;
        }

        #region Helper Functions

        /// <summary>
        /// Returns the open UIView showing the active graphical view, or null when none matches.
        /// </summary>
        public static UIView GetActiveUiView(UIDocument uiDocument)
        {
            return uiDocument.GetOpenUIViews().FirstOrDefault(uiView => uiView.ViewId.Equals(uiDocument.ActiveGraphicalView.Id));
        }

        /// <summary>
        /// Exports the document's views to snapshot.jpg in the temp folder. The pixel size is the
        /// active window's width, or 1024 when there is no active window. It then writes a
        /// 300-pixel-wide copy to small_snapshot.jpg and returns both files as byte buffers. A
        /// failed read leaves that buffer null but still returns the snapshot; any other failure
        /// returns null.
        /// </summary>
        public static SMarker.Snapshot GetSnapshot(UIDocument uiDocument, Document document)
        {
            var snapshotFile = Path.Combine(Path.GetTempPath(), "snapshot.jpg");
            var smallSnapshotFile = Path.Combine(Path.GetTempPath(), "small_snapshot.jpg");

            try
            {
                int GetPixelSize(UIView uiView)
                {
                    if(uiView != null)
                    {
                        var rect = uiView.GetWindowRectangle();
                        return (rect.Right - rect.Left);
                    }
                    return 1024;
                }

                ImageExportOptions imageExport = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FitDirection = FitDirectionType.Vertical,
                    ShadowViewsFileType = ImageFileType.JPEGMedium,
                    HLRandWFViewsFileType = ImageFileType.JPEGMedium,
                    ImageResolution = ImageResolution.DPI_300,
                    ShouldCreateWebSite = false,
                    FilePath = snapshotFile,
                    PixelSize = GetPixelSize(GetActiveUiView(uiDocument)),
                };
                document.ExportImage(imageExport);

                #region Scale down snapshot to Width =  300px

                // Image.FromFile keeps the file open until disposed, so the original is read back
                // only after this block ends.
                using (var image = Image.FromFile(snapshotFile))
                {
                    // Prepare values for new image
                    float scale = ((float)image.Width / (float)300);
                    int nHeight = (int)Math.Round(image.Height / scale);
                    var rect = new System.Drawing.Rectangle(0, 0, 300, nHeight);

                    using (var newImage = new Bitmap(300, nHeight))
                    {
                        newImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                        // Draw original image to new image
                        using (var graph = Graphics.FromImage(newImage))
                        {
                            graph.CompositingMode = CompositingMode.SourceCopy;
                            graph.CompositingQuality = CompositingQuality.HighQuality;
                            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graph.SmoothingMode = SmoothingMode.HighQuality;
                            graph.PixelOffsetMode = PixelOffsetMode.HighQuality;

                            using (var wrapMode = new ImageAttributes())
                            {
                                // Mirrored tiling stops the bicubic filter from blending a
                                // transparent border into the edge pixels.
                                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                                graph.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                            }
                        }
                        newImage.Save(smallSnapshotFile, ImageFormat.Jpeg);
                    }
                }
                #endregion

                // Read failures are logged and give null, so one unreadable file does not drop the
                // other buffer.
                byte[] TryReadAllBytesByPath(string path)
                {
                    try
                    {
                        return File.ReadAllBytes(path);
                    }
                    catch (Exception ex)
                    {
                        DorviLin.Write("{0}", ex.ToString());
                    }

                    return null;
                }

                return new SMarker.Snapshot
                {
                    filename = "snapshot.jpg",
                    buffer_original = TryReadAllBytesByPath(snapshotFile),
                    buffer_small = TryReadAllBytesByPath(smallSnapshotFile),
                    sub_markups_type = (int)SMarker.PinMarkupType.Snapshot,
                };
            }
            catch (Exception ex)
            {
                DorviLin.Write("{0}", ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Moves a box-local point p onto a box face along dir, then maps it to world coordinates.
        /// An axis counts only when its alignment with dir exceeds 0.8 in magnitude, about 37° or
        /// less. Each axis test starts again from p, so a later matching axis replaces an earlier
        /// result. A positive direction selects Max.X, Min.Y and Max.Z, and a negative one selects
        /// the opposite faces. Example: dir (0,0,1) with an identity transform sets z to Max.Z; a
        /// 45° dir between X and Z matches no axis and returns p transformed.
        /// </summary>
        public static XYZ GetIntersectionBoxWithViewVector(XYZ p, BoundingBoxXYZ box, XYZ dir)
        {
            XYZ resP = p;
            var eps = 0.8;
            var fDir = box.Transform.BasisX.Normalize().DotProduct(dir);
            if (fDir > eps)
            {
                resP = new XYZ(box.Max.X, p.Y, p.Z);
            }
            else if (fDir < -eps)
            {
                resP = new XYZ(box.Min.X, p.Y, p.Z);
            }
            fDir = box.Transform.BasisY.Normalize().DotProduct(dir);
            if (fDir > eps)
            {
                resP = new XYZ(p.X, box.Min.Y, p.Z);
            }
            else if (fDir < -eps)
            {
                resP = new XYZ(p.X, box.Max.Y, p.Z);
            }
            fDir = box.Transform.BasisZ.Normalize().DotProduct(dir);
            if (fDir > eps)
            {
                resP = new XYZ(p.X, p.Y, box.Max.Z);
            }
            else if (fDir < -eps)
            {
                resP = new XYZ(p.X, p.Y, box.Min.Z);
            }

            resP = box.Transform.OfPoint(resP);

            return resP;
        }

        /// <summary>
        /// Rejects drafting views, legends, schedules, column schedules and 3D views; every other
        /// view type passes.
        /// </summary>
        public static bool IsViewSuitableFor3DOverlay(View view)
        {
            return view.ViewType != ViewType.DraftingView &&
                   view.ViewType != ViewType.Legend &&
                   view.ViewType != ViewType.Schedule &&
                   view.ViewType != ViewType.ThreeD &&
                   view.ViewType != ViewType.ColumnSchedule;
        }

        /// <summary>
        /// Same exclusions as IsViewSuitableFor3DOverlay except that 3D views and column schedules
        /// are accepted.
        /// </summary>
        public static bool IsViewSuitableForIssueBinding(View view)
        {
            return view.ViewType != ViewType.DraftingView &&
                   view.ViewType != ViewType.Legend &&
                   view.ViewType != ViewType.Schedule;
        }
        #endregion

        /// <summary>
        /// Maps the six named disciplines one to one; any other value, such as a coordination-free
        /// or custom one, becomes Unknown.
        /// </summary>
        public static vim.SSheet.SheetDiscipline ToEvvirelSheetDiscipline(this ViewDiscipline viewDiscipline)
        {
            switch (viewDiscipline)
            {
                case ViewDiscipline.Architectural:
                    return vim.SSheet.SheetDiscipline.Architecture;
                case ViewDiscipline.Coordination:
                    return vim.SSheet.SheetDiscipline.Coordination;
                case ViewDiscipline.Electrical:
                    return vim.SSheet.SheetDiscipline.Electrical;
                case ViewDiscipline.Mechanical:
                    return vim.SSheet.SheetDiscipline.Mechanical;
                case ViewDiscipline.Plumbing:
                    return vim.SSheet.SheetDiscipline.Plumbing;
                case ViewDiscipline.Structural:
                    return vim.SSheet.SheetDiscipline.Structural;
                default:
                    return vim.SSheet.SheetDiscipline.Unknown;
            }
        }

        /// <summary>
        /// Exposes the indexer as an extension method, so it can be called on AssetProperties in
        /// call chains.
        /// </summary>
        public static AssetProperty GetByIndex(this AssetProperties props, int index) => props[index];

        /// <summary>
        /// Appends every printable drawing sheet from the document and its loaded links to vsheets.
        /// Documents are deduplicated by GetDocName. filter receives the sheet, the document name
        /// and a percent of that document's sheets scanned; it excludes a sheet by returning true.
        /// onlyCurrentDoc stops after the first document. stats, when given, receives the number of
        /// distinct document names seen.
        /// </summary>
        internal static void GetDocsSheets(Document doc, List<ViewSheet> vsheets, bool onlyCurrentDoc = false, Func<ViewSheet, string, int, bool> filter = null, SheetStats stats = null)
        {
            var docs = new HashSet<string>();

            TraverseDocs(doc, d =>
            {
                var docName = CommonUtils.GetDocName(d);
                if (!string.IsNullOrEmpty(docName))
                {
                    // A repeated document adds no sheets, but returning true still lets
                    // TraverseDocs descend into its links, whose names are checked in turn.
                    if (docs.Contains(docName))
                        return true;
                    docs.Add(docName);
                }

                List<ViewSheet> vs = new List<ViewSheet>(new FilteredElementCollector(d)
                                    .OfClass(typeof(ViewSheet)).Cast<ViewSheet>());
                var totalCount = 0;
                var couldExport = 0;
                foreach (ViewSheet vsheet in vs)
                {
                    totalCount++;
                    if (vsheet.ViewType == ViewType.DrawingSheet && vsheet.CanBePrinted)
                    {
                        // The percent counts every ViewSheet, printable or not: the 3rd of 4 gives
                        // 100 * 3 / 4 = 75 with integer division.
                        if(filter == null || !filter(vsheet, docName, 100 * totalCount / vs.Count))
                        {
                            couldExport++;
                            vsheets.Add(vsheet);
                        }
                    }
                }
                
                Log.Write("{0}/{1} sheets from doc '{2}'", couldExport, vs.Count, Path.GetFileName(docName));

                // Returning false makes TraverseDocs stop before any link is visited.
                return onlyCurrentDoc ? false : true;
            });

            if (stats != null)
                stats.NumDocs = docs.Count;
        }

        /// <summary>
        /// With convert and viewer set, (X, Y, Z) becomes (-X, Z, -Y); for example (1,2,3) becomes
        /// (-1,3,-2). viewer = false skips the X flip, giving (X, Z, -Y), and convert = false
        /// copies the components unchanged.
        /// </summary>
        internal static vim.Vector3d ToSVector3d(XYZ xyz, bool convert = true, bool viewer = true)
        {
            if (convert)
            {
                return new vim.Vector3d {
                    x = viewer ? -xyz.X : xyz.X,
                    y = xyz.Z,
                    z = -xyz.Y,
                };
            }
            return new vim.Vector3d { x = xyz.X, y = xyz.Y, z = xyz.Z };
        }

        /// <summary>
        /// Same mapping as the other overload, written into v and returned; callers can reuse one
        /// vector across many conversions.
        /// </summary>
        internal static vimexp.Vector3d ToSVector3d(XYZ xyz, ref vimexp.Vector3d v, bool convert = true, bool viewer = true)
        {
            if (convert)
            {
                v.x = viewer ? -xyz.X : xyz.X;
                v.y = xyz.Z;
                v.z = -xyz.Y;
                return v;
            }
            else
            {
                v.x = xyz.X;
                v.y = xyz.Y;
                v.z = xyz.Z;
            }
            return v;
        }

        /// <summary>
        /// Finds a texture file from a '|'-separated path list using only its first entry. The file
        /// name is tried in MaterialsFolder2, MaterialsFolder1 and MaterialsFolder3, in that order,
        /// then as the full path, then under each additional texture path. Folder and name are
        /// concatenated with no separator added. An empty string means nothing was found.
        /// </summary>
        internal static string TryGetRealPath(string allPaths)
        {
            string ret = string.Empty;
            var splited = allPaths.Split('|');
            // Split always yields at least one element for a non-null string, so the first entry
            // is always tried.
            if(splited.Length > 0)
            {
                var path = splited[0];
                var fileName = Path.GetFileName(path);
                if (File.Exists(Textures.MaterialsFolder2 + fileName))
                {
                    return Textures.MaterialsFolder2 + fileName;
                }
                if (File.Exists(Textures.MaterialsFolder1 + fileName))
                {
                    return Textures.MaterialsFolder1 + fileName;
                }
                if (File.Exists(Textures.MaterialsFolder3 + fileName))
                {
                    return Textures.MaterialsFolder3 + fileName;
                }
                if (File.Exists(path))
                {
                    return path;
                }
                foreach (var addPath in AdditionalTexturePaths)
                {
                    if (File.Exists(addPath + fileName))
                    {
                        return addPath + fileName;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Estimates an eye position for an orthographic view. It zooms the open view to fit, takes
        /// the midpoint of the zoom corners, then casts rays over a 15×15 grid on the view
        /// rectangle, starting at the centre. At the first hit it pushes the position along
        /// ViewDirection to three half-heights in front of the hit point. A missing UI view, a
        /// diagonal under one internal unit or no hit returns an earlier estimate unchanged.
        /// </summary>
        private static XYZ RetraceOrtho(View3D view3d, UIDocument uiDoc, XYZ position)
        {
            try
            {
                XYZ corner0 = null;
                XYZ corner1 = null;

                var views = uiDoc.GetOpenUIViews();
                foreach (var uiView in uiDoc.GetOpenUIViews())
                {
                    if (uiView.ViewId.Equals(view3d.Id))
                    {
                        uiView.ZoomToFit();
                        uiView.ZoomToFit();
                        corner0 = uiView.GetZoomCorners()[0];
                        corner1 = uiView.GetZoomCorners()[1];
                        break;
                    }
                }
                if(corner0 == null || corner1 == null)
                {
                    return position;
                }

                position = 0.5 * (corner0 + corner1);
                var viewDir = view3d.ViewDirection;
                var rightDir = view3d.RightDirection;
                var zoomCorners = corner1 - corner0;
                if(zoomCorners.GetLength() < 1)
                {
                    return position;
                }
                var upDir = view3d.UpDirection;
                // upDir and rightDir become the components of the diagonal along those axes, so
                // they span the visible rectangle's height and width.
                upDir = upDir * zoomCorners.DotProduct(upDir);
                rightDir = rightDir * zoomCorners.DotProduct(rightDir);
                // diagHalf is half the visible height; for a 20-unit-tall view it is 10, which
                // puts the eye 30 units in front of the hit point.
                var diagHalf = (float)(0.5 * upDir.GetLength());

                int dim = 15;
                // Samples sit at (i+1)/16 and (j+1)/16 of the rectangle, so cell (7,7) lands
                // exactly on the centre.
                double inc = 1.0 / (dim + 1);
                bool[,] traverse = new bool[dim, dim];
                for (int i = 0; i < dim; ++i)
                    for (int j = 0; j < dim; ++j)
                        traverse[i, j] = false;
                // The grid is searched in growing squares: r = 8 covers index 7 only, each later
                // pass widens lb and ub by one, and the eighth pass covers 0..14. traverse skips
                // cells already tried in a smaller square.
                int lb = dim / 2 + 1;
                int ub = dim / 2 + 1;
                for (int r = dim / 2 + 1; r > 0; --r)
                {
                    for (int i = lb - 1; i < ub; ++i)
                        for (int j = lb - 1; j < ub; ++j)
                        {
                            if (!traverse[i, j])
                            {
                                // Do a high ray
                                var start = corner0 + inc * ((i + 1) * rightDir + (j + 1) * upDir) + 10000 * viewDir;
                                var intersector = new ReferenceIntersector(view3d);
                                var nearest = intersector.FindNearest(start, -viewDir);
                                if (nearest == null)
                                {
                                    nearest = intersector.FindNearest(start, viewDir);
                                }

                                traverse[i, j] = true;
                                // Found a hit
                                if (nearest != null)
                                {
                                    start = nearest.GetReference().GlobalPoint;
                                    var diff = start - position;
                                    // projLength is the hit's depth relative to the current
                                    // estimate along ViewDirection, so adding it moves the
                                    // estimate level with the hit before the margin is added.
                                    var projLength = viewDir.DotProduct(diff);
                                    var extentKLength = 3.0 * diagHalf;
                                    var projVec = (projLength + extentKLength) * viewDir;
                                    position = position + projVec;

                                    // Setting i, j and r past their limits leaves all three loops
                                    // after the first hit.
                                    i = ub;
                                    j = ub;
                                    r = 0;
                                }
                            }
                        }

                    --lb;
                    ++ub;
                }
            }
            catch (Exception e)
            {
                Log.Write("ERROR at RetraceOrto : " + e.Message);
            }
            return position;
        }

        /// <summary>
        /// Formats the value with the document's unit settings. If formatting throws, it falls back
        /// to the raw internal value in the current culture's number format.
        /// </summary>
        private static string FormatDoubleParameter(Parameter parameter, Document doc)
        {
            try 
            { 
                return UnitFormatUtils.Format(GetUnits(doc), parameter.Definition.UnitType, parameter.AsDouble(), false, false);
            }
            catch(Exception)
            {
                return parameter.AsDouble().ToString();
            }

        }

        /// <summary>
        /// Returns the first folder whose full path contains the GUID. The input path itself
        /// counts, so a root that already contains it is returned at once. Otherwise it searches
        /// depth first, newest-created subfolders first, and returns null when nothing matches.
        /// </summary>
        static string HierarchicalSearchProjectDir(string projGuid, string path)
        {
            if (path.Contains(projGuid))
                return path;

            if (Directory.Exists(path))
            {
                // OrderBy sorts oldest first, and the reverse puts the newest folder first.
                var dirs = Directory.GetDirectories(path).OrderBy(d => new DirectoryInfo(d).CreationTime).ToArray();
                Array.Reverse(dirs);
                foreach (var dir in dirs)
                {
                    var res = HierarchicalSearchProjectDir(projGuid, dir);
                    if (!string.IsNullOrEmpty(res))
                        return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Recursively finds, among files named exactly guid plus an extension, the one written
        /// most recently, skipping folders whose path contains "_backup" or "CentralCache". Pass
        /// null as last_founded_path on the first call. The name comparison is case-sensitive, and
        /// on equal write times the file found later wins.
        /// </summary>
        public static string FindA360FilePathLocal(string guid, string projLocation, string last_founded_path)
        {
            foreach (var filePath in Directory.GetFiles(projLocation))
            {
                if (Path.GetFileNameWithoutExtension(filePath) == guid)
                {
                    if (last_founded_path != null)
                    {
                        last_founded_path = File.GetLastWriteTime(last_founded_path) > File.GetLastWriteTime(filePath)
                            ? last_founded_path
                            : filePath;
                    }
                    else
                    {
                        last_founded_path = filePath;
                    }
                }
            }

            foreach (var filePath in Directory.GetDirectories(projLocation))
            {
                if (filePath.Contains("_backup") || filePath.Contains("CentralCache"))
                    continue;

                last_founded_path = FindA360FilePathLocal(guid, filePath, last_founded_path);
            }

            return last_founded_path;
        }

        /// <summary>
        /// Re-expresses transform t in viewer axes. The columns of inverseTransform take viewer
        /// coordinates to Revit coordinates, so inverse * t * inverse-basis applies t in viewer
        /// space. The result is copied without further conversion. Example: a translation by
        /// (1,2,3) with viewer set gives origin (-1,3,-2).
        /// </summary>
        static vim.Transform_d ToEvvirelCs(Transform t, bool viewer)
        {
            var inverseTransform = Transform.Identity;
            inverseTransform.BasisX = new XYZ(viewer ? -1 : 1, 0, 0);
            inverseTransform.BasisY = new XYZ(0, 0, 1);
            inverseTransform.BasisZ = new XYZ(0, -1, 0);

            var t2 = (inverseTransform.Inverse) * t * inverseTransform;

            return new vim.Transform_d
            {
                Orig = ToSVector3d(t2.Origin, false),
                BasisX = ToSVector3d(t2.BasisX, false),
                BasisY = ToSVector3d(t2.BasisY, false),
                BasisZ = ToSVector3d(t2.BasisZ, false)
            };
        }

        private static double FromRad(double rad)
        {
            return 180 * rad / Math.PI;
        }

        /// <summary>
        /// Handles failures while it is subscribed through LinksOperation. During a night export,
        /// errors get their failing elements deleted. Warnings and severity None are dismissed, and
        /// other errors are left alone. A message that throws is logged and the loop goes on.
        /// </summary>
        private static void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            var fa = e.GetFailuresAccessor();

            var messages = fa.GetFailureMessages();
            if (messages.Count == 0)
            {
                e.SetProcessingResult(FailureProcessingResult.Continue);
                return;
            }
            bool hasDeletion = false;
            if (messages.Count > 0)
            {
                foreach (var message in messages)
                {
                    try
                    {
                        if (message.GetSeverity() == FailureSeverity.Error && IsNightExport)
                        {
                            var idsFromRevitToRemove = message.GetFailingElementIds().ToList();
                            // An error with no failing element ids is left as it is, even during a
                            // night export.
                            if (idsFromRevitToRemove != null && idsFromRevitToRemove.Count > 0)
                            {
                                hasDeletion = true;
                                fa.DeleteElements(idsFromRevitToRemove);
                                Log.Write("On OnFailuresProcessing remove elements: {0}", message.GetDescriptionText());
                            }
                        }
                        else
                        {
                            if (message.GetSeverity() == FailureSeverity.Warning || message.GetSeverity() == FailureSeverity.None)
                            {
                                fa.DeleteWarning(message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("On OnFailuresProcessing exception occurred: {0}", ex);
                    }
                }
            }
            // ProceedWithCommit is returned only after deletions, so Revit goes on committing once
            // the failures are resolved; otherwise Continue.
            if (hasDeletion)
            {
                e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
            }
            else
            {
                e.SetProcessingResult(FailureProcessingResult.Continue);
            }
        }

        /// <summary>
        /// Builds a perspective camera and six section planes for an issue placed on a 2D view.
        /// Image views do nothing, and 3D views are handed to CalculateCameraAs3dView.
        /// issueCenterRelative gives fractions of the crop box in X and Y. Example: a crop from
        /// (0,0,-5) to (40,20,5) with fractions (0.25, 0.5) gives the local point (10,10,0).
        /// </summary>
        static void CalculateCamera(UIApplication uiApp, vim.Switchback.ToIssue_Request request, Viewport viewport, View view, XYZ issueCenterRelative)
        {
            if (view is ImageView)
                return;


            View3D view3D;
            if ((view3D = view as View3D) != null)
            {
                CalculateCameraAs3dView(uiApp, request, view3D);
                return;
            }

            XYZ bpmin = view.CropBox.Min;
            XYZ bpmax = view.CropBox.Max;

            XYZ point = new XYZ(bpmin.X + (bpmax.X - bpmin.X) * issueCenterRelative.X, bpmin.Y + (bpmax.Y - bpmin.Y) * issueCenterRelative.Y, (bpmax.Z + bpmin.Z) / 2.0);
            double? viewZ = null;
            // The view height starts at the view's level elevation; for a plan the cut plane
            // offset is added, for example 12 + 4 = 16. Without a level the offset alone is used.
            if (view.GenLevel != null)
            {
                viewZ = view.GenLevel.ProjectElevation;
            }

            var viewPlan = view as ViewPlan;
            if (viewPlan != null)
            {
                var range = viewPlan.GetViewRange();
                if (range != null)
                {
                    if (!viewZ.HasValue)
                        viewZ = range.GetOffset(PlanViewPlane.CutPlane);
                    else
                        viewZ = viewZ + range.GetOffset(PlanViewPlane.CutPlane);
                }
            }

            var tt = view.CropBox.Transform;
            XYZ viewPoint = tt.OfPoint(point);
            if (viewZ != null)
            {
                viewPoint = new XYZ(viewPoint.X, viewPoint.Y, (double)viewZ);
            }
            else
            {
                // With no height known, the point is pushed onto the crop box face facing the view
                // direction.
                viewPoint = GetIntersectionBoxWithViewVector(point, view.CropBox, view.ViewDirection);
            }

            XYZ cameraPosition = tt.OfPoint(point);
            if (viewZ != null)
            {
                cameraPosition = new XYZ(cameraPosition.X, cameraPosition.Y, (double)viewZ);
            }
            else
            {
                cameraPosition = GetIntersectionBoxWithViewVector(point, view.CropBox, view.ViewDirection);
            }

            // Moves back by half the crop height over tan(30°), so a 60° field of view spans the
            // crop height. A height of 20 gives 10 / 0.577 ≈ 17.32.
            cameraPosition += view.ViewDirection * (view.CropBox.Max.Y - view.CropBox.Min.Y) / 2 / Math.Tan(Math.PI / 6.0);

            var viewDir2 = view.ViewDirection;
            var up_dir = view.UpDirection;

            if (viewport != null && viewport.Rotation != ViewportRotation.None)
            {
                // OfVector ignores translation, so only the 90° turn and the crop rotation affect
                // the directions.
                Transform tr = RotateSheetTransform(viewport.Rotation, view);

                viewDir2 = tr.OfVector(viewDir2);
                up_dir = tr.OfVector(up_dir);
            }

            // Position, up and target use the (-X, Z, -Y) mapping. Forward is the negated mapping
            // of ViewDirection, because ViewDirection points toward the viewer.
            request.Camera = new vim.Switchback.CameraSwitchback
            {
                Type = vim.CameraTransform5.CameraType.Perspective,
                Position = new vim.Vector3d { x = -cameraPosition.X, y = cameraPosition.Z, z = -cameraPosition.Y },
                Forward = new vim.Vector3 { x = (float)viewDir2.X, y = -(float)viewDir2.Z, z = (float)viewDir2.Y },
                Up = new vim.Vector3 { x = -(float)up_dir.X, y = (float)up_dir.Z, z = -(float)up_dir.Y },
                HasTarget = true,
                Target = new vim.Vector3d { x = -viewPoint.X, y = viewPoint.Z, z = -viewPoint.Y },
                FieldOfView = 60,
                ViewToWorldScale = 1,
            };

            BoundingBoxXYZ box = new BoundingBoxXYZ();
            box.Max = view.CropBox.Max;
            box.Min = view.CropBox.Min;
            box.Transform = tt;
            if (viewZ != null)
            {
                // With a known height the box top is cut at that height, measured from the box
                // transform's origin, so geometry above the cut plane is hidden.
                box.Max = new XYZ(box.Max.X, box.Max.Y, (double)viewZ - box.Transform.Origin.Z);
            }

            request.SectionCuts = new List<vim.SPlane5>();
            CommonUtils.ProcessSectionBoxPlaneDelegate processSectionBoxPlane =
                delegate (XYZ _basis, double magnitude)
                    {
                        var plane = new vim.SPlane5
                        {
                            normal = ToSVector3(-_basis),
                            dist = _basis.DotProduct(box.Transform.Origin) + magnitude,
                        };
                        request.SectionCuts.Add(plane);
                        return;

                    };

            // Same plane convention as GetSectionCuts: each pair gives the min face and the max
            // face along one box axis.
            XYZ basis = box.Transform.BasisX.Normalize();
            processSectionBoxPlane(-basis, -box.Min.X);
            processSectionBoxPlane(basis, box.Max.X);

            basis = box.Transform.BasisY.Normalize();
            processSectionBoxPlane(-basis, -box.Min.Y);
            processSectionBoxPlane(basis, box.Max.Y);

            basis = box.Transform.BasisZ.Normalize();
            processSectionBoxPlane(-basis, -box.Min.Z);
            processSectionBoxPlane(basis, box.Max.Z);
        }

        /// <summary>
        /// Copies a 3D view's camera and section box into the request. Perspective views get a
        /// view-to-world scale of 0, and orthographic ones use the view scale, for example 100. The
        /// position is the view origin.
        /// </summary>
        static void CalculateCameraAs3dView(UIApplication app, vim.Switchback.ToIssue_Request request, View3D view3d)
        {
            var doc = app.ActiveUIDocument.Document;

            float viewToWorldScale = 0.0f;
            XYZ position = view3d.Origin;

            if (!view3d.IsPerspective)
                viewToWorldScale = view3d.Scale;

            request.Camera = GetCameraTransform(view3d, position, viewToWorldScale);
            request.SectionCuts = GetSectionCuts(view3d);
        }


        /// <summary>
        /// Maps Revit axes to viewer axes: (1,2,3) becomes (-1,3,-2).
        /// </summary>
        private static XYZ ToViewer(this XYZ xyz)
        {
            return new XYZ(-xyz.X, xyz.Z, -xyz.Y);
        }

        private static vim.Vector3d ToVector3d(this XYZ xyz)
        {
            return new vim.Vector3d(xyz.X, xyz.Y, xyz.Z);
        }

        /// <summary>
        /// Components narrow to float, so large coordinates lose precision.
        /// </summary>
        private static vim.Vector3 ToVector3(this XYZ xyz)
        {
            return new vim.Vector3((float)xyz.X, (float)xyz.Y, (float)xyz.Z);
        }

        /// <summary>
        /// Builds a material linker holding one default material and adds it to the current scene
        /// after CalculateGuid has run on its contents.
        /// </summary>
        internal static void CreateFakeObject()
        {
            var scene = DocumentStack.GetCurrentScene();

            var mat = new vim.Vimexp2.vMaterialLinker();
            vim.Vimexp2.vMesh.CreateRoomMesh(new MeshComponent());
            MaterialDesc mm1 = new MaterialDesc(1.0f, null);
            mat.data.materials.Add(mm1.Id);
            mat.CalculateGuid();
            DocumentStack.GetCurrentScene().Add(mat);
        }

        #region Transform

        /// <summary>
        /// Returns null for a null or identity transform so callers can leave the transform out.
        /// Components are copied without axis conversion.
        /// </summary>
        internal static vim.Transform_d GetTransform(Transform t)
        {
            if (t == null || t.IsIdentity)
                return null;

            return new vim.Transform_d
            {
                Orig = ToSVector3d(t.Origin, false),
                BasisX = ToSVector3d(t.BasisX, false),
                BasisY = ToSVector3d(t.BasisY, false),
                BasisZ = ToSVector3d(t.BasisZ, false)
            };
        }

        /// <summary>
        /// Starts from a translation by offset. A null or identity t returns that translation
        /// alone; otherwise t is copied without conversion and combined with it through RelToAbs.
        /// </summary>
        internal static vim.Transform_d GetTransform(Transform t, vimexp.Vector3d offset)
        {
            var ret = vim.Transform_d.CreateTranslation(offset.x, offset.y, offset.z);

            if (t == null || t.IsIdentity)
                return ret;

            var t_rel = new vim.Transform_d
            {
                Orig = ToSVector3d(t.Origin, false),
                BasisX = ToSVector3d(t.BasisX, false),
                BasisY = ToSVector3d(t.BasisY, false),
                BasisZ = ToSVector3d(t.BasisZ, false)
            };

            return vim.Transform_d.RelToAbs(ret, t_rel);
        }
        #endregion

        /// <summary>
        /// Returns the integer hash of the document id as text. The first id seen for each hash is
        /// recorded; a different id with the same hash is logged as an error but still gets the
        /// same string.
        /// </summary>
        internal static string GetSheetDocId(Document doc)
        {
            string docName = GetDocId(doc);
            var h = Hash.Int(docName, 0);
            if (IntDocSceneIdChecker.TryGetValue(h, out var storedDocName))
            {
                if (!string.Equals(storedDocName, docName))
                {
                    Log.WriteError($"GetSheetDocId : scene '{storedDocName}' and '{docName}' has same int hash {h}", null);
                }
            }
            else
            {
                IntDocSceneIdChecker.Add(h, docName);
            }
            return h.ToString();
        }

        /// <summary>
        /// Combines the sheet's UniqueId with its document's hash id, so sheets with the same
        /// UniqueId in different documents get different values.
        /// </summary>
        internal static string GetSheetUuidEx(ViewSheet vsheet)
        {
            string sceneName = GetSheetDocId(vsheet.Document);
            return ralveto.Project.makeSheetUUID(vsheet.UniqueId, sceneName);
        }

        /// <summary>
        /// Same axis mapping as ToSVector3d, narrowed to float; convert = false copies the
        /// components.
        /// </summary>
        internal static vim.Vector3 ToSVector3(XYZ xyz, bool convert = true)
        {
            if (convert)
                return new vim.Vector3
                {
                    x = -(float)xyz.X,
                    y = (float)xyz.Z,
                    z = -(float)xyz.Y,
                };
            return new vim.Vector3 { x = (float)xyz.X, y = (float)xyz.Y, z = (float)xyz.Z };
        }

        /// <summary>
        /// Returns the family and type names used to label an element. A family instance uses its
        /// symbol. Another Element subclass uses its type element, or its own name when it has no
        /// valid type. A plain Element uses its category name with no family. familyName stays null
        /// without a type element, and an empty family name falls back to the type's id text.
        /// </summary>
        internal static void GetElementFamilyAndType(Document doc, Element element, out string familyName, out string typeName)
        {
            var type = element as Autodesk.Revit.DB.FamilyInstance;
            Element elemType = null;
            ElementId elemTypeId = null;
            familyName = null;
            typeName = null;
            if (type != null)
            {
                elemType = type.Symbol;
                elemTypeId = elemType.Id;
                typeName = elemType.Name;
                var _ = type.Symbol.FamilyName;
            }
            else if (element.GetType() != typeof(Element))
            {
                elemTypeId = element.GetTypeId();
                if (elemTypeId != null && elemTypeId.IntegerValue != ElementId.InvalidElementId.IntegerValue)
                {
                    elemType = doc.GetElement(elemTypeId);
                    typeName = elemType.Name;
                }
                else
                {
                    typeName = element.Name;
                }
            }
            else
            {
                var findName = element.Category.Name;
                typeName = findName;
            }

            if (elemType != null)
            {
                familyName = (elemType as ElementType)?.FamilyName;
                if (string.IsNullOrEmpty(familyName))
                {
                    familyName = elemType != null ? elemType.Id.ToString() : "Unknown family";
                }
            }
        }

        /// <summary>
        /// Null or invalid ids give null. The export id is taken from DocumentStack's current
        /// document, so elementId must belong to that document.
        /// </summary>
        internal static string GetIfcGuid(ElementId elementId)
        {
            if (elementId == null || elementId == ElementId.InvalidElementId)
            {
                return null;
            }
            return IfcGuid.ToIfcGuid(ExportUtils.GetExportId(DocumentStack.GetCurrentDocument(), elementId));
        }

        /// <summary>
        /// Yields, lazily and in list order, the names of the listed categories that exist in the
        /// document; missing categories are skipped. The list follows ParseType's wall, floor,
        /// ceiling, roof, terrain, stair and column groups but leaves out doors, windows,
        /// furniture, planting, entourage and accessories.
        /// </summary>
        internal static IEnumerable<string> GetCollisionCategories(Document doc)
        {
            var builtInCategories = new BuiltInCategory[]
                                    {
                                        BuiltInCategory.OST_Topography,
                                        BuiltInCategory.OST_BuildingPad,
                                        BuiltInCategory.OST_Roads,
                                        BuiltInCategory.OST_Walls,
                                        BuiltInCategory.OST_WallsDefault,
                                        BuiltInCategory.OST_WallsMembrane,
                                        BuiltInCategory.OST_WallsFinish2,
                                        BuiltInCategory.OST_WallsFinish1,
                                        BuiltInCategory.OST_WallsInsulation,
                                        BuiltInCategory.OST_WallsSubstrate,
                                        BuiltInCategory.OST_WallsStructure,
                                        BuiltInCategory.OST_Floors,
                                        BuiltInCategory.OST_FloorsDefault,
                                        BuiltInCategory.OST_FloorsMembrane,
                                        BuiltInCategory.OST_FloorsFinish2,
                                        BuiltInCategory.OST_FloorsFinish1,
                                        BuiltInCategory.OST_FloorsInsulation,
                                        BuiltInCategory.OST_FloorsSubstrate,
                                        BuiltInCategory.OST_FloorsStructure,
                                        BuiltInCategory.OST_StructuralFraming,
                                        BuiltInCategory.OST_Ceilings,
                                        BuiltInCategory.OST_CeilingsDefault,
                                        BuiltInCategory.OST_CeilingsMembrane,
                                        BuiltInCategory.OST_CeilingsFinish2,
                                        BuiltInCategory.OST_CeilingsFinish1,
                                        BuiltInCategory.OST_CeilingsInsulation,
                                        BuiltInCategory.OST_CeilingsSubstrate,
                                        BuiltInCategory.OST_CeilingsStructure,
                                        BuiltInCategory.OST_Roofs,
                                        BuiltInCategory.OST_RoofsDefault,
                                        BuiltInCategory.OST_RoofsMembrane,
                                        BuiltInCategory.OST_RoofsFinish2,
                                        BuiltInCategory.OST_RoofsFinish1,
                                        BuiltInCategory.OST_RoofsInsulation,
                                        BuiltInCategory.OST_RoofsSubstrate,
                                        BuiltInCategory.OST_RoofsStructure,
                                        BuiltInCategory.OST_Site,
                                        BuiltInCategory.OST_Stairs,
                                        BuiltInCategory.OST_Ramps,
                                        BuiltInCategory.OST_StructuralColumns,
                                        BuiltInCategory.OST_Columns,
                                        BuiltInCategory.OST_StairsStringerCarriage,
                                        BuiltInCategory.OST_StairsRailing,
                                        BuiltInCategory.OST_StairsRailingRail,
                                        BuiltInCategory.OST_StairsRailingBaluster,
                                    };

            foreach (var bltcat in builtInCategories)
            {
                var cat = Category.GetCategory(doc, bltcat);
                if (cat != null)
                {
                    yield return cat.Name;
                }
            }
        }

        /// <summary>
        /// Returns the instance's "Name" parameter text. A null instance, a missing parameter or
        /// any other exception gives an empty string.
        /// </summary>
        internal static string GetLinkInstanceNum(Instance linkInst)
        {
            if (linkInst != null)
            {
                try
                {
                    return linkInst.ParametersMap["Name"].AsString();
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces the DoubleLength list with a fixed set of unit type names. Nothing happens when
        /// the config or its RevitDefinitionUnitTypes is null.
        /// </summary>
        internal static void CustomizeConfigFileDefaults(ralveto.Utils.GlobalConfig.ConfigFile configFile)
        {
            if (configFile == null || configFile.RevitDefinitionUnitTypes == null)
                return;
            configFile.RevitDefinitionUnitTypes.DoubleLength = new string[] {
                "UT_PipeSize",
                "UT_HVAC_DuctSize",
                "UT_HVAC_Roughness",
                "UT_Piping_Roughness",
                "UT_WireSize",
                "UT_Electrical_CableTraySize",
                "UT_Electrical_ConduitSize",
                "UT_Reinforcement_Length",
                "UT_HVAC_DuctInsulationThickness",
                "UT_HVAC_DuctLiningThickness",
                "UT_PipeInsulationThickness"};
        }
    }
}

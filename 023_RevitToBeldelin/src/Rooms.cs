/*
 * Exports the rooms, analytical spaces, MEP spaces and areas of the current document as geometry
 * in the current scene, at most once per document between calls to Clear. Clear must run first: it
 * creates the two per-document sets and resolves the 3D view whose phase selects which rooms are
 * taken. Until then the sets are null, and the Add calls throw inside the try blocks, where the
 * error is only logged. Both export methods get the document and scene from DocumentStack and pass
 * each candidate to scene.CreateSpatialElementGeometry. They log a separate exported count only
 * when it differs from the number collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using amazon.lib;
using ralveto;

namespace RevitToBeldelin
{
    internal static class Rooms
    {
        /// <summary>
        /// Documents whose rooms and spaces were already handled since the last Clear; HashSet.Add
        /// returning false makes a repeated call for the same document return at once.
        /// </summary>
        static HashSet<Document> ExportedRooms { get; set; }
        /// <summary>
        /// Kept apart from ExportedRooms so that rooms and areas of one document are tracked
        /// independently.
        /// </summary>
        static HashSet<Document> ExportedAreas { get; set; }

        /// <summary>
        /// When the element passed to Clear is not a View3D, the as-cast leaves this null, and both
        /// export methods then return without exporting anything.
        /// </summary>
        static View3D View { get; set; }

        public static void Clear(Document doc, ElementId viewId)
        {
            ExportedRooms = new HashSet<Document>();
            ExportedAreas = new HashSet<Document>();

            View = doc.GetElement(viewId) as View3D;
        }

        public static void ExportRoomsFromCurrentDocument()
        {
            using (Utils.LogStopwatch.New("Rooms", null, true, true, 10))
            {
                try
                {
                    var doc = DocumentStack.GetCurrentDocument();
                    var scene = DocumentStack.GetCurrentScene();

                    // The document is marked before the View check, so it counts as handled even
                    // when the method returns early on a null view.
                    if (!ExportedRooms.Add(doc))
                        return;
                    if (View == null)
                        return;

                    // The view's phase is matched against Phase elements by display name. If the
                    // view has no such parameter, the next line throws and the catch logs it.
                    var parameter = View.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    var currentPhaseName = parameter.AsValueString();
                    var activePhaseId = parameter.AsElementId();
                    // This is a lazy query, so each FirstOrDefault below runs it again.
                    var currentPhase = new FilteredElementCollector(doc)
                        .OfClass(typeof (Autodesk.Revit.DB.Phase))
                        .Cast<Autodesk.Revit.DB.Phase>()
                        .Where(f => f.Name == currentPhaseName);

                    var roomCollector = new FilteredElementCollector(doc);
                    roomCollector.OfClass(typeof(SpatialElement));
                    var phaseFilterParameterFilter = new ParameterValueProvider(new ElementId(BuiltInParameter.ROOM_PHASE_ID));
                    // When no phase carries the view's phase name, no phase rule is added and
                    // spatial elements of every phase are collected.
                    if (currentPhase.FirstOrDefault() != null)
                    {
                        var elementParameterFilter = new ElementParameterFilter(new FilterElementIdRule(phaseFilterParameterFilter, new FilterNumericEquals(), currentPhase.FirstOrDefault().Id));
                        roomCollector.WherePasses(elementParameterFilter);
                    }

                    // The SpatialElement class also covers areas and spaces, so count can exceed
                    // the rooms exported: 10 rooms plus 3 areas gives count 13, rooms 10, and the
                    // extra log line is written.
                    int count = roomCollector.Count();
                    Log.Write(string.Format("rooms: {0}", count));

                    var progress = new ProgressLongOps();
                    // The progress callback falls back to a message showing the current index and
                    // the total count when none is supplied.
                    progress.Init(null, (i, msg) => Export.SetProgress(msg ?? string.Format("processing rooms: {0} of {1}", i, count)), null, 5000);
                    // One calculator, initialised for this document, is shared by the room loop
                    // and both space loops.
                    var calc = new RoomCalculator();
                    calc.Init(doc);
                    int rooms = 0;
                    foreach (var element in roomCollector)
                    {
                        // A false Pulse ends the whole method, so spaces are skipped too, while
                        // the document stays marked as exported.
                        if (!progress.Pulse())
                            return;
                        if (element is Autodesk.Revit.DB.Architecture.Room && scene.CreateSpatialElementGeometry(calc, element as Autodesk.Revit.DB.Architecture.Room))
                            rooms++;
                    }
                    if (rooms != count)
                        Log.Write(string.Format("{0} rooms exported", rooms));

                    // Spaces are collected by category without the phase rule or progress pulses,
                    // and the same calculator is reused.
                    roomCollector =
                        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_AnalyticSpaces);
                    int spaceCount = roomCollector.Count();
                    Log.Write(string.Format("analyticSpaces: {0}", spaceCount));
                    int spaces = 0;
                    foreach (var element in roomCollector)
                    {
                        if (element is Autodesk.Revit.DB.Mechanical.Space && scene.CreateSpatialElementGeometry(calc, element as Autodesk.Revit.DB.Mechanical.Space))
                            spaces++;
                    }
                    if (spaces != spaceCount)
                        Log.Write(string.Format("{0} analyticSpaces exported", spaces));

                    roomCollector =
                         new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces);
                    spaceCount = roomCollector.Count();
                    Log.Write(string.Format("mepSpaces: {0}", spaceCount));
                    spaces = 0;
                    foreach (var element in roomCollector)
                    {
                        if (element is Autodesk.Revit.DB.Mechanical.Space && scene.CreateSpatialElementGeometry(calc, element as Autodesk.Revit.DB.Mechanical.Space))
                            spaces++;
                    }
                    if (spaces != spaceCount)
                        Log.Write(string.Format("{0} mepSpaces exported", spaces));

                    Log.FlushRepeats("creating Room.MeshComponent: '{0}'");
                }
                catch (Exception exc)
                {
                    // The error is logged and not rethrown, so the calling export goes on with
                    // other work.
                    Log.WriteError("ExportRoomsFromCurrentDocument", exc);
                }
            }
        }

        public static void ExportAreasFromCurrentDocument()
        {
            using (Utils.LogStopwatch.New("Areas", null, true, true, 10))
            {
                try
                {
                    var doc = DocumentStack.GetCurrentDocument();
                    var scene = DocumentStack.GetCurrentScene();

                    // Uses its own set, so areas of a document whose rooms were already exported
                    // are still exported once.
                    if (!ExportedAreas.Add(doc))
                        return;
                    if (View == null)
                        return;

                    // Elements of the Areas category that are not Area become null here; they
                    // still count toward count but are skipped in the loop.
                    var areas = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Areas)
                        .Select(a => a as Autodesk.Revit.DB.Area)
                        .ToList();


                    int count = areas.Count();
                    Log.Write($"areas count: {count}");
                    int exported = 0;

                    foreach (var a in areas)
                    {
                        if (a is null)
                            continue;
                        Color color = null;
                        // Areas go through an overload that takes no RoomCalculator and a null
                        // colour.
                        if(scene.CreateSpatialElementGeometry(null, a, color))
                            exported++;
                    }

                    // For example, 4 collected areas of which 3 are exported logs "3 of 4 areas
                    // exported"; nothing is logged when all 4 succeed.
                    if (exported != count)
                        Log.Write($"{exported} of {count} areas exported");

                    Log.FlushRepeats("creating Room.MeshComponent: '{0}'");
                }
                catch (Exception exception)
                {
                    Log.WriteError("ExportRoomsFromCurrentDocument", exception);
                }
            }
        }
    }
}

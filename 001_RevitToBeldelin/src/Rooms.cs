/*
 * Exports the current document's rooms, analytic spaces, MEP spaces and areas into the current
 * scene as spatial geometry. Clear must run first: it creates the two per-document sets and
 * resolves the 3D view, and both export methods read that state. Each export method adds the
 * document to its own set and returns early when the document is already there or no view was
 * resolved, so each kind is exported at most once per document between calls to Clear. Exceptions
 * are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;
using View3D = Autodesk.Revit.DB.View3D;
using ralveto;
using static ralveto.Utils;

namespace RevitToBeldelin
{
  internal static class Rooms
  {
    /// <summary>
    /// Documents whose rooms and spaces were already exported since the last Clear; ExportedAreas
    /// does the same for areas.
    /// </summary>
    static HashSet<Document> ExportedRooms { get; set; }
    static HashSet<Document> ExportedAreas { get; set; }
    /// <summary>
    /// Null when the id given to Clear is not a View3D, which turns both export methods into
    /// no-ops.
    /// </summary>
    static View3D View { get; set; }
    /// <summary>
    /// Must be called before either export method, since the sets are null until it runs.
    /// </summary>
    public static void Clear(Document doc, ElementId viewId)
    {
      ExportedRooms = new HashSet<Document>();
      ExportedAreas = new HashSet<Document>();
      View = doc.GetElement(viewId) as View3D;
    }
    public static void ExportRoomsFromCurrentDocument()
    {
      using (LogStopwatch.New("Rooms"))
      {
        try
        {
          var doc = DocumentStack.GetCurrentDocument();
          var scene = DocumentStack.GetCurrentScene();
          // The document is marked as done before the view check, so a missing view still blocks a
          // later retry for this document.
          if (!ExportedRooms.Add(doc)) return;
          if (View == null) return;

          // The view's phase is matched to this document's phases by its display name, so the
          // filter id below comes from doc's own Phase elements rather than from the view's
          // parameter.
          var p = View.get_Parameter(BuiltInParameter.VIEW_PHASE);
          var currentPhaseName = p.AsValueString();
          var phaseId = p.AsElementId();
          var phaseCot = new FilteredElementCollector(doc).OfClass(typeof(Phase)).Cast<Phase>();
          var currentPhese = phaseCot.Where(f => f.Name == currentPhaseName);

          var collector = new FilteredElementCollector(doc);
          collector.OfClass(typeof(SpatialElement));

          var pvp = new ParameterValueProvider(new ElementId(BuiltInParameter.ROOM_PHASE));
          // With no phase of that name, no phase filter is added and every SpatialElement in doc
          // is collected.
          if (currentPhese.FirstOrDefault() != null)
          {
            var paramFilter = new ElementParameterFilter(new FilterElementIdRule(pvp, new FilterNumericEquals(), currentPhese.FirstOrDefault().Id));
            collector.WherePasses(paramFilter);
          }

          // The count covers every SpatialElement subclass, but only Room instances are exported
          // below, so a difference is logged rather than treated as an error.
          var count = collector.Count();
          
          Log.Write($"rooms: {count}");

          var progress = new ProgressLongOps();
          progress.Init(null, (i, msg) =>
            Export.SetProgress(msg ?? $"processing rooms: {i} of {count}"), null, 5000);
          // One calculator, initialised with doc, is reused for rooms and both kinds of space.
          var calc = new RoomCalculator();
          calc.Init(doc);
          int exported = 0;
          foreach (var e in collector)
          {
            // A false Pulse ends the whole method, so the analytic and MEP space passes are
            // skipped too.
            if (!progress.Pulse()) return;
            if (e is Room room && scene.CreateSpatialElementGeometry(calc,room)) exported++;
          }

          if (exported != count) Log.Write($"{exported} rooms exported");

          // analytic spaces
          collector = new FilteredElementCollector(doc);
          collector.OfCategory(BuiltInCategory.OST_AnalyticSpaces);
          count = collector.Count();
          Log.Write($"analyticSpaces: {count}");

          exported = 0;
          foreach (var e in collector)
          {
            if (e is Space space && scene.CreateSpatialElementGeometry(calc, space)) exported++;
          }

          if (exported != count) Log.Write($"{exported} analyticSpaces exported");

          // mep spaces
          collector = new FilteredElementCollector(doc);
          collector.OfCategory(BuiltInCategory.OST_MEPSpaces);
          count = collector.Count();
          Log.Write($"mepSpaces: {count}");

          exported = 0;
          foreach (var e in collector)
          {
            if (e is Space space && scene.CreateSpatialElementGeometry(calc, space)) exported++;
          }

          if (exported != count) Log.Write($"{exported} mepSpaces exported");
          Log.FlushRepeats("creating Room.MeshComponent: '{0}'");
        }
        catch (Exception ex)
        {
          Log.WriteError(nameof(ExportRoomsFromCurrentDocument), ex);
        }
      }
    }

    public static void ExportAreasFromCurrentDocument()
    {
      using (LogStopwatch.New("Areas"))
      {
        try
        {
          Document doc = DocumentStack.GetCurrentDocument();
          Scene scene = DocumentStack.GetCurrentScene();
          if (!ExportedAreas.Add(doc)) return;
          if (View == null) return;

          var collector = new FilteredElementCollector(doc);
          collector.OfCategory(BuiltInCategory.OST_Areas);
          // Elements that are not Area become null; they still count towards count but are skipped
          // in the loop.
          var areas = collector.Select(a => a as Area).ToList();
          var count = areas.Count();
          Log.Write($"areas count: {count}");

          int exported = 0;
          foreach (var e in areas)
          {
            if (e != null)
            {
              Color color = null;
              // Areas are exported with no calculator and no color.
              if (scene.CreateSpatialElementGeometry(null, e, color)) exported++;
            }
          }

          if (exported != count) Log.Write($"{exported} of {count} areas exported");
          Log.FlushRepeats("creating Room.MeshComponent: '{0}'");
        }
        catch (Exception ex)
        {
          Log.WriteError(nameof(ExportAreasFromCurrentDocument), ex);
        }
      }
    }
  }
}

/*
 * Maps a Revit built-in category to a bit mask of the disciplines whose export lists contain it.
 * Five fixed category lists are copied into integer hash sets once, by the static constructor.
 * FromBuiltInCategory then tests the category against each set and ORs in the matching flag. A
 * category can belong to several disciplines, so the result is a combination of flags rather than
 * a single value. A category found in no list yields zero and a log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using LP = vimexp.Project;

namespace RevitToBeldelin {
  /// <summary>
  /// All state is static and only read after type initialization, so callers need no setup call
  /// before using FromBuiltInCategory.
  /// </summary>
  internal static class Discipline {

    #region ExportEvvirel

    /// <summary>
    /// Categories counted as architectural. OST_DetailComponents and OST_RailingSystem each appear
    /// twice here, but ArchitectureSet stores each only once because the set ignores repeats.
    /// </summary>
    static IEnumerable<BuiltInCategory> Architecture { get; } =
      new[] {
        BuiltInCategory.OST_Areas,
        BuiltInCategory.OST_Casework,
        BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Columns,
        BuiltInCategory.OST_CurtainWallPanels,
        BuiltInCategory.OST_CurtaSystem,
        BuiltInCategory.OST_CurtainWallMullions,
        BuiltInCategory.OST_DetailComponents,
        BuiltInCategory.OST_DetailComponents,
        BuiltInCategory.OST_Doors,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_Entourage,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Furniture,
        BuiltInCategory.OST_FurnitureSystems,
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_LightingFixtures,
        BuiltInCategory.OST_Lines,
        BuiltInCategory.OST_Mass,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_Parking,
        BuiltInCategory.OST_Parts,
        BuiltInCategory.OST_Planting,
        BuiltInCategory.OST_PlumbingFixtures,
        BuiltInCategory.OST_RailingSystem,
        BuiltInCategory.OST_Ramps,
        BuiltInCategory.OST_RasterImages,
        BuiltInCategory.OST_Roads,
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_ShaftOpening,
        BuiltInCategory.OST_Site,
        BuiltInCategory.OST_SpecialityEquipment,
        BuiltInCategory.OST_Stairs,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_Topography,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Windows,
        BuiltInCategory.OST_StairsLandings,
        BuiltInCategory.OST_StairsRuns,
        BuiltInCategory.OST_BuildingPad,
        BuiltInCategory.OST_Gutter,
        BuiltInCategory.OST_Fascia,
        BuiltInCategory.OST_RailingSystem,
        BuiltInCategory.OST_StairsRailing,
        BuiltInCategory.OST_RailingTopRail,
        BuiltInCategory.OST_StairsStringerCarriage,
        BuiltInCategory.OST_RailingHandRail
      };

    /// <summary>
    /// Structural categories. Several entries, such as OST_Walls, OST_Floors and OST_Mass, also
    /// appear in Architecture, which is why one category can yield more than one flag.
    /// </summary>
    static IEnumerable<BuiltInCategory> Structure { get; } =
      new[] {
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_ShaftOpening,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_AreaRein,
            BuiltInCategory.OST_StructuralFramingSystem,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructConnections,
            BuiltInCategory.OST_FabricAreas,
            BuiltInCategory.OST_FabricReinforcement,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_PathRein,
            BuiltInCategory.OST_Rebar,
            BuiltInCategory.OST_StructuralStiffener,
            BuiltInCategory.OST_StructuralTruss,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_StairsLandings,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_BuildingPad
      };

    /// <summary>
    /// Mechanical categories, mostly ducts. OST_MechanicalEquipment is also listed in Architecture
    /// and Pipes.
    /// </summary>
    static IEnumerable<BuiltInCategory> Mechanical { get; } =
      new[] {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_DuctLinings,
            BuiltInCategory.OST_PlaceHolderDucts,
            BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_HVAC_Zones,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctTerminal
      };

    /// <summary>
    /// Electrical and device categories. OST_ElectricalEquipment and OST_LightingFixtures are
    /// shared with Architecture.
    /// </summary>
    static IEnumerable<BuiltInCategory> Electrical { get; } =
      new[] {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_TelephoneDevices,
            BuiltInCategory.OST_Wire,
            BuiltInCategory.OST_LightingFixtureSource
      };

    /// <summary>
    /// Piping and plumbing categories. OST_PlumbingFixtures and OST_MechanicalEquipment are shared
    /// with other lists.
    /// </summary>
    static IEnumerable<BuiltInCategory> Pipes { get; } =
      new[] {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FlexPipeCurvesPattern,
            BuiltInCategory.OST_FlexPipeCurvesContour,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_PlaceHolderPipes,
            BuiltInCategory.OST_PipeCurvesRiseDrop,
            BuiltInCategory.OST_PipeSegments,
            BuiltInCategory.OST_PipeCurves
      };
    #endregion

    /// <summary>
    /// The static property initializers above run before this body, so the five lists are already
    /// populated when they are copied. Categories are stored as int, so lookups in
    /// FromBuiltInCategory compare plain integers against the casted category.
    /// </summary>
    static Discipline() {
      ArchitectureSet = new HashSet<int>();
      StructureSet = new HashSet<int>();
      MechanicalSet = new HashSet<int>();
      ElectricalSet = new HashSet<int>();
      PipesSet = new HashSet<int>();
      foreach (var cat in Architecture)
        ArchitectureSet.Add((int)cat);
      foreach (var cat in Structure)
        StructureSet.Add((int)cat);
      foreach (var cat in Mechanical)
        MechanicalSet.Add((int)cat);
      foreach (var cat in Electrical)
        ElectricalSet.Add((int)cat);
      foreach (var cat in Pipes)
        PipesSet.Add((int)cat);
    }

    /// <summary>
    /// Integer copies of the lists. They are filled once in the static constructor and only read
    /// afterwards.
    /// </summary>
    static HashSet<int> ArchitectureSet { get; }
    static HashSet<int> StructureSet { get; }
    static HashSet<int> MechanicalSet { get; }
    static HashSet<int> ElectricalSet { get; }
    static HashSet<int> PipesSet { get; }

    /// <summary>
    /// Each member is a distinct bit, so flags can be OR-ed together without clashing. The enum is
    /// private, so callers receive and must interpret the raw int.
    /// </summary>
    private enum DisciplineType {
      None = 0,
      Architecture = 0x1,
      Structure = 0x2,
      Mechanical = 0x4,
      Electrical = 0x8,
      Pipes = 0x10,
    }

    /// <summary>
    /// Checks all five sets independently, so every matching discipline contributes its bit.
    /// OST_Walls, which is in Architecture and Structure, gives 0x1 | 0x2 = 3. OST_Areas, in
    /// Architecture, Mechanical, Electrical and Pipes, gives 1 + 4 + 8 + 16 = 29. OST_Mass is in
    /// all five lists and gives 31.
    /// </summary>
    public static int FromBuiltInCategory(BuiltInCategory category) {
      var v = 0;
      if (ArchitectureSet.Contains((int)category))
        v = v | (int)DisciplineType.Architecture;
      if (StructureSet.Contains((int)category))
        v = v | (int)DisciplineType.Structure;
      if (MechanicalSet.Contains((int)category))
        v = v | (int)DisciplineType.Mechanical;
      if (ElectricalSet.Contains((int)category))
        v = v | (int)DisciplineType.Electrical;
      if (PipesSet.Contains((int)category))
        v = v | (int)DisciplineType.Pipes;
      // Zero is still returned after logging, so callers must treat it as "no discipline"
      // themselves.
      if (v == 0) {
        Log.WriteOnce(1, $"No discipline for category: '{category}'");
      }
      return v;
    }

  }
}

// Stand-in for Revit's API (RevitAPI.dll): the enumerations the Revit plug-in uses.
// Generated from the plug-in's references; numeric values are the stand-in's own.

namespace Autodesk.Revit.Attributes
{
    public enum JournalingMode { NoCommandData }
    public enum RegenerationOption { Manual }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Ids here do not follow Revit's: in Revit OST_Walls is -2000011, but in this stub -2000011 is
    /// OST_Roofs. Casting between int and BuiltInCategory therefore gives different categories than
    /// Revit, and so do integer category ids compared in the filters.
    /// </summary>
    public enum BuiltInCategory { INVALID = -1, OST_Materials = -2000700, OST_RvtLinks = -2000000, OST_Areas = -2000001, OST_DetailComponents = -2000002, OST_Lines = -2000003, OST_Mass = -2000004, OST_Parts = -2000005, OST_RasterImages = -2000006, OST_BuildingPad = -2000007, OST_Columns = -2000008, OST_Floors = -2000009, OST_Ramps = -2000010, OST_Roofs = -2000011, OST_Stairs = -2000012, OST_StructuralColumns = -2000013, OST_StructuralFraming = -2000014, OST_Walls = -2000015, OST_Ceilings = -2000016, OST_MechanicalEquipment = -2000017, OST_Roads = -2000018, OST_Site = -2000019, OST_StairsLandings = -2000020, OST_StairsRailing = -2000021, OST_StairsRuns = -2000022, OST_StairsStringerCarriage = -2000023, OST_Topography = -2000024, OST_AnalyticSpaces = -2000025, OST_CeilingsDefault = -2000026, OST_CeilingsFinish1 = -2000027, OST_CeilingsFinish2 = -2000028, OST_CeilingsInsulation = -2000029, OST_CeilingsMembrane = -2000030, OST_CeilingsStructure = -2000031, OST_CeilingsSubstrate = -2000032, OST_CurtainWallMullions = -2000033, OST_Doors = -2000034, OST_DuctAccessory = -2000035, OST_ElectricalEquipment = -2000036, OST_ElectricalFixtures = -2000037, OST_Entourage = -2000038, OST_FloorsDefault = -2000039, OST_FloorsFinish1 = -2000040, OST_FloorsFinish2 = -2000041, OST_FloorsInsulation = -2000042, OST_FloorsMembrane = -2000043, OST_FloorsStructure = -2000044, OST_FloorsSubstrate = -2000045, OST_Furniture = -2000046, OST_GenericModel = -2000047, OST_Levels = -2000048, OST_LightingFixtures = -2000049, OST_MEPSpaces = -2000050, OST_PipeAccessory = -2000051, OST_Planting = -2000052, OST_PlumbingFixtures = -2000053, OST_PointClouds = -2000054, OST_RailingSystem = -2000055, OST_RoofsDefault = -2000056, OST_RoofsFinish1 = -2000057, OST_RoofsFinish2 = -2000058, OST_RoofsInsulation = -2000059, OST_RoofsMembrane = -2000060, OST_RoofsStructure = -2000061, OST_RoofsSubstrate = -2000062, OST_ShaftOpening = -2000063, OST_StairsRailingBaluster = -2000064, OST_StairsRailingRail = -2000065, OST_StructuralFoundation = -2000066, OST_TitleBlocks = -2000067, OST_WallsDefault = -2000068, OST_WallsFinish1 = -2000069, OST_WallsFinish2 = -2000070, OST_WallsInsulation = -2000071, OST_WallsMembrane = -2000072, OST_WallsStructure = -2000073, OST_WallsSubstrate = -2000074, OST_Windows = -2000075, OST_AreaRein = -2000076, OST_CableTray = -2000077, OST_CableTrayFitting = -2000078, OST_Casework = -2000079, OST_CommunicationDevices = -2000080, OST_Conduit = -2000081, OST_ConduitFitting = -2000082, OST_CurtaSystem = -2000083, OST_CurtainWallMullionsCut = -2000084, OST_CurtainWallPanels = -2000085, OST_DataDevices = -2000086, OST_DuctCurves = -2000087, OST_DuctFitting = -2000088, OST_DuctInsulations = -2000089, OST_DuctLinings = -2000090, OST_DuctSystem = -2000091, OST_DuctTerminal = -2000092, OST_FabricAreas = -2000093, OST_FabricReinforcement = -2000094, OST_Fascia = -2000095, OST_FireAlarmDevices = -2000096, OST_FlexDuctCurves = -2000097, OST_FlexPipeCurves = -2000098, OST_FlexPipeCurvesContour = -2000099, OST_FlexPipeCurvesPattern = -2000100, OST_FurnitureSystems = -2000101, OST_Gutter = -2000102, OST_HVAC_Zones = -2000103, OST_LightingDevices = -2000104, OST_LightingFixtureSource = -2000105, OST_NurseCallDevices = -2000106, OST_Parking = -2000107, OST_PathRein = -2000108, OST_PipeCurves = -2000109, OST_PipeCurvesRiseDrop = -2000110, OST_PipeFitting = -2000111, OST_PipeInsulations = -2000112, OST_PipeSegments = -2000113, OST_PlaceHolderDucts = -2000114, OST_PlaceHolderPipes = -2000115, OST_ProjectBasePoint = -2000116, OST_RailingHandRail = -2000117, OST_RailingTopRail = -2000118, OST_Rebar = -2000119, OST_ReferenceViewerSymbol = -2000120, OST_SecurityDevices = -2000121, OST_SpecialityEquipment = -2000122, OST_Sprinklers = -2000123, OST_StairsSupports = -2000124, OST_StructConnections = -2000125, OST_StructuralFramingSystem = -2000126, OST_StructuralStiffener = -2000127, OST_StructuralTruss = -2000128, OST_TelephoneDevices = -2000129, OST_Wire = -2000130 }
    public enum BuiltInParameter { INVALID = -1, ID_PARAM = -1000000, VIEW_PHASE = -1000001, PHASE_CREATED = -1000002, PHASE_DEMOLISHED = -1000003, VIEWPORT_DETAIL_NUMBER = -1000004, VIEW_PHASE_FILTER = -1000005, ELEM_CATEGORY_PARAM_MT = -1000006, GENERIC_TRANSPARENCY = -1000007, MATERIAL_ARRAY_ID = -1000008, PHASE_SEQUENCE_NUMBER = -1000009, REFERENCE_VIEWER_DETAILNUMBER = -1000010, REFERENCE_VIEWER_SHEETNUMBER = -1000011, REFERENCE_VIEWER_SHEETVIEW = -1000012, ROOM_PHASE = -1000013, ROOM_PHASE_ID = -1000014, SHEET_FILE_PATH = -1000015, SHEET_HEIGHT = -1000016, SHEET_NUMBER = -1000017, SHEET_WIDTH = -1000018, SYMBOL_NAME_PARAM = -1000019, VIEWPORT_SHEET_NUMBER = -1000020, VIEW_SHEET_VIEWPORT_LOCATION_PARAM = -1000021 }
    public enum RenderNodeAction { Proceed, Skip }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }
    public enum UnitType { UT_Undefined, UT_Length, UT_Area, UT_Volume, UT_Angle, UT_Number }
    public enum ViewDiscipline { Architectural, Coordination, Electrical, Mechanical, Plumbing, Structural }
    public enum ImageFileType { JPEGMedium, PNG }
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Area, Volume, Angle, YesNo, Material }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ViewportRotation { None, Clockwise }
    public enum DisplayUnitType { DUT_UNDEFINED, DUT_METERS, DUT_CENTIMETERS, DUT_MILLIMETERS, DUT_DECIMAL_FEET, DUT_DECIMAL_INCHES }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum WorksetConfigurationOption { CloseAllWorksets, OpenAllWorksets }
    public enum WorksetKind { OtherWorkset, FamilyWorkset, ViewWorkset, StandardWorkset, UserWorkset }
    /// <summary>
    /// The only member is INVALID, while Revit defines the parameter groups as named PG_ members.
    /// Code that names a group fails to compile against this stub.
    /// </summary>
    public enum BuiltInParameterGroup { INVALID }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
    public enum DatumEnds { End0, End1 }
    public enum DetachFromCentralOption { DetachAndPreserveWorksets, DoNotDetach }
    public enum FitDirectionType { Vertical }
    public enum SpatialElementBoundaryLocation { Finish }
    /// <summary>
    /// Only Sheet and ThreeDimensional exist here, while Revit's ViewFamily also has plan, section,
    /// elevation, schedule and other families.
    /// </summary>
    public enum ViewFamily { Sheet, ThreeDimensional }
    public enum ZoomFitType { Zoom }
    public enum PrintRange { Select }
    public enum AttachmentType { Nested }
    public enum DisplayStyle { ShadingWithEdges }
    public enum MarginType { NoMargin }
    public enum PaperPlacementType { LowerLeft }
    public enum SunAndShadowType { Lighting }
    public enum TemporaryViewMode { TemporaryHideIsolate }
    public enum ZoomType { Zoom }
    public enum CheckoutStatus { None }
    public enum ModelUpdatesStatus { None }
    public enum ViewDetailLevel { None }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Cancelled, Failed, Succeeded }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType { APT_Distance, APT_String, APT_Asset, APT_Boolean, APT_Double, APT_DoubleArray2d, APT_DoubleArray4d, APT_Integer, APT_List, APT_Properties, APT_Reference }
    public enum AssetType { Appearance }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

/*
 * Builds an IFC model through the IFC engine's SDAI calls: the project, site and building
 * hierarchy, the unit set, building storeys, grid axes and the products generated from scene
 * objects. CreateBuilding must run first, because it sets OwnerHistory, BuildingPlacement,
 * BuildingElements and ObjectFactory, and every later step reads them. ProcessLevels fills the
 * name-to-storey map. CreateObject and CreateCompositeObject, called as the scene hierarchy is
 * walked, then use that map to decide which container each product is appended to. Two pieces of
 * state are carried between those calls: the current level and the current composite.
 */
using ExportToIFC.Builders;
using ExportToIFC.Models;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ralveto.db;
using vim;
using vimed;
using vimed.v5;
using static IfcEngine.x86_64;
using Utils = ralveto.Utils;

namespace ExportToIFC {
    /// <summary>
    /// Holds the handles of the instances already created, so that later calls can link new
    /// entities to them. Most handles are long values returned by the engine, and zero is treated
    /// as a failed creation.
    /// </summary>
    public class IfcEngineModel {

        /// <summary>
        /// Built in the constructor from the same file factory, scale and IFC type as this model.
        /// </summary>
        private readonly RDFMeshFactory MeshFactory;
        public long DegreesUnit;

        /// <summary>
        /// Keyed by fragment id and filled by AddMeshToModel; Dictionary.Add throws if the same id
        /// is added twice.
        /// </summary>
        public readonly Dictionary<int, InstantiableFragment<long>> TfsDict = new Dictionary<int, InstantiableFragment<long>>();
        /// <summary>
        /// The level object whose hierarchy subtree is being walked; TrySetCurrentLevel sets it and
        /// clears it.
        /// </summary>
        private LevelObject<IfcLevelDef> CurrentLevel;

        /// <summary>
        /// Maps a level name to its storey handles; ProcessLevels fills it, and TrySetCurrentLevel
        /// and GetLevel read it.
        /// </summary>
        private readonly Dictionary<string, IfcLevelDef> Levels = new Dictionary<string, IfcLevelDef>();

        public IfcEngineModel(IfcFileFactory model, SceneInst sceneInst, double scale, vim.ArgsExportIFC.IFCType type, string targetName) {
            ModelFactory = model;
            Scene = sceneInst;
            Scale = scale;
            Type = type;
            MeshFactory = new RDFMeshFactory(model, scale, type);
            TargetName = targetName;
        }

        public string TargetName { get; set; }
        public IfcEngineObjectFactory ObjectFactory { get; set; }
        public ArgsExportIFC.IFCType Type { get; set; }
        public double Scale { get; set; }
        public SceneInst Scene { get; set; }
        public IfcFileFactory ModelFactory { get; set; }
        public long OrganizationInstance { get; set; }
        public long ApplicationInstance { get; set; }
        public long Building { get; set; }
        public long SiteInstance { get; set; }
        public long OwnerHistory { get; set; }
        public long ProjectInstance { get; set; }

        private static bool UseMeters => true;

        public void AddMeshToModel(Fragment mesh) {
            if (mesh == null) return;
            // A null fragment is ignored; any other fragment is wrapped with no instance data yet.
            TfsDict.Add(mesh.id, new InstantiableFragment<Int64> { Mesh = mesh });
        }

        public void CreateBuilding() {
            // Creates the person, organization and application first, because the owner history
            // needs them and every later entity references OwnerHistory.
            var person = ModelFactory.CreatePersonInstance("Evvirel", "Team");
            OrganizationInstance = ModelFactory.CreateOrganizationInstance("Evvirel", "Daltalia SA");
            var personAndOrganization = ModelFactory.CreatePersonAndOrganizationInstance(person, OrganizationInstance);
            ApplicationInstance = ModelFactory.CreateApplicationInstance(OrganizationInstance);
            OwnerHistory = ModelFactory.CreateOwnerHistory(personAndOrganization, ApplicationInstance);

            // Order matters here: the conversion-based degree unit reads
            // DimensionalExponentsInstance and MeasureWithUnitInstance, and the unit assignment
            // appends DegreesUnit, so these three must be set before units is built.
            DimensionalExponentsInstance = CreateDimensionalExponentsInstance();
            MeasureWithUnitInstance = CreateMeasureWithUnitInstance();
            DegreesUnit = CreateConversionBasedUnitInstance();
            var units = CreateUnitAssignmentInstance();

            // A three-dimensional context with a precision of 1e-05, shared by the project, the
            // grids and the object factory.
            GeometricRepresentationContextInstance = ModelFactory.CreateGeometricRepresentationContextInstance(null, 3, 1e-05);

            ProjectInstance = ModelFactory.CreateProjectInstance(
                OwnerHistory,
                units,
                GeometricRepresentationContextInstance,
                Scene.Node.DisplayName,
                ((ralveto.Project.Document)Scene.Cad).project.Title);

            var buildingLocation = CreateBuildingLocation();
            SiteInstance = ModelFactory.CreateSiteInstance(OwnerHistory, buildingLocation);

            // ignore the building location translation since the whole project will have the correct translation in Project Container
            var rot = MATRIX.IdentityMatrix();

            // The out placement becomes BuildingPlacement, which storeys, grids and the object
            // factory use as their parent placement.
            Building = ModelFactory.CreateBuildingInstance(OwnerHistory, CreatePostalAddress(), rot, Scene, out long buildingLocalPlacement);
            BuildingPlacement = buildingLocalPlacement;

            // Starts an aggregate with the building as relating object; storeys, grids and
            // products with no level are appended to it later through BuildingElements.
            BuildingElements = ModelFactory.CreateRelAggregates("BuildingContainer", "BuildingContainer for BuildingStories", Building, OwnerHistory);
            // Links the site to the building, then the project to the site, completing project →
            // site → building.
            ModelFactory.CreateRelAggregates("SiteContainer", "SiteContainer For Buildings", SiteInstance, Building, OwnerHistory);
            ModelFactory.CreateRelAggregates("ProjectContainer", "ProjectContainer for Sites", ProjectInstance, SiteInstance, OwnerHistory);

            // The object factory exists only after this point, so CreateObject,
            // CreateCompositeObject and CreateTestObject must not be called before CreateBuilding.
            ObjectFactory = new IfcEngineObjectFactory(ModelFactory, GeometricRepresentationContextInstance, BuildingPlacement, Type, OwnerHistory);
            ObjectFactory.DegreesUnit = DegreesUnit;
        }

        /// <summary>
        /// Generates a fixed box (a 1×1 footprint, 3 units high, eight vertices, twelve triangles,
        /// red diffuse) at scale 1 with its own body subcontext, names it, and appends it to the
        /// building aggregate.
        /// </summary>
        void CreateTestObject(bool toZero) {
            var def = new Object3Def();

            var obj = new MeshObject(
                new ralveto.db.Hierarhy(),
                null
            )
            {
                props = new List<ralveto.Project.Props5.AttribValue>(),
                def = def,
                loc = ralveto.Matrix4.CreateIdentity(),
            };

            var meshes = new List<InstantiableFragment<Int64>>();
            var f = new InstantiableFragment<Int64>();
            {
                f.Mesh = new Fragment {
                    vertices = new POINT3D[]
                    {
                        new POINT3D(0,0,0),
                        new POINT3D(1,0,0),
                        new POINT3D(1,1,0),
                        new POINT3D(0,1,0),
                        new POINT3D(0,0,3),
                        new POINT3D(1,0,3),
                        new POINT3D(1,1,3),
                        new POINT3D(0,1,3)
                    },
                    indices = new int[] {
                    0,5,4,
                    0,1,5,
                    5,1,6,
                    6,1,2,
                    6,7,5,
                    5,7,4,
                    4,7,0,
                    0,7,3,
                    3,1,0,
                    1,3,2,
                    3,7,6,
                    6,2,3 },
                    material = new Material(new Material3Def { diffuse = new Color { a = 1, r = 1.0f, g = 0.0f, b = 0.0f } }, null, null)

                };
            }

            meshes.Add(f);

            var level = default(IfcLevelDef?);

            // A body subcontext built only for this object, parented to the factory's context and
            // passed to Generate as the representation context.
            var rel = ModelFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
            sdaiPutAttrBN(rel, "ContextIdentifier", 10L, "Body");
            sdaiPutAttrBN(rel, "ContextType", 10L, "Model");
            sdaiPutAttrBN(rel, "ParentContext", 6L, ObjectFactory.Context);
            var coordSpaceDimension = 0L;
            sdaiPutAttrBN(rel, "CoordinateSpaceDimension", 7L, in coordSpaceDimension);
            sdaiPutAttrBN(rel, "TargetView", 5L, "MODEL_VIEW");


            // Passes no level, so placement falls back to whatever Generate does for a null level.
            long? ifcObj = ObjectFactory.Generate(obj, level, 1, meshes, rel, toZero);

            sdaiPutAttrBN(ifcObj.Value, "Name", 10L, "P-1");
            sdaiPutAttrBN(ifcObj.Value, "Description", 10L, "sample proxy");
            sdaiAppend(BuildingElements, 6L, ifcObj.Value);
        }

        public long BuildingPlacement { get; set; }

        /// <summary>
        /// Local time in year-month-day, then T, then hour:minute:second, each part after the year
        /// zero-padded to two digits.
        /// </summary>
        public static string CreateTimeStamp() {
            var now = DateTime.Now;
            return $"{now.Year}-{now.Month:D2}-{now.Day:D2}T{now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}";
        }

        private long CreateMeasureWithUnitInstance() {
            // Stores the conversion factor as a typed plane-angle value, paired with a radian SI
            // unit, so the degree unit can reference it.
            return ModelFactory.CreateInstance("IFCMEASUREWITHUNIT", instance => {
                double radian = 0.01745;
                var adb = sdaiCreateADB(9L, ref radian);
                sdaiPutADBTypePath(adb, 1L, "IFCPLANEANGLEMEASURE");
                sdaiPutAttrBN(instance, "ValueComponent", 1L, adb);
                var unitComponent = CreateSIUnitInstance("PLANEANGLEUNIT", string.Empty, "RADIAN", 0L);
                sdaiPutAttrBN(instance, "UnitComponent", 6L, unitComponent);
            });
        }

        /// <summary>
        /// Passes a null or empty prefix through as "no prefix", so the Prefix attribute is not
        /// written at all.
        /// </summary>
        public long CreateSIUnitInstance(string strUnitType, string strPrefix, string strName, long ifcDimensions) {
            var ifcSiUnit = ModelFactory.CreateInstance("IFCSIUNIT");
            sdaiPutAttrBN(ifcSiUnit, "UnitType", 5L, strUnitType);
            if (!string.IsNullOrEmpty(strPrefix)) sdaiPutAttrBN(ifcSiUnit, "Prefix", 5L, strPrefix);
            sdaiPutAttrBN(ifcSiUnit, "Name", 5L, strName);
            sdaiPutAttrBN(ifcSiUnit, "Dimensions", 7L, ifcDimensions);
            return ifcSiUnit;
        }

        private long CreateConversionBasedUnitInstance() {
            // Depends on DimensionalExponentsInstance and MeasureWithUnitInstance being set
            // already; if they are still zero, the unit references no instance. The name is
            // written as Unicode bytes.
            return ModelFactory.CreateInstance("IFCCONVERSIONBASEDUNIT", instance => {
                sdaiPutAttrBN(instance, "Dimensions", 6L, DimensionalExponentsInstance);
                sdaiPutAttrBN(instance, "UnitType", 5L, "PLANEANGLEUNIT");
                sdaiPutAttrBN(instance, "Name", 11L, Encoding.Unicode.GetBytes("DEGREE"));
                sdaiPutAttrBN(instance, "ConversionFactor", 6L, MeasureWithUnitInstance);
            });
        }


        public long MeasureWithUnitInstance { get; set; }
        public long DimensionalExponentsInstance { get; set; }
        public long BuildingElements { get; set; }
        public long GeometricRepresentationContextInstance { get; set; }


        /// <summary>
        /// Copies the X and Z basis rows and the origin of the scene's normalized transform into a
        /// matrix; with no transform it falls back to the identity basis and zero translation.
        /// </summary>
        private MATRIX CreateBuildingLocation() {
            var tTransform = Scene?.NormalizedTransform;
            if(tTransform == null) {
                Log.Warning("Scene transform is null for scene "+ Scene?.FileName);
            }
            var matrix = new MATRIX() {
                _d11 = tTransform?.BasisX.x ?? 1,
                _d12 = tTransform?.BasisX.y ?? 0,
                _d13 = tTransform?.BasisX.z ?? 0,

                _d31 = tTransform?.BasisZ.x ?? 0,
                _d32 = tTransform?.BasisZ.y ?? 0,
                _d33 = tTransform?.BasisZ.z ?? 1,
            };

            // The origin is multiplied by Scale, and a null transform makes the product null, so
            // ?? gives 0; for example, Orig.x 10 at Scale 0.3 gives 3.
            matrix._d41 = (tTransform?.Orig.x) * Scale ?? 0;
            matrix._d42 = (tTransform?.Orig.y) * Scale ?? 0;
            matrix._d43 = (tTransform?.Orig.z) * Scale ?? 0;
            return matrix;
        }

        private long CreatePostalAddress() {
            return 0L;
        }

        public void ProcessLevels(Dictionary<string, LevelDef> levels) {
            // Select is lazy, so storeys are created and added to Levels only while the foreach
            // below enumerates it, each once.
            var levelInstances = levels
                .Select(kvp => {
                    var matrix = MATRIX.IdentityMatrix();

                    // Sets only the Z translation: each storey is raised by its elevation,
                    // unscaled, relative to the building placement.
                    matrix._d43 = kvp.Value.elevation;

                    var placement = ModelFactory.CreateLocalPlacementInstance(matrix, BuildingPlacement);

                    var levelInstance = ModelFactory.CreateBuildingStoreyInstance(kvp.Value, OwnerHistory, placement);
                    var relatedElements = ModelFactory.CreateRelContainedInSpatialStructure("BuildingStoreyContainer", "Container for Building Elements", levelInstance, OwnerHistory);

                    // Dictionary.Add throws on a duplicate level name; storeys already enumerated
                    // remain appended to the building.
                    Levels.Add(kvp.Key, new IfcLevelDef() { LevelInstance = levelInstance, RelatedElements = relatedElements, Placement = placement, Elevation = kvp.Value.elevation});

                    return levelInstance;
                });
            foreach (var levelInstance in levelInstances) {
                sdaiAppend(BuildingElements, 6L, levelInstance);
            }
        }

        private long CreateUnitAssignmentInstance() {
            // Writes the units in a fixed order; DegreesUnit must already be set, or a zero handle
            // is appended.
            return ModelFactory.CreateInstance("IFCUNITASSIGNMENT", instance => {
                var units = sdaiCreateAggrBN(instance, "Units");
                // A zero aggregate handle means the engine could not create the Units list.
                if (units == 0) throw new Exception("Can't create units.");

                // UseMeters is always true, so the length unit is plain metres with no prefix.
                var ifcLengthUnit = ModelFactory.CreateSIUnitInstance("LENGTHUNIT", UseMeters ? string.Empty : "MILLI", "METRE", 0L);
                sdaiAppend(units, 6L, ifcLengthUnit);

                var ifcSquareMeterUnit = ModelFactory.CreateSIUnitInstance("AREAUNIT", string.Empty, "SQUARE_METRE", 0L);
                sdaiAppend(units, 6L, ifcSquareMeterUnit);

                var ifcCubicMeterUnit = ModelFactory.CreateSIUnitInstance("VOLUMEUNIT", string.Empty, "CUBIC_METRE", 0L);
                sdaiAppend(units, 6L, ifcCubicMeterUnit);

                sdaiAppend(units, 6L, DegreesUnit);

                var ifcSteradianUnit = ModelFactory.CreateSIUnitInstance("SOLIDANGLEUNIT", string.Empty, "STERADIAN", 0L);
                sdaiAppend(units, 6L, ifcSteradianUnit);

                var ifcGramUnit = ModelFactory.CreateSIUnitInstance("MASSUNIT", string.Empty, "GRAM", 0L);
                sdaiAppend(units, 6L, ifcGramUnit);

                var ifcSecondUnit = ModelFactory.CreateSIUnitInstance("TIMEUNIT", string.Empty, "SECOND", 0L);
                sdaiAppend(units, 6L, ifcSecondUnit);

                var ifcCelsiusUnit = ModelFactory.CreateSIUnitInstance("THERMODYNAMICTEMPERATUREUNIT", string.Empty, "DEGREE_CELSIUS", 0L);
                sdaiAppend(units, 6L, ifcCelsiusUnit);

                var ifcLumenUnit = ModelFactory.CreateSIUnitInstance("LUMINOUSINTENSITYUNIT", string.Empty, "LUMEN", 0L);
                sdaiAppend(units, 6L, ifcLumenUnit);
            });
        }

        /// <summary>
        /// Meshes belonging to the current composite go into that composite's composition; every
        /// other mesh goes to its level's spatial container, or to the building aggregate when no
        /// level is found.
        /// </summary>
        public void CreateObject(IObject obj) {
            // Runs before the MeshObject test, so non-mesh objects still update the current level.
            TrySetCurrentLevel(obj);

            if((obj is MeshObject meshObject)) {
                var meshes = ObjectFactory.GetMeshes(meshObject, this);
                var level = GetLevel(obj);

                // A null result means nothing was generated, and the object is skipped without
                // properties or containment.
                long? ifcObj = ObjectFactory.Generate(meshObject, level, Scale, meshes, 0L);
                if (ifcObj == null) {
                    return;
                }

                ObjectFactory.ParseProperties(obj.props, ifcObj.Value);

                // A part is grouped only while its composite is the most recent one and no foreign
                // mesh has come in between, so composites must be followed directly by their
                // parts.
                if(meshObject.CompositeParent != null && CurrentCompositeObject != null && (meshObject.CompositeParent == CurrentCompositeObject.BaseObject)) {
                    sdaiAppend(CurrentCompositeObject.Composition, 6L, ifcObj.Value);
                }
                else {
                    // Any mesh outside the current composite ends it, so parts that arrive later
                    // for that composite are no longer grouped into it.
                    CurrentCompositeObject = null;
                    sdaiAppend(level?.RelatedElements ?? BuildingElements, 6L, ifcObj.Value);
                }
            }
        }

        /// <summary>
        /// Reads the node-type and name attributes, stopping as soon as both are known; a node-type
        /// value of 2 marks the object as a level.
        /// </summary>
        private void TrySetCurrentLevel(IObject obj) {
            var isLevel = false;
            var levelName = "";
            foreach (var prop in obj.props) {
                if (prop.Attrib.name == EntityAttributes.EvvirelNodeTypeAttrib.name) {
                    if (prop.Value?.Long == 2) {
                        isLevel = true;
                        if(!string.IsNullOrEmpty(levelName)) break;
                    }
                }
                if (prop.Attrib.name == EntityAttributes.EvvirelNameAttrib.name || prop.Attrib.name == EntityAttributes.NwNameAttrib.name) {
                    // Either name attribute may supply the level name; a later match overwrites an
                    // earlier one unless the level flag is already set.
                    levelName = prop.Value?.AsObject?.ToString() ?? "";
                    if(isLevel) break;
                }
            }

            var id = obj.item.id;
            // item.right bounds the ids under the current level object, so a larger id means the
            // walk has left that level. With no current level, the lifted comparison with null is
            // false and nothing changes.
            if (id > CurrentLevel?.HierarchyObject.item.right) {
                // if the level is beyond our current level, there is none.
                CurrentLevel = null;
            }

            if (isLevel) {
                // A level whose name has no storey in Levels clears the current level instead of
                // keeping the previous one.
                CurrentLevel = Levels.TryGetValue(levelName, out var level) ? new LevelObject<IfcLevelDef>(obj, level) : null;
            }

        }

        /// <summary>
        /// An explicit Layer property that names a known level wins over the level inferred from
        /// the hierarchy.
        /// </summary>
        private IfcLevelDef? GetLevel(IObject obj) {
            try {
                // Look at the object and see is there a prop with the Layer name
                // if there is, thats our level.
                foreach (var prop in obj.props) {
                    if (prop.Attrib.name == "Layer" || prop.Attrib.display_name == "Layer") {
                        var layerName = prop.Value?.AsObject?.ToString(); // the value for this prop is the level name
                        if (layerName != null && Levels.TryGetValue(layerName, out var lvl)) {
                            return lvl;
                        }
                    }
                }
                // Falls back to the level set by TrySetCurrentLevel, which is null outside any
                // level.
                return CurrentLevel?.IfcLevel;
            }
            catch (Exception e) {
                // Any exception is logged and treated as "no level", so the caller appends to the
                // building aggregate.
                Utils.WriteToLog($"On GetLevel Exception occured: {e}");
            }

            return null;
        }

        private long CreateDimensionalExponentsInstance() {
            // All seven exponents are zero, giving a dimensionless set for the degree unit's
            // Dimensions.
            return ModelFactory.CreateInstance("IFCDIMENSIONALEXPONENTS", instance => {
                long zero = 0;
                sdaiPutAttrBN(instance, "LengthExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "MassExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "TimeExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "ElectricCurrentExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "ThermodynamicTemperatureExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "AmountOfSubstanceExponent", 7L, in zero);
                sdaiPutAttrBN(instance, "LuminousIntensityExponent", 7L, in zero);
            });
        }

        /// <summary>
        /// Creates the composite, makes it current so that the meshes following it join its
        /// composition, then places it in its level container or in the building.
        /// </summary>
        public void CreateCompositeObject(IObject obj) {
            TrySetCurrentLevel(obj);

            var compositeObject = ObjectFactory.GenerateComposite(obj, 0L);
            // A null composite leaves CurrentCompositeObject unchanged, so later meshes compare
            // against the previous composite.
            if(compositeObject == null) {
                return;
            }

            CurrentCompositeObject = compositeObject;
            ObjectFactory.ParseProperties(obj.props, compositeObject.Handle);
            var level = GetLevel(obj);
            sdaiAppend(level?.RelatedElements ?? BuildingElements, 6L, compositeObject.Handle);
        }

        CompositeObject<long, long> CurrentCompositeObject { get; set; }

        /// <summary>
        /// A struct, so GetLevel returns a nullable copy; RelatedElements is the storey's
        /// containment relation that products are appended to.
        /// </summary>
        public struct IfcLevelDef {
            public float Elevation { get; set; }
            public long LevelInstance;
            public long RelatedElements;
            public long Placement;
        }

        /// <summary>
        /// Each inner list becomes one IfcGrid, even when it is empty.
        /// </summary>
        public void ProcessGrids(List<List<GridDef>> gridModels) {
            foreach (var gridModel in gridModels) {
                CreateIfcGrid(gridModel);
            }
        }

        private void CreateIfcGrid(List<GridDef> gridModel) {
            // IFC types outside 2x3, 4, 4x1 and 4x2 produce only a warning and no grid.
            if (Type is not (ArgsExportIFC.IFCType.IFC2x3 or ArgsExportIFC.IFCType.IFC4
                or ArgsExportIFC.IFCType.IFC4x1 or ArgsExportIFC.IFCType.IFC4x2)) {
                Log.Warning($"Grids export not supported yet for {Type}");
                return;
            }

            var grid = ModelFactory.CreateInstance("IFCGRID");
            sdaiPutAttrBN(grid, "GlobalId", 11L, CompressedGuidFactory.New());
            sdaiPutAttrBN(grid, "OwnerHistory", 6L, OwnerHistory);
            // The grid sits at the building placement with no extra offset, because its points are
            // converted separately.
            var localPlacement = ModelFactory.CreateLocalPlacementInstance(MATRIX.IdentityMatrix(), BuildingPlacement);
            sdaiPutAttrBN(grid, "ObjectPlacement", 6L, localPlacement);

            {
                var productDefShape = ModelFactory.CreateInstance("IFCPRODUCTDEFINITIONSHAPE");
                sdaiPutAttrBN(grid, "Representation", 6L, productDefShape);

                // One footprint representation in its own body subcontext, holding every axis
                // curve as a geometric curve set item.
                var shapeRepresentation = ModelFactory.CreateInstance("IFCSHAPEREPRESENTATION");
                var representations = sdaiCreateAggrBN(productDefShape, "Representations");
                sdaiAppend(representations, 6L, shapeRepresentation);

                var geomRepSubContext = ModelFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
                sdaiPutAttrBN(geomRepSubContext, "ContextIdentifier", 10L, "Body");
                sdaiPutAttrBN(geomRepSubContext, "ContextType", 10L, "Model");
                sdaiPutAttrBN(geomRepSubContext, "ParentContext", 6L, GeometricRepresentationContextInstance);
                sdaiPutAttrBN(geomRepSubContext, "TargetView", 5L, "MODEL_VIEW");
                sdaiPutAttrBN(shapeRepresentation, "ContextOfItems", 6L, geomRepSubContext);
                sdaiPutAttrBN(shapeRepresentation, "RepresentationIdentifier", 10L, "FootPrint");
                sdaiPutAttrBN(shapeRepresentation, "RepresentationType", 10L, "GeometricCurveSet");
                var items = sdaiCreateAggrBN(shapeRepresentation, "Items");

                var uAxes = sdaiCreateAggrBN(grid, "UAxes");

                var grids = new List<GridDef>();
                // Consecutive entries with the same name are merged into one polyline; for names
                // A, A, B, the first two become axis A and the third becomes axis B. The same name
                // appearing again later, not adjacent, makes a separate axis.
                for (var i = 0; i < gridModel.Count; i++) {
                    var gridLine = gridModel[i];
                    grids.Add(gridLine);

                    if (i + 1 < gridModel.Count && gridModel[i + 1].name == gridLine.name) {
                        continue; // line has continuation, wait for next standing alone grid
                    }

                    var gridInstance = CreateGridLine(grids);
                    grids.Clear();
                    // A zero handle from CreateGridLine adds no axis and no footprint item; all
                    // axes go into UAxes.
                    if (gridInstance != 0) {
                        var axis = ModelFactory.CreateInstance("IFCGRIDAXIS");
                        sdaiPutAttrBN(axis, "AxisTag", 11L, Encoding.Unicode.GetBytes(gridLine.name));
                        sdaiPutAttrBN(axis, "AxisCurve", 6L, gridInstance);
                        sdaiPutAttrBN(axis, "SameSense", 8L, "T");
                        sdaiAppend(uAxes, 6L, axis);

                        sdaiAppend(items, 6L, gridInstance);
                    }
                }
            }

            sdaiAppend(BuildingElements, 6L, grid);
        }

        private long CreateGridLine(List<GridDef> grid) {
            switch (Type) {
                case ArgsExportIFC.IFCType.IFC2x3 or ArgsExportIFC.IFCType.IFC4 or ArgsExportIFC.IFCType.IFC4x1 or ArgsExportIFC.IFCType.IFC4x2:
                    return CreatePolyLineGrid(grid);

                default:
                    Log.Warning($"Grids export not supported yet for {Type}");
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Walks connected segments and emits each shared endpoint once, in path order, checking
        /// adjacency with a 0.001 tolerance on both ends. For example, for segments P→Q and R→Q,
        /// the first emits P, and the last emits Q and then R, giving P, Q, R.
        /// </summary>
        private long CreatePolyLineGrid(List<GridDef> polyGrid) {
            var ifcInstance = ModelFactory.CreateInstance("IFCPOLYLINE");
            var points = sdaiCreateAggrBN(ifcInstance, "Points");

            void AddPointToGrid(Vector3 point) {
                // grids seems to be processed in meters by default so we convert it to meter
                // and dont scale it according to the gloabl scale,
                var newLoc = Scene.CS.TransformPoint(point);
                // The factor is applied after the scene coordinate-system transform, and Scale is
                // never applied here.
                newLoc *= 0.3048f;

                var pointInstance = ModelFactory.CreateCartesianPointInstance(newLoc.x, newLoc.y, newLoc.z);
                sdaiAppend(points, 6L, pointInstance);
            }

            bool first = true;
            for (int j = 0; j < polyGrid.Count; j++) {
                var curGrid = polyGrid[j];
                var nextGrid = j + 1 < polyGrid.Count ? polyGrid[j + 1] : null;
                var prevGrid = j > 0 ? polyGrid[j - 1] : null;

                // isStartTip: the next segment touches neither end to this segment's start; isTip:
                // it touches neither end to this segment's end. Both are true on the last segment.
                bool isStartTip = (nextGrid is null) ||
                                  (!nextGrid.start.AlmostEqual(curGrid.start, 0.001f) && !nextGrid.end.AlmostEqual(curGrid.start, 0.001f));
                bool isTip = (nextGrid is null) ||
                                  (!nextGrid.start.AlmostEqual(curGrid.end, 0.001f) && !nextGrid.end.AlmostEqual(curGrid.end, 0.001f));
                // Printing as [potential point (else skip)] [new point], ensuring no duplicate edges are made
                if (isTip && !isStartTip) {
                    // The segment's end is free but its start is joined, so the path is running
                    // backwards; later starts are emitted after their ends.
                    first = false;
                }
                // The last segment starts from the end it shares with the previous segment.
                if (nextGrid is null) {
                    // The last segment keeps the forward order when its start touches the previous
                    // segment, and otherwise emits its end first.
                    first = prevGrid is null ||
                            prevGrid.start.AlmostEqual(curGrid.start, 0.001f) || prevGrid.end.AlmostEqual(curGrid.start, 0.001f);
                }

                // Emitting either the start or the end, depending on direction, gives each point
                // once and never emits a joined endpoint twice.
                if (isStartTip && first) { AddPointToGrid(curGrid.start); }
                if (isTip) { AddPointToGrid(curGrid.end); }
                if (isStartTip && !first) { AddPointToGrid(curGrid.start); }
            }

            return ifcInstance;
        }
    }
}

/*
 * Turns the scenes of a project into a series of calls on an IExporter. GetScenesList walks each
 * CAD's node tree, applies the hidden states, opens the database connections and gives each scene
 * a unique .ifc file name. Parse then opens each scene's cadPart storage and passes it to
 * ProcessCadPart. ProcessCadPart builds the scene transform, then reports the scene start, the
 * levels and grids, each mesh and composite object, and the scene end, in that order. The
 * handler's IsCancel flag is polled between steps and inside loops. Lengths stored in feet are
 * converted to metres with feetToM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using amazon.lib;
using vim;
using ralveto.db;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

namespace vimed
{
    /// <summary>
    /// Only Parse can create an instance, because the constructor is private; one instance serves
    /// every scene in the list it is given.
    /// </summary>
    public class Reader
    {
        /// <summary>
        /// Receives every callback, and is polled through IsCancel so that work stops early once it
        /// reports cancellation.
        /// </summary>
        private readonly IExporter Handler;

        /// <summary>
        /// Metres per foot; it is used for level elevations, scene translations and object
        /// matrices. For example, 10 ft becomes 3.048 m.
        /// </summary>
        public const double feetToM = 0.3048;

        private Reader(IExporter handler)
        {
            Handler = handler;
        }

        /// <summary>
        /// Scenes are handled one at a time, in list order. A missing definition file, a point
        /// cloud or an exception only skips that scene, and the loop moves on to the next one.
        /// Cancellation returns at once and leaves the remaining scenes untouched.
        /// </summary>
        public static void Parse(IExporter handler, List<SceneInst> sceneList)
        {
            var reader = new Reader(handler);
            foreach (var scene in sceneList)
            {
                if (handler.IsCancel)
                    return;

                var node = scene.Node;
                var cad = scene.Cad;

                // This runs for every scene, including scenes that are skipped below because their
                // definition file is missing.
                cad.LoadSceneHierarchyImportOnly();

                Log.Write($"Have to process: {node.DisplayName} | {node.EvvirelId} | {node.ExternalUuid}");

                try
                {
                    var cadPartDef = scene.CadPartDef;

                    // The null-conditional chain falls back to an empty string, so File.Exists
                    // returns false instead of the call throwing when any link in the chain is
                    // null.
                    var cadPartPropsPath = cadPartDef?.scene_definition?.FullLocalPathByIndex(0) ?? string.Empty;
                    if (!File.Exists(cadPartPropsPath))
                    {
                        Log.Write("Cannot find CadPart definintion!");
                        continue;
                    }

                    var storage = vim.FolderStorage3.Open(cadPartPropsPath);
                    var cadPart = new vimed.CadPart(cad, cadPartDef, storage);

                    // A scene counts as a point cloud only when point_cloud_js is present and its
                    // content_hash is nonzero; such scenes are logged and skipped.
                    if (storage.scene3Def.point_cloud_js != null && storage.scene3Def.point_cloud_js.content_hash != 0)
                    {
                        Log.Warning($"{node.DisplayName} is a Point Cloud. Currenlty it is not supported by ExportToIFC");
                        continue;
                    }

                    // ProcessCadPart can return partway through on cancellation, so the flag is
                    // checked again here before the next scene is taken.
                    reader.ProcessCadPart(cadPart, scene);
                    if (handler.IsCancel)
                        return;

                    Log.Write("after OpenScene");
                }
                catch (Exception ex)
                {
                    Log.Write($"traverseNodes fail {ex}");
                }
            }
        }


        /// <summary>
        /// Collects the scenes to export, and opens their connections and picks their file names
        /// while doing so. Any exception outside the per-node callback is logged, and the scenes
        /// gathered up to that point are returned.
        /// </summary>
        public static List<SceneInst> GetScenesList(Project proj, List<vim.ArrayStates> hiddenObjects)
        {
            var scenes = new List<SceneInst>();
            try
            {
                var uniqueNamesSet = new HashSet<string>();
                var currentCadStatesList = new List<Dictionary<int, ArrayStates>>();

                // hiddenObjects is a flat list of groups. An item with IdInFactory 0 starts a new
                // group stored under key 0, and the items after it are added to that group under
                // their own IdInFactory. Items before the first 0 are dropped, because
                // cadHiddenDict is still null. For example, ids 0,5,7,0,3 give two groups: {0,5,7}
                // and {0,3}.
                if (hiddenObjects != null)
                {
                    Dictionary<int, ArrayStates> cadHiddenDict = null;
                    foreach (var item in hiddenObjects)
                    {
                        if (item.IdInFactory == 0)
                        {
                            cadHiddenDict = new Dictionary<int, ArrayStates>()
                        {
                            { 0, ArrayStates.ConvertFromProto(item) }
                        };
                            currentCadStatesList.Add(cadHiddenDict);
                            continue;
                        }
                        // Dictionary.Add throws on a repeated IdInFactory within a group; the
                        // outer catch then ends collection with an empty list.
                        cadHiddenDict?.Add(item.IdInFactory, ArrayStates.ConvertFromProto(item));
                    }
                }

                var cads = proj.Prj4_GetCads(null);

#pragma warning disable IDE0150 // Prefer 'null' check over type check
                // When there are no groups, the enumerator stays null and every CAD gets null
                // states, which means nothing is hidden.
                var currentCadStatesEnumerator = currentCadStatesList.Count > 0 ? (IEnumerator<Dictionary<int, ArrayStates>>)currentCadStatesList.GetEnumerator() : null;
#pragma warning restore IDE0150 // Prefer 'null' check over type check

                foreach (var cad in cads)
                {
                    // This check comes before MoveNext, so CADs without a hierarchy do not use up
                    // a state group. The nth group therefore goes to the nth CAD that has a
                    // hierarchy.
                    if (cad.link?.HasHierarchy != true)
                        continue;
                    // nodeId is the 1-based position of the node in traversal order within this
                    // CAD. It is the key used to look up the node's hidden state and its database
                    // entity.
                    var nodeId = 1;

                    //move to next cad
                    var currentCadStates = currentCadStatesEnumerator != null &&
                                           currentCadStatesEnumerator.MoveNext() ? currentCadStatesEnumerator.Current : null;

                    //check if whole cad hidden
                    var cadHidden = currentCadStates?[0];
                    // A CAD that is skipped here has already used up its state group, so the next
                    // group goes to the next CAD.
                    if (cadHidden?.IsSet(1) == true)
                        continue;

                    // Called by traverseNodes for each node. It captures nodeId, currentCadStates
                    // and cadHidden from the enclosing loop, and every path through it returns
                    // false.
                    object fn(VimedTreeNode node, object parent)
                    {
                        try
                        {
                            // Store entity state for each scene by it's ID
                            ArrayStates sceneEntityStates = currentCadStates?.ContainsKey(nodeId) ?? false
                                            ? currentCadStates[nodeId]
                                            : null;

                            if (!string.IsNullOrEmpty(node.SceneName))
                            {
                                var tempStr = $"traverseNodes: DisplayName: \"{node.DisplayName}\"";
                                if (node.SceneName != node.DisplayName)
                                    tempStr += $" SceneName: \"{node.SceneName}\"";
                                Log.Write(tempStr);

                                // An invisible node is normally skipped. When the CAD has a state
                                // at key 0, the node is skipped only if that state's Count is
                                // above zero, the node's bit is clear, and the node's own state is
                                // not known to be empty; a null state counts as not empty. For
                                // example, an invisible node 4 whose bit is set in a non-empty
                                // cadHidden is exported.
                                var shouldSkip = node.invisible;
                                if (shouldSkip && cadHidden != null)
                                {
                                    shouldSkip = cadHidden.Count > 0 && !cadHidden.IsSet(nodeId) && sceneEntityStates?.Count != 0;
                                }

                                // A node whose unique_id is 0 is skipped, whatever its visibility.
                                if (shouldSkip || node.unique_id == 0)
                                {
                                    Log.Write($"- Skipping scene \"{node.DisplayName}\"");
                                }
                                else
                                {
                                    // The scene is added before its connections are opened. If an
                                    // open fails, the scene stays in the list without CadDbc and
                                    // CadPartDbc, and without a file name.
                                    var sceneInst = new SceneInst(node, cad, sceneEntityStates);
                                    scenes.Add(sceneInst);

                                    // The cadPart definition is looked up by the node's
                                    // ExternalUuid at the project's current revision, and Parse
                                    // later reads its file from disk.
                                    var cadPartDef = proj.Prj5_GetCadPart(node.ExternalUuid, proj.currentProjectRev);
                                    sceneInst.CadPartDef = cadPartDef;
                                    var resDbcCadPartOpen = DBConnection.Open(cadPartDef, null, false, out DBConnection cadPartDbc);
                                    if (!resDbcCadPartOpen.IsOk)
                                    {
                                        Log.Warning("Could not create new DBConnection for cadPart");
                                        return false;
                                    }
                                    var resDbcCadOpen = DBConnection.Open(cad, null, false, out DBConnection cadDbc);
                                    if (!resDbcCadOpen.IsOk)
                                    {
                                        Log.Warning("Could not create new DBConnection for cad");
                                        return false;
                                    }
                                    sceneInst.CadPartDbc = cadPartDbc;
                                    sceneInst.CadDbc = cadDbc;

                                    // Get user defined name for scene if available
                                    var userAttrName = proj.UserProps.GetAttribByHash(EntityAttributes.EvvirelNameAttrib);
                                    // The user-defined name is read from the CAD database for
                                    // entity (0, nodeId), and only when the project's user props
                                    // define the name attribute.
                                    var userDefinedSceneName = userAttrName != null ? cadDbc.GetValue(new EntityID(0, nodeId), userAttrName)?.ToString() : null;
                                    if (!string.IsNullOrWhiteSpace(userDefinedSceneName))
                                    {
                                        Log.Write($"Scene has user defined name: {userDefinedSceneName}");
                                    }

                                    // Check for duplicate names
                                    foreach (var genPath in sceneInst.FileNameGenerator(userDefinedSceneName, ".ifc"))
                                    {
                                        if (!uniqueNamesSet.Contains(genPath))
                                        {
                                            uniqueNamesSet.Add(genPath);
                                            sceneInst.FileName = genPath;
                                            break;
                                        }
                                    }

                                    Log.Write($"- Scene \"{node.DisplayName}\" will be saved to \"{sceneInst.FileName}\"");
                                }
                            }
                            // The counter moves on after each visited node. The early returns
                            // above and the catch path below leave it unchanged.
                            nodeId++;
                        }
                        catch (Exception ex)
                        {
                            // An exception only ends this node's processing, and traversal
                            // continues with the next node.
                            Log.Write($"scenes.Add failed: {ex}");
                        }

                        return false;
                    }

                    cad.link.traverseNodes(fn, null, 99999);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"GetScenesList fail: {ex}");
            }

            return scenes;
        }

        /// <summary>
        /// The scale factor for feet is returned for every scene, and this value is what
        /// OnSceneBegin receives.
        /// </summary>
        static double getSceneUnits()
        {
            return GeometryHelper.MeasurementUnitScaleFactor(GeometryHelper.MeasurementUnits.Feet);
        }

        /// <summary>
        /// Reads every LevelGridData row. Levels are de-duplicated by name across all rows, and the
        /// first one seen is kept. Each row's grid list is appended as its own inner list, with no
        /// unit conversion. An exception is logged, and the results gathered so far are returned;
        /// grids is never null.
        /// </summary>
        Dictionary<string, LevelDef> LoadLevels(DBConnection cadPartDbc, out List<List<GridDef>> grids)
        {
            var ret = new Dictionary<string, LevelDef>();
            grids = new List<List<GridDef>>();
            try
            {
                int levelIndex = 0;
                foreach (var grid in cadPartDbc.sqlc.Table<LevelGridData>().ToList())
                {
                    if (grid?.levels?.levels != null)
                    {
                        foreach (var level in grid.levels.levels)
                        {
                            if (!ret.ContainsKey(level.name))
                            {
                                // Convert elevation feet to m
                                var elevationInM = level.elevation * feetToM;
                                Log.Write($"level {levelIndex++}: id: {level.id} name: {level.name} elevation: {level.elevation} elevationInM: {elevationInM}");
                                // The LevelDef taken from the row is changed in place, so the
                                // dictionary holds the converted elevation.
                                level.elevation = (float)elevationInM;
                                ret.Add(level.name, level);
                            }
                            else
                            {
                                Log.Warning($"Already have level with id: {level.id} name: {level.name} elevation: {level.elevation}");
                            }
                        }
                    }

                    if (grid?.grids?.grids != null)
                    {
                        grids.Add(grid.grids.grids);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"exception in LoadLevels: {ex}");
            }

            return ret;

        }

        /// <summary>
        /// The order of steps is transform, OnSceneBegin, cadPart.Load, levels and grids, objects,
        /// and finally OnSceneEnd. A missing props file returns before OnSceneBegin. Cancellation
        /// returns without calling OnSceneEnd.
        /// </summary>
        void ProcessCadPart(CadPart cadPart, SceneInst scene)
        {
            var propsPath = cadPart?.ProjectCadPart.scene_props?.FullLocalPathByIndex(0);
            if (!File.Exists(propsPath))
            {
                Log.WriteError("Could not find path to cadPart scene props " + propsPath + ", probably scene is not loaded", null);
                return;
            }
            Log.Write($"propsPath: {propsPath} of node.index: {scene.Node.index}");

            using (LogStopwatch.New("Parse scene"))
            {
                scene.SceneTransform = new Transform_d(CreateSceneTransformMatrix(cadPart, scene, scene.CadDbc));
                // Each scale is the length of a basis vector of the scene transform.
                // NormalizedTransform holds the same axes scaled to unit length. For example, a
                // BasisX of (2,0,0) gives ScaleX 2 and a normalised axis of (1,0,0).
                scene.ScaleX = scene.SceneTransform.BasisX.Lengh();
                scene.ScaleY = scene.SceneTransform.BasisY.Lengh();
                scene.ScaleZ = scene.SceneTransform.BasisZ.Lengh();
                scene.NormalizedTransform = new Transform_d(scene.SceneTransform);
                scene.NormalizedTransform.BasisX.Normalise();
                scene.NormalizedTransform.BasisY.Normalise();
                scene.NormalizedTransform.BasisZ.Normalise();

                var sceneUnits = getSceneUnits();
                Handler.OnSceneBegin(scene, sceneUnits);

                Log.Write($"scene units: {sceneUnits}");
                if (Handler.IsCancel)
                    return;

                cadPart.Load(Handler);
                if (Handler.IsCancel)
                    return;

                // Levels and grids are reported after the cadPart has loaded and before any object
                // is sent.
                var levels = LoadLevels(scene.CadPartDbc, out var grids);
                Handler.OnLevels(levels);
                Handler.OnGrids(grids);

                if (Handler.IsCancel)
                    return;

                Log.Write("Loading objects...");
                LoadObjectsInHierarchy(cadPart, scene.CadPartDbc, scene);
                if (Handler.IsCancel)
                    return;

                Log.Write("Objects loaded");

                Handler.OnSceneEnd(scene);
            }
        }

        /// <summary>
        /// Besides returning the matrix, this updates the CAD and user matrices on ProjectCad, and
        /// sets scene.CS and scene.SceneCenter, which LoadObjectsInHierarchy uses later. Only the
        /// _14, _24 and _34 entries are converted from feet to metres; the other entries keep their
        /// values. For example, 100 ft becomes 30.48 m.
        /// </summary>
        internal static Matrix4 CreateSceneTransformMatrix(CadPart cadPart, SceneInst scene, DBConnection cadDbc)
        {
            var sceneToCadTransform = GetSceneTransformForCad(cadDbc);

            cadPart.ProjectCad.UpdateCadMatrix(sceneToCadTransform);
            cadPart.ProjectCad.UpdateUserMatrix(sceneToCadTransform);

            var cad_matrix = cadPart.ProjectCad.CombinedMatrix;
            var north_rotation = cadPart.ProjectCad.link.coordinate_system;
            var rtm = cadPart.SceneDef.scene_box;

            // scene.CS is kept for the transform applied to each object, and system_transform is
            // passed to BuildMatrix as the north rotation.
            scene.CS = CoordinateSystem.BuildTransform(north_rotation, out var system_transform, out var isIdentity, false);
            var cadMount = Transform_d.CreateIdentity();
            var nodeTransform = scene.Node.transform ?? Transform_d.CreateIdentity();

            // The first three scene_box values become a translation. Each object matrix is offset
            // by this translation before scaling.
            scene.SceneCenter = Transform_d.CreateTranslation(rtm[0], rtm[1], rtm[2]);

            // Both cadMount and the scene offset are identities, so the result depends only on the
            // CAD matrix, the north rotation and the node transform.
            var newResult = BuildMatrix(
                cadMount,
                cad_matrix,
                system_transform,
                nodeTransform,
                Transform_d.CreateIdentity()
            );

            newResult._14 = newResult._14 * feetToM;
            newResult._24 = newResult._24 * feetToM;
            newResult._34 = newResult._34 * feetToM;

            return newResult;
        }

        /// <summary>
        /// Reads both attributes from the root entity (0,1,0). A value that is missing or not
        /// binary falls back to UnitTransform.DefaultValue. The positionings are replaced only when
        /// their own value is binary.
        /// </summary>
        static UnitTransform GetSceneTransformForCad(DBConnection dbc)
        {
            var projectRootId = new EntityID(0, 1, 0);
            Value transformValue = dbc.GetValue(projectRootId, EntityAttributes.EvvirelUnitsAndTrasformAttrib);

            UnitTransform res = (transformValue != null && transformValue.Type == AttribBase.ValueType.Binary)
                                ? UnitTransform.Deserialize(transformValue.Blob)
                                : UnitTransform.DefaultValue;

			var posValue = dbc.GetValue(projectRootId, EntityAttributes.EvvirelPositioningAttrib);
            if (posValue != null && posValue.Type == AttribBase.ValueType.Binary)
                res.positionings = Positionings.Deserialize(posValue.Blob).list;

            return res;
        }

        // from cad to world matrix
        static Matrix4 makeMatrix(Transform_d modelMatrix, Transform_d cad_matrix, Transform_d node_tr, Matrix4 north_rotation)
        {
            // The CAD and node matrices are combined, and the translation is removed. The
            // remaining part is conjugated by the user matrix, and the north rotation, conjugated
            // in the same way, is multiplied on from the left. The saved position is then mapped
            // through the inverse model matrix and set back. With the identity model matrix that
            // CreateSceneTransformMatrix passes, this reduces to the north rotation times the CAD
            // and node part, with the position left as it is.
            var mtx_node = node_tr.ToMatrix4();
            var mtx_cad = cad_matrix.ToMatrix4();
            var mtx_user = modelMatrix.ToMatrix4();

            // The CAD matrix is multiplied on the left of the node matrix.
            var mtx_totalCAD = mtx_cad * mtx_node;

            var pos = mtx_totalCAD.GetPosition();
            mtx_totalCAD.SetPosition(new Vector3d(0, 0, 0));

            var B = mtx_totalCAD;

            B = mtx_user.transpose() * B * mtx_user;

            if (north_rotation != null)
                B = mtx_user.transpose() * north_rotation * mtx_user * B;

            var transform = modelMatrix.TransformVectorInv(pos);
            B.SetPosition(transform);

            return B;
        }

        static Matrix4 BuildMatrix(Transform_d modelMatrix,
          Transform_d cad_matrix, Matrix4 north_rotation,
          Transform_d node_tr, Transform_d sceneOffset)
        {
            // The node transform is made absolute against sceneOffset before makeMatrix combines
            // it.
            var mtx_node = Transform_d.RelToAbs(node_tr, sceneOffset);

            return makeMatrix(modelMatrix, cad_matrix, mtx_node, north_rotation);
        }

        /// <summary>
        /// Category and name pairs are cached once, so that attribute matches in the loops below
        /// only compare strings.
        /// </summary>
        readonly static string IfcNamePropCategory = EntityAttributes.NwNameAttrib.category_name;
        readonly static string IfcNamePropName = EntityAttributes.NwNameAttrib.name;
        readonly static string NodeTypePropCategory = EntityAttributes.EvvirelNodeTypeAttrib.category_name;
        readonly static string NodeTypePropName = EntityAttributes.EvvirelNodeTypeAttrib.name;

        /// <summary>
        /// Builds a lookup from entity_id to EntityObject; ToDictionary throws if an entity_id
        /// repeats. Hierarchy rows are then walked in stored order. A tracked parent stays current
        /// until a row arrives whose id is greater than that parent's right value. Rows that have
        /// objects become mesh objects. Rows that have none are checked for the composite type and
        /// for an IFC type.
        /// </summary>
        void LoadObjectsInHierarchy(CadPart cadPart, DBConnection cadPartDbc, SceneInst scene)
        {
            var cadPartObjectsDict = cadPartDbc.sqlc.Table<EntityObject>().ToDictionary(row => row.entity_id);

            var hiddenArrayStates = scene.HiddenStates;

            var isIfcSource = cadPart.ProjectCad.IsSameCadType(vim.HostApp.Id.ImportIFC, ".ifc");
            Log.Write($"Source file HostAppId: {cadPart.ProjectCad.GetHostAppId()}");
            var hierarchyItems = cadPartDbc.sqlc.Table<Hierarhy>().ToArray();

            var i = 0;
            var size = hierarchyItems.Length;

            var curIfcType = string.Empty;
            Hierarhy curParentWithIfcType = null;

            IObject curParentWithProps = null;
            var sceneCenterWorld = scene.SceneCenter.Orig.FromBCF();
            foreach (Hierarhy hierarchyItem in hierarchyItems)
            {
                if (Handler.IsCancel)
                    return;

                if (curParentWithIfcType != null && hierarchyItem.id > curParentWithIfcType.right)
                {
                    curParentWithIfcType = null;
                    curIfcType = string.Empty;
                }

                // When the props parent goes out of scope, the IFC type is cleared as well, even
                // if the parent that supplied the type is still in scope.
                if (curParentWithProps != null && hierarchyItem.id > curParentWithProps.item.right)
                {
                    curParentWithProps = null;
                    curIfcType = string.Empty;
                }

                // i is incremented after the test, so progress is logged at counts 1, 2001, 4001
                // and so on.
                if (i++ % 2000 == 0)
                {
                    Log.Write($"{i} of {size}");
                }

                // filter hiddenNodes in vimes.
                if (hiddenArrayStates?.IsSet(hierarchyItem.id) != true)
                {
                    // Get object from hierarchy item
                    if (cadPartObjectsDict.TryGetValue(hierarchyItem.id, out EntityObject filteredEntityObj))
                    {
                        // Process meshes, enumerate Cad model
                        var objReadFromHierarchy = new MeshObject(hierarchyItem, curParentWithProps);
                        // One MeshObject is reused for all of the entity's objects, and its fields
                        // are overwritten before each OnObject call. RestoreProps fills props only
                        // while they are null, so with the reused instance they are fetched at
                        // most once per entity.
                        for (int j = 0; j < filteredEntityObj.object_count; j++)
                        {
                            if (Handler.IsCancel)
                                return;

                            // An entity's objects are a contiguous run in cadPart.Objects. For
                            // example, object_idx 10 with object_count 3 gives indices 10, 11 and
                            // 12.
                            var objIndex = filteredEntityObj.object_idx + j;
                            var obj = cadPart.Objects[objIndex];
                            var absoluteMatrix = GeometryHelper.Transform(obj.matrix, sceneCenterWorld);

                            // The scene centre is added while the matrix is still in feet, then
                            // everything is scaled to metres, then the coordinate system is
                            // applied. For example, an offset of 10 ft becomes 3.048 m.
                            // loc is in column-vector layout (bases in columns, see ObjectTransform): ToMatrix4's transpose.
                            objReadFromHierarchy.loc = scene.CS.ToMatrix4().transpose() * absoluteMatrix.ScaleAll(feetToM);
                            objReadFromHierarchy.ModelScaleX = scene.ScaleX;
                            objReadFromHierarchy.ModelScaleY = scene.ScaleY;
                            objReadFromHierarchy.ModelScaleZ = scene.ScaleZ;
                            objReadFromHierarchy.def = obj;

                            // Objects from IFC sources inherit the IFC type of the nearest
                            // enclosing row that had a recognised type, or an empty string when
                            // there is none.
                            if (isIfcSource)
                            {
                                objReadFromHierarchy.IfcTypeFromHierarchy = curIfcType;
                                objReadFromHierarchy.IsSourceFileIfc = true;
                            }

                            ProcessMeshObj(objReadFromHierarchy, cadPartDbc);
                        }
                    }
                    else
                    {
                        // If node is a composite object with props
                        var hierarchyObj = new HierarchyObject(hierarchyItem);
                        // Props must be loaded before IsCompositeObj and
                        // GetIfcTypeFromHierarchyItem run, because both of them read props.
                        RestoreProps(hierarchyObj, cadPartDbc);

                        if (IsCompositeObj(hierarchyObj))
                        {
                            Handler.ProcessCompositeObject(hierarchyObj);
                            // A composite row becomes the parent passed to the mesh objects that
                            // follow within its right bound.
                            curParentWithProps = hierarchyObj;
                        }

                        if (isIfcSource)
                        {
                            // A row whose type is not recognised leaves the current type and its
                            // scope unchanged.
                            var tempSoucerIfcType = GetIfcTypeFromHierarchyItem(hierarchyObj);
                            if (!string.IsNullOrEmpty(tempSoucerIfcType))
                            {
                                curIfcType = tempSoucerIfcType;
                                curParentWithIfcType = hierarchyItem;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is true when any prop matches the node type attribute and has a Long value of 6. It
        /// requires props to be non-null.
        /// </summary>
        static bool IsCompositeObj(IObject item) => item.props.Any((AttribValue prop) =>
            prop.Attrib.category_name == NodeTypePropCategory
            && prop.Attrib.name == NodeTypePropName
            && prop.Value.Long == 6L);

        /// <summary>
        /// Props are fetched from the database only when they have not been set yet; props that are
        /// already present are kept.
        /// </summary>
        static void RestoreProps(IObject obj, DBConnection dbc)
        {
            if (obj.props == null)
                obj.props = dbc.GetAttribValues(obj.item.id);
        }

        /// <summary>
        /// Props are loaded first, so the handler always receives the object with props filled in.
        /// </summary>
        void ProcessMeshObj(IObject hierarchyObj, DBConnection dbc)
        {
            RestoreProps(hierarchyObj, dbc);
            Handler.OnObject(hierarchyObj);
        }

        /// <summary>
        /// Returns the nwname value when it is one of the listed type names, which are matched
        /// case-sensitively. "Related Spaces" maps to a fixed type. Any other value, or a missing
        /// nwname prop, gives an empty string, which LoadObjectsInHierarchy treats as no type.
        /// </summary>
        static string GetIfcTypeFromHierarchyItem(IObject hierarchyObj)
        {
            // There should be one nwname hierarchy item in scene
            var nwNameProp = hierarchyObj.props.Where(prop => (prop.Attrib.category_name == IfcNamePropCategory && prop.Attrib.name == IfcNamePropName)).FirstOrDefault();
            // Only the first matching prop is used when several exist.
            if (nwNameProp != null)
            {
                var nwName = nwNameProp.Value.String;
                switch (nwName)
                {
                    // These items are predefined from nwname in older IFCs
                    case "IfcBeamStandardCase":
                    case "IfcColumnStandardCase":
                    case "IfcDoorStandardCase":
                    case "IfcMemberStandardCase":
                    case "IfcOpeningStandardCase":
                    case "IfcPlateStandardCase":
                    case "IfcSlabStandardCase":
                    case "IfcWindowStandardCase":
                    case "IfcChimney":
                    case "IfcCivilElement":
                    case "IfcGeographicElement":
                    case "IfcDiscreteAccessory":
                    case "IfcSlabElementedCase":
                    case "IfcWallElementedCase":
                    case "IfcShadingDevice":
                    case "IfcSpatialZone":
                    case "IfcExternalSpatialElement":
                    case "IfcTendonAnchor":
                    case "IfcVoidingFeature":
                    case "IfcBeam":
                    case "IfcBuildingElementPart":
                    case "IfcBuildingElementProxy":
                    case "IfcColumn":
                    case "IfcCovering":
                    case "IfcCurtainWall":
                    case "IfcDoor":
                    case "IfcDistributionChamberElement":
                    case "IfcDistributionControlElement":
                    case "IfcDistributionFlowElement":
                    case "IfcDistributionPort":
                    case "IfcElementAssembly":
                    case "IfcOpeningElement":
                    case "IfcEnergyConversionDevice":
                    case "IfcMechanicalFastener":
                    case "IfcFastener":
                    case "IfcFlowMovingDevice":
                    case "IfcFlowStorageDevice":
                    case "IfcFlowTreatmentDevice":
                    case "IfcFlowController":
                    case "IfcFlowFitting":
                    case "IfcFlowSegment":
                    case "IfcFlowTerminal":
                    case "IfcFooting":
                    case "IfcFurnishingElement":
                    case "IfcMember":
                    case "IfcPile":
                    case "IfcPlate":
                    case "IfcRailing":
                    case "IfcRampFlight":
                    case "IfcRamp":
                    case "IfcReinforcingBar":
                    case "IfcReinforcingMesh":
                    case "IfcRoof":
                    case "IfcSite":
                    case "IfcSlab":
                    case "IfcSpace":
                    case "IfcStairFlight":
                    case "IfcStair":
                    case "IfcTendon":
                    case "IfcTransportElement":
                    case "IfcWallStandardCase":
                    case "IfcWall":
                    case "IfcWindow":
                        return nwName;

                    // Have to skip if type is IfcRelSpaces because it has no typeobjects
                    // That's why we are using predefined IfcBuildingElementProxy here, because it uses propsets
                    case "Related Spaces":
                        return "IfcBuildingElementProxy";

                    default:
                        break;
                }
            }

            return string.Empty;
        }
    }
}

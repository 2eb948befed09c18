/*
 * Walks an IFC model's spatial tree and writes it out as nested entities with meshes. ExportModel
 * takes the first IfcProject instance and descends through two relations, IsDecomposedBy and
 * ContainsElements, recursing into each child with both. Every StartEntity is paired with
 * PushEntity and closed by DoneEntity, so entities nest in the order of the walk. A parent's
 * children are grouped by IFC type, with a grouping entity named after the type when there is more
 * than one child. Meshes are added per element in CheckMeshes; levels from AddLevel and the vGrid
 * list are stored at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using vim;
using ralveto;
using vector3 = vim.Vector3;
using Evvirel;

namespace ImportIFC
{
    class Scene : vimexp.Scene
    {
        private readonly IFCModel m_model;
        private readonly List<LevelDef> m_levels;
        /// <summary>
        /// Builds the entity tree. Done sets it to null, so no export may run after Done.
        /// </summary>
        private IFCEntityExport _entityExport;
        /// <summary>
        /// Set by ExportModel and polled for cancellation in the recursive loaders, so ExportModel
        /// must run first.
        /// </summary>
        private ProgressBar exportProgress;
        public readonly Dictionary<string, IFCUnit> _dicUnits;
        private readonly string sceneName;
        private GridDefCollection m_grids = new GridDefCollection();
        /// <summary>
        /// Starts empty and is the grid collection that StoreLevels receives.
        /// </summary>
        public readonly GridDefCollection vGrid;

        public Scene(vimexp.Project.SceneStorageDesc sc, IFCModel model) : base(sc, true)
        {
            m_model = model;
            // Ensures the node always has a box before bbox refers to it.
            if (sc.node.aabb == null) sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            m_levels = new List<LevelDef>();
            _entityExport = new IFCEntityExport(sc.EntityStorage);
            sceneName = sc.node.DisplayName;

            // The descriptor must be built first: its constructor reads the model's length unit,
            // which both the unit dictionary and the global unit scale come from.
            this.m_sceneDesc = IFCSceneDesc.NewSceneDesc(model);
            _dicUnits = (m_sceneDesc as IFCSceneDesc).units_collection;

            // Assign global length unit in it's callback
            ralveto.Utils.SetUnitScale(m_sceneDesc.GetUnitScale());

            vGrid = new GridDefCollection();
            vGrid.grids = new List<GridDef>();
        }

        /// <summary>
        /// True only when the IsDecomposedBy aggregate exists and is non-empty; spatial containment
        /// is not counted.
        /// </summary>
        static public bool isChildsExists(long iParentInstance)
        {
            nint iAttribute;
            IfcEngine.x86_64.sdaiGetAttrBN(iParentInstance, System.Text.Encoding.Unicode.GetBytes("IsDecomposedBy"), IfcEngine.x86_64.sdaiAGGR, out iAttribute);
            if (iAttribute == IntPtr.Zero) return false;
            if (IfcEngine.x86_64.sdaiGetMemberCount((long)iAttribute) == 0) return false;
            return true;
        }

        public void ExportModel(ProgressBar _exportProgress)
        {
            exportProgress = _exportProgress;

            long iProject = IfcEngine.x86_64.sdaiGetEntityExtentBN(m_model.Model, System.Text.Encoding.Unicode.GetBytes("IfcProject"));
            long iEntityCount = IfcEngine.x86_64.sdaiGetMemberCount(iProject);
            // The loop breaks after the first instance, so only one IfcProject is exported even if
            // the extent holds several.
            for (long iIndexEntity = 0; iIndexEntity < iEntityCount; iIndexEntity++)
            {
                long iInstance = 0;
                IfcEngine.x86_64.engiGetAggrElement(iProject, iIndexEntity, IfcEngine.x86_64.sdaiINSTANCE, out iInstance);

                // The project entity stays open while its whole subtree loads, so every later
                // entity nests under it.
                var entityId = _entityExport.StartEntity(iInstance, m_model);
                this.PushEntity();
                
                CheckMeshes(iInstance, entityId);
                LoadIsDecomposedBy(iInstance);

                _entityExport.DoneEntity();
                break;
            }

            var levels = new LevelDefCollection
            {
                levels = m_levels
            };
           
            // The levels come from AddLevel calls made during the walk.
            _entityExport.StoreLevels(sceneName, levels, vGrid);
        }

        public void AddLevel(LevelDef level)
        {
            m_levels.Add(level);
        }

        public void SetGrids(GridDefCollection vGrid)
        {
            m_grids = vGrid;
        }
        /// <summary>
        /// Geometry is fetched only for instances present in m_model.Items. A mesh-bearing element
        /// with no aggregated children gets the mesh on its own entity. With children, it gets an
        /// extra nested entity for the mesh, so the geometry and the children sit side by side
        /// under it.
        /// </summary>
        void CheckMeshes(long iChildInstance, int entityId)
        {
            bool meshCreated = false;
            IFCItem item = null;
            if (m_model.Items.Keys.Contains(iChildInstance))
            {
                item = m_model.Items[iChildInstance];
                m_model.RetrieveGeometry(m_model.Model, item);
                meshCreated = item.hasGeometry;
            }

            long iChildType = IfcEngine.x86_64.sdaiGetInstanceType(iChildInstance);

            IntPtr s_ifcTypeName = IntPtr.Zero;
            IfcEngine.x86_64.engiGetEntityName(iChildType, 11, out s_ifcTypeName);
            var ifcTypeName = System.Runtime.InteropServices.Marshal.PtrToStringUni(s_ifcTypeName);
            // Grids yield no mesh here; the instance is parsed as grid data and the method ends.
            if (ifcTypeName == "IfcGrid")
            {
                Grids.ParseGrids(iChildInstance);
                return;
            }

            bool childsExists = isChildsExists(iChildInstance);
            if (meshCreated)
            {
                if (!childsExists)
                {
                    TryAddMesh(item, entityId);
                }
                else
                {
                    entityId = _entityExport.StartEntity(iChildInstance, m_model, true);
                    this.PushEntity();

                    TryAddMesh(item, entityId);
                    _entityExport.DoneEntity();
                }
            }
        }
        void LoadContainsElements(long iParentInstance)
        {
            nint iAttribute;
            IfcEngine.x86_64.sdaiGetAttrBN(iParentInstance, System.Text.Encoding.Unicode.GetBytes("ContainsElements"), IfcEngine.x86_64.sdaiAGGR, out iAttribute);
            if (iAttribute == IntPtr.Zero) return;
            long iEntityCount = IfcEngine.x86_64.sdaiGetMemberCount((long)iAttribute);
            if (iEntityCount == 0) return;
            for (long iIndexEntity = 0; iIndexEntity < iEntityCount; iIndexEntity++)
            {
                long iInstance = 0;
                IfcEngine.x86_64.engiGetAggrElement((long)iAttribute, iIndexEntity, IfcEngine.x86_64.sdaiINSTANCE, out iInstance);
                // An exact type match, so only IfcRelContainedInSpatialStructure relations are
                // followed.
                if (IsInstanceOf(iInstance, "IFCRELCONTAINEDINSPATIALSTRUCTURE"))
                {
                    nint iChildrenObject;  //IFCRELCONTAINEDINSPATIALSTRUCTURE
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, System.Text.Encoding.Unicode.GetBytes("RelatedElements"), IfcEngine.x86_64.sdaiAGGR, out iChildrenObject);
                    Dictionary<string, List<long>> sortedSet = SortByTypes(iChildrenObject);

                    // False only when there is exactly one type group holding exactly one
                    // instance, such as a storey with a single slab. Two walls, or a wall and a
                    // slab, get grouping entities named after their types.
                    var isNestingNeeded = sortedSet.Values.Count != 1 || sortedSet.Values.ElementAt(0).Count != 1;

                    foreach (var sorted in sortedSet)
                    {
                        // On cancel the method returns at once; entities already closed stay in
                        // the export.
                        if (exportProgress.isCanceled)
                        {
                            //event close for stop thread
                            return;
                        }

                        if (isNestingNeeded)
                        {
                            _entityExport.StartEntity(sorted.Key);
                            this.PushEntity();
                        }

                        foreach (var iChildInstanceFromsorted in sorted.Value)
                        {
                            var entityId = _entityExport.StartEntity(iChildInstanceFromsorted, m_model);
                            this.PushEntity();

                            CheckMeshes(iChildInstanceFromsorted, entityId);
                            LoadIsDecomposedBy(iChildInstanceFromsorted);
                            // Recursing through both relations lets contained elements have their
                            // own parts and contents.
                            LoadContainsElements(iChildInstanceFromsorted);

                            _entityExport.DoneEntity();
                        }
                        if (isNestingNeeded)
                            _entityExport.DoneEntity();
                    }
                }
            }
        }

        void TryAddMesh(IFCItem item, int entityId)
        {
            if (item.hasGeometry)
            {
                // Progress uses the static Export.exportProgress and steps once per item with
                // geometry, whether or not its mesh is added.
                Export.exportProgress.PerformStep(@item._ifcType);
                   
                    Mesh newMesh = new Mesh(item);
                    // Only closed meshes become nodes.
                    if (newMesh.IsClosed())
                    {
                        var meshId = this.Add(newMesh);

                        var SkinID = newMesh.StoreMaterials();
                        var data = new vimexp.NodeData()
                        {
                            meshId = meshId,
                            meshCount = 1,
                            skinId = SkinID
                        };
                        // The points are already transformed, so the node keeps an identity
                        // transform and only the mesh's vOffset is applied as a geometry
                        // translation.
                        data.geometryTransform = vim.Transform_d.CreateTranslation(newMesh.vOffset.x, newMesh.vOffset.y, newMesh.vOffset.z);
                        data.transform = vim.Transform_d.CreateIdentity(); //item.localTransform; we already transformed meshes points
                        AddNodeData(newMesh.Id.GetHashCode(), entityId, data);
                        this.AddBBoxPoint(newMesh, data.transform);
                    }
                // Engine memory is released after each item, whether or not it was added.
                IfcEngine.x86_64.cleanMemory(m_model.Model, 0);                
            }
        }

        void LoadIsDecomposedBy(long iParentInstance)
        {
            nint iAttribute;
            IfcEngine.x86_64.sdaiGetAttrBN(iParentInstance, System.Text.Encoding.Unicode.GetBytes("IsDecomposedBy"), IfcEngine.x86_64.sdaiAGGR, out iAttribute);
            if (iAttribute == IntPtr.Zero) return;
            long iEntityCount = IfcEngine.x86_64.sdaiGetMemberCount((long)iAttribute);
            if (iEntityCount == 0) return;
            for (long iIndexEntity = 0; iIndexEntity < iEntityCount; iIndexEntity++)
            {
                long iInstance = 0;
                IfcEngine.x86_64.engiGetAggrElement((long)iAttribute, iIndexEntity, IfcEngine.x86_64.sdaiINSTANCE, out iInstance);
                // Only IfcRelAggregates relations are followed.
                if (IsInstanceOf(iInstance, "IFCRELAGGREGATES"))
                {
                    nint iChildrenObjects;  // IFCRELAGGREGATES  
                    IfcEngine.x86_64.sdaiGetAttrBN(iInstance, System.Text.Encoding.Unicode.GetBytes("RelatedObjects"), IfcEngine.x86_64.sdaiAGGR, out iChildrenObjects);

                    List<long> spaces = new List<long>();
                    Dictionary<string, List<long>> sortedSet = SortByTypes(iChildrenObjects);

                    var isNestingNeeded = sortedSet.Values.Count != 1 || sortedSet.Values.ElementAt(0).Count != 1;

                    foreach (var sorted in sortedSet)
                    {
                        if (exportProgress.isCanceled)
                        {
                            //event close for stop thread
                            return;
                        }

                        if (isNestingNeeded)
                        {
                            _entityExport.StartEntity(sorted.Key);
                            this.PushEntity();
                        }

                        foreach (var iChildInstanceFromsorted in sorted.Value)
                        {
                            // A space gets its own entity and mesh only; what it decomposes into
                            // or contains is deferred to the Related Spaces group below.
                            if (sorted.Key == "IfcSpace")
                            {
                                var entityId = _entityExport.StartEntity(iChildInstanceFromsorted, m_model);
                                this.PushEntity();

                                CheckMeshes(iChildInstanceFromsorted, entityId);
                                _entityExport.DoneEntity();
                                spaces.Add(iChildInstanceFromsorted);
                            }
                            else
                            {
                                var entityId = _entityExport.StartEntity(iChildInstanceFromsorted, m_model);
                                this.PushEntity();

                                CheckMeshes(iChildInstanceFromsorted, entityId);
                                LoadIsDecomposedBy(iChildInstanceFromsorted);
                                LoadContainsElements(iChildInstanceFromsorted);

                                _entityExport.DoneEntity();
                            }
                        }
                        if (isNestingNeeded)
                            _entityExport.DoneEntity();
                    }
                    // After all type groups, one Related Spaces entity collects the parts and
                    // contained elements of every space in this relation, instead of nesting them
                    // under each space.
                    if (spaces.Count > 0)
                    {
                        _entityExport.StartEntity("Related Spaces");
                        this.PushEntity();

                        foreach (var item in spaces)
                        {
                            LoadIsDecomposedBy(item);

                            LoadContainsElements(item);
                        }
                        _entityExport.DoneEntity();
                    }
                }
            }
        }

        /// <summary>
        /// Groups the aggregate's instances by IFC entity name and drops instances with type 0 or
        /// no readable name. Each name is one key, and its list holds instances in aggregate order.
        /// </summary>
        Dictionary<string, List<long>> SortByTypes(nint objectInstances)
        {
            Dictionary<string, List<long>> returnValue = new Dictionary<string, List<long>>();

            long iChildrenObjectCount = IfcEngine.x86_64.sdaiGetMemberCount((long)objectInstances);
            for (long iIndexChild = 0; iIndexChild < iChildrenObjectCount; iIndexChild++)
            {
                long iChildInstance = 0;
                IfcEngine.x86_64.engiGetAggrElement((long)objectInstances, iIndexChild, IfcEngine.x86_64.sdaiINSTANCE, out iChildInstance);

                long iChildType = IfcEngine.x86_64.sdaiGetInstanceType(iChildInstance);
                if (iChildType != 0)
                {
                    IntPtr sPtr = IntPtr.Zero;
                    IfcEngine.x86_64.engiGetEntityName(iChildType, 11, out sPtr);
                    string typeName = System.Runtime.InteropServices.Marshal.PtrToStringUni(sPtr);

                    if (typeName != null)
                    {
                        if (!returnValue.TryGetValue(typeName, out List<long> instances))
                        {
                            returnValue.Add(typeName, new List<long>() { iChildInstance });
                        }
                        else {
                            instances.Add(iChildInstance);
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Compares the instance's own type with the named entity, so subtypes do not match.
        /// </summary>
        bool IsInstanceOf(long iInstance, string strType)
        {
            long SFMT = IfcEngine.x86_64.sdaiGetInstanceType(iInstance);
            if (SFMT == IfcEngine.x86_64.sdaiGetEntity(m_model.Model, System.Text.Encoding.Unicode.GetBytes(strType)))
                return true;
            return false;
        }

        /// <summary>
        /// Finishes the entity export and drops it; the recursive loaders cannot be used afterward.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }

        public void Close()
        {
            // Divides the box by the unit scale; a scale of 12 turns a 24-unit extent into 2.
            bbox.maxPt = bbox.maxPt / m_sceneDesc.GetUnitScale();
            bbox.minPt = bbox.minPt / m_sceneDesc.GetUnitScale();
        }
    }
}

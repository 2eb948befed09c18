/*
 * Turns Revit elements into an export scene by hanging each element under a level, category,
 * family and type node, in that order. Each of these nodes is created once and then reused from
 * caches kept on the scene and on LevelInfo, CategoryInfo and FamilyInfo. Every Start method opens
 * an entity, writes its attributes, registers a node instance and pushes it as current;
 * CreateSpatialElementGeometry closes its node with DoneNode. Rooms, spaces and areas get a
 * transparent mesh built from room calculation, their closed shell or triangulated boundaries.
 * Instance meshes are matched against meshes cached per instance id so that one shared mesh can be
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vim.Vimexp2;
using vimexp;
using Autodesk.Revit.DB;
using ralveto.db;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using amazon.lib;
using static ralveto.Utils;
using Utils = vimexp.Utils;
using Vector3d = vimexp.Vector3d;
using NodeData = vimexp.NodeData;
using SurfaceDef = vimexp.SurfaceDef;

namespace RevitToBeldelin
{
	internal class Scene : vimexp.Scene
	{
		/// <summary>
		/// Hash of SceneId, computed once; MakeGuid pairs it with a hash of the id text, so each
		/// guid depends on this scene as well as on the id.
		/// </summary>
		private readonly ulong _sceneIdHash;
		private readonly RevitEntityExport _revitEntityExport;
		/// <summary>
		/// Meshes already moved into instance-local space, grouped by NoMeshInstanceId, that
		/// CheckInstanceMesh compares new meshes against; entries are added on every miss and never
		/// removed here.
		/// </summary>
		private readonly Dictionary<ElementId, List<MeshSource>> _noMeshInstances = new Dictionary<ElementId, List<MeshSource>>();
		/// <summary>
		/// Level nodes keyed by the level's integer element id; filled only while the Level tree
		/// flag is set.
		/// </summary>
		private readonly Dictionary<int, LevelInfo> _levelInfos = new Dictionary<int, LevelInfo>();
		/// <summary>
		/// Returned by TryAddLevel when no level node is created or cached, so callers get a
		/// non-null LevelInfo on every path.
		/// </summary>
		private readonly LevelInfo _defaultLevelInfo = new LevelInfo { Name = "NoLevel" };
		public ElementId CurrentElementId { get; set; }

		public ElementId CurrentCategoryId { get; private set; }
		private readonly HashSet<Type> _dbgGeomTypes = new HashSet<Type>();

		public Dictionary<KeyValuePair<int, vimexp.Guid>, PropComponent> CreatedPropComponents { get; } = new Dictionary<KeyValuePair<int, vimexp.Guid>, PropComponent>();

		public vimexp.Guid CurrentDecalTextureId { get; set; } = vimexp.Guid.Empty;

		/// <summary>
		/// EntityStorage must be assigned before RevitEntityExport is built on it. RevitStats and
		/// stats.cad end up as the same object, so counters written through either are seen by
		/// both.
		/// </summary>
		internal Scene(Project.SceneStorageDesc sc, string sceneName) : base(sc, true)
		{
			SceneName = sceneName;
			EntityStorage = sc.EntityStorage;
			SetEntityExport(_revitEntityExport = new RevitEntityExport(EntityStorage));
			CreatedPropComponents.Clear();
			m_sceneDesc = RevitToBeldelin.SceneDesc.NewSceneDesc();
			_sceneIdHash = Hash.Long(SceneId, 0);
			stats.cad = RevitStats = new RevitStats();
		}

		public override string SceneName { get; }

		public bool IsEmpty => MeshesCount == 0 && !base.EntityStorage.HasData;

		internal int StatsPrevObjs { get; set; }

		private string _currentCategoryName;

		internal PropComponent RootProp { get; set; }

		internal Dictionary<string, Vector2> CurrentDecal { get; set; } = new Dictionary<string, Vector2>();

		internal HashSet<int> MirroredEntityIds { get; } = new HashSet<int>();

		internal Dictionary<string, RpcInfo> RpcInfos { get; } = new Dictionary<string, RpcInfo>();

		internal bool LinkBegun { get; set; }

		internal EntityStorage EntityStorage { get; }

		internal RevitStats RevitStats { get; }

		private static bool ProcessGeomInst => GlobalConfig.SettingsInstance.ProcessGeomInst;

		/// <summary>
		/// Opens an entity with its attributes, adds its node instance and pushes the entity as
		/// current. Type attributes are written only with a type element, and hierarchy parameters
		/// only when both element and nodeType are given. Instances take the element's integer id
		/// as node id, or the new entity id when there is no element: element 1234 gives 1234, a
		/// null element with entity 7 gives 7. Non-instances use 0. The result is
		/// AddNodeInstance's.
		/// </summary>
		public bool StartElement(Element element, bool isInstance, string itemName, string typeName,
			HierarchyNodeType? nodeType, EntityPath path, Element typeElem, out int entityId, int discipline = 0)
		{
			entityId = EntityStorage.StartEntity();
			_revitEntityExport.ExportEntityAttributes(entityId, element, itemName, typeName, "n/a");
			if (typeElem != null)
				_revitEntityExport.ExportRevitTypeEntityAttributes(entityId, typeElem);
			if (element != null && nodeType.HasValue)
				EntityStorage.StoreEvvirelParams(entityId, nodeType.Value, element.Id.ToString(), CommonUtils.GetIfcGuid(element.Id), path, discipline);
			var nodeId = isInstance
				? element?.Id.IntegerValue ?? entityId
				: 0;
			var r = AddNodeInstance(nodeId, entityId);
			PushEntity();
			return r;
		}

		public bool StartElement(Element element, bool isInstance, string itemName, string typeName,
			HierarchyNodeType? nodeType, EntityPath path, out int entityId)
		{
			return StartElement(element, isInstance, itemName, typeName, nodeType, path, null, out entityId, 0);
		}

		/// <summary>
		/// Same shape as StartElement, but the id comes from NodeDataStorage, no attributes are
		/// written and PushNodeEntity is used instead of PushEntity.
		/// </summary>
		public bool StartNodeInstance(Element element, bool isInstance, out int nodeId)
		{
			nodeId = NodeDataStorage.StartInstance();
			var nodeInstId = isInstance ? element?.Id.IntegerValue ?? nodeId : 0;
			var r = AddNodeInstance(nodeInstId, nodeId);
			PushNodeEntity();
			return r;
		}

		/// <summary>
		/// Combines the hash of idData with the scene hash from the constructor, so equal idData in
		/// different scenes gives different inputs to the guid.
		/// </summary>
		internal vimexp.Guid MakeGuid(string idData)
		{
			return Utils.LongToGUID(
				Hash.Long(idData, 0),
				_sceneIdHash);
		}

		internal bool HasChildren()
		{
			return Node != null && Node.childs != null && Node.childs.Count > 0;
		}

		internal void StoreMeshData(vim.Vimexp2.MeshData meshData, out int meshId, out int skinId)
		{
			StoreMeshData(meshData.mesh, meshData.skinMaterials, out meshId, out skinId);
		}

		private enum SpatialType
		{
			Room = 0,
			Area = 1,
			Space = 2
		}

		/// <summary>
		/// Records the level id on elemInfo, then builds the level node on first sight when the
		/// Level flag is set and marks it needSave. Otherwise it reuses the cached node id; when
		/// the flag is off it uses -1 and the shared NoLevel info. The node is pushed in every
		/// case. A null level element still gets a node, named "NoLevel".
		/// </summary>
		internal LevelInfo TryAddLevel(ElementId levelId, ElementInfo elemInfo)
		{
			var level = DocumentStack.GetCurrentDocument().GetElement(levelId);
			LevelInfo curLevelInfo = null;
			elemInfo.nodes_level.elementId = levelId.IntegerValue;
			if (Export.TreeFlags.HasFlag(TreeFlags.Level) && !_levelInfos.TryGetValue(elemInfo.nodes_level.elementId, out curLevelInfo))
			{
				curLevelInfo = new LevelInfo { Name = level?.Name ?? "NoLevel" };
				StartLevel(level, curLevelInfo.Path, out elemInfo.nodes_level.id);
				curLevelInfo.NodeId = elemInfo.nodes_level.id;
				_levelInfos.Add(elemInfo.nodes_level.elementId, curLevelInfo);
				elemInfo.nodes_level.needSave = true;
			}
			else
			{
				elemInfo.nodes_level.id = curLevelInfo?.NodeId ?? -1;
				elemInfo.nodes_level.needSave = false;
				if (curLevelInfo == null)
					curLevelInfo = _defaultLevelInfo;
			}
			elemInfo.PushNode(elemInfo.nodes_level);
			return curLevelInfo;
		}

		/// <summary>
		/// Sets the current category id and name, which stay until ClearCurrentCategory. A node is
		/// made once per level and category id when the Category flag is set, with its path under
		/// the level's path. Otherwise the cached node is used, or -1 and a null return when the
		/// flag is off. parent_id takes elemInfo.currentNodeId as it stands before this push.
		/// </summary>
		internal CategoryInfo TryAddCategory(LevelInfo levelInfo, Category elementCategory, ElementInfo elemInfo)
		{
			CategoryInfo catInfo = null;
			CurrentCategoryId = elementCategory.Id;
			_currentCategoryName = elementCategory.Name;
			elemInfo.nodes_category.elementId = elementCategory.Id.IntegerValue;
			elemInfo.nodes_category.parent_id = elemInfo.currentNodeId;
			if (Export.TreeFlags.HasFlag(TreeFlags.Category) && !levelInfo.Categories.TryGetValue(elemInfo.nodes_category.elementId, out catInfo))
			{
				var catPath = levelInfo.Path.AppendName(_currentCategoryName);
				StartCategory(elementCategory.Name, elementCategory.Id.IntegerValue, catPath, out elemInfo.nodes_category.id);
				levelInfo.Categories.Add(elemInfo.nodes_category.elementId, catInfo = new CategoryInfo { NodeId = elemInfo.nodes_category.id, Path = catPath });
				elemInfo.nodes_category.needSave = true;
			}
			else
			{
				elemInfo.nodes_category.id = catInfo?.NodeId ?? -1;
				elemInfo.nodes_category.needSave = false;
			}
			elemInfo.PushNode(elemInfo.nodes_category);
			return catInfo;
		}

		internal void ClearCurrentCategory()
		{
			CurrentCategoryId = ElementId.InvalidElementId;
			_currentCategoryName = null;
		}

		/// <summary>
		/// The family name comes from ElementType.FamilyName, then the type's id text, then
		/// "Unknown family". A FamilySymbol is swapped for its Family, so the family node takes the
		/// family's element id rather than the type's. Families are keyed by name inside a
		/// category, so two families with one name share a node. Without a category, a type element
		/// or the Family flag, no node is made and -1 is used.
		/// </summary>
		internal FamilyInfo TryAddFamily(Element typeElem, CategoryInfo cat, ElementInfo elemInfo)
		{
			elemInfo.nodes_family.parent_id = elemInfo.currentNodeId;
			FamilyInfo famInfo = null;
			var famName = (typeElem as ElementType)?.FamilyName;
			if (string.IsNullOrEmpty(famName))
				famName = typeElem != null ? typeElem.Id.ToString() : "Unknown family";
			if (typeElem is FamilySymbol fs)
				typeElem = fs.Family;
			if (cat != null && typeElem != null && Export.TreeFlags.HasFlag(TreeFlags.Family) && !cat.Families.TryGetValue(famName, out famInfo))
			{
				var familyPath = cat.Path.AppendName(famName);
				StartFamily(typeElem, famName, familyPath, out elemInfo.nodes_family.id);
				cat.Families.Add(famName, famInfo = new FamilyInfo { NodeId = elemInfo.nodes_family.id, Name = famName, Path = familyPath });
				elemInfo.nodes_family.needSave = true;
			}
			else
			{
				elemInfo.nodes_family.id = famInfo?.NodeId ?? -1;
				elemInfo.nodes_family.needSave = false;
			}
			elemInfo.PushNode(elemInfo.nodes_family);
			return famInfo;
		}

		/// <summary>
		/// Type nodes are keyed by item name within the family, falling back to the element id's
		/// text. StartElement gets a null element, so it skips the hierarchy parameters and the
		/// node id becomes the entity id; the parameters are stored right after with the type's
		/// path. On a cache hit, TryGetValue writes the cached id straight into nodes_type.id.
		/// </summary>
		internal void TryAddType(ElementId elementId, string itemName, FamilyInfo fam, ElementInfo elemInfo)
		{
			elemInfo.nodes_type.parent_id = elemInfo.currentNodeId;
			if (string.IsNullOrEmpty(itemName))
				itemName = elementId.ToString();
			if (fam != null && elementId != ElementId.InvalidElementId && Export.TreeFlags.HasFlag(TreeFlags.Family) && !fam.Types.TryGetValue(itemName, out elemInfo.nodes_type.id))
			{
				var elemPath = fam.Path.AppendName(itemName);
				StartElement(null, true, itemName
					, Constants.TypeDisplayName, HierarchyNodeType.Family, null
					, out elemInfo.nodes_type.id);
				EntityStorage.StoreEvvirelParams(elemInfo.nodes_type.id, HierarchyNodeType.Family, null, elemPath);
				fam.Types.Add(itemName, elemInfo.nodes_type.id);
				elemInfo.nodes_type.needSave = true;
			}
			else
			{
				elemInfo.nodes_type.needSave = false;
			}
			elemInfo.PushNode(elemInfo.nodes_type);
		}

		/// <summary>
		/// Returns null unless instance checking is on and the element has both a NoMeshInstanceId
		/// and a mesh. The mesh is cloned, moved by the inverse instance transform into local
		/// space, and compared with meshes cached under the same instance id; a match is reused as
		/// is. On a miss the local mesh is closed and cached, but used only if the world box centre
		/// lies within the box's extent of the instance origin. For example, centre (10,0,0),
		/// origin 0 and extent (2,2,2) give 100 against 12, so null is returned.
		/// </summary>
		internal RevitMeshData CheckInstanceMesh(ElementInfo curElemInfo, ElementId elementId, ref Autodesk.Revit.DB.Transform transform)
		{
			RevitMeshData newMeshData = null;
			var mesh = curElemInfo.MeshData.Mesh;
			if (GlobalConfig.IsRevitCheckInstances() &&
				curElemInfo.NoMeshInstanceId != null &&
				mesh != null)
			{
				long tm = stats._sw.ElapsedMilliseconds;
				var instMesh = mesh.Clone();
				var tr = CommonUtils.GetTransform(curElemInfo.InstanceTransform);
				instMesh.TransformPointsInv(tr);
				instMesh.CalculateGuid(0);
				MeshComponent found = null;
				if (_noMeshInstances.TryGetValue(curElemInfo.NoMeshInstanceId, out var meshs))
				{
					foreach (var m in meshs)
						if (m.Mesh.CompareTinned(instMesh))
						{
							Log.WriteOnce(3, "use existing mesh.Id == instMesh.Id (inst: {0}, elem: {1})", m.InstId, m.ElemId);
							RevitStats.ResolvedInstances++;
							found = m.Mesh;
							break;
						}
				}
				if (found == null)
				{
					if (!instMesh.IsClosed)
						instMesh.Close(true);
					else
						Log.Write("instMesh.IsClosed");
					var ms = new MeshSource {Mesh = instMesh, InstId = curElemInfo.NoMeshInstanceId, ElemId = elementId};
					if (meshs == null)
					{
						meshs = new List<MeshSource> {ms};
						_noMeshInstances.Add(curElemInfo.NoMeshInstanceId, meshs);
					}
					else
					{
						meshs.Add(ms);
					}
					var loc = tr != null ? new Vector3d(tr.Orig.x, tr.Orig.y, tr.Orig.z) : new Vector3d();
					var c1 = mesh.bbox.GetCenter() - loc;
					if (c1.LenghtSquared < mesh.bbox.GetExtent().LenghtSquared)
						found = instMesh;
				}
				if (found != null)
				{
					newMeshData = new RevitMeshData {mesh = found};
					newMeshData.skinMaterials.AddRange(curElemInfo.MeshData.skinMaterials);
					mesh = found;
					// The local mesh must be placed by the instance transform, so the caller's
					// transform is replaced.
					transform = curElemInfo.InstanceTransform;
				}
				// Elapsed time is counted whether or not a mesh was found.
				stats.timings.meshes += stats._sw.ElapsedMilliseconds - tm;
			}
			return newMeshData;
		}

		/// <summary>
		/// Works like StartElement with fixed level captions; a missing level stores "-1" as its id
		/// text, and its node takes the new entity id.
		/// </summary>
		private bool StartLevel(Element element, EntityPath path, out int entityId)
		{
			entityId = EntityStorage.StartEntity();
			_revitEntityExport.ExportEntityAttributes(entityId, element
				, element?.Name, Constants.LevelDisplayName, Constants.NoLevelDisplayName);
			EntityStorage.StoreEvvirelParams(entityId, HierarchyNodeType.Level, element?.Id.ToString() ?? "-1", path);
			var exportAsInstance = true;
			var nodeId = exportAsInstance
				? element?.Id.IntegerValue ?? entityId
				: 0;
			var r = AddNodeInstance(nodeId, entityId);
			PushEntity();
			return r;
		}

		/// <summary>
		/// Returns false only for unplaced elements, with zero area or no point location. Every
		/// placed element returns true, even when its mesh fails or an exception is logged. Steps
		/// run level, category, element, flag attribute, material and mesh, and DoneNode in finally
		/// closes the node either way.
		/// </summary>
		internal bool CreateSpatialElementGeometry(RoomCalculator roomCalculator, SpatialElement spatialElement, Autodesk.Revit.DB.Color color = null)
		{
			if (spatialElement.Area <= 0)
				return false; // Not placed
			if (!(spatialElement.Location is LocationPoint))
				return false; // Unplaced

			var elemInfo = new ElementInfo(ElementInfo.Flags.Linked, spatialElement.Id, null, null)
			{MeshData = new RevitMeshData()};
			// Area is tested before Space; anything else counts as Room.
			var spatialType =
				spatialElement is Area ? SpatialType.Area :
				spatialElement is Space ? SpatialType.Space :
				SpatialType.Room;

			NodeData nodeData = new NodeData {transform = null};

			try
			{
				var levelInfo = TryAddLevel(spatialElement.LevelId, elemInfo);

				TryAddCategory(levelInfo, spatialElement.Category, elemInfo);

				elemInfo.InstanceExists = StartElement(spatialElement, false, spatialElement.Name, spatialType + "Type"
					, HierarchyNodeType.Room, elemInfo.Path, out elemInfo.entityId);
				var flag = spatialType == SpatialType.Area ? EntityAttributes.EvvirelAreaFlagAttrib : (spatialType == SpatialType.Space ? EntityAttributes.AlvaTecaceFlagAttrib : EntityAttributes.EvvirelRoomFlagAttrib);
				EntityStorage.AddAttribute(elemInfo.entityId, flag, 1);

				var material = new vMaterialLinker();
				// Areas use the area transparency setting, while rooms and spaces use the room
				// one; color may be null.
				var matDesc = new MaterialDesc(
					(spatialType == SpatialType.Area) ? GlobalConfig.SettingsInstance.RevitAreaTransparency
						: GlobalConfig.SettingsInstance.RevitRoomTransparency, color);
				material.data.materials.Add(matDesc.Id);
				material.CalculateGuid();
				Add(material);

				elemInfo.MeshData.AddMaterial(matDesc.Id);
				var ok = false;
				switch (spatialElement)
				{
					case Room room:
						// Room calculation is tried first; the closed shell is read only when it
						// yields no mesh.
						elemInfo.MeshData.mesh = MeshComponent.CreateRoom(roomCalculator, spatialElement);
						if (elemInfo.MeshData.mesh == null)
							ProcessGeomElement(room.ClosedShell, elemInfo.MeshData);
						if (elemInfo.MeshData.mesh != null)
							ok = elemInfo.MeshData.mesh.Close();
						else
							Log.WriteOnce("Failed to create room mesh");
						break;
					case Autodesk.Revit.DB.Mechanical.Space space:
						elemInfo.MeshData.mesh = MeshComponent.CreateRoom(roomCalculator, spatialElement);
						if (elemInfo.MeshData.mesh == null)
							ProcessGeomElement(space.ClosedShell, elemInfo.MeshData);
						if (elemInfo.MeshData.mesh != null)
							ok = elemInfo.MeshData.mesh.Close();
						else
							Log.WriteOnce("Failed to create space mesh");
						break;
					case Autodesk.Revit.DB.Area area:
						// Areas are meshed from their boundary loops, turned into one flat
						// tessellated face.
						var contours = area.GetBoundarySegments(new SpatialElementBoundaryOptions());
						var tesselated = Triangulate(contours);
						if (elemInfo.MeshData.mesh == null)
							ProcessGeomElement(tesselated, elemInfo.MeshData);
						if (elemInfo.MeshData.mesh != null)
							ok = elemInfo.MeshData.mesh.Close();
						else
							Log.WriteOnce("Failed to create space mesh");
						break;
				}

				// Only a mesh that closes is stored; meshCount goes from 0 to 1 on this first
				// store.
				if (ok)
				{
					StoreMeshData(elemInfo.MeshData, out var meshId, out var skinId);
					if (!nodeData.meshId.HasValue)
					{
						nodeData.meshId = meshId;
						nodeData.skinId = skinId;
						nodeData.meshCount = 0;
					}
					nodeData.meshCount++;
				}
				else
				{ 
					Log.WriteOnce("CreateRoomGeometry: empty mesh");
				}
			}
			catch (Exception e)
			{
				Log.WriteOnce(string.Format("Exception at CreateRoomGeometry: {0}", e));
			}
			finally
			{
				// Runs after an exception too, so the element's node is finished on every path.
				DoneNode(elemInfo, nodeData);
			}

			CurrentElementId = spatialElement.Id;
			return true;
		}

		/// <summary>
		/// Attributes are written with a null element, so only the family name and captions reach
		/// the entity, while the node id still comes from the family element.
		/// </summary>
		private bool StartFamily(Element element, string familyName, EntityPath path, out int entityId)
		{
			entityId = EntityStorage.StartEntity();
			_revitEntityExport.ExportEntityAttributes(entityId, null
				, familyName, Constants.FamilyDisplayName, "n/a");
			EntityStorage.StoreEvvirelParams(entityId, HierarchyNodeType.Family, null, path);
			var exportAsInstance = true;
			var nodeId = exportAsInstance
				? element?.Id.IntegerValue ?? entityId
				: 0;
			var r = AddNodeInstance(nodeId, entityId);
			PushEntity();
			return r;
		}

		protected override void Cleanup()
		{
			base.Cleanup();
		}

		/// <summary>
		/// Only planar faces are triangulated; other face types add nothing. face_count is the
		/// number of triangles added since the surface began: first_face 10 and 48 indexes give 16
		/// - 10 = 6. When the mesh data has no materials, a material with 0.5 and no colour is
		/// added to the scene.
		/// </summary>
		private void AddSolid(vim.Vimexp2.MeshData meshData, Solid solid)
		{
			var surf = BeginSurface(meshData);
			foreach (Face face in solid.Faces)
			{
				if (face is PlanarFace pFace)
				{
					var planarMesh = pFace.Triangulate();
					if (planarMesh == null)
						Log.WarningOnce(1, "addSolid: planarMesh is null");
					else
						AddTriangles(meshData.mesh, planarMesh);
				}
			}

			surf.face_count = meshData.mesh.Indexes.Count / 3 - surf.first_face;
			if (!meshData.HasMaterials)
			{
				var material = new vMaterialLinker();
				var matDesc = new MaterialDesc(0.5f, null);
				material.data.materials.Add(matDesc.Id);
				material.CalculateGuid();
				Add(material);
			}
		}

		/// <summary>
		/// Appends the triangles of a Revit mesh as one new surface of unindexed triangles, with
		/// three new points per triangle.
		/// </summary>
		private void AddMesh(vim.Vimexp2.MeshData meshData, Autodesk.Revit.DB.Mesh revitMesh)
		{
			var surf = BeginSurface(meshData);
			AddTriangles(meshData.mesh, revitMesh);
			surf.face_count = meshData.mesh.Indexes.Count / 3 - surf.first_face;
		}

		/// <summary>
		/// Creates the element's trilist mesh on first use and adds a new surface that starts
		/// after the triangles already in it.
		/// </summary>
		private static SurfaceDef BeginSurface(vim.Vimexp2.MeshData meshData)
		{
			if (meshData.mesh == null)
			{
				meshData.mesh = new MeshComponent();
				meshData.mesh.data.topology = MeshDesc.TopologyType.Trilist;
			}
			var surf = new SurfaceDef();
			// For example, 12 indexes mean 4 triangles, so the new surface starts at face 4.
			surf.first_face = meshData.mesh.Indexes.Count / 3;
			meshData.mesh.data.surfaces.Add(surf);
			return surf;
		}

		/// <summary>
		/// Adds three new points and three indexes per triangle; null triangles are skipped.
		/// </summary>
		private static void AddTriangles(vim.Vimexp2.vMesh mesh, Autodesk.Revit.DB.Mesh triangles)
		{
			// j starts at the current index count, which equals the point count because every
			// triangle adds three points and three indexes.
			uint j = (uint)mesh.Indexes.Count;
			var v = new Vector3d();
			for (var i = 0; i < triangles.NumTriangles; i++)
			{
				var triangle = triangles.get_Triangle(i);
				if (triangle == null)
					Log.WarningOnce(1, "addSolid: triangle is null");
				else
				{
					CommonUtils.ToSVector3d(triangle.get_Vertex(0), ref v);
					mesh.AddPoint(ref v);
					CommonUtils.ToSVector3d(triangle.get_Vertex(1), ref v);
					mesh.AddPoint(ref v);
					CommonUtils.ToSVector3d(triangle.get_Vertex(2), ref v);
					mesh.AddPoint(ref v);
					mesh.Indexes.Add(j++);
					mesh.Indexes.Add(j++);
					mesh.Indexes.Add(j++);
				}
			}
		}

		/// <summary>
		/// Only solids and meshes add geometry to meshData. Curves, polylines and nested instances are read,
		/// then dropped. Exceptions are logged once, and the elapsed time is still added to
		/// TmProcessGeom.
		/// </summary>
		private void ProcessGeomElement(IEnumerable<GeometryObject> geom, vim.Vimexp2.MeshData meshData)
		{
			if (geom == null) return;
			// Time is read from, and later added to, the scene that DocumentStack reports as
			// current.
			var tm = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

			try
			{
				foreach (var go in geom)
				{
					if (go == null)
						continue;
					switch (go)
					{
						case Solid solid:
							AddSolid(meshData, solid);
							break;
						case Autodesk.Revit.DB.Mesh revitMesh:
							AddMesh(meshData, revitMesh);
							break;
						case Curve curve:
						{
							var points = curve.Tessellate();
							if (points.Count % 2 == 0)
								continue;
							if (curve.IsCyclic)
							{
								points.Add(points[0]);
							}

							Log.WriteOnce("points.Count % 2");
							break;
						}
						case PolyLine polyLine:
						{
							var coords = polyLine.GetCoordinates();
							var res = new List<XYZ>((coords.Count - 1) * 2);
							for (int i = 0; i < coords.Count - 1; ++i)
							{
								res.Add(coords[i]);
								res.Add(coords[i + 1]);
							}

							break;
						}
						// Nested instances only produce a warning when ProcessGeomInst is set.
						case GeometryInstance _:
							if (ProcessGeomInst)
								Log.WarningOnce(1, "processGeomElement : has unprocessed elements");
							break;
					}
				}
			}
			catch (Exception e)
			{
				Log.WarningOnce(3, "processGeomElement: " + e.Message);
			}

			DocumentStack.GetCurrentScene().RevitStats.TmProcessGeom +=
				DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - tm;
		}

		/// <summary>
		/// Builds one tessellated face from all boundary loops, in their given order. Each loop is
		/// walked in reverse, taking each segment's start point and dropping a point within 0.0001
		/// of the one before; the first comparison is against the first segment's start. For A
		/// p0→p1, B p1→p2 and C p2→p0 this gives p2, p1, p0. Empty loops are skipped, and null is
		/// returned if reading the objects throws.
		/// </summary>
		private static IEnumerable<GeometryObject> Triangulate(
			ICollection<IList<BoundarySegment>> boundaries)
		{
			var tsb = new TessellatedShapeBuilder();
			tsb.OpenConnectedFaceSet(true);
			var nonPerimeterPolygons = new List<IList<XYZ>>(boundaries.Count);
			foreach (var edgeArray in boundaries)
			{
				var boundarySegmentPoints = new List<XYZ>(edgeArray.Count);
				if (edgeArray.Count == 0)
					continue;

				var curveStart = edgeArray.First().GetCurve().GetEndPoint(0);

				foreach (var edge in edgeArray.Reverse())
				{
					var curveEnd = edge.GetCurve().GetEndPoint(0);
					if (!curveEnd.IsAlmostEqualTo(curveStart, 0.0001))
						boundarySegmentPoints.Add(curveEnd);
					curveStart = curveEnd;
				}
				nonPerimeterPolygons.Add(boundarySegmentPoints);
			}

			tsb.AddFace(new TessellatedFace(nonPerimeterPolygons, ElementId.InvalidElementId));
			tsb.CloseConnectedFaceSet();
			tsb.Build();
			var result = tsb.GetBuildResult();
			try
			{
				return result?.GetGeometricalObjects();
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
			}
			return null;
		}
	}
}

/*
 * Stores a point-cloud octree as flat 12-byte nodes. Bit-packed fields in each node give its
 * octant path, level, fragment range and child range, and ray, point and camera queries walk these
 * child ranges starting from node 0. PotreeWalker fills a priority queue, drops children that are
 * outside the clip planes or too small on screen, and flags partly visible children so only their
 * subtrees keep testing planes. RayCast supplies the ray-picking callbacks: it filters by visible
 * colour, tests triangles or points, and keeps the nearest hit by shortening the ray after each
 * hit. CenterFinder groups linked scenes into clusters so CadInfo can keep the dominant one and
 * report the far ones, and Strategy and MemReserve track the memory budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using amazon.lib;
using aux;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder {
	public partial class PointCloudTree {

		internal static bool convertX = false;

		/// <summary>
		/// Serves two roles: a node's level field is read starting at bit NODE_ADDRES_BITS *
		/// MAX_NODE_LEVEL, and PotreeWalker.Step stops descending at this level, so changing it
		/// moves both the Level decoding and the depth cutoff.
		/// </summary>
		internal static int MAX_NODE_LEVEL = 7;

		public class Potree {
			public static int pointBudget = 1000000;
		}

		public class pointcloud {
			/// <summary>
			/// Pixel threshold used by PotreeWalker.pushItem: in perspective mode, with a positive
			/// field of view and window height, a child whose projected diagonal is smaller is not
			/// queued.
			/// </summary>
			public static float minimumNodePixelSize = 100f;
		}

		/// <summary>
		/// Three uint fields in sequential layout give 12 bytes per node, matching the three
		/// ReadUInt32 calls in Read, which must keep this order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=4)]
		internal struct Node {
			uint node_address;
			uint fragment_index_and_count;
			uint childs_index;

			internal Node(uint node_address = 0) {
				this.node_address = node_address;
				fragment_index_and_count = 0;
				childs_index = 0;
			}
			internal void Read(BinaryReader reader) {
				node_address = reader.ReadUInt32();
				fragment_index_and_count = reader.ReadUInt32();
				childs_index = reader.ReadUInt32();
			}

			// Индекс первого дочернего узла плюс количество дочерних узлов в старших вашых: 000_xxx_XXXXXXXXXXXXXXXXXXXXXXX, 0 - редерв, x - количество узлов, X - индекс своего потомка.
			internal uint FirstChildIndex => childs_index & 0x00ffffff;
			/// <summary>
			/// The three-bit field cannot hold 8, so 0 stands for 8; a node with a nonzero
			/// first-child index but a zero count field has eight children.
			/// </summary>
			internal uint ChildsCount {
				get {
					uint number = (childs_index >> NODE_COUNT_BITS) & 7;
					return number != 0 ? number : 8;
				}
			}
			internal uint FragmentIndex => fragment_index_and_count & FRAGMENTS_INDEX_MASK;
			internal uint FragmentCount => FRAGMENT_PER_NODE_MASK & (fragment_index_and_count >> FRAGMENTS_BITS);
			/// <summary>
			/// Level sits above the octant path, which takes NODE_ADDRES_BITS per level for
			/// MAX_NODE_LEVEL levels; AbsLevel counts the root as 0 and every other node as Level +
			/// 1.
			/// </summary>
			internal int Level => NODE_LEVEL_MASK & (int)(node_address >> (NODE_ADDRES_BITS * MAX_NODE_LEVEL));
			internal int AbsLevel => IsRoot ? 0 : Level + 1;
			// Индекс по каждому измерению (x, y, z) узла от 0 до 7.
			internal int Index => NODE_ADDRES_MASK & (int)(node_address >> (NODE_ADDRES_BITS * Level));
			/// <summary>
			/// Node 0 is where every walk starts, so a zero first-child index is read as having no
			/// children.
			/// </summary>
			internal bool HasChild => FirstChildIndex != 0;
			internal bool IsRoot => ((node_address & ((ulong)1L << ROOT_NODE_BIT) ) != 0);
			
			
			// Индекс по каждому измерению (x, y, z) узла от 0 до 7.
			internal int indexAtLevel(int level) => NODE_ADDRES_MASK & (int)(node_address >> (NODE_ADDRES_BITS * level));
			/// <summary>
			/// Picks one octant of a parent box from a three-bit code: bit 0 selects the upper half
			/// on z, bit 1 on y and bit 2 on x, and a clear bit selects the lower half. aabbSize
			/// must be the parent's max minus min. Example: a parent spanning 0..2 on every axis
			/// with index 5 (binary 101) gives z 1..2, y 0..1 and x 1..2.
			/// </summary>
			static internal void childAABB(ref Vector3 aabbMin, ref Vector3 aabbMax, ref Vector3 aabbSize, int index, out Vector3 min, out Vector3 max) {
				min = aabbMin;
				max = aabbMax;
				if ((index & 1) > 0)
					min.z += aabbSize.z * 0.5f;
				else
					max.z -= aabbSize.z * 0.5f;

				if ((index & 2) > 0)
					min.y += aabbSize.y * 0.5f;
				else
					max.y -= aabbSize.y * 0.5f;

				if ((index & 4) > 0)
					min.x += aabbSize.x * 0.5f;
				else
					max.x -= aabbSize.x * 0.5f;
			}
		}
		
		
		/// <summary>
		/// Receives the fragment range [firstFragmentIndex, firstFragmentIndex + fragmentsCount);
		/// PotreeWalker.Step stops when it returns false, while the ray query ignores the result.
		/// </summary>
		public delegate bool NodeOverlapContextFunc(object context, int firstFragmentIndex, int fragmentsCount);
		
		/// <summary>
		/// Walks the tree depth-first from node 0 and passes each leaf whose box the ray segment
		/// touches to nodeCallback with a null context; inner nodes only push their children.
		/// </summary>
		public void reportBoxCastOverlappingNodex(NodeOverlapContextFunc nodeCallback, Vector3 raySource, Vector3 rayTarget) {
			QuantizedBvh.RayAabb rayAab = new QuantizedBvh.RayAabb(raySource, rayTarget);
			var rayAabMin = raySource;
			var rayAabMax = raySource;
			rayAabMin = rayAabMin.min(ref rayTarget);
			rayAabMax = rayAabMax.max(ref rayTarget);
			
			// The segment's box is clipped to the tree bounds, and an empty result means no node
			// can be reached, so the walk is skipped.
			rayAabMin = rayAabMin.max(ref m_AabbMin);
			rayAabMax = rayAabMax.min(ref m_AabbMax);
			if (rayAabMin.x > rayAabMax.x || rayAabMin.y > rayAabMax.y || rayAabMin.z > rayAabMax.z) {
				return; 
			}

			Stack<int> stack = new Stack<int>();
			stack.Push(0);
			while (stack.Count > 0) {
				int iNode = stack.Pop();
				Node curNode = nodes[iNode];
					
				getNodeAABB(curNode, out Vector3 nodeAabbMin, out Vector3 nodeAabbMax);
				if (rayAab.Test(nodeAabbMin, nodeAabbMax)) {
					if (curNode.HasChild == false) {
						nodeCallback(null, (int)curNode.FragmentIndex, (int)curNode.FragmentCount);
					} else 
					for (uint i = 0; i < curNode.ChildsCount; i++) {
						iNode = (int)(curNode.FirstChildIndex + i);
						stack.Push(iNode);
					}
				}
			}
		}

		static private bool PointInBox(in Vector3 p, in Vector3 aabbMin, in Vector3 aabbMax) {
			if ((aabbMin.x <= p.x && p.x <= aabbMax.x) &&
			    (aabbMin.y <= p.y && p.y <= aabbMax.y) &&
			    (aabbMin.z <= p.z && p.z <= aabbMax.z)) {
				return true;
			}

			return false;
		}
		
		
		/// <summary>
		/// Lazily yields, depth-first, every node whose box contains the point with inclusive
		/// bounds, each parent before its children. A subtree is pruned as soon as its root fails
		/// the test, and nothing runs until the result is enumerated.
		/// </summary>
		public IEnumerable<int> FindNodesWithPoint(Vector3 point,int startNode = 0) {
			Stack<int> stack = new Stack<int>();
			stack.Push(startNode);
			while (stack.Count > 0) {
				int iNode = stack.Pop();
				Node curNode = nodes[iNode];

				
				getNodeAABB(curNode, out Vector3 nodeAabbMin, out Vector3 nodeAabbMax);
				if (PointInBox(in point, in nodeAabbMin,in nodeAabbMax) == false)
					continue;
				{

					yield return iNode;


					if (curNode.HasChild) {
						for (uint i = 0; i < curNode.ChildsCount; i++) {
							iNode = (int)(curNode.FirstChildIndex + i);
							stack.Push(iNode);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Set must be called before walking, because Step and pushItem read the camera and plane
		/// values it stores. Queue items carry the node index in the low 31 bits; the top bit marks
		/// a node that is only partly inside the planes, so its children still need testing.
		/// </summary>
		public class PotreeWalker : Walker {
			public NodeOverlapContextFunc nodeFunc;
			private object context;
			private Vector3 camPos;
			private Plane[] planes;
			private bool perspective;
			private float limitPriority;
			private float camera_fov;
			private float renderer_domElement_clientHeight;
			private double slope;
			PointCloudTree tree;
			PointCloudTree.Node root;
			PointCloudTree.Node curNode;
			public void Set(PointCloudTree tree, object context, NodeOverlapContextFunc nodeFunc, Vector3 camPos, 
				Plane[] planes, bool perspective, float limitPriority,
				float camera_fov, float windowHeight) {
				this.tree = tree;
				this.context = context;
				this.camera_fov = camera_fov;
				this.renderer_domElement_clientHeight = windowHeight;
				this.nodeFunc = nodeFunc;
				this.camPos = camPos;
				this.planes = planes;
				this.perspective = perspective;
				this.limitPriority = limitPriority;
				
				// slope is the tangent of half the field of view given in degrees, so 90 gives 1;
				// it is only updated under the same condition under which pushItem uses it.
				if (camera_fov > 0 && renderer_domElement_clientHeight > 0) {
					double angleRad = camera_fov * Math.PI / 180.0;
					slope = Math.Tan(angleRad / 2.0);
				}
			}

			/// <summary>
			/// Tests each plane against two corners of the box: the one farthest along the normal
			/// and the one farthest against it. If the farthest corner is not on the positive side,
			/// the whole box lies behind that plane and OUTSIDE is returned at once. If only the
			/// opposite corner fails, the box straddles the plane, and the result is PARTIAL unless
			/// a later plane rejects the box.
			/// </summary>
			SceneBuilder.Code testPlanesCode(ref Vector3 aabbMin, ref Vector3 aabbMax, Plane[] planes) {
				bool is_partial = false;
				for (int i = 0; i < planes.Length; i++) {
					Plane pi = planes[i];
					Vector3 normal = pi.normal;
					var corners = new [] {
						new Vector3(normal.x > 0 ? aabbMax.x : aabbMin.x, normal.y > 0 ? aabbMax.y : aabbMin.y, normal.z > 0 ? aabbMax.z : aabbMin.z),
						new Vector3(-normal.x > 0 ? aabbMax.x : aabbMin.x, -normal.y > 0 ? aabbMax.y : aabbMin.y, -normal.z > 0 ? aabbMax.z : aabbMin.z)
					};
					if (!pi.GetSide(corners[0]))
					return SceneBuilder.Code.OUTSIDE;
					if (!pi.GetSide(corners[1])) {
						is_partial = true;
					}
				}
				if (is_partial)
					return SceneBuilder.Code.PARTIAL;

				return SceneBuilder.Code.INSIDE;
			}


			public override void PushRoot(PriorityQueueFB stack) {
				base.PushRoot(stack);
				// int.MinValue is node 0 with the partial flag set, so when planes are given the
				// root's children are always tested.
				stack.Enqueue(new PriorityQueueFB.Item() { nodeIndex = int.MinValue, priority = 0, walker = this});
			}
			
			/// <summary>
			/// size is the squared box diagonal. In perspective mode the priority starts as the
			/// squared distance from the camera to the box centre; otherwise it is 1. Dividing by
			/// size gives near or large boxes lower scores, and items scoring above limitPriority
			/// are dropped. Example: distance 10 and diagonal 2 give 100 / 4 = 25.
			/// </summary>
			void pushItem(PriorityQueueFB.Item item, ref Vector3 aabbMin, ref Vector3 aabbMax) {
				var size = (aabbMax - aabbMin).sqrMagnitude;          

				if (perspective) {
					var center = (aabbMax + aabbMin) * 0.5f;
					item.priority = (center - camPos).sqrMagnitude;

					if (camera_fov > 0 && renderer_domElement_clientHeight > 0) {
						var d = Math.Sqrt(item.priority);
						var vs = Math.Sqrt(size);
						
						// Half the window height divided by slope times distance gives pixels per
						// unit at that distance. Example: height 1000, slope 1, distance 10 and
						// diagonal 2 give 50 pixels per unit and a radius of 100, which is not
						// below the default threshold of 100, so the child is kept.
						var slopeTimesD = slope * d;
						var projFactor = 0.5 * renderer_domElement_clientHeight / slopeTimesD;
						var screenPixelRadius = vs * projFactor;

						// Do not test minimum screen size in orthographic mode, because
						// nodes will always reach the min screen size eventually,
						// which will stop rendering.
						if (screenPixelRadius < SceneBuilder.PointCloudTree.pointcloud.minimumNodePixelSize) {
							return;
						}
					}
				} else {
					item.priority = 1;
				}

				item.priority /= size;

				if (item.priority > limitPriority)
					return;
					if (stack.peeked) {
						stack.Dequeue();
						stack.peeked = false;
					}
					stack.Enqueue(item);
			}
			
			/// <summary>
			/// A node at MAX_NODE_LEVEL or deeper is skipped without a callback. Otherwise nodeFunc
			/// receives the node's fragment range, and a false answer is returned at once. After
			/// that, each child is classified against the planes and queued through pushItem.
			/// </summary>
			public override bool Step(PriorityQueueFB.Item item) {
				// Masking with int.MaxValue removes the partial flag and leaves the node index.
				bool needTest = (item.nodeIndex & int.MinValue) != 0;
				var iNode = item.nodeIndex & int.MaxValue;
				curNode = tree.nodes[iNode];
				if (curNode.Level >= SceneBuilder.PointCloudTree.MAX_NODE_LEVEL)
					return true;

				if (nodeFunc(context, (int)curNode.FragmentIndex, (int)curNode.FragmentCount) == false) {
					return false;
				}
				if (curNode.HasChild == false)
					return true;

				tree.getNodeAABB(curNode, out var aabbMin, out var aabbMax);
				var aabbSize = aabbMax - aabbMin;
				for (uint i = 0; i < curNode.ChildsCount; i++) {
					iNode = (int)(curNode.FirstChildIndex + i);
					var childNode = tree.nodes[iNode];
					// The child's box comes from the parent's box and the child's own octant code,
					// which is read at the child's level.
					PointCloudTree.Node.childAABB(ref aabbMin, ref aabbMax, ref aabbSize,childNode.Index, out var childAabbMin, out var childAabbMax);
					
					var code = SceneBuilder.Code.INSIDE;
					// Without the flag the parent was fully inside, so its children count as
					// INSIDE without testing, and their subtrees stay untested too.
					if (this.planes != null && needTest) {
						code = testPlanesCode(ref childAabbMin, ref childAabbMax, planes);
					}
					if (code == SceneBuilder.Code.OUTSIDE)
						continue;
					if (code == SceneBuilder.Code.PARTIAL) {
						iNode |= int.MinValue;
					}
					item.nodeIndex = iNode;
					pushItem(item, ref childAabbMin, ref childAabbMax);
				}
				return true;
			}
		}
	}

	/// <summary>
	/// Finds the nearest hit of one ray across the triangle and point-cloud callbacks. data holds
	/// the current segment, and after each hit rayTarget moves to the hit point, so later
	/// candidates must be nearer. nearest is a fraction of the segment as it was before the first
	/// hit, and a negative value means no hit yet.
	/// </summary>
	private class RayCast {
		int _layerMask;
		bool check4solid;
		public int layerMask { 
			get => _layerMask;
			set {
				_layerMask = value;
				// check4solid is recomputed on every assignment and is true when bit 0x100 is
				// clear.
				check4solid = (_layerMask & 0x100) == 0;
			}
		}
		public bool ignoreTransparency = true;
		public InstanceCadPartRegular instanceCadPartRegular;
		public InstanceCadPartPointCloud instanceCadPartPC;
		public float nearest;
		public ObjID nearestObjId;
		
		public IntersectData data;
		
		public RayCast() {
			bvhCallback = bvhCallBackEvent;
			bvhCallbackPC = bvhCallBackPointCloudEvent;
		}

		private void bvhCallBackEvent(int subPart, int triangleIndex) {
			// subPart fills the high 16 bits above triangleIndex; for example, subPart 1 with
			// triangleIndex 5 gives 65541. An index outside objConsts is ignored.
			int indxObj = (subPart << 16) | triangleIndex;
			
			if (indxObj < 0 || indxObj >= instanceCadPartRegular.objConsts.Length) {
				return;
			}
			
			ObjRegularAccess obj = new ObjRegularAccess(instanceCadPartRegular, indxObj);

			// The cheap colour filters run before the intersection test: hidden objects are always
			// skipped, transparent ones when ignoreTransparency is set, and non-solid ones when
			// check4solid is set.
			var color = obj.visible_color;

			
			//Скрытое проверяется в ObjRegular.Intersect4RayCast, но производительно будет лучше проверить здесь до вычислений.
			if (VisibleColor.Hide(color))
				return;
			
			if (ignoreTransparency && VisibleColor.Transparent(color))
				return;

			//Проверку до Intersect можно сделать только для множеств (сейчас object и light, но возможно точки тоже).
			if (check4solid && !VisibleColor.Solid(color))
				return;

			float v = intersect(obj);
			if (v >= 0f && v <= 1f) {
				// v is a fraction of the already shortened segment, so multiplying turns it into a
				// fraction of the first segment. Example: a hit at 0.5 moves rayTarget to the
				// midpoint, and a later hit at 0.4 of that gives nearest 0.2.
				if (nearest < 0f)
					nearest = v;
				else _ = nearest *= v;
				nearestObjId = new ObjID(instanceCadPartRegular.index, indxObj);
				data.rayTarget = Vector3.Lerp(data.raySource, this.data.rayTarget, v);
			}
		}
		/// <summary>
		/// Returns the fraction along this.data's segment where the object's nearest fragment is
		/// hit, or -1 if none is hit. The segment is moved into object space with the inverse
		/// matrix, each fragment shortens the local target on a hit, and on a hit the normal and
		/// triangle vertices are mapped back into this.data. raySource and rayTarget are left for
		/// the caller to update.
		/// </summary>
		public float intersect(ObjRegularAccess obj){
			CadPartRegular cadPart = obj.instanceCadPart.cadPart;
			ObjectMem m = cadPart.getObject(obj.indxObj);
			ObjRegularConst oc = obj.Const;
			var local_tform_i = m.matrix.inverse;
			var data = new IntersectData(){
				raySource = local_tform_i.MultiplyPoint3x4(this.data.raySource),
				rayTarget = local_tform_i.MultiplyPoint3x4(this.data.rayTarget)
			};

			var v = -1f;
			for (var f = 0; f < oc.fragment_count; f++){
				var xt = cadPart.fragments[oc.fragment_index+f].Intersect(cadPart,ref data);
				if (xt >= 0f && xt <= 1f) {
					if (v < 0f) {
						v = xt;
					}
					else _ = v *= xt;

					data.rayTarget  = Vector3.Lerp(data.raySource,  data.rayTarget, xt);
				}
			}
			if (v >= 0f){
				var matrix = m.matrix;
				this.data.normal = matrix.MultiplyVector(data.normal);
				this.data.backface = data.backface;
				this.data.vert0 = matrix.MultiplyPoint3x4(data.vert0);
				this.data.vert1 = matrix.MultiplyPoint3x4(data.vert1);
				this.data.vert2 = matrix.MultiplyPoint3x4(data.vert2);
			}
			return v;
		}

		public QuantizedBvh.NodeOverlapCallback bvhCallback;
		internal PointCloudTree.NodeOverlapContextFunc bvhCallbackPC;

		/// <summary>
		/// Point-cloud counterpart of bvhCallBackEvent for one leaf's fragment range. It returns
		/// true when the range is rejected or filtered out, or when a point is hit, and false when
		/// no point in the range is hit.
		/// </summary>
		bool bvhCallBackPointCloudEvent(object context, int fragmentIndex, int fragmentsCount) {
			var instanceCadPart = instanceCadPartPC;
			var cadPart = instanceCadPart.cadPart;

			if (fragmentIndex < 0
			    || fragmentsCount < 1
			    || fragmentIndex + fragmentsCount > cadPart.fragments.Length) {
				return true;
			}

			var color = instanceCadPart.visible_color;
			
			//Скрытое проверяется в ObjRegular.Intersect4RayCast, но производительно будет лучше проверить здесь до вычислений.
			if (VisibleColor.Hide(color))
				return true;
			
			if (ignoreTransparency && VisibleColor.Transparent(color))
				return true;

			//Проверку до Intersect можно сделать только для множеств (сейчас object и light, но возможно точки тоже).
			if (check4solid && !VisibleColor.Solid(color))
				return true;

			// The setting is divided by the largest absolute scale of the instance matrix to
			// convert it to the part's own units; for example, 0.02 at scale 2 gives 0.01. A
			// result of zero falls back to 0.1.
			float pointCloudSizeAdoptedForGraphicAPI = SettingsService.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
			var k = instanceCadPart.matrix.lossyScale.MaxAbs();
			if (k > 0) {
				pointCloudSizeAdoptedForGraphicAPI /= k;
			}
			if (pointCloudSizeAdoptedForGraphicAPI == 0)
				pointCloudSizeAdoptedForGraphicAPI = 0.1f;

			// The normal field carries the point size in x and the tree scale in y to the fragment
			// Intersect calls; it is not a surface normal.
			var data = new IntersectData{
				raySource = this.data.raySource,
				rayTarget = this.data.rayTarget,
				normal = new Vector3(){x = pointCloudSizeAdoptedForGraphicAPI, y = (float)cadPart.tree.scale}
			};
			var node = cadPart.fragments[fragmentIndex] as FragmentPointCloud;
			// The ray is made relative to the box minimum of the first fragment's node, and every
			// fragment in the range is tested against that same origin.
			var treeNode = new PointCloudTree.Node(node.def.node_address);
			cadPart.tree.getNodeAABB(treeNode,out var aabbMin, out var aabbMax);
			data.raySource -= aabbMin;
			data.rayTarget -= aabbMin;

			var v = -1f;
			var ind = -1;
			// Fragments in the range are consecutive. ind keeps the last fragment hit, which
			// becomes the object index in nearestObjId.
			for (var i = 0; i < fragmentsCount; i++) {
				node = cadPart.fragments[fragmentIndex] as FragmentPointCloud;
				
				var xt = node.Intersect(cadPart,ref data);
				if (xt >= 0f && xt <= 1f) {
					if (v < 0f) {
						v = xt;
					}
					else v *= xt;
					ind = fragmentIndex;
					data.rayTarget  = Vector3.Lerp(data.raySource,  data.rayTarget, xt);
				}

				fragmentIndex ++;
			}			

			// A translation keeps fractions along a segment, so v from the shifted ray applies
			// directly to the world segment.
			if (v >= 0f && v <= 1f){
				if (nearest < 0f)
					nearest = v;
				else  nearest *= v;
				nearestObjId = new ObjID(instanceCadPart.index, ind);
				this.data.rayTarget  = Vector3.Lerp(this.data.raySource,  this.data.rayTarget, v);
				this.data.vert0  = this.data.rayTarget;

				return true;
			}

			return false;
		}
	}

	public class RoomData {
		public EntityID EntityId { get; }
		public string Name { get; }
		public LevelMem LevelMem { get; }
		public string Number { get; }
		public List<ObjID> ObjectsLink { get; }

		public RoomData(EntityID entityId, string name, LevelMem levelMem, string number, List<ObjID> objectsLink) {
			EntityId = entityId;
			Name = name;
			this.LevelMem = levelMem;
			Number = number;
			ObjectsLink = objectsLink;
		}
	}

	/// <summary>
	/// ComputeCadBox fills box, which Center reads; before that call, or when no visible scene was
	/// added, Center is the default vector.
	/// </summary>
	private class CadInfo : IFarScene {
		private vim.BoundingBoxXYZ box;
		public EntitiesFactoryCad.NodeModel nodeModel { get; private set; }
		public string FarScenesMsg { get; private set; }

		public CadInfo(EntitiesFactoryCad.NodeModel nodeModel) {
			this.nodeModel = nodeModel;
		}

		public bool isFar { get; set; }

		public vim.Vector3d Center => box != null ? box.GetCenter() : default(vim.Vector3d);

		/// <summary>
		/// Clusters the visible scenes in [start, end), keeps the most populated cluster as box,
		/// and builds FarScenesMsg. The SceneTransformInfo values are themselves the IFarScene
		/// entries, so ProcessPartitions sets the isFar flags that the report loop reads, and it
		/// must run before that loop.
		/// </summary>
		public vim.BoundingBoxXYZ ComputeCadBox(IReadOnlyList<(EntitiesFactoryCad.NodeModel, SceneTransformInfo)> farScenes, int start, int end) {
			var finder = new CenterFinder(MAX_SCENE_RAD);
			for (int i = start; i < end; i++) {
				var scene = farScenes[i];
				if (!scene.Item2.invisible)
					finder.AddPoint(in scene.Item2.offsetViewerCS, in scene.Item2.sceneExtents, scene.Item2);
			}
			box = finder.ProcessPartitions();

			var msg = new StringBuilder();
			if (finder.HasFar) {
				bool nearListed = false;
				for (int i = start; i < end; i++) {
					var info = farScenes[i].Item2;
					if (info.invisible)
						continue;
					// With more than one cluster, every far link is listed, plus only the first
					// near link as a reference position.
					if (info.isFar || !nearListed) {
						string kind = info.isFar ? "far" : "near";
						var pos = vim.Vector3d.ConvertToNavis(info.offsetViewerCS);
						msg.AppendLine("    " + kind + " link: '" + farScenes[i].Item1.instanceCadPart.Name + "': pos: " + formatVectorToUnitString(in pos));
					}
					if (!info.isFar)
						nearListed = true;
				}
			}

			for (int i = start; i < end; i++) {
				var info = farScenes[i].Item2;
				// Independently of clustering, any visible link whose full size (twice its extents
				// length) exceeds MAX_SCENE_RAD is reported as huge.
				if (!info.invisible && info.sceneExtents.Lengh() * 2d > MAX_SCENE_RAD) {
					var size = vim.Vector3d.ConvertToNavis(info.sceneExtents) * 2d;
					size.x = Math.Abs(size.x);
					size.y = Math.Abs(size.y);
					size.z = Math.Abs(size.z);
					msg.AppendLine("    huge link: '" + farScenes[i].Item1.instanceCadPart.Name + "': size: " + formatVectorToUnitString(in size));
				}
			}
			FarScenesMsg = msg.ToString();
			return box;
		}
	}

	private class CenterFinder {
		private readonly double maxDist;
		private List<(vim.BoundingBoxXYZ, List<IFarScene>)> boxes = new List<(vim.BoundingBoxXYZ, List<IFarScene>)>();

		public CenterFinder(double maxDist = MAX_SCENE_RAD) {
			this.maxDist = maxDist;
		}

		public void AddBox(vim.BoundingBoxXYZ box, IFarScene id = null) {
			if (box != null) {
				var center = box.GetCenter();
				var extent = box.GetExtent();
				AddPoint(in center, in extent, id);
			}
		}

		public void AddBox(in Vector3 vMin, in Vector3 vMax, IFarScene id = null) {
			var center = TypeHelper.ToVimVector3d((vMin + vMax) * 0.5f);
			var extent = TypeHelper.ToVimVector3d((vMax - vMin) * 0.5f);
			AddPoint(in center, in extent, id);
		}

		/// <summary>
		/// Tries partitions from index 0 upward. The point box is merged into a partition; if the
		/// merged extent length exceeds maxDist plus half the sum of the old extent length and the
		/// point radius, the merge is undone and the next partition is tried. An index past the end
		/// starts a new partition, and a point rejected by all ten partitions is not recorded.
		/// </summary>
		public void AddPoint(in vim.Vector3d v, in vim.Vector3d extent, IFarScene id) {
			int index = 0;
			int maxPartitions = 10;
			var pointBox = new vim.BoundingBoxXYZ();
			pointBox.SetCenterExtent(v, extent);
			double pointRadius = extent.Lengh();
			var previous = new vim.BoundingBoxXYZ();
			while (index < maxPartitions) {
				var partition = index < boxes.Count ? boxes[index] : (new vim.BoundingBoxXYZ(), new List<IFarScene>());
				previous.Set(partition.Item1);
				partition.Item1.Union(pointBox);
				if (partition.Item1.GetExtent().Lengh() > maxDist + 0.5 * ((previous.IsValid ? previous.GetExtent().Lengh() : 0d) + pointRadius)) {
					partition.Item1.Set(previous);
					index++;
				} else {
					// A placeholder lets boxes added without an owner still count toward a
					// partition's size.
					if (id == null)
						id = new FarScenePlaceHolder();
					partition.Item2.Add(id);
					if (index < boxes.Count)
						boxes[index] = partition;
					else
						boxes.Add(partition);
					return;
				}
			}
		}

		public bool HasFar => boxes.Count > 1;

		public int CountPartitions => boxes.Count;

		/// <summary>
		/// Picks the partition with the most members and breaks ties by the larger extent; for
		/// example, with counts 3, 5 and 5 the larger of the two fives wins. Returns null when
		/// nothing was added; otherwise it returns a new box set from the chosen one.
		/// </summary>
		public vim.BoundingBoxXYZ ProcessPartitions() {
			if (boxes.Count == 0)
				return null;
			Log.Write(ralveto.Utils.GlobalConfig.LogFlag.Scene, $"boxes.Count={boxes.Count}");
			int maxCount = 0;
			int best = 0;
			for (int i = 0; i < boxes.Count; i++) {
				int count = boxes[i].Item2.Count;
				if (count > maxCount
				    || (count == maxCount && boxes[i].Item1.GetExtent().Lengh() > boxes[best].Item1.GetExtent().Lengh())) {
					maxCount = count;
					best = i;
				}
			}
			for (int i = 0; i < boxes.Count; i++) {
				foreach (var scene in boxes[i].Item2)
					scene.isFar = i != best;
			}
			var result = new vim.BoundingBoxXYZ();
			result.Set(boxes[best].Item1);
			return result;
		}

		/// <summary>
		/// Union of all partitions, far ones included.
		/// </summary>
		public vim.BoundingBoxXYZ GetNonFilteredBox() {
			var result = new vim.BoundingBoxXYZ();
			foreach (var partition in boxes)
				result.Union(partition.Item1);
			return result;
		}

		private class BoxInfo {
			public vim.BoundingBoxXYZ bb;
			private List<object> lst;
		}

		private class FarScenePlaceHolder : IFarScene {
			public bool isFar { get; set; }
		}
	}

	public class TreeModelResultAllProps {
		public SceneBuilder.TreeModelResult Result;
		public EntityID EntityID;
		public List<AttribValue> Props;
	}

	public class TreeModelResultCategories {
		public SceneBuilder.TreeModelResult Result;
		public ICollection<PropertyCondition.NameType> Categories;
	}

	public class TreeModelResultAttribs {
		public SceneBuilder.TreeModelResult Result;
		public PropertyCondition.NameType Category;
		public ICollection<AttribBase> Attribs;
	}

	public class TreeModelResultAttribsByNameContains {
		public SceneBuilder.TreeModelResult Result;
		public string Substring;
		public ICollection<AttribBase> Attribs;
	}

	public class TreeModelResultAttribValues {
		private List<Value> values = new List<Value>();
		public SceneBuilder.TreeModelResult Result;
		public AttribBase Attrib;

		public int Count {
			get {
				return this.values.Count;
			}
		}

		/// <summary>
		/// Appends up to count values starting at indx to buffer and returns how many were added.
		/// Example: with 10 values, indx 8 and count 5 give 2, and an indx of 10 or more gives 0.
		/// </summary>
		public int Get(List<Value> buffer, int indx, int count) {
			var length = this.values.Count;
			if (indx >= length) {
				return 0;
			}
			if (indx+count > length) {
				count = length-indx;
			}
			for (int i = indx+count, j = indx; j < i; j++) { 
				buffer.Add(this.values[j]);
			}
			return count;
		}
		public void Set(ICollection<Value> vals) {
			this.values = new List<Value>(vals);
		}
	}

	public class TreeModelResultQuickAttribValues {
		public class Item {
			public EntityID EntityID;
			public List<AttribValue> Props;
		}
		public SceneBuilder.TreeModelResult Result;
		public List<AttribBase> AttribsCopy;
		public List<Item> Items;
	}

	public class TreeModelResultCommonAttribValues {
		public SceneBuilder.TreeModelResult Result;
		public List<EntityID> Entities;
		public List<AttribValue> Props;
	}

	public class TreeModelCancelToken {
		public long busy_count;
	}

	/// <summary>
	/// Being a struct, it must be updated through its owning field, since a copy would have
	/// separate counters; the properties that compare cur_mem lock on lock_mem, which must be set
	/// first.
	/// </summary>
	private struct Strategy {
		public object lock_mem;
		public long max_mem;
		public long red_mem;
		public long green_mem;
		public long min_mem;
		public long max_frustum_mem;
		public long min_frustum_mem;
		public long cur_mem;
		public long cur_mem_real;
		public long cur_mem_textures;
		public long cur_mem_fragments;
		public int cur_mem_buf;
		public long cur_mem_texture_cache;
		public long cur_mem_texture_tracker;
		public long cur_mem_reserve;
		public long cur_mem_static;
		public long cur_check_frustum_mem;
		public volatile int cur_tick;
		public long max_app_mem;
		public int LowMemoryWarning_counter;
		public long LowMemoryWarning_available_mem;
		public volatile bool LowMemoryWarning_activated;

		public bool MemCurGtMax {
			get {
				bool ret = false;
				lock (lock_mem) {
					ret = cur_mem > max_mem;
				}

				return ret;
			}
		}

		public bool MemCurGtRed {
			get {
				bool ret = false;
				lock (lock_mem) {
					ret = cur_mem > red_mem;
				}

				return ret;
			}
		}

		/// <summary>
		/// Sums memUsage.all over the cad parts and instances of every cad, counting only those
		/// with AccessibleDraw set.
		/// </summary>
		public long ComputeMemStatic(SceneBuilder builder) {
			var m = 0L;
			foreach (var cad in builder.cads) {
				foreach (var d in cad.cadParts) {
					if (!d.AccessibleDraw) continue;
					m += d.memUsage.all;
				}

				foreach (var d in cad.instanceCadParts) {
					if (!d.AccessibleDraw) continue;
					m += d.memUsage.all;
				}
			}

			return m;
		}

		/// <summary>
		/// Places the red and green thresholds below max_mem and keeps them above min_mem by
		/// falling back to midpoints. Example: max 1000, min 200, red zone 300 and yellow zone 400
		/// give red 700 and green 300. With a yellow zone of 600, green would be 100, which is
		/// below min, so it becomes 450.
		/// </summary>
		public void ComputeRedGreenMem(SceneBuilder builder) {
			red_mem = max_mem - builder.strategy_red_zone_mem;
			if (red_mem <= min_mem) red_mem = (max_mem + min_mem) / 2;
			green_mem = red_mem - builder.strategy_yellow_zone_mem;
			if (green_mem < min_mem) green_mem = (red_mem + min_mem) / 2;
		}
	}

	public partial class MemReserve : IDisposable {
		private const long MB = 1048576;

		protected Action<MemReserve> answer;
		protected bool ready = false;

		private SceneBuilder sb;

		public bool Ready => ready;
		private long memSize;

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing) => this.close();

		/// <summary>
		/// A reservation also counts as disposed once its scene builder is no longer the current
		/// instance, so a newer builder's counters are never reduced.
		/// </summary>
		public bool IsDisposed => sb == null || !ReferenceEquals(sb, SceneBuilder.Instance);

		~MemReserve() => Dispose(false);

		/// <summary>
		/// Returns memSize to three counters under lock_mem and clears sb, so a second Dispose or
		/// the finalizer changes nothing; the environment revision is then bumped and the builder
		/// thread is woken.
		/// </summary>
		private void close() {
			if (!IsDisposed) {
				lock (sb.strategy.lock_mem) {
					sb.strategy.cur_mem_reserve -= memSize;
					sb.strategy.cur_mem -= memSize;
					sb.strategy.min_frustum_mem -= memSize;
					sb = null;
				}

				if (Instance != null) {
					Instance.env.revision++;
					Instance.thread._wakeup();
				}
			}
		}
	};
}

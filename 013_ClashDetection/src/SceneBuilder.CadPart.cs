/*
 * Defines the loadable scene parts and their placed instances for clash detection. A CadPart reads
 * one scene definition from folder storage: the regular kind loads textures, materials, fragments,
 * per-object records and a quantized BVH, and the point-cloud kind loads one material, fragments
 * and a node tree. Parts are reference-counted through Use/UnUse and are unloaded when the count
 * reaches zero. An InstanceCadPart places a part in the scene through its matrices. The regular
 * instance builds per-object arrays, opens the property database and, through ClashesDataReg,
 * keeps per-object clash counts packed into bits plus per-BVH-node selection flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

using UnityEngine;

using amazon;
using amazon.lib;

using aux;
using common;
using vim;
using ralveto;
using static ralveto.Utils;

using Props5 = ralveto.Project.Props5;


public sealed partial class SceneBuilder {
	#region CadPart class   

	private partial class CadPart {
		/// <summary>
		/// Estimated byte sizes for each category of a loaded part, filled by fillMemUsage before
		/// anything is loaded; all is their sum.
		/// </summary>
		public struct MemUsage {
			public long textures;
			public long materials;
			public long fragments;
			public long tree;
			public long all => textures + materials + fragments + tree;
		}
		

		/// <summary>
		/// Treats the storages as one concatenated list and turns a flat index into a storage plus
		/// a local index. For example, with counts 3 and 5, index 4 skips the first storage (4-3=1)
		/// and gives the second storage at local index 1. A null list or an index past the total
		/// returns false with indx -1.
		/// </summary>
		public bool getStorage(List<Storage3Def> storages, int item_indx, out Storage3Def storage, out int indx) {
			if ( storages != null ) foreach ( Storage3Def st in storages ) {
				if ( item_indx < st.items_count ) {
					storage = st;
					indx = item_indx;
					return true;
				}
				item_indx -= st.items_count;
			}
			storage = default(Storage3Def);
			indx = -1;
			return false;
		}

		/// <summary>
		/// Total items across all storages; a null list counts as zero.
		/// </summary>
		public int getStorageItemsCount(List<Storage3Def> storages) {
			if ( storages != null ) {
				int count = 0;
				foreach ( Storage3Def st in storages )
					count += st.items_count;
				return count;
			}
			return 0;
		}

		/// <summary>
		/// Called from the base constructor, so an override runs before the derived constructor
		/// body. entryFullFileName gets one slot per blob in the scene definition.
		/// </summary>
		virtual protected void setStorage(FolderStorage3 storage) {
			this.storage = storage;
			this.sceneDef = storage.scene3Def;
			this.entryFullFileName = new string[this.sceneDef.blobs.Count];
		}

		virtual public void Load() {
		}

		virtual public void CleanLeaksMaterialsAndTextures() {
		}

		virtual protected void UnLoad() {
		}

		public void Use() {
			++useCounter;
		}

		/// <summary>
		/// The counter never drops below zero, and every call that leaves it at zero unloads, even
		/// if it was already zero.
		/// </summary>
		public void UnUse() {
			if ( useCounter > 0 )
				--useCounter;
			if ( useCounter == 0 )
				UnLoad();
		}

		virtual protected void fillMemUsage() {
		}

		/// <summary>
		/// setStorage must run before fillMemUsage because the estimates read sceneDef; both are
		/// virtual, so the subclass versions run here.
		/// </summary>
		public CadPart(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage) {
			this.cad = cad;
			this.prj_cad_part = prj_cad_part;
			setStorage(storage);
			fillMemUsage();
		}
	}

	#endregion

	#region CadPartRegular class

	private class CadPartRegular : CadPart {

		/// <summary>
		/// Per object-storage entry: object count, resolved blob file path and byte offset of the
		/// first Object3Def record.
		/// </summary>
		private ObjectsItem[] objectsItems;
		public QuantizedBvh tree;

		/// <summary>
		/// Requires Load to have filled objectsItems.
		/// </summary>
		public int countObjects() {
			int count = 0;
			foreach ( ObjectsItem co in objectsItems )
				count += co.count;
			return count;
		}

		/// <summary>
		/// Uses the same flat-index walk as getStorage, then reads one raw Object3Def from the
		/// memory-mapped blob at offset + index * record size. For instance, with offset 1000, a
		/// record size of 40 and index 2, the read starts at byte 1080. The map is released right
		/// after the read. An out-of-range index returns default(ObjectMem).
		/// </summary>
		public ObjectMem getObject(int index) {
			for ( int i = 0; i < objectsItems.Length; ++i ) {
				ObjectsItem co = objectsItems[i];
				if ( index < co.count ) {
					var file_map = THIS.fileMapManager.Use(co.path);
					long sofObj3d = Marshal.SizeOf(typeof(Object3Def));
					Object3Def obj;
					unsafe {
						file_map.Read(co.offset + index * sofObj3d, new IntPtr(&obj), (int)sofObj3d);
					}
					file_map.UnUse(false);
					return new ObjectMem(obj);
				}
				index -= co.count;
			}
			return default(ObjectMem);
		}

		void createObjectsItems() {
			List<Storage3Def> objs = this.sceneDef.objs;
			this.objectsItems = new ObjectsItem[objs.Count];
			for ( int i = 0; i < objs.Count; ++i ) {
				Storage3Def st = objs[i];
				ObjectsItem item = new ObjectsItem() {
					count = st.items_count,
					path = this.getEntryFullFileName(st.blob_index),
					offset = st.offset
				};
				this.objectsItems[i] = item;
			}
		}
		/// <summary>
		/// Only the first tree storage is read, deserializing lenght bytes starting at its offset.
		/// </summary>
		void createTree() {
			Storage3Def st = this.sceneDef.trees[0];
			using ( Stream stream = this.storage.OpenEntry(this.getBlobPath(st.blob_index)) ) {
				stream.Position = st.offset;
				BinaryReader rdr = new BinaryReader(stream);
				this.tree = new QuantizedBvh();
				this.tree.DeSerialize(rdr, (int)st.lenght);
			}
		}
		/// <summary>
		/// The numbered steps run in order. Any exception sets ErrorLoad, so every later Load
		/// returns at once, and UnLoad drops whatever was partly created.
		/// </summary>
		override public void Load() {
			if ( Loaded || ErrorLoad )
				return;
			try {
				this.textures		= TextureMem.CreateAll(this);                   //  1 
				this.materials		= MaterialMem.CreateAll(this);                  //  2
				this.fragments		= FragmentMem.CreateAll(this);                  //  3
				this.createObjectsItems();                                          //  4
				this.createTree();                                                  //  5 
				this.Loaded = true;
			} catch (Exception ex) {
				Log.Write(ex.ToString());
				this.ErrorLoad = true;
				UnLoad();
			}
		}

		/// <summary>
		/// Logs every texture, material and fragment that is still counted as used or still holds a
		/// created instance, buffer, mesh or texture assignment.
		/// </summary>
		private void check() {
			for (int i = 0; i < textures.Length; i++)
			{
				var t = textures[i];
				if (t.useCounter!=0 || t.InstanceCreated || t.buffer!=null)
					Log.Write($"TEXTURE {i} useCounter={t.useCounter}, InstanceCreated={t.InstanceCreated}, buffer={t.buffer != null}");
			}
			for (int i = 0; i < materials.Length; i++)
			{
				var m = materials[i];
				if (m.useCounter!=0 || m.texturesAssigned)
					Log.Write($"MATERIAL {m.mainTextureIndx},{m.bumpTextureIndx} useCounter={m.useCounter}, texturesAssigned={m.texturesAssigned}");
			}
			for (int i = 0; i < fragments.Length; i++)
			{
				var f = fragments[i];
				if (f.useCounter!=0 || f.meshCreated  || !f.IsNotLoaded)
					Log.Write($"FRAGMENT useCounter={f.useCounter}, meshCreated={f.meshCreated}, state={f.loadState}");
			}
		}

		/// <summary>
		/// Null checks are needed because UnLoad may already have cleared these arrays.
		/// </summary>
		override public void CleanLeaksMaterialsAndTextures() {
			// try removing leftover resources in this cad_part
			if (materials != null)
				foreach ( var m in materials )
					m.Update(this, false);
			if (textures != null)
				foreach ( var t in textures )
					t.RemoveUnUsed();
		}

		/// <summary>
		/// ErrorLoad is not reset here, so a part that failed to load stays failed.
		/// </summary>
		override protected void UnLoad() {
			this.textures = null;
			this.materials = null;
			this.fragments = null;
			this.objectsItems = null;
			this.tree = null;
			this.Loaded = false;
		}
		/// <summary>
		/// Each estimate is item count times (record size + 8). For example, 100 textures with a
		/// SIZEOF of 56 give 6400 bytes. The tree estimate is simply the stored byte length of the
		/// first tree.
		/// </summary>
		override protected void fillMemUsage() {
			this.memUsage.textures = getStorageItemsCount(this.sceneDef.textures) * (TextureMem.SIZEOF + 8);
			this.memUsage.materials = getStorageItemsCount(this.sceneDef.materials) * (MaterialMem.SIZEOF + 8);
			this.memUsage.fragments = getStorageItemsCount(this.sceneDef.fragments) * (FragmentMem.SIZEOF + 8);
			this.memUsage.tree = this.sceneDef.trees[0].lenght;
		}
		public CadPartRegular(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage) : base(cad, prj_cad_part, storage) {
		}

		private struct ObjectsItem {
			public int count;
			public string path;
			public long offset;
		}
	}

	#endregion

	#region CadPartPointCloud class

	private class CadPartPointCloud : CadPart {
		public PointCloudTree tree;

		override protected void setStorage(FolderStorage3 storage) {
			base.setStorage(storage);
		}
		/// <summary>
		/// Point clouds use a single point-cloud material at index 0.
		/// </summary>
		void createMaterials() {
			MaterialMem m = new MaterialMem();
			m.CreatePointCloid();
			this.materials = new MaterialMem[1];
			this.materials[0] = m;
		}
		/// <summary>
		/// Leaves tree null on every rejected input, and Load turns that into ErrorLoad.
		/// MAX_NODE_LEVEL is static, so the most recently loaded point cloud sets it for all trees.
		/// </summary>
		void createTree() {
			if ( this.sceneDef.point_cloud_js == null ) {
				Log.Write("create pointCloudTree : no sceneDef.point_cloud_js");
				return;
			}

			// old pointclouds don't have version field and use different structure
			const string expectedVersion = "1.7";
			if ( this.sceneDef.point_cloud_js.version != null ) {
				if ( this.sceneDef.point_cloud_js.version != expectedVersion) {
					Log.Write("Unexpected pointcloud version: " + this.sceneDef.point_cloud_js.version + ". expected: " + expectedVersion);
					aux.LSingleton<messagesqueue.MessagesQueue>.Instance.AddSimpleMessage(
						messagesqueue.Severity.Warning,
						UserText.OpeningScene,
						UserText.UnknownPointcloudVersion,
						this.sceneDef.point_cloud_js.version
					);
					return;
				}
				//new scenes use 8 levels
				PointCloudTree.MAX_NODE_LEVEL = 8;
				Log.Write("PointCloudTree.MAX_NODE_LEVEL = 8");
			} else {
				//old scenes use 7 levels
				PointCloudTree.MAX_NODE_LEVEL = 7;
				Log.Write("Using old scene (PointCloudTree.MAX_NODE_LEVEL = 7)");
				aux.LSingleton<messagesqueue.MessagesQueue>.Instance.AddSimpleMessage(
					messagesqueue.Severity.Info,
					UserText.OpeningScene,
					UserText.OldPointcloudFormat
				);
			}

			// The hierarchy step must be one more than the node level: 9 for versioned scenes and
			// 8 for unversioned ones.
			if ( this.sceneDef.point_cloud_js.hierarchyStepSize != PointCloudTree.MAX_NODE_LEVEL + 1) {
				Log.Write("create pointCloudTree : unsupported hierarchyStepSize={0}. must be {1}",
					this.sceneDef.point_cloud_js.hierarchyStepSize, PointCloudTree.MAX_NODE_LEVEL + 1);
				return;
			}
			this.tree = new PointCloudTree(this.sceneDef.point_cloud_js);

			// Node count per storage is lenght / node size with integer division. For example,
			// 1000 bytes with 32-byte nodes gives 31 nodes, and the remainder is ignored.
			long count = 0;
			int sof = Marshal.SizeOf(typeof(PointCloudTree.Node));
			foreach ( var st in this.sceneDef.trees ) {
				count += st.lenght / sof;
			}
			tree.nodes = new PointCloudTree.Node[count];

			var node = new PointCloudTree.Node();
			// indx accumulates so that nodes from successive storages land next to each other in
			// the single nodes array.
			long indx = 0;
			foreach ( var st in this.sceneDef.trees ) {
				using ( Stream stream = this.storage.OpenEntry(this.getBlobPath(st.blob_index)) ) {
					stream.Position = st.offset;
					BinaryReader rdr = new BinaryReader(stream);
					long c = st.lenght / sof;
					for ( int i = 0; i < c; ++i ) {
						node.Read(rdr);
						tree.nodes[indx + i] = node;
					}
					indx += c;
				}
			}
		}

		/// <summary>
		/// createTree returns without throwing on unsupported data, so a null tree is treated here
		/// as a load error.
		/// </summary>
		override public void Load() {
			if ( Loaded || ErrorLoad )
				return;
			try {
				this.createMaterials();				//  0
				this.fragments = FragmentPointCloud.CreateAll(this);
				this.createTree();
				if ( this.tree != null )
					this.Loaded = true;
				else {
					this.ErrorLoad = true;
					this.UnLoad();
				}
			} catch ( Exception ex ) {
				Log.Write(ex.ToString());
				this.ErrorLoad = true;
				UnLoad();
			}
		}

		override protected void UnLoad() {
			this.materials = null;
			this.fragments = null;
			this.tree = null;
			this.Loaded = false;
		}

		/// <summary>
		/// Only fragments and tree are estimated; the tree size is rounded down to whole nodes, as
		/// in createTree.
		/// </summary>
		override protected void fillMemUsage() {
			this.memUsage.fragments = getStorageItemsCount(this.sceneDef.fragments) * (8 + FragmentPointCloud.SIZEOF);
			long count = 0;
			int sof = Marshal.SizeOf(typeof(PointCloudTree.Node));
			foreach ( var st in this.sceneDef.trees ) {
				count += st.lenght / sof;
			}
			this.memUsage.tree = count * sof;
		}

		public CadPartPointCloud(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage) : base(cad, prj_cad_part, storage) {
		}
	}

	#endregion

	#region InstanceCadPart class
	/// <summary>
	/// One placement of a CadPart in the scene: its matrices, visibility, property database
	/// connection and frustum planes.
	/// </summary>
	private class InstanceCadPart {
		/// <summary>
		/// Drawing is allowed only while loaded and with no unload requested or in progress.
		/// </summary>
		public bool AccessibleDraw =>
			  this.Loaded && unloadState == UnloadState.None;
		public bool AccessibleProps =>
			  this.dbc != null;
		public bool HasGeometry =>
			  this.CadPartBase?.sceneDef != null;
		virtual public CadPart CadPartBase => null;

		public bool Loaded { get; protected set; }
		public bool Invisible;
		public string Name;
		public Transform_d transform;
		public Transform_d transform_collision;
		public Matrix4x4 matrix, matrix_inverse;

		public MemUsage memUsage;

		/// <summary>
		/// Unload progression from None through Request and Wait to Done; UnLoad returns it to
		/// None.
		/// </summary>
		public enum UnloadState {
			None = 0,
			Request = 1,
			Wait = 2,
			Done = 3,		// result is available
		}
		/// <summary>
		/// Declared volatile, so reads always see the latest write from any thread.
		/// </summary>
		public volatile UnloadState unloadState;

		public struct MemUsage {
			public long ofragments;
			public long objects;
			public long prop_states;
			public long prop_map;
			public long db;
			public long all => ofragments + objects + prop_states + prop_map + db;
		}

		public ralveto.Project.Props5.DBConnection dbc;
		public Props5.EntityID	entityID;

		// with viewerCS offset
		public void setMatrices(Matrix4x4 modelMatrix, Matrix4x4 cad_matrix, Transform_d tr, vim.Vector3d offsetViewerCS) {
			Matrix4x4 mat = new Matrix4x4();
			mat.SetColumn(0, SheetsHelper.convert(tr.BasisX));
			mat.SetColumn(1, SheetsHelper.convert(tr.BasisY));
			mat.SetColumn(2, SheetsHelper.convert(tr.BasisZ));
			mat.SetColumn(3, SheetsHelper.convert(tr.Orig));
			mat.m33 = 1f;
			mat = cad_matrix * mat;
			mat = modelMatrix.transpose * mat * modelMatrix;
			Vector4 pos = mat.GetColumn(3);
			pos.x -= (float)offsetViewerCS.x;
			pos.y -= (float)offsetViewerCS.y;
			pos.z -= (float)offsetViewerCS.z;
			mat.SetColumn(3, pos);
			this.matrix = mat;
			this.matrix_inverse = this.matrix.inverse;
		}

		/// <summary>
		/// result1 is the returned matrix. result2 rebuilds it from the rotation alone plus the
		/// inversely transformed position, and a mismatch is only logged.
		/// </summary>
		public static ralveto.Matrix4 makeMatrix(vim.Transform_d modelMatrix, vim.Transform_d cad_matrix,
			  vim.Transform_d node_tr, ralveto.Matrix4 north_rotation) {
			Matrix4 m0 = node_tr.ToMatrix4();
			Matrix4 m1 = cad_matrix.ToMatrix4();
			Matrix4 m2 = modelMatrix.ToMatrix4();

			Matrix4 modelViewTransform1 = (m1 * m0);
			vim.Vector3d modelViewTransformPos = modelViewTransform1.GetPosition();
			Matrix4 result1 = m2.transpose() * modelViewTransform1 * m2;

			modelViewTransform1.SetPosition(new vim.Vector3d(0, 0, 0));
			Matrix4 result2 = m2.transpose() * modelViewTransform1 * m2;
			var m122 = modelMatrix.TransformVectorInv(modelViewTransformPos);
			result2.SetPosition(m122);

			if ( result1 != result2 )
				UnityEngine.Debug.Log("makeMatrix: res!=dbg_res");

			return result1;
		}

		/// <summary>
		/// The node transform is first made relative to the scene centre. When offsetViewerCS is
		/// null, transform and transform_collision are stored, with the collision transform
		/// including the scene centre. Otherwise the translation is shifted by the offset. Returns
		/// the final translation.
		/// </summary>
		public vim.Vector3d setMatrices_d(vim.Transform_d modelMatrix, vim.Transform_d cad_matrix, ralveto.Matrix4 north_rotation,
			  vim.Transform_d node_tr, vim.Vector3d sceneCenter, vim.Vector3d? offsetViewerCS, bool invisible) {
			vim.Transform_d scene_center_tr = vim.Transform_d.CreateTranslation(sceneCenter.x, sceneCenter.y, sceneCenter.z);
			bool b = true;
			var n_tr = b ? vim.Transform_d.RelToAbs(node_tr, scene_center_tr) : vim.Transform_d.RelToAbs(scene_center_tr, node_tr);

			var m = makeMatrix(modelMatrix, cad_matrix, n_tr, north_rotation);

			vim.Vector3d orig;
			if ( offsetViewerCS == null ) {
				this.transform = new Transform_d(makeMatrix(modelMatrix, cad_matrix, node_tr, north_rotation),true, false);
				this.transform_collision = new Transform_d(m, true, false);
			} else {
				var c = m.GetPosition();
				c -= (Vector3d)offsetViewerCS;
				m.SetPosition(c);
			}
			orig = m.GetPosition();
			int method = 0;
			switch ( method ) {
				case 0:
					this.matrix = Extension.toUnity2(m);
					break;
				case 1:
					this.matrix = Extension.toUnity2(m);
					break;
				case 2:
					this.matrix = Extension.toUnity2(m);
					break;
			}

			if (offsetViewerCS == null)
			Log.Write(GlobalConfig.LogFlag.ClashIndex, $"matrix: {orig}");					// pos

			this.matrix_inverse = this.matrix.inverse;
			return orig;
		}

		virtual public void Load() {
			this.Loaded = true;
		}

		virtual public void UnLoad() {
			this.Loaded = false;
			unloadState = UnloadState.None;
		}
		/// <summary>
		/// Plane arrays are allocated once at fixed sizes and reused.
		/// </summary>
		public Plane[] plane6 = new Plane[6];
		public Plane[] plane7 = new Plane[7];
		public Plane[] plane12 = new Plane[12];
		public Plane[] shadow = new Plane[6];

		public int index;

		public int visible_color;
		public int thread_visible_color;
	}
	#endregion

	#region InstanceCadPartRegular class

	/// <summary>
	/// Accessor for one object of a regular instance. IsValid is false when the instance is not
	/// regular, because the as cast yields null, or when it is not loaded.
	/// </summary>
	private struct ObjRegularAccess {
		public InstanceCadPartRegular instanceCadPart;
		public int indxObj;
		public bool IsValid => instanceCadPart?.objConsts != null;
		public ObjRegularConst Const => instanceCadPart.objConsts[indxObj];
		public int strategy_tick { get => instanceCadPart.strategy_ticks[indxObj];
									  set => instanceCadPart.strategy_ticks[indxObj] = value; }
		public int visible_color { get => instanceCadPart.visible_colors[indxObj];
									  set => instanceCadPart.visible_colors[indxObj] = value; }
		public int thread_visible_color { get => instanceCadPart.thread_visible_colors[indxObj];
									  set => instanceCadPart.thread_visible_colors[indxObj] = value; }
		public ObjRegularAccess(InstanceCadPart instanceCadPart, int indxObj) {
			this.instanceCadPart = instanceCadPart as InstanceCadPartRegular;
			this.indxObj = indxObj;
		}
	}

	private partial class InstanceCadPartRegular : InstanceCadPart {
		public CadPartRegular cadPart;
		public Fragment[] ofragments;
		public ObjRegularConst[] objConsts;
		public int[] thread_visible_colors, strategy_ticks, visible_colors;
		public byte[] saveR_colors, saveG_colors, saveB_colors;
		public ClashesDataReg clashesData;
		public override CadPart CadPartBase => this.cadPart;
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanes = new QuantizedBvh.WalkerFrontToBackPlanes();
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanesShadow = new QuantizedBvh.WalkerFrontToBackPlanes();

		/// <summary>
		/// Each object's ofragment_index is the running sum of earlier fragment counts. For
		/// example, counts 2, 3 and 1 give indices 0, 2 and 5 and an ofragments length of 6. Bit 0
		/// of bits marks the object as solid.
		/// </summary>
		void createObjects() {
			int count = cadPart.countObjects();
			objConsts = new ObjRegularConst[count];
			thread_visible_colors = new int[count];
			strategy_ticks = new int[count];
			visible_colors = new int[count];
			saveR_colors = new byte[count];
			saveG_colors = new byte[count];
			saveB_colors = new byte[count];

			int ofr_indx = 0;
			for ( int i = 0; i < count; ++i ) {
				ObjectMem om = cadPart.getObject(i);

				ObjRegularConst obj = new ObjRegularConst() {
					fragment_index = om.fragment_index,
					fragment_count = om.fragment_count,
					ofragment_index = ofr_indx,
				} ;
				objConsts[i] = obj;
				visible_colors[i] = (om.bits & 1) != 0 ? (int)VisibleColor.Bit.Solid : 0;

				ofr_indx += om.fragment_count;
			}
			ofragments = new Fragment[ofr_indx];
		}

		/// <summary>
		/// The shared part is loaded on demand. On failure it is released only if this call loaded
		/// it, so parts used by other instances stay loaded.
		/// </summary>
		override public void Load() {
			if ( Loaded )
				return;
			bool it_is_first_using = false;
			if ( !cadPart.Loaded ) {
				it_is_first_using = true;
				cadPart.Load();
				if ( !cadPart.Loaded )
					return;
			}
			try {
				createObjects();
			} catch ( Exception ex ) {
				Log.Write(ex.ToString());
				UnLoad();
				if ( it_is_first_using )
					cadPart.UnUse();
				return;
			}
			var dbr = ralveto.Project.Props5.DBConnection.Open(cadPart.prj_cad_part, SQLiteIcu.ActionInit, false, out dbc);
			if ( dbr.IsOk && dbc != null ) {
				dbc.ownerObject = this;
				// Object indices index objectToEntityMap directly, so both must have the same
				// length. On mismatch the instance unloads, then either skips or throws, depending
				// on the ignore-errors config.
				if ( dbc.objectToEntityMap.Length != this.objConsts.Length ) {
					Log.Write("OOPS !!! InstanceCadPartRegular: dbc.objectToEntityMap.Length ({0}) != objects.Length ({1})", dbc.objectToEntityMap.Length, objConsts.Length);
					Log.Write("  cad : '" + cadPart.cad.Name + "', prj_cad_part.UUID: '" + cadPart.prj_cad_part.UUID + "'");
					UnLoad();
					if ( it_is_first_using )
						cadPart.UnUse();
					if ( ralveto.Utils.GlobalConfig.IgnoreSceneError(ralveto.Utils.GlobalConfig.ConfigFile.IgnoreErrors.SceneObjectIndices) ) {
						Log.Write("  skip loading");
						return;
					}
					throw new ApplicationException("Scene corrupted (cad_part.UUID: '" + cadPart.prj_cad_part.UUID + "')");
				}
			} else {
				Log.Write("InstanceCadPartRegular.OpenDB error: {0}", dbr.ToString());
				Log.Write("  cad : '" + cadPart.cad.Name + "', prj_cad_part.UUID: '" + cadPart.prj_cad_part.UUID + "'");
				UnLoad();
				if ( it_is_first_using )
					cadPart.UnUse();
				if ( ralveto.Utils.GlobalConfig.IgnoreSceneError(ralveto.Utils.GlobalConfig.ConfigFile.IgnoreErrors.SceneDB) ) {
					Log.Write("  skip loading");
					return;
				}
				throw new ApplicationException("SceneDB corrupted (cad_part.UUID: '" + cadPart.prj_cad_part.UUID + "')");
			}
			// The single Use taken by a successful Load; UnLoad pairs it with one UnUse.
			cadPart.Use();
			this.Loaded = true;
		}
		/// <summary>
		/// UnUse and leak cleanup happen only if Loaded was true, so repeated or failed-load calls
		/// do not decrement the part's counter.
		/// </summary>
		public override void UnLoad() {
			objConsts = null;
			thread_visible_colors = strategy_ticks = visible_colors = null;
			saveR_colors = saveG_colors = saveB_colors = null;
			ofragments = null;
			if ( dbc != null ) {
				dbc.Dispose();
				dbc = null;
			}
			if ( Loaded ) {
				Loaded = false;
				if ( unloadState == UnloadState.Done ) {
					cadPart.CleanLeaksMaterialsAndTextures();
				}
				unloadState = UnloadState.None;
				cadPart.UnUse();
			}
		}

		/// <summary>
		/// Per object: 8 bytes of fragments, six 4-byte values, 4 bytes of property map and 7/8 of
		/// a byte of states. For example, 1000 objects give 8000, 24000, 4000 and 875 bytes.
		/// </summary>
		void fillMemUsage() {
			int count = cadPart.getStorageItemsCount(this.cadPart.sceneDef.objs);
			this.memUsage.ofragments = count * 8;
			this.memUsage.objects = count * (4 * 6);
			this.memUsage.prop_map = count * 4;
			this.memUsage.prop_states = (count / 8) * 7;
			this.memUsage.db = 201852;
		}

		public InstanceCadPartRegular(CadPartRegular cadPart, int index) {
			this.cadPart = cadPart;
			this.index = index;
			fillMemUsage();
		}

		public sealed partial class ClashesDataReg : ClashesData {
			private InstanceCadPartRegular instanceCadPartRegular;

			public override InstanceCadPart InstanceCadPart => instanceCadPartRegular;

			Props5.ArrayStates clashedObjsStates;
			/// <summary>
			/// Each object owns clashedObjStatesWidth consecutive bits starting at objIdx * width,
			/// with bit i worth 2^i.
			/// </summary>
			int clashedObjStatesWidth;							// bits


			/// <summary>
			/// Saturates at 2^width - 1: with width 2 a count of 3 stays 3. All bits of the object
			/// are rewritten from high to low.
			/// </summary>
			public void IncNumObjClashes(int objIdx) {
				int n = GetNumObjClashes(objIdx);
				int m = (1 << clashedObjStatesWidth) - 1;
				if ( ++n > m )
					return;
				int i = clashedObjStatesWidth;
				while ( --i >= 0 ) {
					bool b = ( n & (1 << i) ) != 0;
					clashedObjsStates.Set(objIdx * clashedObjStatesWidth + i, b);
				}
			}

			/// <summary>
			/// Groups runs of consecutive objects that map to the same entity and sums their
			/// counts. It yields the first object and the entity of each group whose sum is below
			/// requiredObj. For example, map [5,5,7] with counts [1,0,2] and requiredObj 2 yields
			/// (0,5) only. Width must be nonzero, since the count divides by it.
			/// </summary>
			public IEnumerable<(int, int)> GetClashedObjsEnumerator(int requiredObj) {
				int numObjs = clashedObjsStates.Count / clashedObjStatesWidth;
				int objIdx0 = 0;
				int entI0 = instanceCadPartRegular.dbc.objectToEntityMap[objIdx0];
				int numObjsClashes = GetNumObjClashes(objIdx0);
				for ( int objIdx = 1; objIdx < numObjs; objIdx++ ) {
					int entityId = instanceCadPartRegular.dbc.objectToEntityMap[objIdx];
					if ( entityId != entI0 ) {
						if ( numObjsClashes < requiredObj )
							yield return (objIdx0, entI0);
						objIdx0 = objIdx;
						entI0 = entityId;
						numObjsClashes = 0;
					}
					numObjsClashes += GetNumObjClashes(objIdx);
				}
				if ( numObjsClashes < requiredObj )
					yield return (objIdx0, entI0);
			}

			public int GetNumObjClashes(int objIdx) {
				int n = 0;
				int i = clashedObjStatesWidth;
				while ( --i >= 0 ) {
					if ( clashedObjsStates.IsSet(objIdx * clashedObjStatesWidth + i) )
						n |= 1 << i;
				}
				return n;
			}
			/// <summary>
			/// With width 1 every count is 0 or 1, so the number of set bits equals the sum.
			/// </summary>
			public int NumObjClashes() {
				if ( clashedObjStatesWidth == 1 )
					return clashedObjsStates.CountSetted;		// optimization
				int n = 0;
				for ( int objIdx = 0; objIdx < clashedObjsStates.Count / clashedObjStatesWidth; objIdx++ )
					n += GetNumObjClashes(objIdx);
				return n;
			}

			/// <summary>
			/// Width is the bit length of requiredNumObj; for example, 5 needs 3 bits. The array is
			/// reallocated only when the width changes and is nonzero; otherwise the existing array
			/// is just cleared.
			/// </summary>
			public void ResetClashedObjStates(int requiredNumObj) {
				int newWidth = 0;
				while ( requiredNumObj != 0 ) {
					++newWidth;
					requiredNumObj /= 2;
				}
				if ( newWidth != clashedObjStatesWidth ) {
					clashedObjStatesWidth = newWidth;
					if ( clashedObjStatesWidth > 0 )
						clashedObjsStates = new Props5.ArrayStates(instanceCadPartRegular.objConsts.Length * clashedObjStatesWidth);
				}

				clashedObjsStates?.Reset();
			}

			/// <summary>
			/// Index 0 and 1 are the two sides of a test. Selected items are indexed by entity ID,
			/// and tree states by BVH node.
			/// </summary>
			public Props5.ArrayStates[]/*2*/ selectedItemsForTest = new Props5.ArrayStates[2];
			public Props5.ArrayStates[]/*2*/ treeStates = new Props5.ArrayStates[2];

			/// <summary>
			/// A null argument asks whether either side has a selection.
			/// </summary>
			public bool IsExistSelected(bool? B = null) {
				if ( B == null )
					return selectedItemsForTest[0].CachedCountSetted > 0 || selectedItemsForTest[1].CachedCountSetted > 0;
				else
					return selectedItemsForTest[(bool)B ? 1 : 0].CachedCountSetted > 0;
			}


			/// <summary>
			/// Both node sets are cleared and their revisions bumped even when nothing is selected,
			/// so consumers see the change.
			/// </summary>
			public void FillTreeStates() {
				treeStates[0].Reset(); treeStates[0].IncRevision(); treeStates[1].Reset(); treeStates[1].IncRevision();
				if ( selectedItemsForTest[0].CachedCountSetted == 0 && selectedItemsForTest[1].CachedCountSetted == 0 )
					return;
				fillTreeStates(0);
			}
			/// <summary>
			/// Returns a mask of 1 for side 0 and 2 for side 1. A leaf's object index is part
			/// &lt;&lt; 16 | brush (part 1, brush 3 gives 65539), and out-of-range leaves
			/// contribute 0. Inner nodes take the union of their children, so a node is marked if
			/// any leaf under it is selected.
			/// </summary>
			private int fillTreeStates(int nodeIndex) {
				QuantizedBvh Tree = instanceCadPartRegular.cadPart.tree;
				if ( Tree.isLeafNode(nodeIndex) ) {
					// node is leaf, fill  [ nodeIndex ]  with containism
					Tree.getNodeInfo(nodeIndex, out int part, out int brush, out int t);
					int objIdx = part << 16 | brush;
					if ( objIdx < 0 || objIdx >= instanceCadPartRegular.objConsts.Length )
						return 0;
					int entityId = instanceCadPartRegular.dbc.objectToEntityMap[objIdx];
					int ret = 0;

					if ( selectedItemsForTest[0].IsSet(entityId) ) {
						ret |= 1;
						treeStates[0].Set(nodeIndex, true);
					}
					if ( selectedItemsForTest[1].IsSet(entityId) ) {
						ret |= 2;
						treeStates[1].Set(nodeIndex, true);
					}
					return ret;
				}
				int left = fillTreeStates(Tree.getLeftNode(nodeIndex));
				int rite = fillTreeStates(Tree.getRightNode(nodeIndex));

				int all = rite | left;
				if ( ( all & 1 ) != 0 )
					treeStates[0].Set(nodeIndex, true);
				if ( ( all & 2 ) != 0 )
					treeStates[1].Set(nodeIndex, true);
				return all;
			}

			/// <summary>
			/// Requires the database connection and the part's BVH to be loaded.
			/// </summary>
			public void Init(InstanceCadPartRegular instanceCadPartRegular) {
				int s = instanceCadPartRegular.dbc.IsSelectedStatesInHierarchy.Count;
				selectedItemsForTest[0] = new Props5.ArrayStates(s);
				selectedItemsForTest[1] = new Props5.ArrayStates(s);

				treeStates[0] = new Props5.ArrayStates(instanceCadPartRegular.cadPart.tree.m_quantizedContiguousNodes.Length);
				treeStates[1] = new Props5.ArrayStates(instanceCadPartRegular.cadPart.tree.m_quantizedContiguousNodes.Length);
			}

			public List<Props5.ArrayStates> bothIgnore;
			public List<Props5.DBConnection.CachedAttrib> bothAttribIgnore;

			/// <summary>
			/// instA is cast with as, so a non-regular instance reaches the process as null.
			/// </summary>
			internal override FindPairsProcess CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB,
				ClashesPairRules rules, Evvirel.Clashes.ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum)
			=> new FindPairsProcessReg(instA as InstanceCadPartRegular, instB, rules, progress, accum);

			public ClashesDataReg(InstanceCadPartRegular instanceCadPartRegular) {
				this.instanceCadPartRegular = instanceCadPartRegular;
			}
		}

		/// <summary>
		/// Existing data keeps its selections and only drops the ignore lists. New data is created
		/// only when the property database is open.
		/// </summary>
		public bool TryInitClashesData() {
			if ( this.clashesData != null ) {
				clashesData.bothIgnore = null;
				clashesData.bothAttribIgnore = null;
			} else if ( this.AccessibleProps ) {
				this.clashesData = new ClashesDataReg(this);
				clashesData.Init(this);
			}
			return clashesData != null;
		}
	}
	#endregion
}

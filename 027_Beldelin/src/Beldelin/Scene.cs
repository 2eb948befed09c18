/*
 * Turns SketchUp export callbacks into the scene hierarchy. A group is opened with
 * CreateHierComponent and closed with CloseHierComp; each open pushes a transform and an entity,
 * so opens and closes must nest. Faces collect in m_current_mesh until CloseCurrentMesh turns them
 * into a geometry entity. A mesh whose Id is already in m_localmeshes is not stored again; its
 * earlier NodeData is reused for another node. Images become their own rectangle mesh and entity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vimexp;
using vim;
using DorviLin;
using ralveto.db;
using vim.Vimexp2;
using NodeData = vimexp.NodeData;

namespace Beldelin
{
	public class Scene : vimexp.Scene
	{
		/// <summary>
		/// Keyed by name; within this class only the "default" entry is added.
		/// </summary>
		public Dictionary<string, MaterialDesc> m_materials;
		/// <summary>
		/// Maps a stored mesh's Id to its NodeData, so later copies of the same mesh point at the
		/// same stored mesh.
		/// </summary>
		Dictionary<vimexp.Guid, vimexp.NodeData> m_localmeshes;
		public String m_scene_name = String.Empty;
		private System.Globalization.CultureInfo m_culture = new System.Globalization.CultureInfo("en-US");
		DateTime m_StartedExportTime;
		private Mesh m_current_mesh;
		public MaterialDesc m_mat;

		private SketchUpEntityExport  _entityExport;

		public String m_sk_def_active = String.Empty;

		public vim.Transform_d m_curpos;

		public Scene(vimexp.Project.SceneStorageDesc sc): base(sc, true)
		{
			if(sc.node.aabb == null)
				sc.node.aabb = new vim.BoundingBoxXYZ();
			bbox = sc.node.aabb;
			m_localmeshes = new Dictionary<vimexp.Guid, vimexp.NodeData>();
			m_materials = new Dictionary<String, MaterialDesc>();

			_entityExport = new SketchUpEntityExport(sc.EntityStorage);

			m_scene_name = sc.node.DisplayName;
			m_sceneDesc = Beldelin.SceneDesc.NewSceneDesc();

			amazon.lib.Log.Write("mesh storage path = '" + sc.MeshStorage.FilePath + "'");
		}

		/// <summary>
		/// The order matters: push the transform, start the entity (which pushes its id path),
		/// build the node with the new transform, then PushEntity and AddNodeData. Each call must
		/// be matched by one CloseHierComp.
		/// </summary>
		public void CreateHierComponent(object obj_transform, object obj_name, int entityID)
		{
			m_curpos = TransformStack.PushTransform(obj_transform);

			SKP_H skp = new SKP_H { name = obj_name as String, type = HierarchyNodeType.Group, entityID = entityID };
            int entity_id = _entityExport.StartEntity(skp);
			NodeData sceneNode = new NodeData
			{
				meshId = -1,
				meshCount = 0,
				skinId = -1,
				geometryTransform = vim.Transform_d.CreateIdentity(),
				transform = m_curpos
			};

			PushEntity();
			AddNodeData(entity_id, entity_id, sceneNode);
		}

		public void CloseHierComp()
		{
			// After the pop, m_curpos holds the enclosing group's transform, or identity at the
			// top level.
			m_curpos = TransformStack.PopTransform();
			DoneEntity();
		}

		/// <summary>
		/// The entity exporter is popped only when the base PopEntity succeeded, which keeps the
		/// two entity stacks in step.
		/// </summary>
		public bool DoneEntity()
		{
			var poped = PopEntity();
			if(poped)
				_entityExport.DoneEntity();
			return poped;
		}

		public void SetupFakePos()
		{
		}

		public void Done()
		{
			_entityExport.Done();
			_entityExport = null;
		}

		/// <summary>
		/// Faces for a definition whose mesh was already closed are not rebuilt. The lookup key is
		/// the same string-hash Id that Mesh.Close gives a mesh with that def_guid. On a match, one
		/// geometry entity is added that reuses the stored NodeData.
		/// </summary>
		public void AddFace(int polygon_count, object obj_face, string def_guid)
		{
			if(!String.IsNullOrEmpty(def_guid))
			{
				if(m_localmeshes.ContainsKey(vimexp.Utils.IntToGUID((uint)def_guid.GetHashCode())))
				{
					// While faces of the same definition keep arriving, the reuse happens only
					// once, for the first of them.
					if(m_sk_def_active == def_guid)
						return;
					m_sk_def_active = def_guid;
					vimexp.Guid m_guid = vimexp.Utils.IntToGUID((uint) def_guid.GetHashCode());

					NodeData _DefNode = m_localmeshes[m_guid];
					
					SKP_H skp = new SKP_H { name = "mesh", type = HierarchyNodeType.Geometry };
    	            int entity_id = _entityExport.StartEntity(skp);
					PushEntity();
					
					AddNodeData(entity_id, entity_id, _DefNode);
					DoneEntity();

					// The next face not taken by reuse starts a new mesh.
					m_current_mesh = null;
					return;
				}
			}

			if(m_current_mesh == null)
				m_current_mesh = new Mesh();

			// The default material is created once and used when no current material has been set.
			if(m_mat == null && !m_materials.ContainsKey("default"))
			{
				var def_mat = new MaterialDesc();
				m_materials.Add("default", def_mat);
				m_mat = def_mat;
			}

			// A new surface starts whenever the material changes. For example, faces with
			// materials A, A, B give two surfaces with materials [A, B].
			if(!(m_current_mesh._skinMaterials.Count > 0 &&
			     m_current_mesh._skinMaterials.Last().Id == m_mat.Id))
			{
				m_current_mesh._skinMaterials.Add(m_mat);
				m_current_mesh.AddFace(polygon_count, obj_face, def_guid, false);
			}
			else
				m_current_mesh.AddFace(polygon_count, obj_face, def_guid, true);
		}

		/// <summary>
		/// Close computes the mesh Id first. If that Id is new, the mesh and its materials are
		/// stored and the node is recorded. If it is already known, only a new entity that points
		/// to the stored node is added, and this mesh's materials are not stored.
		/// </summary>
		public void CloseCurrentMesh()
		{
			if(m_current_mesh == null)
				return;

			m_current_mesh.Close();

			if(!m_localmeshes.ContainsKey(m_current_mesh.Id))
			{
				var mesh_id = Add(m_current_mesh);
				SKP_H skp = new SKP_H { name = "mesh", type = HierarchyNodeType.Geometry };
    	        int entity_id = _entityExport.StartEntity(skp);
				PushEntity();
				NodeData FirstNode = new NodeData
				{
					meshId = mesh_id,
					meshCount = 1,
					skinId = m_current_mesh.StoreMaterials(),
					geometryTransform = vim.Transform_d.CreateIdentity(),
					transform = vim.Transform_d.CreateIdentity()
				};
				// The geometry origin is set to the mesh's vOffset. The node transform stays
				// identity; the enclosing group's node carries m_curpos.
				FirstNode.geometryTransform.Orig =
					new vim.Vector3d(m_current_mesh.vOffset.x, m_current_mesh.vOffset.y, m_current_mesh.vOffset.z);
				m_localmeshes.Add(m_current_mesh.Id, FirstNode);
				AddNodeData(entity_id, entity_id, FirstNode);
				DoneEntity();
            }
			else
			{
				SKP_H skp = new SKP_H { name = "mesh", type = HierarchyNodeType.Geometry };
    	        int entity_id = _entityExport.StartEntity(skp);
				PushEntity();

				NodeData FirstNode = m_localmeshes[m_current_mesh.Id];
				
				AddNodeData(entity_id, entity_id, FirstNode);
				DoneEntity();
            }
			m_current_mesh = null;
		}

		/// <summary>
		/// Returns without output for an empty file name or an obj_img that is not an array.
		/// </summary>
		public void CreateImage(string filename, object obj_img, object obj_transform)
		{
			var img_arr = obj_img as System.Array;

			if(string.IsNullOrEmpty(filename) || img_arr == null)
				return;

			var mat = new MaterialDesc(filename);

			var vMesh = new Mesh(img_arr);
			vMesh._skinMaterials.Add(mat);

			var mesh_id = Add(vMesh);
			SKP_H skp = new SKP_H { name = "image " + Path.GetFileName(filename), type = HierarchyNodeType.Geometry };
			int entity_id = _entityExport.StartEntity(skp);
			PushEntity();
			NodeData FirstNode = new NodeData
			{
				meshId = mesh_id,
				meshCount = 1,
				skinId = vMesh.StoreMaterials(),
				geometryTransform = vim.Transform_d.CreateIdentity(),
				transform = TransformStack.PushTransform(obj_transform)
			};
			TransformStack.PopTransform();
			AddNodeData(entity_id, entity_id, FirstNode);
			DoneEntity();
		}
	};
}

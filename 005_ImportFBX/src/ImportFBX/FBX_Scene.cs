/*
 * Builds one scene part from an FBX node tree as a traverser enters and leaves nodes. ExportNode
 * opens an entity, pushes the node's matrix composed with its parent's onto a transform stack,
 * adds viewpoints for camera attributes, exports mesh geometry with its materials and records node
 * data. DoneEntity later pops the entity and, when that pop reports done, the transform, so every
 * ExportNode must be matched by one DoneEntity in nesting order. Done finishes the entity export
 * and drops it, so no node call may follow it.
 */
using amazon.lib;
using FbxWrapper;
using Evvirel;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using ralveto.db;
using vim;
using vim.Vimexp2;
using vimexp;
using Matrix4 = ralveto.Matrix4;
using NodeData = vimexp.NodeData;


namespace ImportFBX
{
    public class FBX_Scene : vimexp.Scene
    {
        public HashSet<ulong> m_nodes;

        FBX_SceneDesc sceneDesc;
        vimexp.Project project;
        bool render_appearance;
        FBXEntityExport _entityExport;

        public override string SceneName
        {
            get
            {
                // With no Node, an empty name is returned instead of dereferencing null.
                if (Node == null)
                    return ("");
                return Node.SceneName;
            }
        }
        public vimexp.Guid Fake_color;


        public FBX_Scene(vimexp.Project.SceneStorageDesc sc, vimexp.Project project, FBX_SceneDesc sceneDesc, bool render_appearance) : base(sc, false)
        {
            m_nodes = new HashSet<ulong>();
            this.sceneDesc = sceneDesc;
            this.project = project;
            this.render_appearance = render_appearance;

            // Each scene gets its own placeholder material; its id is passed to every FBX_Mesh
            // built in ExportGeometry.
            var fake_mat = new FBX_Material();
            Add(fake_mat);
            Fake_color = fake_mat.Id;

            // The identity matrix sits at the bottom of the transform stack, acting as the parent
            // of top-level nodes.
            _localToWorldTransform = Matrix4.CreateIdentity();

            _entityExport = new FBXEntityExport(sc.EntityStorage);
        }

        private readonly Matrix4 _localToWorldTransform;
        private Stack<Matrix4> _localToWorldTransformHierarchy;

        private Matrix4 CurrentWorldToLocalTransform { get; set; }

        /// <summary>
        /// Created lazily with the identity root already pushed, so Peek in PushTransform always
        /// finds a parent.
        /// </summary>
        private Stack<Matrix4> LocalToWorldTransformHierarchy
        {
            get
            {
                if (_localToWorldTransformHierarchy == null)
                {
                    _localToWorldTransformHierarchy = new Stack<Matrix4>();
                    _localToWorldTransformHierarchy.Push(_localToWorldTransform);
                }

                return _localToWorldTransformHierarchy;
            }
        }

        private void PushTransform(SceneNode node)
        {
            // Composes the node's local matrix with the parent's accumulated one; e.g. a child
            // translated by (1,0,0) under a parent translated by (0,2,0) gets origin (1,2,0).
            var newTransform = Utils.GetMatrix(node) * LocalToWorldTransformHierarchy.Peek();
            LocalToWorldTransformHierarchy.Push(newTransform);
            var invert = new Matrix4(newTransform);
            invert.inverse();
            CurrentWorldToLocalTransform = invert;
        }

        /// <summary>
        /// Called only from DoneEntity, when the entity pop reports done, keeping pushes and pops
        /// paired.
        /// </summary>
        private void PopTransform()
        {
            LocalToWorldTransformHierarchy.Pop();
        }

        /// <summary>
        /// Sets the geometry transform on query and, when materials were produced, the mesh id,
        /// skin id and mesh count; nodeDataId stays 0 and the result is always true.
        /// </summary>
        private bool ExportGeometry(SceneNode node, NodeData nodeData, ElementInfo elemInfo, out int nodeDataId)
        {
            nodeDataId = 0;

            var query = nodeData;

            query.geometryTransform = Utils.GetTransform(node, true);

            var  matList = new List<vimexp.Guid>();

            // Each material of the node is wrapped, added to the scene, and its id kept in
            // node.Materials order for FBX_Mesh.
            foreach (var m in node.Materials)
            {
                FBX_Material mt = new FBX_Material(m, this);
                Add(mt);
                matList.Add(mt.Id);
            }

            var data = new MeshData();

            FBX_Mesh mesh1 = new FBX_Mesh(node.Mesh, data, Fake_color, matList, render_appearance, delegate (vMesh meshq) {
                // Locking the scene keeps Add, CloseMesh and AddMesh from interleaving if FBX_Mesh
                // calls this callback concurrently.
                lock (this)
                {
                    Add(meshq);
                    meshq.CloseMesh();
                    data.AddMesh(meshq, true);
                }
            });

            // Mesh ids and counts are recorded on the node data only when the produced meshes
            // carry materials.
            if (data.HasMaterials)
            {
                if (data.vOffset != null)
                {
                    // The vertex offset is folded in only when its squared length exceeds 0.0001
                    // (length above 0.01); e.g. offset (0.005,0.005,0) has squared length 0.00005
                    // and is ignored.
                    if (data.vOffset.Value.LenghtSquared > 0.0001)
                    {
                        query.geometryTransform = Utils.GetTransform(node, data.vOffset.Value, true);
                    }
                }
                int skinId;
                StoreSkinData(data.skinMaterials, out skinId);

                query.meshId = data.meshId;
                query.skinId = skinId;
                query.meshCount = data.MeshesCount;
            }
            return true;
        }
        /// <summary>
        /// Always returns false, so the loader counts every node in stats.nodes and none as a
        /// repeated instance.
        /// </summary>
        internal bool ExportNode(FbxWrapper.SceneNode node)
        {
            var nodeelem = new ElementInfo(ElementInfo.Flags.Elems);
            
            // The entity is started before the transform is pushed; DoneEntity closes them in
            // reverse order.
            nodeelem.entityId = _entityExport.StartEntity(node);
            PushEntity();

            PushTransform(node);

            float unitScale = (float)sceneDesc.GetUnitScale();

            // Attributes are scanned in order and the first LIGHT ends the scan, so a camera
            // listed after a light gets no viewpoint.
            foreach (var attr in node.Attributes)
            {
                if (attr.Type == NodeAttributeType.LIGHT)
                    break;
                if (attr.Type == NodeAttributeType.CAMERA)
                {
                    ViewPoints.AddViewPoint(project, node, unitScale, BindData, SceneName);
                }
            }

            int nodeDataId = 0;

            var query = new NodeData
            {
                transform = Utils.GetTransform(node, false)
            };

            // ExportGeometry runs only when node.Mesh.isCreated; a mesh-less node with children
            // still gets node data below.
            if (node.Mesh.isCreated || (node.ChildNodes != null && node.ChildNodes.Count() > 0))
            {
                if (node.Mesh.isCreated)
                    ExportGeometry(node, query, nodeelem, out int meshDataId);
            }

            // Node data is added for every node, mesh or not, with id 0 and the node's entity.
            AddNodeData(nodeDataId, nodeelem.entityId, query);

            return false;
        }

        /// <summary>
        /// PopEntity's result decides whether the entity export and the transform are also closed;
        /// DoneNodeInstance runs either way.
        /// </summary>
        public bool DoneEntity()
        {
            var done = PopEntity();
            if (done)
            {
                _entityExport.DoneEntity();

                PopTransform();
            }
            DoneNodeInstance();

            return done;
        }
        /// <summary>
        /// Afterwards _entityExport is null, so a later ExportNode would throw
        /// NullReferenceException.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}

/*
 * Turns Tekla model objects into scene content: each reinforcement, part or bolt array becomes an
 * entity with attributes, a mesh, a material set and a node record tied to the Tekla object ID. An
 * entity is opened through TeklaEntityExport.StartEntity, which pushes its path, and then through
 * the scene's PushEntity. DoneEntity closes the entity after the node is stored. Parts and bolt
 * arrays are skipped when no solid or valid mesh exists. A reinforcement entity is always created,
 * even if its mesh is invalid. Done finishes the entity export and drops it, so no objects can be
 * added afterwards.
 */
using System.Collections.Generic;
using Tekla.Structures.Model;
using vMesh = vim.Vimexp2.vMesh;
using vimexp;
using MI=Tekla.Structures.Model;

namespace Evvirel
{
    class TeklaScene : vimexp.Scene
    {
        public TeklaEntityExport _entityExport { get; private set; }
        private string sceneName;

        /// <summary>
        /// Ensures the storage node has a bounding box, then uses that same object as the scene's
        /// box.
        /// </summary>
        public TeklaScene(vimexp.Project.SceneStorageDesc sc) : base(sc, true)
        {
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;

            // Attributes and path parameters go to the scene storage's EntityStorage.
            _entityExport = new TeklaEntityExport(sc.EntityStorage);

            this.sceneName = sc.node.DisplayName;

            m_sceneDesc = new SceneDesc();
        }


        public void Push() {
            base.PushEntity();
        }

        /// <summary>
        /// The entity is started before the mesh check, so an invalid mesh still leaves an entity
        /// with attributes but no node; DoneEntity runs in both cases.
        /// </summary>
        public void AddReinforcement(ModelObject mo) {
            var id = this._entityExport.StartEntity(mo);
            this.PushEntity();

            MeshComponent mc = new MeshComponent(mo as MI.Reinforcement);
            if (mc.isValid)
            {
                var skinMats = new List<MaterialDesc>() { new MaterialDesc(mo) };
                var skinId = StoreMaterial(skinMats);
                var meshId = base.Add(mc);
                // A single mesh with identity transforms, so mesh coordinates are used as
                // produced; keyed by the Tekla numeric ID and the entity id.
                var node = new vimexp.NodeData()
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity(),
                };
                base.AddNodeData(mo.Identifier.ID, id, node, -1);
            }
            this._entityExport.DoneEntity();
        }

        public void AddPart(ModelObject mo) {
            MeshComponent mc = null;
            // The object must be a Part; for any other type the as-cast yields null and GetSolid
            // throws.
            var solid = (mo as MI.Part).GetSolid(Solid.SolidCreationTypeEnum.HIGH_ACCURACY);
            if (solid != null) {
                mc = new MeshComponent(solid);
                // If the solid gives no valid mesh and the object is a beam, the mesh is rebuilt
                // from the beam itself.
                if (mc.isValid == false && mo is MI.Beam) {
                    mc = new MeshComponent(mo as MI.Beam);
                }
                // The entity is opened only once a valid mesh exists, so skipped parts leave no
                // empty entities.
                if (mc.isValid) {
                    var id = this._entityExport.StartEntity(mo);
                    this.PushEntity();

                    var skinMats =
                        new List<MaterialDesc>() { new MaterialDesc(mo) };
                    var skinId = StoreMaterial(skinMats);
                    var meshId = base.Add(mc);
                    var node = new vimexp.NodeData()
                    {
                        meshId = meshId,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = vim.Transform_d.CreateIdentity(),
                        transform = vim.Transform_d.CreateIdentity(),
                    };
                    base.AddNodeData(mo.Identifier.ID, id, node, -1);
                    this._entityExport.DoneEntity();
                }
            }
        }
        public void AddBoltArray(ModelObject mo) {
            MeshComponent mc = null;
            // The object must be a BoltArray, for the same as-cast reason as in AddPart.
            var solid = (mo as MI.BoltArray).GetSolid();
            if (solid != null) {
                mc = new MeshComponent(solid);
                if (mc.isValid == false && mo is MI.Beam) {
                    mc = new MeshComponent(mo as MI.Beam);
                }
                if (mc.isValid) {
                    var id = this._entityExport.StartEntity(mo);
                    this.PushEntity();

                    var skinMats =
                        new List<MaterialDesc>() { new MaterialDesc(mo) };
                    var skinId = StoreMaterial(skinMats);
                    var meshId = base.Add(mc);
                    var node = new vimexp.NodeData()
                    {
                        meshId = meshId,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = vim.Transform_d.CreateIdentity(),
                        transform = vim.Transform_d.CreateIdentity(),
                    };
                    base.AddNodeData(mo.Identifier.ID, id, node, -1);
                    this._entityExport.DoneEntity();
                }
            }
        }

        /// <summary>
        /// Adds each material to the scene, hands the list to a linker, and returns the linker's
        /// id, which nodes use as their skinId.
        /// </summary>
        public int StoreMaterial(List<MaterialDesc> skinMats) {
            MaterialLinker linker = new MaterialLinker();
            foreach (var desc in skinMats) {
                base.Add(desc);
            }
            linker.SetMaterials(skinMats);
            return base.Add(linker);
        }

        /// <summary>
        /// Finishes the entity export and then clears the reference, so a second call does nothing,
        /// but any later Add call would hit a null exporter.
        /// </summary>
        public void Done() {
            if (_entityExport != null) {
                _entityExport.Done();
            }
            _entityExport = null;
        }
    }
}

/*
 * Holds mesh data for one exported element. When Export.WriteSubMeshAsNode is set, it keeps one
 * mesh per material in _sortedMeshes, and the Mesh property reads and writes the entry for
 * CurrentMaterialId. AddSurface adds geometry through Mesh and records the current material id for
 * each accepted surface. ProcessSurfaceSources later turns each stored per-material mesh into its
 * own RevitMeshData with consecutive mesh ids. CheckMats warns when a plain mesh has a different
 * number of surfaces and materials. Callers set CurrentMaterialId and CurrentMaterialName before
 * touching Mesh.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using vim.Vimexp2;
using amazon.lib;
using vimexp;
using Guid = vimexp.Guid;

namespace RevitToBeldelin
{
    // Helper class which store some variables
    public class RevitMeshData : MeshData
    {
        /// <summary>
        /// Keyed by material id; each entry holds the mesh, the material name, and a count that is
        /// carried into each child's numExtraMeshes.
        /// </summary>
        private readonly Dictionary<Guid, (vMesh mesh, string matName, int meshNumFaces)> _sortedMeshes = new Dictionary<Guid, (vMesh, string, int)>();

        internal List<string> dbg_ops = new List<string>();

        /// <summary>
        /// Selects which per-material mesh Mesh reads and writes in sub-mesh mode.
        /// </summary>
        internal Guid CurrentMaterialId;

        public RevitMeshData() { }

        /// <summary>Type name of the node of an RPC element's mesh (Archvision).</summary>
        public string CategoriesName { get; set; }

        public override vMesh mesh
        {
            get => base.mesh;
            set
            {
                // Assigning here also passes through the Mesh setter, so in sub-mesh mode the
                // value is stored for the current material too.
                base.mesh = value;
                Mesh = value as MeshComponent;
            }
        }
        public MeshComponent Mesh
        {
            // In sub-mesh mode this is null until a mesh has been stored for CurrentMaterialId, or
            // when the stored mesh is not a MeshComponent.
            get => (Export.WriteSubMeshAsNode ? GetCurrentMesh() : mesh) as MeshComponent;
            set
            {
                if (Export.WriteSubMeshAsNode)
                {
                    SetCurrentMesh(value);
                }
                base.mesh = value;
            }
        }
        internal bool IsComposite => _sortedMeshes.Count > 1;
        bool FromMeshSources
        {
            get;
            set;
        }
        internal string CurrentMaterialName
        {
            get;
            set;
        }

        vMesh GetCurrentMesh() => _sortedMeshes.TryGetValue(CurrentMaterialId, out var meshComponent) ? meshComponent.mesh : null;
        void SetCurrentMesh(vMesh meshComponent)
        {
            if (!Export.WriteSubMeshAsNode)
            {
                return;
            }
            // When no entry exists, prev stays at its default, so a new entry starts with a stored
            // count of 0. An existing count is kept.
            if (_sortedMeshes.TryGetValue(CurrentMaterialId, out (vMesh m, string name, int meshNumFaces) prev) && prev.name != CurrentMaterialName)
            {
                Log.WarningOnce(1, "matName != currentMaterialName");
            }
            _sortedMeshes[CurrentMaterialId] = (meshComponent, CurrentMaterialName, prev.meshNumFaces);
        }
        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. The parent's mesh is
        /// cleared only after the loop has yielded every sub-mesh.
        /// </summary>
        internal IEnumerable<RevitMeshData> ProcessSurfaceSources()
        {
            int i = 0;
            if (_sortedMeshes.Count > 0)
            {
                foreach (var kv in _sortedMeshes)
                {
                    (vMesh mesh, string matName, int meshNumFaces) = kv.Value;
                    RevitMeshData result = CreateSubMesh(mesh, kv.Key, matName, meshNumFaces);
                    if (result != null)
                    {
                        yield return result;
                    }
                }
                this.mesh = null;
            }

            // Sub-meshes whose Close() returns false yield nothing and do not advance i. For
            // example, parent meshId 10 and three closed sub-meshes give ids 10, 11 and 12.
            RevitMeshData CreateSubMesh(vMesh mesh, Guid matId, string matName, int numExtraMeshes)
            {
                if (mesh.Close())
                {
                    this.numExtraMeshes++;
                    // Takes a mesh id from the scene only once, using the first closed sub-mesh,
                    // so later children build on the same base id.
                    if (this.meshId < 0)
                    {
                        this.meshId = DocumentStack.GetCurrentScene().GetMeshId(mesh);
                    }
                    RevitMeshData mesh_scene = new RevitMeshData
                    {
                        CurrentMaterialName = matName,
                        mesh = mesh,
                        meshId = this.meshId + i,
                        FromMeshSources = true,
                        numExtraMeshes = numExtraMeshes,
                    }; i++;
                    mesh_scene.skinMaterials.Add(matId);
                    if (vOffset.HasValue)
                    {
                        // Copies the offset to a local because ApplyMeshOffset takes it by ref.
                        var offset = vOffset.Value;
                        mesh_scene.ApplyMeshOffset(ref offset);
                    }
                    return mesh_scene;
                }
                return null;
            }
        }
        public bool AddSurface(PolymeshTopology node, bool render_appearance)
        {
            // Records the material only when the surface is accepted, which keeps skinMaterials
            // aligned one-to-one with surfaces.
            if (this.Mesh.AddSurface(node, render_appearance))
            {
                AddCurrentMaterial();
                return true;
            }
            return false;
        }

        internal void AddCurrentMaterial() => AddMaterial(CurrentMaterialId);
        internal void AddMaterial(Guid materialId) => skinMaterials.Add(materialId);

        internal void CheckMats()
        {
            // Split meshes and meshes created from sources are exempt. Only a plain mesh is
            // expected to have one material per surface.
            if(numExtraMeshes> 0 || FromMeshSources || mesh.data.surfaces.Count== skinMaterials.Count)
            {
                return;
            }
            Log.WarningOnce(1, "mesh.data.surfaces.Count != skinMaterials.Count");
        }
    }

}

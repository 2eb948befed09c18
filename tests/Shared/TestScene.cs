/*
 * Builds a minimal exporter scene for tests. TestScene is built from a scene storage and a
 * TestEntityExport, and Fill then writes one red material, one triangle mesh and an entity tree: a
 * category holding one element, with properties attached to both through the entity export.
 * Context supplies a matching export context, so a test can aim a scene at a project folder,
 * revision and CAD document. Fill must run after construction, because the constructor registers
 * the entity export and scene descriptor that Fill writes into.
 */
using System.Collections.Generic;

namespace Tests.Shared
{
    // An exporter's entity export: the group properties are how exporters write element properties.
    public class TestEntityExport : vimexp.EntityExport
    {
        public TestEntityExport(vimexp.EntityStorage storage) : base(storage) { }

        /// <summary>
        /// Reorders the arguments for AddGroupProperty, which takes name, value, category and then
        /// the entity id, so callers can pass the entity first.
        /// </summary>
        public void AddProperty(int entityId, string category, string name, string value)
        {
            AddGroupProperty(name, value, category, entityId);
        }
    }

    // An exporter's scene: one material, one triangle, a category with one element under it.
    public class TestScene : vimexp.Scene
    {
        readonly TestEntityExport props;

        public TestScene(vimexp.Project.SceneStorageDesc sc, TestEntityExport props) : base(sc)
        {
            this.props = props;
            // Registers the same instance kept in props, so properties added through props in Fill
            // land in this scene's entity export.
            SetEntityExport(props);
            SceneDesc = new vim.Vimexp2.SceneDescriptor();
            SceneDesc.data.units = vimexp.Units.METERS;
        }

        public override string SceneName => "test scene";

        public int CategoryEntity, ElementEntity, MeshId, SkinId;
        public vimexp.Guid MaterialId;

        public void Fill()
        {
            // The factory builds the material on demand; its Id is kept in MaterialId because
            // StoreMeshData below needs it as the mesh's only material.
            var mat = CreateMaterial(() =>
            {
                var m = new vim.Vimexp2.SceneMaterial();
                m.data.name = "Red";
                m.data.diffuse_color = new vim.Vector3 { x = 1, y = 0, z = 0 };
                return m;
            }, true);
            MaterialId = mat.Id;

            var mesh = new vim.Vimexp2.vMesh();
            mesh.AddPoint(0, 0, 0);
            mesh.AddPoint(1, 0, 0);
            mesh.AddPoint(0, 1, 0);
            // Indexes 0, 1, 2 make exactly one face, which is why the surface below starts at face
            // 0 with face_count 1.
            mesh.Indexes.AddRange(new uint[] { 0, 1, 2 });
            mesh.data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = 1, type = vimexp.SurfaceDef.SurfaceType.ST_Regular });
            // Runs only after the points, indexes and surface are all set, so the Guid is computed
            // over the finished mesh.
            mesh.CalculateGuid();

            StartCategory("Walls", 1, out CategoryEntity);
            props.AddProperty(CategoryEntity, "Identity", "Kind", "Category");

            // Started while the category is still open, so the element becomes its child.
            StartNode("Wall 1", "Element", null, out ElementEntity);
            props.AddProperty(ElementEntity, "Dimensions", "Height", "3000");

            Add(mesh);
            // Gives out the MeshId and SkinId that the node data below refers to, so it must come
            // before AddNodeData.
            StoreMeshData(mesh, new List<vimexp.Guid> { MaterialId }, out MeshId, out SkinId);
            AddNodeData(0, ElementEntity, new vimexp.NodeData
            {
                transform = vim.Transform_d.CreateIdentity(),
                meshId = MeshId,
                meshCount = 1,
                skinId = SkinId
            });
            AddBBoxPoint(mesh, vim.Transform_d.CreateIdentity());

            // The two DoneEntity calls close what the two starts opened, the element first and
            // then the category.
            DoneEntity();
            DoneEntity();
        }

        // The export context of model.rvt in the given project, revision and CAD document.
        public static vimexp.Project.ExportContext Context(string folderName, int revisionId, int documentId)
        {
            return new vimexp.Project.ExportContext
            {
                CadModelName = "Model",
                CadModelFilePath = "model.rvt",
                AuthoringToolName = "Tests",
                ExportArgs = new vim.ExportArgs
                {
                    project_folder_name = folderName,
                    project_revision_id = revisionId,
                    document_cad_id = documentId,
                    export_params = new vim.ExportParams { model3d = true }
                },
                SceneDesc = new vimexp.SceneDesc { units = vimexp.Units.METERS }
            };
        }
    }
}

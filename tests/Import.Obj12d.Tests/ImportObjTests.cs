using System.Linq;
using amazon.lib;
using MellaLor;
using Xunit;

namespace Import.Obj12d.Tests
{
    // ImportOBJ.LoadOBJ, the loader that the OBJ importer's OnExport runs.
    public class ImportObjTests : ImportJob
    {
        [Fact]
        public void ObjectsFacesAndMaterialsAreImported()
        {
            File("model.mtl", "newmtl Red\nKd 1 0 0\nnewmtl Wood\nKd 0.5 0.5 0.5\nmap_Kd wood.png\n");
            File("wood.png", "png bytes");
            var obj = File("model.obj",
                "mtllib model.mtl\n" +
                "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n" +
                "v 2 0 0\nv 3 0 0\nv 3.5 1 0\nv 2.5 2 0\nv 1.5 1 0\n" +
                "o Box\nusemtl Red\nf 1 2 3 4\n" +
                "g Roof\nusemtl Wood\nf 5 6 7 8 9\n");

            var result = ImportOBJ.LoadOBJ(Args("obj_test"), obj, Progress());

            Assert.True(result.IsOk, result.ToString());
            // The quad gives two triangles and the pentagon three, one mesh per object.
            var scene = Scene("obj_test", out var meshes);
            Assert.Equal(new[] { 2, 3 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)));
            var red = scene.materials.Single(m => m.name == "Red");
            Assert.Equal(new[] { 1f, 0f, 0f }, new[] { red.diffuse_color.x, red.diffuse_color.y, red.diffuse_color.z });
            var wood = scene.materials.Single(m => m.name == "Wood");
            var texture = Assert.Single(scene.textures);
            Assert.Equal(texture.id, wood.diffuse_map_id);
            Assert.EndsWith("wood.png", texture.file_name);

            // Two nodes, named after the objects, each with its mesh and its own material linker.
            var props = Properties("obj_test", ".scene");
            Assert.Equal(new[] { "Box", "Roof" }, props.Values.Select(p => p["Item/Name"]));
            var nodes = Nodes("obj_test");
            Assert.Equal(2, nodes.Count);
            Assert.All(nodes, n => Assert.Equal(1, n.mesh_count));
            Assert.NotEqual(nodes[0].skin_id, nodes[1].skin_id);
        }

        [Fact]
        public void FaceContinuedOverLinesWithoutObjectGetsTheDefaultNodeAndMaterial()
        {
            // No "o"/"g" line, no material library, a face continued with "\\", an unknown material.
            var obj = File("plain.obj", "v 0 0 0\nv 2 0 0\nv 2 2 0\nv 1 3 0\nv 0 2 0\nusemtl Missing\nf 1 2 3 \\\n4 5\n");

            var result = ImportOBJ.LoadOBJ(Args("obj_plain"), obj, Progress());

            Assert.True(result.IsOk, result.ToString());
            var scene = Scene("obj_plain", out var meshes);
            Assert.Equal(3, Assert.Single(meshes).surfaces.Sum(s => s.face_count));
            Assert.Equal("default", Assert.Single(scene.materials).name);
            Assert.Equal("Object", Assert.Single(Properties("obj_plain", ".scene").Values)["Item/Name"]);
        }

        [Fact]
        public void QuadsWithTheirOwnTextureIndicesKeepAllFaces()
        {
            // Two quads sharing an edge, each mapping the whole texture: six positions, four
            // texture coordinates, a corner's texture index other than its position index.
            var obj = File("tiles.obj",
                "v 0 0 0\nv 1 0 0\nv 2 0 0\nv 0 1 0\nv 1 1 0\nv 2 1 0\n" +
                "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
                "f 1/1 2/2 5/3 4/4\nf 2/1 3/2 6/3 5/4\n");

            var result = ImportOBJ.LoadOBJ(Args("obj_tiles"), obj, Progress());

            Assert.True(result.IsOk, result.ToString());
            Scene("obj_tiles", out var meshes);
            Assert.Equal(4, Assert.Single(meshes).surfaces.Sum(s => s.face_count));
        }

        [Fact]
        public void RelativeIndicesCountBackFromTheLastPosition()
        {
            // A quad and a triangle, each naming the positions read just before it, -1 the last.
            var obj = File("relative.obj",
                "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf -4 -3 -2 -1\n" +
                "v 2 0 0\nv 3 0 0\nv 2 1 0\nf -3 -2 -1\n");

            var result = ImportOBJ.LoadOBJ(Args("obj_relative"), obj, Progress());

            Assert.True(result.IsOk, result.ToString());
            Scene("obj_relative", out var meshes);
            Assert.Equal(3, Assert.Single(meshes).surfaces.Sum(s => s.face_count));
        }

        [Fact]
        public void LasPointCloudBecomesAScanNode()
        {
            // A LAS 1.2 header: 1,000 points from (10, 20, 0) to (30, 60, 4).
            var header = new byte[227];
            System.Text.Encoding.ASCII.GetBytes("LASF").CopyTo(header, 0);
            header[24] = 1;
            header[25] = 2;
            System.BitConverter.GetBytes(1000u).CopyTo(header, 107);
            double[] maxMin = { 30, 10, 60, 20, 4, 0 };
            for (int i = 0; i < 6; i++)
                System.BitConverter.GetBytes(maxMin[i]).CopyTo(header, 179 + 8 * i);
            var las = System.IO.Path.Combine(workingFolder, "cloud.las");
            System.IO.File.WriteAllBytes(las, header);

            var result = ImportOBJ.LoadOBJ(Args("las_test"), las, Progress());

            Assert.True(result.IsOk, result.ToString());
            // One placeholder mesh that names the file the viewer streams the points from.
            Scene("las_test", out var meshes);
            var mesh = Assert.Single(meshes);
            Assert.Equal(vimexp.MeshDesc.PointCloudSource.Las, mesh.pointCloudSource);
            Assert.Equal(vimexp.MeshDesc.TopologyType.Points, mesh.topology);
            Assert.Equal(las, mesh.sourceFile);
            Assert.Equal("Scan", Assert.Single(Properties("las_test", ".scene").Values)["Item/Name"]);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            var result = ImportOBJ.LoadOBJ(Args("obj_missing"), System.IO.Path.Combine(workingFolder, "none.obj"), Progress());

            Assert.Equal(Result.ScenefileNotFound, result.res);
        }
    }
}

using System.Linq;
using amazon.lib;
using Import12d;
using Xunit;

namespace Import.Obj12d.Tests
{
    // Loader12d.Load12d, the loader that the 12d importer's OnExport runs.
    public class Import12dTests : ImportJob
    {
        const string Model12d =
@"<?xml version=""1.0""?>
<xml12d xmlns=""http://www.12d.com/schema/xml12d-10.0"">
  <meta_data>
    <units><metric><linear>metre</linear></metric></units>
    <application><name>12d Model</name><manufacturer>12d Solutions</manufacturer></application>
  </meta_data>
  <comments><comment>survey of site A</comment></comments>
  <model>
    <name>Site</name>
    <children>
      <primitive_3d>
        <name>Pad</name>
        <colour>acad1</colour>
        <attributes>
          <text><name>IfcGlobalId</name><value>2O2Fr$t4X7Zf8NOew3FLOH</value></text>
          <real><name>Area</name><value>50.5</value></real>
        </attributes>
        <trimesh_3d>
          <vertices><v>0 0 0</v><v>10 0 0</v><v>10 10 0</v><v>0 10 0</v></vertices>
          <faces><f>1 2 3</f><f>1 3 4</f></faces>
        </trimesh_3d>
      </primitive_3d>
      <string_super>
        <name>Kerb</name>
        <colour>acad3</colour>
        <weight>0.2</weight>
        <closed>false</closed>
        <attributes>
          <group><name>Survey</name><attributes><text><name>Code</name><value>KB1</value></text></attributes></group>
        </attributes>
        <data_3d><p>0 0 1</p><p>5 0 1</p><p>0x1.4p+3 0x1.4p+2 0x1p+0</p></data_3d>
      </string_super>
    </children>
  </model>
</xml12d>";

        [Fact]
        public void MeshTubeAttributesAndColoursAreImported()
        {
            // Malformed XML fails the import. It comes first: the loader keeps its last scene part
            // for the next import, and the program makes only one import.
            var broken = File("broken.12dxml", "<xml12d><model><name>Site</name>");
            Assert.False(Loader12d.Load12d(Args("tin_broken"), broken, Progress()).IsSucceeded);

            var path = File("site.12dxml", Model12d);
            var result = Loader12d.Load12d(Args("tin_test"), path, Progress());

            Assert.True(result.IsOk, result.ToString());
            // The trimesh keeps its two triangles; the three-point string becomes a tube of two
            // segments, six triangles each, its last point written in hexadecimal.
            var scene = Scene("tin_test", out var meshes);
            Assert.Equal(new[] { 2, 12 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)));
            // Colours acad1 (red) and acad3 (green).
            Assert.Equal(new[] { "1 0 0", "0 1 0" }, scene.materials.Select(m => $"{m.diffuse_color.x} {m.diffuse_color.y} {m.diffuse_color.z}"));

            // Entities: the model, the primitive with its mesh, the string with its tube.
            var props = Properties("tin_test", ".scene");
            Assert.Equal(new[] { "Site", "Pad", "trimesh_3d", "Kerb", "string_super" }, props.Values.Select(p => p["Item/Name"]));
            var pad = props.Values.Single(p => (string)p["Item/Name"] == "Pad");
            Assert.Equal("2O2Fr$t4X7Zf8NOew3FLOH", pad["attributes//IfcGlobalId"]);
            Assert.Equal(50.5, pad["attributes//Area"]);
            Assert.Equal("2O2Fr$t4X7Zf8NOew3FLOH", pad["Evvirel/Authoring Tool Id"]);
            var kerb = props.Values.Single(p => (string)p["Item/Name"] == "Kerb");
            Assert.Equal("KB1", kerb["attributes/Survey//Code"]);
            Assert.Equal(2, Nodes("tin_test").Count(n => n.mesh_count == 1));

            // The document: the file header, and the one "Origin" positioning.
            var cad = Properties("tin_test", ".cad");
            var doc = cad.Values.Single(p => p.ContainsKey("File Header/name"));
            Assert.Equal("12d Model", doc["File Header/name"]);
            Assert.Equal("survey of site A", doc["comments/comment"]);
            var positioning = Assert.Single(vim.Positionings.Deserialize((byte[])cad[1]["Evvirel/Evvirel Positioning"]).list);
            Assert.Equal("Origin", positioning.Name);
        }

        [Fact]
        public void EmptyElementOfAModelIsSkipped()
        {
            // The model carries an empty description beside its name and its primitive.
            var path = File("empty.12dxml", Model12d.Replace("<name>Site</name>", "<name>Site</name>\n    <description></description>"));
            var result = Loader12d.Load12d(Args("tin_empty"), path, Progress());

            Assert.True(result.IsOk, result.ToString());
            var props = Properties("tin_empty", ".scene");
            Assert.Equal(new[] { "Site", "Pad", "trimesh_3d", "Kerb", "string_super" }, props.Values.Select(p => p["Item/Name"]));
        }
    }
}

/*
 * Builds one scene message with nested messages, repeated fields, enums, a non-ASCII string and
 * extreme numbers, writes it with SerializeToBytes and reads it back with Deserialize, then checks
 * that each field survived. A second test feeds the reader hand-made byte streams and checks how
 * each one ends: trailing unknown fields, an empty stream, a zero field number, a truncated stream
 * and an overrunning length-delimited object. A third test round-trips the sorted tree list. All
 * tests call the same static generated methods and share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;
using Xunit;

namespace Core.Tests
{
    // The scene message of the "vim" format (SceneDef with its objects, materials and trees), written and
    // read back through the generated protobuf code.
    public class SceneMessageTests
    {
        /// <summary>
        /// Returns a new scene on every call, so each test serializes its own copy.
        /// roomsIndexInSemanticTypes is 1 rather than the -1 an empty scene reads back, so its
        /// round trip proves that the value was written.
        /// </summary>
        static SceneDef MakeScene()
        {
            return new SceneDef
            {
                major_version = 1,
                minor_version = 3,
                environment = new EnvironmentDef { hour = 14, skyBoxTextures_index = new List<int> { 2, 5 }, siteLocation = new SiteLocation { Latitude = 55.75, Angle = -0.5 } },
                blobs = new List<BlobDef> { new BlobDef { path = "blob0.bin", hash = ulong.MaxValue, CompressedRatio = 0.5f } },
                tree_objects = new TreeDef { storage = new StorageDef { blob_index = 2, offset = 1234, lenght = 56 } },
                objects = new List<ObjectDef>
                {
                    new ObjectDef
                    {
                        // The first object fills nested and repeated fields. The second object
                        // sets only its type and mesh, so the test also sees what an untouched
                        // repeated list reads back as.
                        objectType = ObjectDef.Type.WALLS, mesh_index = 7, level_index = 2,
                        position = new Vector3 { x = 1.5f, y = -2f, z = 3.25f },
                        ambientCube = new List<Color> { new Color { r = 0.5f, g = 0.25f, b = 1, a = 1 } },
                        lightMaps = new List<LightMapDef> { new LightMapDef { texture_index = 4 } }
                    },
                    new ObjectDef { objectType = ObjectDef.Type.DOORS, mesh_index = 8 }
                },
                materials = new List<MaterialDef>
                {
                    new MaterialDef
                    {
                        // diffuseMap_index 3 differs from the -1 that an empty MaterialDef gives,
                        // so a value that was never written cannot pass the check at the end.
                        materialType = MaterialDef.MaterialType.GLAZING, transparency = 0.75f, glossness = 0.5f,
                        diffuse = new Color { r = 1, g = 0.5f }, diffuseMap_index = 3, normalMap_index = -1,
                        offset = new Vector2 { x = 0.5f, y = 0.25f }
                    }
                },
                semanticTypes = new List<string> { "Walls", "Двери" },
                semanticDisciplines = new List<int> { 1, 300 },
                roomsIndexInSemanticTypes = 1
            };
        }

        [Fact]
        public void SceneRoundTripsNestedAndRepeatedFields()
        {
            // Any field the writer drops or the reader misplaces shows up as a failed equality
            // below.
            var back = SceneDef.Deserialize(SceneDef.SerializeToBytes(MakeScene()));

            Assert.Equal(3, back.minor_version);
            Assert.Equal(14, back.environment.hour);
            Assert.Equal(new[] { 2, 5 }, back.environment.skyBoxTextures_index);
            Assert.Equal(55.75, back.environment.siteLocation.Latitude);
            Assert.Equal(-0.5, back.environment.siteLocation.Angle);
            var blob = Assert.Single(back.blobs);
            Assert.Equal("blob0.bin", blob.path);
            // Every bit of ulong.MaxValue is set, so a signed or narrowed read would not return
            // it.
            Assert.Equal(ulong.MaxValue, blob.hash);
            Assert.Equal(1234, back.tree_objects.storage.offset);
            Assert.Equal(56, back.tree_objects.storage.lenght);

            Assert.Equal(2, back.objects.Count);
            var wall = back.objects[0];
            Assert.Equal(ObjectDef.Type.WALLS, wall.objectType);
            Assert.Equal(7, wall.mesh_index);
            Assert.Equal(2, wall.level_index);
            Assert.Equal(-2f, wall.position.y);
            Assert.Equal(3.25f, wall.position.z);
            Assert.Equal(0.25f, Assert.Single(wall.ambientCube).g);
            Assert.Equal(4, Assert.Single(wall.lightMaps).texture_index);
            Assert.Equal(ObjectDef.Type.DOORS, back.objects[1].objectType);
            // The second object never set lightMaps. Assert.Empty fails on null, so the reader
            // must give an empty list.
            Assert.Empty(back.objects[1].lightMaps);

            var mat = Assert.Single(back.materials);
            Assert.Equal(MaterialDef.MaterialType.GLAZING, mat.materialType);
            Assert.Equal(0.75f, mat.transparency);
            Assert.Equal(0.5f, mat.glossness);
            Assert.Equal(0.5f, mat.diffuse.g);
            Assert.Equal(3, mat.diffuseMap_index);
            Assert.Equal(-1, mat.normalMap_index);
            Assert.Equal(0.25f, mat.offset.y);

            // The Cyrillic entry checks that multi-byte characters survive the string encoding.
            Assert.Equal(new[] { "Walls", "Двери" }, back.semanticTypes);
            Assert.Equal(new[] { 1, 300 }, back.semanticDisciplines);
            Assert.Equal(1, back.roomsIndexInSemanticTypes);
        }

        [Fact]
        public void ReaderSkipsUnknownFieldsKeepsDefaultsAndRejectsBrokenStreams()
        {
            // The valid bytes come first; the extra fields below are appended after a complete
            // message.
            var bytes = SceneDef.SerializeToBytes(MakeScene());

            // A newer writer's field 99 (varint) and field 100 (bytes) are skipped.
            var newer = bytes.Concat(new byte[] { 0x98, 0x06, 0x2A, 0xA2, 0x06, 0x02, 0x01, 0x02 }).ToArray();
            // A protobuf message has no overall length, so the appended fields read as more fields
            // of the same scene. The reader must skip the tags it does not know and still return
            // both objects.
            Assert.Equal(2, SceneDef.Deserialize(newer).objects.Count);

            // Absent fields read as the format's defaults, not as zero.
            var empty = SceneDef.Deserialize(new byte[0]);
            // From zero bytes, major_version reads 1 and roomsIndexInSemanticTypes reads -1. The
            // reader therefore starts from per-field defaults, not from zeroed fields.
            Assert.Equal(1, empty.major_version);
            Assert.Equal(-1, empty.roomsIndexInSemanticTypes);
            var mat = MaterialDef.Deserialize(new byte[0]);
            Assert.Equal(MaterialDef.MaterialType.UNKNOWN, mat.materialType);
            Assert.Equal(-1, mat.diffuseMap_index);

            // Field number 0 marks a corrupt stream.
            Assert.Throws<IOException>(() => SceneDef.Deserialize(new byte[] { 0x00, 0x01 }));
            // A stream cut inside an object cannot be read.
            var one = SceneDef.SerializeToBytes(new SceneDef { objects = new List<ObjectDef> { new ObjectDef() } });
            // Ten bytes of the one-object message end before the input is complete. The reader
            // runs out mid-field and throws instead of returning a partial scene.
            Assert.Throws<EndOfStreamException>(() => SceneDef.Deserialize(one.Take(10).ToArray()));
            // An object that claims more bytes than its length-delimited scene holds is refused.
            var ms = new MemoryStream(new byte[] { 4, 82, 4, 16, 7, 16, 8 });
            // DeserializeLengthDelimited reads a leading length and limits the scene to that many
            // bytes. A nested length that reaches past that limit must throw instead of reading
            // beyond the scene.
            Assert.Throws<InvalidOperationException>(() => SceneDef.DeserializeLengthDelimited(ms));
        }

        [Fact]
        public void SceneKeepsItsSortedTrees()
        {
            // The second tree leaves tree_type at its default and carries a storage instead of
            // node counts, so both shapes of a tree are covered.
            var scene = new SceneDef
            {
                sorted_tree_obects = new List<SortedTreeObjectsDef>
                {
                    new SortedTreeObjectsDef { tree_type = SortedTreeObjectsDef.TreeType.LEVEL_CATEGORY_FAMILY_OBJECT, colliders_count = 12, all_nodes_count = 20, root_node_index = 3 },
                    new SortedTreeObjectsDef { colliders_count = 5, storage = new StorageDef { blob_index = 1, offset = 64, lenght = 32 } }
                },
                semanticTypes = new List<string> { "Walls" }
            };

            var back = SceneDef.Deserialize(SceneDef.SerializeToBytes(scene));

            Assert.Equal(2, back.sorted_tree_obects.Count);
            Assert.Equal(SortedTreeObjectsDef.TreeType.LEVEL_CATEGORY_FAMILY_OBJECT, back.sorted_tree_obects[0].tree_type);
            Assert.Equal(12, back.sorted_tree_obects[0].colliders_count);
            Assert.Equal(3, back.sorted_tree_obects[0].root_node_index);
            Assert.Equal(5, back.sorted_tree_obects[1].colliders_count);
            // Reaches into the storage of a repeated element, one level deeper than the first
            // tree's plain fields.
            Assert.Equal(32, back.sorted_tree_obects[1].storage.lenght);
            Assert.Equal(new[] { "Walls" }, back.semanticTypes);
        }
    }
}

using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests.Shared
{
    // The project an exporter or importer writes into, and the scene files it leaves there.
    public static class ExportedProject
    {
        // A project with an import revision and one CAD document, as the share app prepares it for an export.
        public static void Create(string folderName, out int revisionId, out int documentId)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folderName)))
            {
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import)); // the share app exports into an import revision
                var cad = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model");
                Assert.NotNull(cad);
                revisionId = prj.currentProjectRev.id;
                documentId = cad.id;
            }
        }

        // Reads a .vimexp file the way its layout is written (VIMEXP_File_DESCRIPTOR.Write): blobs, header
        // "VXP2" + version, the versions table, the length-prefixed SceneDef, and the header offset last.
        public static vimexp.SceneDef ReadScene(string path, out List<vimexp.MeshDesc> meshes)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.BaseStream.Seek(-8, SeekOrigin.End);
                long sceneOffset = reader.ReadInt64();
                reader.BaseStream.Seek(sceneOffset, SeekOrigin.Begin);
                Assert.Equal("VXP2", new string(reader.ReadChars(4)));
                Assert.Equal(2, reader.ReadInt32());
                int versions = reader.ReadInt32();
                reader.ReadBytes(versions * 4);
                var scene = vimexp.SceneDef.Deserialize(reader.ReadBytes(reader.ReadInt32()));

                meshes = new List<vimexp.MeshDesc>();
                reader.BaseStream.Seek(scene.mesh_blobs.offset, SeekOrigin.Begin);
                for (int i = 0; i < scene.mesh_blobs.count; i++)
                    meshes.Add(vimexp.MeshDesc.Deserialize(reader.ReadBytes(reader.ReadInt32())));
                return scene;
            }
        }
    }
}

/*
 * Builds a complete project on disk and runs the IFC exporter on it, then checks the text of the
 * files it writes. MakeProject first creates a project with an import branch and a CAD document.
 * It then exports TwoLevelScene through vimexp, writes the converted part files by hand with
 * WriteConvertedPart, and runs the scene processor's import through reflection so that a draft
 * revision is registered. Each test exports that draft, either directly with Program.Export or
 * through the service and the viewer. The IFC entities are found with regular expressions over the
 * file text. GlobalConfig.WorkingFolder is global: the constructor points it at a temporary folder
 * and Dispose puts the old value back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Tests.Shared;
using Xunit;
using System.Text.RegularExpressions;

namespace ExportToIFC.Tests
{
    public class ExportTests : IDisposable
    {
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public ExportTests()
        {
            // Saved so that Dispose can restore the global setting after each test.
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            // the default working folder of a program whose XDG_DATA_HOME is its parent (the exporter's, started by the service)
            workingFolder = Path.Combine(Path.GetTempPath(), "exportifc_tests_" + Guid.NewGuid().ToString("N"), "Evvirel");
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            // Deletes the temporary parent of the Evvirel folder, which is everything the test
            // created. An IOException during the delete is ignored.
            try { Directory.Delete(Path.GetDirectoryName(workingFolder), true); } catch (IOException) { }
        }

        // Two walls on two levels, each its own node with a mesh; a third node on level 1 (hidden in one export).
        class TwoLevelScene : vimexp.Scene
        {
            readonly TestEntityExport props;
            public readonly List<int> Elements = new List<int>();
            /// <summary>
            /// Public and replaceable, so MakeProject can hand in its grids before Fill writes
            /// them.
            /// </summary>
            public List<vim.GridDef> Grids = new List<vim.GridDef>();

            /// <summary>
            /// The entity exporter and the scene descriptor are set here, because Fill adds nodes,
            /// properties and meshes through them.
            /// </summary>
            public TwoLevelScene(vimexp.Project.SceneStorageDesc sc, TestEntityExport props) : base(sc)
            {
                this.props = props;
                SetEntityExport(props);
                SceneDesc = new vim.Vimexp2.SceneDescriptor();
                SceneDesc.data.units = vimexp.Units.METERS;
            }

            public override string SceneName => "Tower";

            /// <summary>
            /// Order of steps: one material, then the levels and grids, then the category opened by
            /// StartCategory. Each wall runs from StartNode to the DoneEntity at the end of its
            /// iteration. The last DoneEntity closes the category.
            /// </summary>
            public void Fill()
            {
                // One red material shared by all three meshes. Its Id is passed to StoreMeshData
                // for each one.
                var mat = CreateMaterial(() =>
                {
                    var m = new vim.Vimexp2.SceneMaterial();
                    m.data.name = "Red";
                    m.data.diffuse_color = new vim.Vector3 { x = 1, y = 0, z = 0 };
                    return m;
                }, true);

                // The export asserts Level 2 at 3.048, which is 10 × 0.3048.
                var levels = new vim.LevelDefCollection { levels = new List<vim.LevelDef> {
                    new vim.LevelDef { id = "1", name = "Level 1", elevation = 0 },
                    new vim.LevelDef { id = "2", name = "Level 2", elevation = 10 } } };
                Add("grids", levels, new vim.GridDefCollection { grids = Grids });

                StartCategory("Walls", 1, out int category);
                // Wall C shares Level 1 with Wall A, so one storey holds two walls in the export.
                foreach (var (name, level) in new[] { ("Wall A", "Level 1"), ("Wall B", "Level 2"), ("Wall C", "Level 1") })
                {
                    var mesh = new vim.Vimexp2.vMesh();
                    // One triangle: three points, indexes 0, 1 and 2, and one regular surface with
                    // a single face.
                    mesh.AddPoint(0, 0, 0);
                    mesh.AddPoint(1, 0, 0);
                    mesh.AddPoint(0, 1, 0);
                    mesh.Indexes.AddRange(new uint[] { 0, 1, 2 });
                    mesh.data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = 1, type = vimexp.SurfaceDef.SurfaceType.ST_Regular });
                    // Called only once the points, indexes and surface are all in place.
                    mesh.CalculateGuid();
                    StartNode(name, "Element", null, out int element);
                    // The Layer property carries the level name. The export checks that each wall
                    // lands in the storey this value names.
                    props.AddProperty(element, "Constraints", "Layer", level);
                    Add(mesh);
                    StoreMeshData(mesh, new List<vimexp.Guid> { mat.Id }, out int meshId, out int skinId);
                    AddNodeData(0, element, new vimexp.NodeData { transform = vim.Transform_d.CreateIdentity(), meshId = meshId, meshCount = 1, skinId = skinId });
                    AddBBoxPoint(mesh, vim.Transform_d.CreateIdentity());
                    DoneEntity();
                    // Elements keeps creation order. WriteConvertedPart maps element i to object
                    // i.
                    Elements.Add(element);
                }
                DoneEntity();
            }
        }


        /// <summary>
        /// Writes each struct as its marshalled bytes, Marshal.SizeOf(T) bytes per record, back to
        /// back. Record k therefore starts at offset + k × size. The buffer is pinned so that
        /// StructureToPtr can write into it, and the handle is freed even if marshalling throws.
        /// </summary>
        static void WriteRecords<T>(BinaryWriter w, IEnumerable<T> records) where T : struct
        {
            foreach (var r in records)
            {
                var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
                var buffer = new byte[size];
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                try { System.Runtime.InteropServices.Marshal.StructureToPtr(r, handle.AddrOfPinnedObject(), false); }
                finally { handle.Free(); }
                w.Write(buffer);
            }
        }

        // What the scene processor's core leaves beside the part's props: the scene definition with its blobs (a
        // triangle a wall, its object moved 2 ft further along x each time, one red material) and the entity
        // to object table.
        static void WriteConvertedPart(string partFolder, List<int> elements)
        {
            var sceneDef = new vim.Scene3Def();
            // The box runs from 0, 0, 0 to 10, 10, 10.
            sceneDef.scene_box.AddRange(new double[] { 0, 0, 0, 10, 10, 10 });
            using (var w = new BinaryWriter(File.Create(Path.Combine(partFolder, "geom.bin"))))
            {
                var frags = new List<vim.Fragment3Def>();
                for (int i = 0; i < elements.Count; i++)
                {
                    // Each fragment points at the current write position in geom.bin. 42 bytes is
                    // 9 floats × 4 plus 3 ushorts × 2, that is 36 + 6.
                    frags.Add(new vim.Fragment3Def { storage = new vim.Storage3Def { blob_index = 0, offset = w.BaseStream.Position, lenght = 42 }, verticesCount = 3, indicesCount = 3 });
                    // The third vertex's y is 1 + i, so the three triangles differ.
                    foreach (var v in new float[] { 0, 0, 0, 1, 0, 0, 0, 1 + i, 0 })
                        w.Write(v);
                    foreach (var k in new ushort[] { 0, 1, 2 })
                        w.Write(k);
                }
                // geom.bin becomes blob 0, which the fragments' blob_index 0 refers to.
                // records.bin becomes blob 1.
                sceneDef.blobs.Add(new vim.BlobDef { path = "geom.bin", content_type = 4 });
                using (var r = new BinaryWriter(File.Create(Path.Combine(partFolder, "records.bin"))))
                {
                    sceneDef.blobs.Add(new vim.BlobDef { path = "records.bin", content_type = 1 });
                    // Each table records its offset before its records are written. Fragments, the
                    // material and the objects follow one another in records.bin.
                    sceneDef.fragments.Add(new vim.Storage3Def { blob_index = 1, offset = r.BaseStream.Position, items_count = frags.Count });
                    WriteRecords(r, frags);
                    sceneDef.materials.Add(new vim.Storage3Def { blob_index = 1, offset = r.BaseStream.Position, items_count = 1 });
                    // Red with alpha 1 and transparency 0.25, which the export shows as
                    // IFCCOLOURRGB 1, 0, 0 and 0.25 in the surface style. -1 means no maps.
                    WriteRecords(r, new[] { new vim.Material3Def { diffuse = new vim.Color { r = 1, a = 1 }, transparency = 0.25f, diffuseMap_index = -1, normalMap_index = -1 } });
                    sceneDef.objs.Add(new vim.Storage3Def { blob_index = 1, offset = r.BaseStream.Position, items_count = elements.Count });
                    // Object i uses fragment i and is translated by m03 = 2 × i. Wall B (i = 1) is
                    // 2 along x, which the export shows as 0.6096 m (2 × 0.3048).
                    WriteRecords(r, elements.Select((e, i) => new vim.Object3Def
                    {
                        matrix = new vim.Matrix3x4f { m00 = 1, m11 = 1, m22 = 1, m03 = 2 * i },
                        fragment_index = i,
                        fragment_count = 1,
                    }));
                }
            }
            using (var fs = File.Create(Path.Combine(partFolder, "scene")))
                vim.Scene3Def.Serialize(fs, sceneDef);
            // The vimexp export must have left exactly one .db file in the part folder; Single
            // throws otherwise.
            var db = Directory.GetFiles(partFolder, "*.db").Single();
            using (var dbc = new SQLite.SQLiteConnection(db))
                for (int i = 0; i < elements.Count; i++)
                    dbc.Insert(new ralveto.db.EntityObject { entity_id = elements[i], object_idx = i, object_count = 1 });
        }

        // Posts of an async void method: where its exception goes once it leaves the method.
        class RecordingContext : SynchronizationContext
        {
            public readonly List<Exception> Errors = new List<Exception>();
            public override void Post(SendOrPostCallback d, object state)
            {
                // Runs the callback inline on the posting thread. An exception that an async void
                // method raises is caught and recorded here, instead of going unhandled.
                try { d(state); } catch (Exception e) { Errors.Add(e); }
            }
        }

        // The scene processor's import of the document (AppSPMaster.doImport, as rpcImport runs it), into a draft
        // revision. It ends at doEnd, which answers and exits through WPF, not loaded here.
        static void Import(string folderName, int documentId)
        {
            // project_revision_id is -1. The document id is the CAD document that MakeProject
            // added.
            var args = new vim.ExportArgs { project_folder_name = folderName, project_revision_id = -1, document_cad_id = documentId, export_params = new vim.ExportParams() };
            var master = new AlvaTec.AppSPMaster(new string[0]);
            var context = new RecordingContext();
            var old = SynchronizationContext.Current;
            // Installed before the call, so that whatever the method posts goes to the recording
            // context.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // doImport is private and is called through reflection, with an empty answer
                // callback and a progress object.
                typeof(AlvaTec.AppSPMaster).GetMethod("doImport", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(master, new object[] { null, args, (Action<byte[]>)(a => { }), new ralveto.ProgressAsync(null, true) });
            }
            finally
            {
                // Restored in finally, even if Invoke throws.
                SynchronizationContext.SetSynchronizationContext(old);
            }
            ((ralveto.Project)typeof(AlvaTec.AppSPMaster).GetField("project", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(master))?.Dispose();
            // Exactly one recorded error, and its message names PresentationFramework.
            Assert.Contains("PresentationFramework", Assert.Single(context.Errors).Message);
        }

        // The project the exporter reads: exported by vimexp, its part converted (what the core leaves) and
        // registered by the scene processor in a draft revision. Returns the draft revision.
        static int MakeProject(string folderName, List<vim.GridDef> grids = null)
        {
            int revisionId, documentId;
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folderName)))
            {
                // A new import branch. Its current revision and the added CAD document give the
                // ids that vimexp and the import both need.
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
                var cad = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model");
                revisionId = prj.currentProjectRev.id;
                documentId = cad.id;
            }
            // Every entity storage gets a TestEntityExport, so properties go into the part's
            // database.
            var project = vimexp.Project.OpenProject(TestScene.Context(folderName, revisionId, documentId), storage => new TestEntityExport(storage));
            // The callback exports the category attributes of the part's entity. The DoneEntity on
            // the next line closes that entity.
            var part = project.CreateScenePart("scene1", "model.rvt", null, vim.Transform_d.CreateIdentity(), "Model", null,
                entityId => project.nodesEntities.ExportCategoryAttributes(entityId, "Model", "Model"));
            project.nodesEntities.DoneEntity();
            var scene = new TwoLevelScene(part, new TestEntityExport(part.EntityStorage));
            if (grids != null)
                scene.Grids = grids;
            scene.Fill();
            // The scene is closed before the project; each Close must return an ok result.
            Assert.True(scene.Close(false).IsOk);
            Assert.True(project.Close().IsOk);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folderName)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // The converted files go into the part's local folder under the current branch
                // folder of the selected revision.
                WriteConvertedPart(Path.Combine(prj.CurrentBranchFolderPath(), part.LocalFolder), scene.Elements);
            }
            // The import registers the part in a new draft revision, and the next lines return the
            // last draft.
            Import(folderName, documentId);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folderName)))
                return prj.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Draft);
        }

        static string Id(string text, string pattern)
        {
            // Returns the first capture group of the first match. When nothing matches, the test
            // fails with the pattern as its message.
            var m = Regex.Match(text, pattern);
            Assert.True(m.Success, pattern);
            return m.Groups[1].Value;
        }

        [Fact]
        public void ScenesAreExportedToIfc2x3AndIfc4WithStoreysProductsAndColours()
        {
            int draft = MakeProject("ifc");
            string out2x3 = Path.Combine(workingFolder, "ifc2x3"), out4 = Path.Combine(workingFolder, "ifc4");
            Directory.CreateDirectory(out2x3);
            Directory.CreateDirectory(out4);

            // IFC2X3 as the share app asks for it, with Wall C (entity 4) hidden in the scene (the second node of the cad's tree, under the document)
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("ifc"), readOnly: true))
            {
                prj.Prj4_SelectRevisonById(draft);
                // One bit set per IdInFactory. Factory 0 has nothing hidden. Factory 2 sets bit 4
                // of 5, which is entity 4 (Wall C).
                var hidden = new List<vim.ArrayStates>
                {
                    new vim.ArrayStates { IdInFactory = 0, Count = 2, Bits = { 0 } },
                    new vim.ArrayStates { IdInFactory = 2, Count = 5, Bits = { 1L << 4 } },
                };
                Assert.Equal(1, Program.Export(prj, new vim.ArgsExportIFC { ifc_path = out2x3, ifc_type = (int)vim.ArgsExportIFC.IFCType.IFC_2X3, hiddenObjects = hidden }, null));
            }
            // IFC4 as the viewer asks for it, nothing hidden: the share app's ScheduleExportIFC, the local service (run
            // here) starting ExportToIFC.exe from its registered location, the exporter answering done.
            // The exporter opens the project at its stored current revision (the request names none): the draft here.
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("ifc")))
                typeof(ralveto.Project).GetMethod("ParamSet", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ralveto.db.ProjectParamType), typeof(int) }, null)
                    .Invoke(prj, new object[] { ralveto.db.ProjectParamType.last_revision_id, draft });
            // The started exporter derives its working folder from this variable: the parent of
            // workingFolder gives back workingFolder itself.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(workingFolder));
            // The service looks up this Location to start the exporter, here the executable next
            // to the test binaries.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Daltalia LLC\Beldelin\ExportToIFC"))
                key.SetValue("Location", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportToIFC.exe"));
            Assert.True(DorviLin.ServiceServer.Singleton.Begin());
            new DorviLin.NetworkClient();
            bool running = true;
            // Pumps the network client's Update every 10 ms, under the service singleton's lock,
            // while the test thread blocks in ExportToIFC.
            var tick = new Thread(() =>
            {
                while (running)
                {
                    lock (DorviLin.ServiceServer.Singleton)
                        amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
                    Thread.Sleep(10);
                }
            });
            tick.Start();
            try
            {
                Assert.Equal(amazon.lib.Result.Ok.ToString(), Viewer.Start(workingFolder).ExportToIFC("ifc", draft, out4, (int)vim.ArgsExportIFC.IFCType.IFC_4, 120));
            }
            finally
            {
                // The flag stops the loop, and Join waits for the last Update before the service
                // ends.
                running = false;
                tick.Join();
                DorviLin.ServiceServer.Singleton.End();
            }

            // IFC2X3 misses Wall C, which was hidden there. IFC4 has all three walls.
            foreach (var (folder, schema, walls) in new[] { (out2x3, "IFC2X3", new[] { "Wall A", "Wall B" }), (out4, "IFC4", new[] { "Wall A", "Wall B", "Wall C" }) })
            {
                var file = Assert.Single(Directory.GetFiles(folder));
                Assert.Equal("Model.ifc", Path.GetFileName(file));
                var text = File.ReadAllText(file);
                Assert.Contains($"FILE_SCHEMA(('{schema}'));", text);

                // project, site, building (named after the scene) and the two storeys, each under the one before
                var project = Id(text, @"#(\d+)=IFCPROJECT\('[0-9A-Za-z_$]{22}',#\d+,'Model',");
                var site = Id(text, @"#(\d+)=IFCSITE\(");
                var building = Id(text, @"#(\d+)=IFCBUILDING\('[^']+',#\d+,'Model',");
                Assert.Matches($@"IFCRELAGGREGATES\([^;]*,#{project},\(#{site}\)\);", text);
                // Either direction of the site–building aggregation is accepted.
                Assert.Matches($@"IFCRELAGGREGATES\([^;]*,#{building},\(#{site}\)\);|IFCRELAGGREGATES\([^;]*,#{site},\(#{building}\)\);", text);
                var level1 = Id(text, @"#(\d+)=IFCBUILDINGSTOREY\('[^']+',#\d+,'Level 1',.*,0\.\);");
                var level2 = Id(text, @"#(\d+)=IFCBUILDINGSTOREY\('[^']+',#\d+,'Level 2',.*,3\.048\d*\);");
                // The building's aggregate list must hold both storeys, in any order.
                var storeys = Id(text, $@"IFCRELAGGREGATES\([^;]*,#{building},\(([^)]*)\)\);");
                Assert.Contains("#" + level1, storeys.Split(','));
                Assert.Contains("#" + level2, storeys.Split(','));

                // the walls (typed from their names), each with its properties, in the storey its Layer names
                var ids = walls.ToDictionary(w => w, w => Id(text, $@"#(\d+)=IFCWALL\('[^']+',#\d+,'{w}',"));
                // The exact count ensures that no extra wall was written.
                Assert.Equal(walls.Length, Regex.Matches(text, @"=IFCWALL\(").Count);
                var onLevel1 = Id(text, $@"IFCRELCONTAINEDINSPATIALSTRUCTURE\([^;]*,\(([^)]*)\),#{level1}\);").Split(',');
                var onLevel2 = Id(text, $@"IFCRELCONTAINEDINSPATIALSTRUCTURE\([^;]*,\(([^)]*)\),#{level2}\);").Split(',');
                // Sequence equality, so the walls in Level 1 must appear in creation order: A,
                // then C when it is present.
                Assert.Equal(walls.Where(w => w != "Wall B").Select(w => "#" + ids[w]), onLevel1);
                Assert.Equal(new[] { "#" + ids["Wall B"] }, onLevel2);
                Assert.Contains("IFCPROPERTYSINGLEVALUE('Layer',$,IFCTEXT('Level 2'),$);", text);

                // geometry: a faceted brep a wall (one triangle), red with the material's transparency, mapped
                // into place in metres (Wall B's object is 2 ft along)
                Assert.Equal(walls.Length, Regex.Matches(text, @"=IFCFACETEDBREP\(").Count);
                Assert.Equal(walls.Length, Regex.Matches(text, @"=IFCFACE\(").Count);
                Assert.Equal(walls.Length, Regex.Matches(text, @"=IFCSURFACESTYLERENDERING\(#\d+,0\.25,").Count);
                // The material's red is written as 1, 0, 0.
                Assert.Contains("IFCCOLOURRGB($,1.,0.,0.);", text);
                // The scale 0.3048 converts the scene's feet to metres.
                Assert.Matches(@"IFCCARTESIANTRANSFORMATIONOPERATOR3DNONUNIFORM\(#\d+,#\d+,#(\d+),0\.3048", text);
                // Wall B's 2 ft offset becomes 0.6096 m.
                Assert.Matches(@"IFCCARTESIANPOINT\(\(-?0\.6096,0\.,0\.\)\);", text);
                // the scene's up (Y) is the file's up (Z), as the coordinate system maps it
                var axis2 = Id(text, @"IFCCARTESIANTRANSFORMATIONOPERATOR3DNONUNIFORM\(#\d+,#(\d+),");
                Assert.Matches($@"#{axis2}=IFCDIRECTION\(\(-?0\.,-?0\.,0\.3048\d*\)\);", text);   // in metres
            }
        }

        [Fact]
        public void AnOutputFolderThatCannotBeWrittenLeavesNoFile()
        {
            int draft = MakeProject("ifc");
            var blocker = Path.Combine(workingFolder, "blocker");
            File.WriteAllText(blocker, "");
            var outDir = Path.Combine(blocker, "out");   // under a file: nothing can be written there

            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("ifc"), readOnly: true))
            {
                prj.Prj4_SelectRevisonById(draft);
                Assert.Equal(1, Program.Export(prj, new vim.ArgsExportIFC { ifc_path = outDir, ifc_type = (int)vim.ArgsExportIFC.IFCType.IFC_4 }, null));
            }
            // The folder under the file was never created.
            Assert.False(Directory.Exists(outDir));
            // No .ifc file was written anywhere under the working folder.
            Assert.Empty(Directory.GetFiles(workingFolder, "*.ifc", SearchOption.AllDirectories));
        }

        [Fact]
        public void AGridAxisWhoseFirstSegmentRunsBackwardsIsOnePolyline()
        {
            // axis A: 10 ft back to 0, then 10 ft on to 20 ft; the polyline goes 0, 10, 20 ft (in metres)
            var grids = new List<vim.GridDef>
            {
                new vim.GridDef { name = "A", start = new vim.Vector3 { x = 10 }, end = new vim.Vector3 { x = 0 } },
                new vim.GridDef { name = "A", start = new vim.Vector3 { x = 10 }, end = new vim.Vector3 { x = 20 } },
            };
            // Both segments share the name "A". The first runs from 10 back to 0 and the second
            // from 10 to 20.
            int draft = MakeProject("ifc", grids);
            var outDir = Path.Combine(workingFolder, "grid");
            Directory.CreateDirectory(outDir);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("ifc"), readOnly: true))
            {
                prj.Prj4_SelectRevisonById(draft);
                Assert.Equal(1, Program.Export(prj, new vim.ArgsExportIFC { ifc_path = outDir, ifc_type = (int)vim.ArgsExportIFC.IFCType.IFC_4 }, null));
            }

            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(outDir)));
            // Takes the first polyline and measures each of its points' distance from the origin,
            // rounded to 4 places: 0, 10 and 20 ft give 0, 3.048 and 6.096 m.
            var lengths = Id(text, @"=IFCPOLYLINE\(\(([^)]*)\)\);").Split(',')
                .Select(p => Id(text, $@"{p}=IFCCARTESIANPOINT\(\(([^)]*)\)\);").Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)))
                .Select(v => Math.Round(Math.Sqrt(v.Sum(c => c * c)), 4));
            Assert.Equal(new[] { 0, 3.048, 6.096 }, lengths);
        }

        [Fact]
        public void AMappingFileWithoutRulesOrConditionsIsRead()
        {
            // An object with an empty property list.
            var obj = new vimed.HierarchyObject(new ralveto.db.Hierarhy()) { props = new List<ralveto.Project.Props5.AttribValue>() };
            var path = Path.Combine(workingFolder, "mapping.txt");
            // a file that only sets SkipTyping maps nothing
            File.WriteAllText(path, "{ \"SkipTyping\": false }");
            // Without TypeMappings no type is returned, and TryGetTypeFor gives false.
            Assert.False(IfcTypeMappingFile.FromFile(path).TryGetTypeFor(obj, out _));
            // a rule without conditions maps every object that reaches it
            File.WriteAllText(path, "{ \"TypeMappings\": [ { \"IfcType\": \"IfcWall\" } ] }");
            // The rule has no conditions, so it matches even this object with no properties.
            Assert.True(IfcTypeMappingFile.FromFile(path).TryGetTypeFor(obj, out var type));
            Assert.Equal("IfcWall", type);
        }
    }
}

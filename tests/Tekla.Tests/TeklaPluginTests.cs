/*
 * Tests the Tekla plug-in through the same remote calls the service makes. TeklaHost creates the
 * plug-in once on a dispatcher thread and is shared by every test. Each test instance resets the
 * library's static model and catalogs and builds the same small model of a column, a beam, a grid
 * and three views. Export and Request send a call through the plug-in's master client and block on
 * a reset event until its callback answers. After an export the tests open the project, find the
 * branch or sheet folder, and check the scene, the meshes and the SQLite property database through
 * Values and Extent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using SQLite;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tests.Shared;
using Xunit;

namespace Tekla.Tests
{
    // Tekla's part: the plug-in is created once (as Tekla creates it when the user first runs it), on a
    // thread whose dispatcher then runs, as Tekla's UI thread does; the service's requests reach it
    // through its own master client (AppTeklaMaster), which hands them to that dispatcher.
    public sealed class TeklaHost : IDisposable
    {
        /// <summary>
        /// A fresh folder for each host, so runs never see each other's files.
        /// </summary>
        public readonly string WorkingFolder = Path.Combine(Path.GetTempPath(), "tekla_tests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder in use
        /// before the constructor replaces it; Dispose puts it back.
        /// </summary>
        readonly string oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        readonly Dispatcher dispatcher;

        public TeklaHost()
        {
            Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;
            Dispatcher d = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // The plug-in is created on this thread, so its work is tied to the dispatcher
                // started below.
                new ObneRen.EvvirelPluginExport();
                d = Dispatcher.CurrentDispatcher;
                // Signalled before Dispatcher.Run, which blocks this thread until shutdown; d is
                // already set by then.
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            // The apartment state must be chosen before Start; a WPF dispatcher thread needs STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits for the thread, so dispatcher is never read before d has been assigned.
            ready.WaitOne();
            dispatcher = d;
        }

        public DorviLin.AppTeklaMaster Master => Evvirel.TeklaPlugin.appMaster;

        public void Dispose()
        {
            // The plug-in is shut down while its dispatcher still runs; only then is the
            // dispatcher stopped.
            Evvirel.TeklaPlugin.Instance.doShutdown();
            dispatcher.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            // A failed delete, for instance of a file still open, is ignored and leaves the folder
            // behind.
            try { Directory.Delete(WorkingFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit builds a new instance of this class for each test but one TeklaHost for all of them,
    /// so the plug-in lives across tests while the model is rebuilt for each test.
    /// </summary>
    public class TeklaPluginTests : IClassFixture<TeklaHost>
    {
        readonly TeklaHost host;
        Beam column, beam;

        public TeklaPluginTests(TeklaHost host)
        {
            this.host = host;
            // The model, user properties and materials live in static lists, so they are cleared
            // first; otherwise objects from earlier tests would remain in this one.
            Model.Clear();
            CatalogHandler.UserProperties.Clear();
            CatalogHandler.Materials.Clear();

            // the model: a concrete column with a user-defined attribute, a steel beam of a catalog material
            var model = new Model();
            // Created under the host's working folder so it is deleted with it; the reference
            // model test writes its files here.
            model.GetInfo().ModelPath = Directory.CreateDirectory(Path.Combine(host.WorkingFolder, "model")).FullName;
            model.GetInfo().ModelName = "Hall.db1";
            // The catalog defines FIRE_RATING, and the export reads the attribute through that
            // definition; S235JR becomes a catalog material, while C30/37 stays a plain material
            // string.
            CatalogHandler.UserProperties.Add(new UserPropertyItem { Name = "FIRE_RATING", Type = PropertyTypeEnum.TYPE_STRING });
            CatalogHandler.Materials.Add(new MaterialItem { MaterialName = "S235JR" });

            // Vertical and 3000 mm tall; the numbering series C 1 gives the assembly number C1
            // checked in the export test.
            column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "COLUMN", Class = "3", AssemblyNumber = new NumberingSeries("C", 1) };
            column.Profile.ProfileString = "400*400";
            column.Material.MaterialString = "C30/37";
            column.Insert();
            column.SetUserProperty("FIRE_RATING", "R60");

            beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = "BEAM", Class = "4", AssemblyNumber = new NumberingSeries("B", 1) };
            beam.Profile.ProfileString = "PL20*200";
            beam.Material.MaterialString = "S235JR";
            beam.Insert();

            new Grid { CoordinateX = "0 6000", LabelX = "A B", CoordinateY = "0 4000", LabelY = "1 2", CoordinateZ = "0 3000", LabelZ = "+0 +3000" }.Insert();

            new Tekla.Structures.Model.UI.View { Name = "3d" }.Insert();
            new Tekla.Structures.Model.UI.View { Name = "Plan" }.Insert();
            // Hidden, so GetViews is expected to leave it out.
            new Tekla.Structures.Model.UI.View { Name = "Closed", IsVisible = false }.Insert();
        }

        // the service GUI's export request, answered when the export has ended
        vim.ExportArgs Export(vim.ExportArgs args, DorviLin.AppCommon from = null) => Export(vim.ExportArgs.SerializeToBytes(args), from);

        vim.ExportArgs Export(byte[] request, DorviLin.AppCommon from = null)
        {
            byte[] answer = null;
            var done = new ManualResetEvent(false);
            // from is null unless a test passes its own client, as the reference model test does
            // with Gui.
            host.Master.rpcExport(from, request, a => { answer = a; done.Set(); }, new ralveto.ProgressAsyncBase());
            // Two minutes bound the wait; the message separates a missing answer from a failed
            // one.
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(2)), "no answer");
            return vim.ExportArgs.Deserialize(answer);
        }

        static vim.ExportArgs Args(string folderName, bool create = true)
        {
            int revisionId = 1, documentId = 1;
            // With create false no project is made and both ids stay 1, so the request names a
            // project that is not there.
            if (create)
                ExportedProject.Create(folderName, out revisionId, out documentId);
            return new vim.ExportArgs
            {
                project_folder_name = folderName,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true, grids = true, view = "3d" }
            };
        }

        /// <summary>
        /// Wraps any plug-in call of the form (sender, data, callback). It passes no sender, waits
        /// up to 30 seconds for the callback and returns the raw answer for the caller to
        /// deserialize.
        /// </summary>
        byte[] Request(Action<DorviLin.AppCommon, byte[], Action<byte[]>> rpc, byte[] data = null)
        {
            byte[] answer = null;
            var done = new ManualResetEvent(false);
            rpc(null, data, a => { answer = a; done.Set(); });
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "no answer");
            return answer;
        }

        [Fact]
        public void ExportWritesThePartsWithTheirHierarchyPropertiesAndMaterials()
        {
            var args = Args("tekla_export");
            var answer = Export(args);
            // Passes the plug-in's error message to the assertion, so a failed export shows why.
            Assert.True(answer.res == 0, answer.error_message);

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
            }
            var scene = ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out var meshes);
            // There are two entity storage files, one in the .cad folder and one for the scene;
            // the one outside .cad is taken.
            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => Path.GetFileName(Path.GetDirectoryName(f)) != ".cad");

            // each part's box: 6 faces of 2 triangles; its corners where the part is (millimetres)
            Assert.Equal(2, meshes.Count);
            // 6 faces of 2 triangles give 12 per part, with one mesh each for the column and the
            // beam.
            Assert.All(meshes, m => Assert.Equal(12, m.surfaces.Sum(s => s.face_count)));
            // the materials are named after the parts' materials, coloured by their class (3 green, 4 blue)
            Assert.Contains(scene.materials, m => m.name == "S235JR" && m.diffuse_color.z == 1 && m.diffuse_color.x == 0);
            Assert.Contains(scene.materials, m => m.name == "C30/37" && m.diffuse_color.y == 1 && m.diffuse_color.x == 0);

            using (var dbc = new SQLiteConnection(propsFile))
            {
                // the grid's levels (elevations in feet) and its lines, in the scene's plan (x = -X, z = -Y, feet)
                var levelsGrids = dbc.Table<ralveto.db.LevelGridData>().Single();
                Assert.Equal(new[] { "+0", "+3000" }, levelsGrids.levels.levels.Select(l => l.name));
                // 3000 mm / 304.8 mm per foot ≈ 9.843 ft, compared to 3 decimals.
                Assert.Equal(3000 / 304.8, levelsGrids.levels.levels[1].elevation, 3);
                Assert.Equal(new[] { "A", "B", "1", "2" }, levelsGrids.grids.grids.Select(g => g.name));
                var lineB = levelsGrids.grids.grids[1];
                // Line B lies at X = 6000 and runs along Y from 0 to 4000, so its start x is -6000
                // / 304.8 ≈ -19.685 ft and its end z is -4000 / 304.8 ≈ -13.123 ft.
                Assert.Equal(-6000 / 304.8, lineB.start.x, 3);
                Assert.Equal(-4000 / 304.8, lineB.end.z, 3);

                // Grouped by name, because several entities can share one display name.
                var names = Values(dbc, "LcOaSceneBaseUserName").ToLookup(v => v.Value, v => v.Key);
                // A raw query that reads only the id, parent and right columns of the Hierarhy
                // table.
                var parents = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy").ToDictionary(h => h.id, h => h.parent);
                // Each part is found by its material value, which differs between the two parts
                // here.
                int columnId = Values(dbc, "Material").Single(v => v.Value == "C30/37").Key;
                int beamId = Values(dbc, "Material").Single(v => v.Value == "S235JR").Key;

                // assembly number group > assembly > part
                int columnAssembly = parents[columnId];
                Assert.Contains(Values(dbc, "Id"), v => v.Key == columnAssembly && v.Value == column.GetAssembly().Identifier.GUID.ToString());
                Assert.Contains(Values(dbc, "Assembly Number"), v => v.Key == columnAssembly && v.Value == "C1");
                Assert.Contains(names["C1- COLUMN"], id => id == parents[columnAssembly]);
                // The beam belongs to a different assembly.
                Assert.NotEqual(columnAssembly, parents[beamId]);

                // the part's properties, its user-defined attribute (read through the catalog's definition) and catalog material
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib");
                // The attribute appears in two categories: the part's user properties and the
                // catalog-defined attributes.
                Assert.Contains(attribs, a => a.display_name == "FIRE_RATING" && a.category_display_name == "User Properties");
                Assert.Contains(attribs, a => a.display_name == "FIRE_RATING" && a.category_display_name == "User-defined attributes");
                // Values matches both attribute rows, so the column shows R60 once for each
                // category.
                Assert.Equal(new[] { "R60", "R60" }, Values(dbc, "FIRE_RATING").Where(v => v.Key == columnId).Select(v => v.Value));
                Assert.Contains(Values(dbc, "Profile"), v => v.Key == beamId && v.Value == "PL20*200");
                Assert.Contains(Values(dbc, "Phase Name"), v => v.Key == columnAssembly && v.Value == "Phase 1");

                // a part's id is the IFC form of its GUID (22 characters), under its assembly's path
                var ids = dbc.Query<EntityValue>("SELECT e.entity_id AS Key, e.value_id AS Value FROM EntityAttribValue2 e JOIN Attrib a ON a.id = e.attrib_id WHERE a.name = 'evvirel_id'")
                    .ToDictionary(v => v.Key, v => (ulong)long.Parse(v.Value));
                var columnIfcId = Evvirel.IfcGuidConversion.ConvertToIfcGuid(column.Identifier.GUID).value;
                Assert.Equal(22, columnIfcId.Length);
                var assemblyIfcId = Evvirel.IfcGuidConversion.ConvertToIfcGuid(column.GetAssembly().Identifier.GUID).value;
                // The expected hash is a path built from the group name, then the assembly's IFC
                // id, then the part's.
                Assert.Equal(vim.EntityPath.CreateFromName("C1- COLUMN").AppendAuthoringToolId(assemblyIfcId).AppendAuthoringToolId(columnIfcId).Hash, ids[columnId]);
            }
        }

        [Fact]
        public void ExportMistakesAreAnsweredAsFailures()
        {
            // a request that is not export arguments
            var answer = Export(new byte[] { 0xFF, 0xFF, 0xFF });
            // Unparsable bytes are answered with res -3 and a message, instead of an exception in
            // the caller.
            Assert.Equal(-3, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));

            // a project that is not there: the export stops, and says why
            answer = Export(Args("tekla_missing_project", create: false));
            // The failure is answered as RequestCancelled, and the message names the step that
            // failed.
            Assert.Equal((int)amazon.lib.Result.RequestCancelled, answer.res);
            Assert.StartsWith("Export 3D: exception", answer.error_message);

            // the plug-in is free again: the next export runs
            Assert.Equal(0, Export(Args("tekla_after_failure")).res);
        }

        // The service GUI, which asked for the export: the requests the plug-in sends it are kept.
        class Gui : DorviLin.AppCommon
        {
            /// <summary>
            /// Post runs on the plug-in's thread, so the list is locked both here and where the
            /// test reads it.
            /// </summary>
            public readonly List<DorviLin.Router.Msg> posted = new List<DorviLin.Router.Msg>();
            public Gui() : base(new DorviLin.AppConfig { type = DorviLin.AppType.ShareGUI }) { }
            public override int PeerID => 2;
            public override bool IsConnected => true;
            /// <summary>
            /// Returning itself as master makes the plug-in's messages for the GUI end in Post,
            /// where they are kept.
            /// </summary>
            public override DorviLin.AppCommon AppMaster => this;
            public override void Post(DorviLin.Router.Msg msg) { lock (posted) posted.Add(msg); }
        }

        [Fact]
        public void VisibleIfcReferenceModelsAreSentToTheGuiForImport()
        {
            var modelPath = new Model().GetInfo().ModelPath;
            // Three of the files exist on disk; missing.ifc, inserted below, has none.
            foreach (var file in new[] { "site.ifc", "hidden.ifc", "notes.dwg" })
                File.WriteAllText(Path.Combine(modelPath, file), "");
            // 3048 mm is 10 ft, the x expected below; the rotation is 90 degrees.
            new ReferenceModel { Filename = "site.ifc", Position = new Point(3048, 0, 0), Rotation = 90 }.Insert();
            new ReferenceModel { Filename = "hidden.ifc", Visibility = ReferenceModel.VisibilityEnum.HIDDEN }.Insert();
            new ReferenceModel { Filename = "notes.dwg" }.Insert();
            // Only site.ifc is expected to be sent: hidden.ifc is hidden, notes.dwg is not IFC and
            // missing.ifc has no file.
            new ReferenceModel { Filename = "missing.ifc" }.Insert();

            var gui = new Gui();
            Assert.Equal(0, Export(Args("tekla_references"), gui).res);

            DorviLin.MsgRPC request;
            lock (gui.posted)
                request = gui.posted.Select(m => DorviLin.MsgRPC.Deserialize(m.buf)).Single(r => r.method == "RpcRequest_DirectImport_ImportModels");
            var model = vim.Rpc.ImportModelsRequest.Deserialize(request.data).Models.Single();
            Assert.Equal(Path.Combine(modelPath, "site.ifc"), model.Path);
            // placed at its position in feet, turned 90 degrees (about the scene's Y)
            Assert.Equal(10, model.ParentTransform.Orig.x, 6);
            Assert.Equal(-1, model.ParentTransform.BasisX.z, 6);
            Assert.Equal(1, model.ParentTransform.BasisZ.x, 6);
        }

        [Fact]
        public void GetViewsAnswersTheOpenModelViews()
        {
            var answer = vim.ExportNightViewsAndWorksets.Deserialize(Request(host.Master.rpcRequestGetViews));
            // Closed is left out because it is not visible.
            Assert.Equal(new[] { "3d", "Plan" }, answer.views.Select(v => v.name));
        }

        [Fact]
        public void IsSelectedAnswersWhetherTheUserPickedAnything()
        {
            // Nothing is selected in a freshly built model, so the first answer is false.
            Assert.False(DorviLin.MsgArg.Deserialize(Request(host.Master.rpcRequestIsSelected)).asBool.val);
            // Selects the beam in the UI selection, which the second request then sees.
            new Tekla.Structures.Model.UI.ModelObjectSelector().Select(new ArrayList { beam });
            Assert.True(DorviLin.MsgArg.Deserialize(Request(host.Master.rpcRequestIsSelected)).asBool.val);
        }

        [Fact]
        public void SwitchbackFromAnIssueOrAClashSelectsItsObjects()
        {
            // The plug-in finds the object by the IFC form of its GUID, the same id form the
            // export writes.
            var request = new vim.Switchback.From3d_Request
            {
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = Evvirel.IfcGuidConversion.ConvertToIfcGuid(beam.Identifier.GUID).value } }
            };
            var answer = vim.Switchback.PlainResponse.Deserialize(Request(host.Master.RpcRequest_Switchback_FromIssue, vim.Switchback.From3d_Request.SerializeToBytes(request)));
            Assert.Equal(vim.Switchback.Result.Success, answer.Result);

            var selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            Assert.Equal(1, selected.GetSize());
            Assert.True(selected.MoveNext());
            // The same instance, not merely an equal object.
            Assert.Same(beam, selected.Current);

            // a clash's objects, through the same selection
            var clash = new vim.Switchback.FromClash_Request
            {
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = Evvirel.IfcGuidConversion.ConvertToIfcGuid(column.Identifier.GUID).value } }
            };
            // The clash call goes through the same selection; the first selected object must now
            // be the column.
            answer = vim.Switchback.PlainResponse.Deserialize(Request(host.Master.RpcRequest_Switchback_FromClash, vim.Switchback.FromClash_Request.SerializeToBytes(clash)));
            Assert.Equal(vim.Switchback.Result.Success, answer.Result);
            selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            Assert.True(selected.MoveNext());
            Assert.Same(column, selected.Current);
        }

        [Fact]
        public void SwitchbackFromASheetOpensItsDrawing()
        {
            var handler = new Tekla.Structures.Drawing.DrawingHandler();
            // Drawings is static, so drawings left by earlier tests are cleared.
            Tekla.Structures.Drawing.DrawingHandler.Drawings.Clear();
            Tekla.Structures.Drawing.DrawingHandler.Drawings.Add(new Tekla.Structures.Drawing.Drawing { Mark = "[A.1]", Name = "Plan" });
            Tekla.Structures.Drawing.DrawingHandler.Drawings.Add(new Tekla.Structures.Drawing.Drawing { Mark = "[A.2]", Name = "Section" });
            // No drawing is open before the call, so an active Section afterwards can only come
            // from the switchback.
            handler.CloseActiveDrawing();

            // The sheet's guid is the drawing's mark, which is how [A.2] leads to Section.
            var request = new vim.Switchback.From2d_Request { Sheet = new vim.SMarker.Sheet { guid = "[A.2]" } };
            var answer = vim.Switchback.PlainResponse.Deserialize(Request(host.Master.RpcRequest_Switchback_From2d, vim.Switchback.From2d_Request.SerializeToBytes(request)));
            Assert.Equal(vim.Switchback.Result.Success, answer.Result);
            Assert.Equal("Section", handler.GetActiveDrawing()?.Name);
        }

        [Fact]
        public void CustomPositioningsPlaceTheModelInEachBasePointsCoordinates()
        {
            // Base point at east 100000, north 200000 and elevation 500 mm, placed at model point
            // (3000, 1000, 0) and turned by π/6 from north.
            var survey = new BasePoint { Name = "Survey", EastWest = 100000, NorthSouth = 200000, Elevation = 500, LocationInModelX = 3000, LocationInModelY = 1000, LocationInModelZ = 0, AngleToNorth = Math.PI / 6 };
            survey.Insert();

            var list = vim.Positionings.Deserialize(Request(host.Master.RpcRequest_Positionings_RpcGetCustomPositionings)).list;
            var transform = list.Single(p => p.Name == "Survey").Transform;
            // a point given in the base point's coordinates (millimetres), where Tekla puts it in the model: the positioning
            // takes it back there (feet)
            var model = survey.ConvertFromBasePoint(new Point(101000, 202000, 800));
            // The model coordinates in mm are divided by 304.8 into feet before the transform is
            // applied.
            var placed = transform.TransformPoint(new vim.Vector3d(model.X / 304.8, model.Y / 304.8, model.Z / 304.8));
            // The transform must give back the base point coordinates, here 101000 / 304.8 ≈
            // 331.365 ft, to 6 decimals.
            Assert.Equal(101000 / 304.8, placed.x, 6);
            Assert.Equal(202000 / 304.8, placed.y, 6);
            Assert.Equal(800 / 304.8, placed.z, 6);
        }

        [Fact]
        public void SelectedDrawingsArePrintedAndTheirSheetsSizedFromThePdf()
        {
            // the product's location, whose Bin\ holds the print options; Tekla's printer is in the host's bin folder
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Daltalia LLC\Beldelin"))
                key.SetValue("Location", AppDomain.CurrentDomain.BaseDirectory);
            var drawings = Tekla.Structures.Drawing.DrawingHandler.Drawings;
            drawings.Clear();
            // Marked out of date so the test can show that the export updates it before printing.
            var plan = new Tekla.Structures.Drawing.Drawing { Mark = "[A.1]", Name = "Plan", Title1 = "Level 1", UpToDateStatus = Tekla.Structures.Drawing.DrawingUpToDateStatus.PartsWereModified };
            plan.Sheet = new Tekla.Structures.Drawing.ContainerView { Width = 420, Height = 297 };
            // Its ExtremaCenter (3000, 2000, 0) becomes the viewport Id checked below.
            plan.Sheet.Views.Add(new Tekla.Structures.Drawing.View { Origin = new Point(20, 30, 0), Width = 200, Height = 150, ExtremaCenter = new Point(3000, 2000, 0) });
            drawings.Add(plan);
            drawings.Add(new Tekla.Structures.Drawing.Drawing { Mark = "[A.2]", Name = "Section" });

            var args = Args("tekla_sheets");
            // Only sheets, and of those only [A.1]; [A.2] must not be printed.
            args.export_params = new vim.ExportParams { sheets = true, string_sheets = new List<string> { "[A.1]" } };
            string sheetFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                sheetFolder = prj.GetSheetFolderPath();
            }
            // The service's preview generator makes each printed sheet's thumbnail; it isn't running here.
            var previews = new global::Tests.Shared.SheetPreviews(sheetFolder, makeFolder: false);
            var answer = Export(args);
            previews.Dispose();
            Assert.True(answer.res == 0, answer.error_message);

            // only the selected drawing was printed, brought up to date first and closed after
            Assert.StartsWith("%PDF-", File.ReadAllText(Assert.Single(previews.Printed)));
            Assert.Equal(Tekla.Structures.Drawing.DrawingUpToDateStatus.DrawingIsUpToDate, plan.UpToDateStatus);
            // The drawing opened for printing is closed again.
            Assert.Null(new Tekla.Structures.Drawing.DrawingHandler().GetActiveDrawing());
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                // The drawing that was not selected has no stored sheet.
                Assert.Null(prj.GetSheet("[A.2]"));
                // the page size of the printed PDF (A3 landscape, in mm), the drawing's view as its viewport
                var sheet = prj.GetSheet("[A.1]").body.sheet;
                // Name and Title1 are joined with " - ".
                Assert.Equal("Plan - Level 1", sheet.name);
                // The PDF page size, 420 by 297 mm, becomes the outline's maximum corner, compared
                // to 1 decimal.
                Assert.Equal(420, sheet.outline.maxPt.x, 1);
                Assert.Equal(297, sheet.outline.maxPt.y, 1);
                Assert.Equal(new Point(3000, 2000, 0).ToString(), Assert.Single(sheet.viewPorts).Id);
            }
        }

        // OnSheets shows the WPF SheetsWindow (no WPF here); what it fills the window with, and hands back to the export
        // as the chosen sheets' guids, is the list of the drawings that can be printed.
        [Fact]
        public void TheSheetPickerOffersTheDrawingsWithASheetByTheirMark()
        {
            var drawings = Tekla.Structures.Drawing.DrawingHandler.Drawings;
            drawings.Clear();
            drawings.Add(new Tekla.Structures.Drawing.Drawing { Mark = "[A.1]", Name = "Plan", Title1 = "Level 1" });
            // The test expects the drawing given an empty ContainerView to be left out of the
            // list.
            drawings.Add(new Tekla.Structures.Drawing.Drawing { Mark = "[A.2]", Name = "Empty", Sheet = new Tekla.Structures.Drawing.ContainerView() });

            var sheet = Assert.Single(Evvirel.Sheets.GetListSheets().m_sheets);
            // The picker names a drawing Mark-Name-Title1 and keeps the mark as its guid.
            Assert.Equal("[A.1]-Plan-Level 1", sheet.name);
            Assert.Equal("[A.1]", sheet.guid);
        }

        // A column whose profile gives no solid is drawn as two crossed ribbons along its axis, 20 mm wide.
        [Fact]
        public void AColumnWithoutASolidIsDrawnAsCrossedRibbons()
        {
            // Placed at x = 9000, apart from the other parts; only this post is selected for the
            // export.
            var post = new Beam(new Point(9000, 0, 0), new Point(9000, 0, 3000)) { Name = "POST", Class = "3", AssemblyNumber = new NumberingSeries("P", 1) };
            post.Profile.ProfileString = "HEA300";
            post.Insert();

            var meshes = ExportSelected(post, "tekla_ribbons", out var sceneFile);
            // the ribbons span the column's height and reach out in X and Y
            var extent = Extent(sceneFile, Assert.Single(meshes, m => m.surfaces.Sum(s => s.face_count) == 8));
            // A positive extent on every axis shows the ribbons cross in plan and span the height.
            Assert.True(extent[0] > 0 && extent[1] > 0 && extent[2] > 0, string.Join(", ", extent));
        }

        // A bar without a solid is drawn as a square prism of its diameter around each leg, here one running diagonally in plan.
        [Fact]
        public void ADiagonalBarIsDrawnAsAPrismOfItsDiameter()
        {
            // The leg runs diagonally in plan at a constant height of 500, so a nonzero z extent
            // can only come from the prism's own thickness.
            var bar = new Reinforcement { Diameter = 16 };
            bar.Polygon.Add(new Point(0, 0, 500));
            bar.Polygon.Add(new Point(1000, 1000, 500));
            bar.Insert();

            var meshes = ExportSelected(bar, "tekla_bar", out var sceneFile);
            // The bar is expected to give exactly one mesh.
            var extent = Extent(sceneFile, Assert.Single(meshes));
            Assert.True(extent[2] > 0, string.Join(", ", extent));
        }

        // The meshes of an export of the selection, here one object (the stand-in's view box finds no object without a solid).
        List<vimexp.MeshDesc> ExportSelected(ModelObject obj, string folderName, out string sceneFile)
        {
            // The selection must be set before the export, because only_selected limits the export
            // to what is selected.
            new Tekla.Structures.Model.UI.ModelObjectSelector().Select(new ArrayList { obj });
            var args = Args(folderName);
            args.only_selected = true;
            var answer = Export(args);
            Assert.True(answer.res == 0, answer.error_message);
            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
            }
            // Exactly one scene file is expected in the branch.
            sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            ExportedProject.ReadScene(sceneFile, out var meshes);
            return meshes;
        }

        // A mesh's size along x, y and z, from its positions, stored after its indexes at its storage offset.
        static float[] Extent(string sceneFile, vimexp.MeshDesc mesh)
        {
            using (var reader = new BinaryReader(File.OpenRead(sceneFile)))
            {
                // The mesh's storage starts with an int32 index count followed by the indexes, 4
                // bytes each, which are skipped; then come an int32 float count and the floats as
                // x, y, z triples.
                reader.BaseStream.Seek(mesh.storage.offset, SeekOrigin.Begin);
                reader.ReadBytes(reader.ReadInt32() * 4);
                var p = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadSingle()).ToArray();
                // For axis a, every third float starting at offset a belongs to that axis, and the
                // extent is max minus min; for example, the triangle (0,0,0), (1,0,0), (0,1,0)
                // gives 1, 1, 0.
                return Enumerable.Range(0, 3).Select(a => p.Where((v, i) => i % 3 == a).Max() - p.Where((v, i) => i % 3 == a).Min()).ToArray();
            }
        }

        /// <summary>
        /// Row shape for the queries here: the columns are aliased Key and Value and mapped by
        /// name, so one class serves table numbers, entity ids and values.
        /// </summary>
        class EntityValue
        {
            public int Key { get; set; }
            public string Value { get; set; }
        }

        // entity id and text value of an attribute, from the value tables its rows are in
        static List<EntityValue> Values(SQLiteConnection dbc, string attribName)
        {
            var values = new List<EntityValue>();
            // Here Key holds a value table number; the attribute is matched by name or display
            // name, so one name can reach several tables.
            foreach (var table in dbc.Query<EntityValue>("SELECT DISTINCT table_num AS Key FROM Attrib WHERE ? IN (name, display_name)", attribName))
                values.AddRange(dbc.Query<EntityValue>(string.Format("SELECT e.entity_id AS Key, CAST(v.value AS TEXT) AS Value FROM EntityAttribValue{0} e JOIN Attrib a ON a.id = e.attrib_id JOIN Value{0} v ON v.id = e.value_id WHERE ? IN (a.name, a.display_name)", table.Key), attribName));
            return values;
        }
    }
}

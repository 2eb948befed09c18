using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static Viewer.Tests.StartedViewer;
using application.logic;
using aux;
using Measurements2D;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Sheets through the viewer's own classes in the viewer started in this process (StartedViewer):
    /// a PDF imported by SheetsImport into a project that is loaded (behind the sign-in, done against the cloud
    /// stand-in: change operations need a signed-in user), a measurement on it after the calibration dialog's custom
    /// scale, the sheets exported by SheetExportToPDFHandler. PDF files answer the file dialogs (the PCNativeDialogs
    /// stand-in's NATIVE_DIALOG_ANSWER).
    /// </summary>
    [Collection("StartedViewer")]
    public class SheetsTests : IDisposable
    {
        readonly StartedViewer viewer;
        readonly string folder;
        CloudServer.Server server;

        public SheetsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            folder = Directory.CreateDirectory(Path.Combine(viewer.Home, "sheets-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", null);
            server?.Dispose();
        }

        // A PDF of the given page sizes (points), each page its own MediaBox.
        string WritePdf(string name, params (int w, int h)[] pages)
        {
            var kids = string.Join(" ", pages.Select((p, i) => $"{3 + i} 0 R"));
            var text = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n"
                + $"2 0 obj << /Type /Pages /Count {pages.Length} /Kids [{kids}] >> endobj\n"
                + string.Concat(pages.Select((p, i) => $"{3 + i} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.w} {p.h}] >> endobj\n"))
                + "trailer << /Root 1 0 R >>\n%%EOF\n";
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        // Signs in as the login screen does (RevisionControl.LoginAsync) against a cloud stand-in of this process.
        void SignIn()
        {
            if (vim.UserInfo.IsLogin)
                return;
            server = SignInTests.StartCloud(Path.Combine(folder, "cloud"));
            amazon.lib.Web.EvvirelDomain = server.Url;
            amazon.lib.Web.ServersList = null;
            var login = Singleton<RevisionControl>.Instance.LoginAsync("sheets@example.com", "secret1", amazon.lib.Web.ServersList.all_nodes[0]);
            StartedViewer.Frames(500, () => login.IsCompleted);
            Assert.True(vim.UserInfo.IsLogin);
        }

        static ralveto.Project project;

        // A local project loaded as the viewer's current one (one for the sheets tests: the viewer's project change
        // goes through other windows' handlers on blank controls), the PDF's pages listed for import by SheetsImport.
        ralveto.Project LoadProjectAndImport(string pdf)
        {
            SignIn();
            if (project == null)
            {
                // the local service's client, as Platform.Run starts it with StartupSettings.RunDorviLin (the loaded
                // project's branch-change handler reads its host DB lock)
                DorviLin.ViewerMaster.Initialize();
                ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(viewer.Home, "projects");
                Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
                project = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("sheets"));
                Assert.True(project.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
                // the project is set before its change handlers run; other windows' handlers (SuperTopToolbar's combo
                // box) fault on their blank controls
                try { LoadedProject.Instance = project; } catch (NullReferenceException) { }
            }
            Assert.Same(project, LoadedProject.Instance);
            Import(pdf);
            return project;
        }

        // The sheets Done added from the file.
        static List<ralveto.Project.Sheet> SheetsOf(ralveto.Project project, string name) =>
            project.GetListSheets().Where(s => s.path.Last().StartsWith(name)).OrderBy(s => s.PageNumber).ToList();

        // The import screen's steps: the file dialog, the pages listed (a progress screen), Done (a progress screen).
        static void Import(string file)
        {
            var import = SheetsImport.Instance;
            var features = Singleton<FeaturesController>.Instance;
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", file);
            import.SelectFilesFromFileSystemAndImport(null);
            RunProgress(() => features.CurrentState == ScreensEnum.SHEETS_IMPORT_SCREEN);
        }

        static void Done()
        {
            ((UnityEngine.UI.Button)Field(SheetsImport.Instance, "Done")).onClick.Invoke();
            RunProgress(() => Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEETS_GALLERY_SCREEN);
        }

        // As IssuesTests: on the stand-in's blank windows the change to PROGRESS_SCREEN may fault in another window's
        // handler before the progress screen starts its runner; then (the process not started) its view is hidden and
        // the runner it makes is started here.
        static void RunProgress(Func<bool> done)
        {
            var controller = Singleton<ui.screens.ProgressScreenController>.Instance;
            StartedViewer.Frames(5);
            var process = controller.CurrentProcess;
            if (process != null && process.ExecutionState == async.ExecutionStateEnum.ReadyToStart)
            {
                controller.Holder.setEnabled(false);
                new async.UnityProcessRuner(controller, process).Run();
            }
            StartedViewer.Frames(1000, done);
            Assert.True(done());
            // a screen change inside the process (the export's end turns back from the progress screen) faults in
            // another window's handler (SuperTopToolbar's menus on blank controls), which ends its coroutine before the
            // process completes: it is marked completed so the progress screen's queue goes on
            process = controller.CurrentProcess;
            StartedViewer.Frames(20, () => process == null || process.IsCompleted);
            if (process != null && !process.IsCompleted)
                process.ExecutionState = async.ExecutionStateEnum.Completed;
            StartedViewer.Frames(5);
        }

        // Import: one item a page of the PDF; Done adds them to the loaded project as sheets, the PDF and the page's
        // preview stored in the project. A file that is not a PDF gives one failed item, which Done leaves out.
        [Fact]
        public void ImportPdfAddsOneSheetAPageAndLeavesOutAFileThatIsNotAPdf()
        {
            var project = LoadProjectAndImport(WritePdf("A-101 Plans.pdf", (842, 595), (595, 842)));
            var count = project.GetListSheets().Count;
            var import = SheetsImport.Instance;
            Assert.Equal(new[] { 0, 1 }, import.items.Select(i => i.pageIndx));
            Assert.All(import.items, i => Assert.False(i.isFailedDocumentStub));
            Done();

            var sheets = SheetsOf(project, "A-101");
            Assert.Equal(new[] { 0, 1 }, sheets.Select(s => s.PageNumber));
            Assert.Equal(count + 2, project.GetListSheets().Count);
            Assert.All(sheets, s => Assert.True(s.Body.IsLocalExist(ralveto.Project.ContentSubtype.Sheet)));
            Assert.All(sheets, s => Assert.True(s.Body.IsLocalExist(ralveto.Project.ContentSubtype.Preview)));

            var notPdf = Path.Combine(folder, "notes.pdf");
            File.WriteAllText(notPdf, "meeting notes");
            Import(notPdf);
            Assert.True(import.items.Single().isFailedDocumentStub);
            Done();
            Assert.Equal(count + 2, project.GetListSheets().Count);
        }

        // Export: the sheets to one PDF (the save dialog's answer), a page each, of the imported pages' sizes, in order.
        [Fact]
        public void ExportWritesAPdfOfTheSheetsPages()
        {
            var project = LoadProjectAndImport(WritePdf("A-102 Sections.pdf", (842, 595), (595, 842)));
            Done();
            var sheets = SheetsOf(project, "A-102");
            var output = Path.Combine(folder, "export", "sections.pdf");
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", output);
            new SheetExportToPDFHandler().Export(sheets, new ExportToPdfOptions { pdfFormat = ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE });
            // the handler's end of export turns back from the progress screen
            RunProgress(() => Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEETS_GALLERY_SCREEN);

            var pdf = File.ReadAllText(output);
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("/Type /Pages /Count 2 ", pdf);
            Assert.InRange(pdf.IndexOf("/MediaBox [0 0 842.00 595.00]"), 0, pdf.IndexOf("/MediaBox [0 0 595.00 842.00]"));
        }

        // Measuring after calibration: the calibration dialog's custom scale, its page length picked on the sheet (10 mm,
        // as PickFromSheetSubmode hands it in feet) and its scene length typed (1 m, in the scene units the dialog
        // shows), on the whole page's viewport as CalibrationMode saves it; the measurement's calculator (as
        // SheetMeasurement makes it) measures a line over 0.8 of an A4 page's width (842 points: 237.6 mm) as 23.76 m.
        // A calibration picked with zero length gives no scale: OK stays disabled and chooses nothing.
        [Fact]
        public void CalibratedMeasurementAndAZeroLengthCalibration()
        {
            var dialog = Singleton<CalibrationDialog>.Instance;
            var customTab = Field(dialog, "customTab");
            var sceneInput = (UnityEngine.UI.InputField)Field(Field(customTab, "sceneValueInput"), "input");
            var sceneUnits = (CalibrationDialogSceneUnitsDropdown)Field(customTab, "sceneUnitsDropdown");
            var ok = (UnityEngine.UI.Button)Field(dialog, "okButton");
            CalibrationData? chosen = null;

            dialog.Open(data => chosen = data, () => { }, Enumerable.Empty<ePresetScale>);
            dialog.OpenAndSetSheetData(0);
            sceneInput.text = "1";
            Assert.False(ok.interactable);
            ok.onClick.Invoke();
            Assert.Null(chosen);

            dialog.Open(data => chosen = data, () => { }, Enumerable.Empty<ePresetScale>);
            dialog.OpenAndSetSheetData(10 / 304.8);
            sceneInput.text = Measurement2DUnitsConverter.FormatSceneSegmentToInputString(
                Measurement2DUnitsConverter.FromDecimalFeet(1 / 0.3048, sceneUnits.current), sceneUnits.current);
            Assert.True(ok.interactable);
            ok.onClick.Invoke();
            Assert.NotNull(chosen);

            var viewport = new CustomViewport { IsWholePage = true };
            viewport.ApplyCalibrationData(chosen.Value);
            var calculator = new CustomViewportDistanceCalculator(new UnityEngine.Vector2(842, 595), new List<CustomViewport> { viewport });
            Assert.True(calculator.TryCalculate(new[] { new Edge(new UnityEngine.Vector2(0.1f, 0.5f), new UnityEngine.Vector2(0.9f, 0.5f)) }, out var distances));
            Assert.Equal(23.763, Measurement2DUnitsConverter.FromDecimalFeet(distances[0], eSceneUnits.Meters), 2);
        }

        // Recalibrating a viewport that has a custom scale: the dialog opens with that scale (as CalibrationMode opens it
        // for the selected viewport), OK is enabled and hands the same scale back.
        [Fact]
        public void RecalibrationOpensWithTheViewportsCustomScaleAndKeepsIt()
        {
            var dialog = Singleton<CalibrationDialog>.Instance;
            var ok = (UnityEngine.UI.Button)Field(dialog, "okButton");
            var scale = new CustomScale { PageValue = 10, PageUnits = ePageUnits.Millimeters, SceneValue = 1, SceneUnits = eSceneUnits.Meters };
            CalibrationData? chosen = null;

            dialog.OpenWithData(new CalibrationData { UsePreset = false, CustomScale = scale }, data => chosen = data, () => { }, Enumerable.Empty<ePresetScale>);
            Assert.True(ok.interactable);
            ok.onClick.Invoke();
            Assert.NotNull(chosen);
            Assert.False(chosen.Value.UsePreset);
            Assert.Equal(scale, chosen.Value.CustomScale);
        }
            // View and compare: a sheet opened in the full view (SheetFullscreenLogic.Open) loads its page into the presenter's
        // vector view (842 points wide); another sheet chosen to compare (as the compare picker hands its choice to
        // CompareWith) loads into the compare presenter (1190 points) and the first page's image draws through the compare
        // material: the second page's texture over it, in overlay mode, blue and red at the A_100_100_B colours' alphas.
        // Clicking the first sheet fades the second out; single mode shows the first only; leaving the compare draws the
        // page as before. A compare with no sheet is refused and changes nothing.
        [Fact]
        public void ViewASheetAndCompareItWithAnother()
        {
            var project = LoadProjectAndImport(WritePdf("A-201 Plans.pdf", (842, 595), (1190, 842)));
            Done();
            var sheets = SheetsOf(project, "A-201");
            var logic = LSingleton<SheetFullscreenLogic>.Instance;
            var screen = Singleton<SheetFullViewScreen>.Instance;
            logic.Open(new SheetOpenData(sheets[0].UUID, SheetOpenData.Mode.NORMAL));
            StartedViewer.Frames(300, () => screen.presenter.HasContent.Value);
            Assert.Equal(ScreensEnum.SHEET_FULLVIEW_SCREEN, Singleton<FeaturesController>.Instance.CurrentState);
            Assert.True(screen.presenter.HasContent.Value);
            var view = (PDVFSheetView5)Field(Field(screen.presenter, "ui"), "pdvfView");
            Assert.Equal(842f, view.WidthInPoints);
            var image = (UnityEngine.UI.Image)Field(view, "img");
            var compareMaterial = (UnityEngine.Material)Field(view, "compareMaterial");
            Assert.NotSame(compareMaterial, image.material);

            var compareWith = typeof(SheetFullscreenLogic).GetMethod("CompareWith", BindingFlags.NonPublic | BindingFlags.Instance);
            compareWith.Invoke(logic, new object[] { null });
            StartedViewer.Frames(5);
            Assert.NotSame(compareMaterial, image.material);
            compareWith.Invoke(logic, new object[] { SheetRevision.GenerateLastVersion(GeneralHelper.CreateNN(sheets[1]).Value).nn });
            StartedViewer.Frames(300, () => image.material == compareMaterial);
            var compareView = (PDVFSheetView5)Field(Field(screen.comparePresenter, "ui"), "pdvfView");
            Assert.Equal(1190f, compareView.WidthInPoints);
            var material = image.material;
            Assert.Same(compareMaterial, material);
            Assert.Same(((UnityEngine.UI.Image)Field(compareView, "img")).sprite.texture, material.GetTexture("_SecondTex"));
            Assert.Equal(0, material.GetInt("_Mode"));
            Assert.Equal(new UnityEngine.Color(0, 0, 1, 1), material.GetColor("_Color"));
            Assert.Equal(new UnityEngine.Color(1, 0, 0, 1), material.GetColor("_SecondColor"));

            var shared = (SheetFullscreenLogic.SharedData)Field(logic, "shared");
            shared.Compare_FirstSheetClicked();
            Assert.Equal(new UnityEngine.Color(1, 0, 0, 0), material.GetColor("_SecondColor"));
            shared.Compare_SetSingleMode();
            Assert.Equal(1, material.GetInt("_Mode"));

            typeof(SheetFullscreenLogic).GetMethod("ExitCompare", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(logic, null);
            Assert.NotSame(compareMaterial, image.material);
        }
    }
}

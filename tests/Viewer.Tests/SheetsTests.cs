using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using application.logic;
using aux;
using Xunit;
using StandInPlayer = UnityEngine.StandIn.Player;

namespace Viewer.Tests
{
    /// <summary>
    /// Sheets (issue 21) through the viewer's own classes in this process: the scene is the Player's (stubs/Unity),
    /// loaded once, its start run for a few frames; frames are run until the job's result is there. PDF files answer
    /// the viewer's file dialogs (PCNativeDialogs stand-in: NATIVE_DIALOG_ANSWER).
    /// </summary>
    public class SheetsTests
    {
        static readonly object sceneLock = new object();

        static void LoadScene()
        {
            lock (sceneLock)
            {
                if (UnityEngine.Object.FindObjectOfType<Platform>() != null)
                    return;
                StandInPlayer.Initialize();
                Player.ViewerScene.Load(typeof(Platform).Assembly);
                RunFrames(5);
            }
        }

        static void RunFrames(int frames, Func<bool> until = null)
        {
            for (int i = 0; i < frames && (until == null || !until()); i++)
            {
                StandInPlayer.Frame();
                System.Threading.Thread.Sleep(10);
            }
        }

        // A PDF of the given page sizes (points), each page its own MediaBox.
        static string WritePdf(string folder, string name, params (int w, int h)[] pages)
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

        static ralveto.Project NewProject(string folder)
        {
            var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder));
            Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
            return prj;
        }

        // Import: the file dialog answers a PDF; SheetsImport lists one item a page, Done adds them to the loaded
        // project as sheets, their PDF and preview stored in the project. A file that is not a PDF gives no page.
        [Fact]
        public void ImportPdfAddsOneSheetAPageToTheProject()
        {
            LoadScene();
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sheets-" + Guid.NewGuid().ToString("N"))).FullName;
            var pdf = WritePdf(folder, "A-101 Plans.pdf", (842, 595), (595, 842));
            var project = NewProject(Path.Combine(folder, "project"));
            // the project is set before the change handlers run; other windows' handlers (SuperTopToolbar's combo
            // box) fault on their blank controls
            try { LoadedProject.Instance = project; } catch (NullReferenceException) { }
            Assert.Same(project, LoadedProject.Instance);
            var import = SheetsImport.Instance;
            var features = Singleton<FeaturesController>.Instance;

            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", pdf);
            import.SelectFilesFromFileSystemAndImport(null);
            RunFrames(300, () => features.CurrentState == ScreensEnum.SHEETS_IMPORT_SCREEN);
            Assert.Equal(ScreensEnum.SHEETS_IMPORT_SCREEN, features.CurrentState);
            Assert.Equal(new[] { 0, 1 }, import.items.Select(i => i.pageIndx));
            Assert.All(import.items, i => Assert.False(i.isFailedDocumentStub));

            var done = (UnityEngine.UI.Button)typeof(SheetsImport).GetField("Done", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(import);
            done.onClick.Invoke();
            RunFrames(300, () => project.GetListSheets().Count == 2);

            var sheets = project.GetListSheets().OrderBy(s => s.PageNumber).ToList();
            Assert.Equal(2, sheets.Count);
            Assert.Equal(new[] { 0, 1 }, sheets.Select(s => s.PageNumber));
            Assert.All(sheets, s => Assert.True(s.Body.IsLocalExist(ralveto.Project.ContentSubtype.Sheet)));
            Assert.All(sheets, s => Assert.True(s.Body.IsLocalExist(ralveto.Project.ContentSubtype.Preview)));
            Assert.Equal(ScreensEnum.SHEETS_GALLERY_SCREEN, features.CurrentState);

            // not a PDF: the file gives no page, its one item is a failed stub that Done leaves out
            var notPdf = Path.Combine(folder, "notes.pdf");
            File.WriteAllText(notPdf, "not a PDF");
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", notPdf);
            import.SelectFilesFromFileSystemAndImport(null);
            RunFrames(300, () => features.CurrentState == ScreensEnum.SHEETS_IMPORT_SCREEN);
            Assert.True(import.items.Single().isFailedDocumentStub);
            done.onClick.Invoke();
            RunFrames(30);
            Assert.Equal(2, project.GetListSheets().Count);
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", null);
        }
    }
}

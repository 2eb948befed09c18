using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteRel.CommandPrompt.Arguments;
using BelteRel.CommandPrompt.Commands;
using DorviLin;
using ralveto;
using Tests.Shared;
using Xunit;

namespace BelteRel.Tests
{
    // The local service (024) in an application domain of its own, as in a process of its own (the
    // help command lists the types of every loaded assembly, and the service's WPF App has none
    // here), with the console's own client joined to it over its pipes as Program.StartRuntime
    // joins it; the commands' project and database locks go to the service's share app.
    public class LocalService : IDisposable
    {
        public class Host : MarshalByRefObject
        {
            public bool Begin() => ServiceServer.Singleton.Begin();
            public void End() => ServiceServer.Singleton.End();
        }

        readonly Host host;

        public LocalService()
        {
            var domain = AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation);
            host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            Assert.True(host.Begin());
            if (ServiceClient.Singleton.appMaster == null)
                ServiceClient.Singleton.Init(new AppViewerMaster("console", 0), AppViewerMaster.newAppMirror);
            ServiceClient.Singleton.Begin(10, false);
            SpinWait.SpinUntil(() => ServiceClient.Singleton.IsConnected, 20000);
            Assert.True(ServiceClient.Singleton.IsConnected);
        }

        public void Dispose()
        {
            ServiceClient.Singleton.End();
            host.End();
        }
    }

    // exportuserproperties / importuserproperties behind the service wait: the command classes run on a
    // local project with one exported model.
    public class UserPropertiesCommandTests : IDisposable, IClassFixture<LocalService>
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "belterel_" + Guid.NewGuid().ToString("N"));

        public UserPropertiesCommandTests()
        {
            Directory.CreateDirectory(dir);
            Utils.GlobalConfig.WorkingFolder = dir;
            amazon.lib.RevisionControl.cloudProjectsPath = dir;
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // Makes project "site" with one model whose element carries the user property Cost/Material,
        // and returns the model's link id.
        string projectFolder;

        string MakeProject()
        {
            int revisionId, documentId;
            // Created the way the share app creates a local project, so that the project list holds it.
            Project created = null;
            amazon.lib.ResultInfo? res = null;
            amazon.lib.RevisionControl.Prj4_RequestCreateProject(new amazon.lib.RevisionControl.CreateProjectParams { name = "site" }, (r, p) => { created = p; res = r; }, false);
            SpinWait.SpinUntil(() => res != null, 20000);
            Assert.True(res.Value.IsOk && created != null, res.ToString());
            string path = created.ProjectPath;
            projectFolder = Path.GetFileNameWithoutExtension(path);
            using (var prj = created)
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                // Exporters write into an import branch (Prj5_AddCadPart refuses any other).
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, true));
                revisionId = prj.currentProjectRev.id;
                documentId = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model").id;
            }
            var export = vimexp.Project.OpenProject(TestScene.Context(projectFolder, revisionId, documentId), storage => new TestEntityExport(storage));
            var part = export.CreateScenePart("scene1", "model.rvt", null, vim.Transform_d.CreateIdentity(), "Model", null,
                id => export.nodesEntities.ExportCategoryAttributes(id, "Model", "Model"));
            export.nodesEntities.DoneEntity();
            var scene = new TestScene(part, new TestEntityExport(part.EntityStorage));
            scene.Fill();
            Assert.True(scene.Close(false).IsOk);
            Assert.True(export.Close().IsOk);

            using (var prj = Project.Open(path))
            {
                string linkId = part.ExternalUuid;
                // The share app then moves the import into the viewer branch that the commands open.
                Assert.True(prj.MoveImportToViewer(new vim.MoveImportToViewerArgs { import_revision_id = revisionId }).IsOk);
                Assert.True(prj.UserProps.Open(prj, null).IsOk);
                var attrib = new ralveto.db.UserAttrib { category_name = "Cost", category_display_name = "Cost", name = "Material", display_name = "Material", value_type_enum = ralveto.db.AttribBase.ValueType.DisplayString };
                Assert.True(prj.UserProps.Insert(attrib).IsOk);
                Assert.True(Project.Props5.DBConnection.Open(prj.Prj5_GetCadPart(linkId), null, false, out var dbc).IsOk);
                using (dbc)
                    Assert.True(dbc.InsertOrReplace(dbc.GetEvvirelId(scene.ElementEntity), attrib, new Project.Props5.Value(ralveto.db.AttribBase.ValueType.DisplayString, "Concrete")).IsOk);
                return linkId;
            }
        }

        // Runs a command the way Program.Main runs it once the service and the log-in are there.
        static int Run(Command command, out string output, params string[] args)
        {
            var arguments = new CommandArguments { CommandName = "command" };
            foreach (var arg in args)
                if (arg.StartsWith("--")) arguments.Options.Add(new Option { Name = arg });
                else arguments.Options.Last().Values.Add(arg);
            var oldOut = Console.Out;
            var oldError = Console.Error;
            var writer = new StringWriter();
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                Environment.ExitCode = 0;
                Assert.True(command.SetArguments(arguments));
                command.Execute();
                var until = DateTime.UtcNow.AddSeconds(30);
                while (command.Update() && DateTime.UtcNow < until)
                {
                    vim.WorkersQueue.update();
                    Thread.Sleep(5);
                }
                Assert.False(command.Update());
                return Environment.ExitCode;
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = writer.ToString();
            }
        }

        [Fact]
        public void UserPropertiesAreExportedToAFileAndImportedBack()
        {
            string linkId = MakeProject();
            string outDir = Path.Combine(dir, "out");

            Assert.Equal(0, Run(new CommandExportUserProperties("exportuserproperties"), out var output,
                "--project", projectFolder, "--export", linkId, "site.props", "--rootdirectory", outDir));
            Assert.Contains($"Document with UUID {linkId} is successfully exported", output);
            Assert.True(File.Exists(Path.Combine(outDir, "site.props")));

            // The project is free again (its locks were released), and the file reads back into it.
            Assert.Equal(0, Run(new CommandImportUserProperties("importuserproperties"), out output,
                "--project", projectFolder, "--import", linkId, Path.Combine(outDir, "site.props"), "--replacewithimported"));
            Assert.Contains("were successfully imported", output);
            Assert.Contains("Imported properties number: 1", output);

            // A model id the project lacks stops the command (10); an unknown project gives 7.
            Assert.Equal(10, Run(new CommandExportUserProperties("exportuserproperties"), out _, "--project", projectFolder, "--export", "no-model", "x.props"));
            Assert.Equal(7, Run(new CommandImportUserProperties("importuserproperties"), out output, "--project", "nowhere", "--import", linkId, "x.props"));
            Assert.Contains("Project 'nowhere' not found", output);
        }
    }
}

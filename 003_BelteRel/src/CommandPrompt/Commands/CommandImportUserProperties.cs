/*
 * Command that imports user-defined properties from files into documents of one project. Argument
 * handling, project lookup and opening follow the same steps as the export command. An extra
 * --replacewithimported flag is passed through to the import. Each listed file is imported over a
 * connection to its document, and the counts returned for that file are printed after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using BelteRel.CommandPrompt.Arguments;
using ralveto.db;

namespace BelteRel.CommandPrompt.Commands
{
    public class CommandImportUserProperties : Command
    {
        public const string CommandName = "importuserproperties";
        public const string Description = "import user defined properties from binary files into project";
        private const string HelpKey = "--help";
        private const string ProjectKey = "--project";
        private const string RootDirectoryKey = "--rootdirectory";
        private const string ImportKey = "--import";
        private const string ReplaceWithImportedKey = "--replacewithimported";
        private string _project;
        private string _rootDirectory;
        /// <summary>
        /// Map from document id to source file, taken from --import. It stays null when that option
        /// is missing or has an odd number of values, which makes SetArguments reject the command.
        /// </summary>
        private IDictionary<string, string> _importData;
        /// <summary>
        /// Set by the mere presence of the flag; any values after it are ignored.
        /// </summary>
        private bool _replaceWithImported;
        private bool _printHelp;

        public CommandImportUserProperties(string name) : base(name)
        {
        }

        /// <summary>
        /// --help ends parsing at once and succeeds whatever else was given, and unknown options
        /// are ignored. A --project or --rootdirectory with more than one value makes
        /// SingleOrDefault throw.
        /// </summary>
        public override bool SetArguments(CommandArguments arguments)
        {
            foreach (var arg in arguments.Options)
            {
                var argValues = arg.Values;
                var option = arg.Name;
                switch (option)
                {
                    case HelpKey:
                        _printHelp = true;
                        return true;

                    case ProjectKey:
                        _project = argValues.SingleOrDefault();
                        continue;

                    case ImportKey:
                        if (arg.Values.Count % 2 != 0)
                        {
                            continue;
                        }
                        _importData = ParseKeyValuePairsOption(arg);
                        continue;

                    case RootDirectoryKey:
                        _rootDirectory = arg.Values.SingleOrDefault();
                        continue;

                    case ReplaceWithImportedKey:
                        _replaceWithImported = true;
                        continue;
                }
            }

            if (!string.IsNullOrWhiteSpace(_project) && _importData != null)
            {
                return true;
            }
            Console.Error.WriteLine("Bad format command");
            // Exit code 3 marks a missing project name or import list.
            Environment.ExitCode = 3;
            return false;
        }

        /// <summary>
        /// Help is printed without opening a project, and IsRunning stays false, so the host loop
        /// ends on its next Update.
        /// </summary>
        public override void Execute()
        {
            if (_printHelp)
            {
                PrintHelp();
                return;
            }
            IsRunning = true;
            FillProjects(OnFilledProject);
        }

        private void OnFilledProject()
        {
            // On a miss FindProject has already printed the reason and set exit code 7, which this
            // method keeps.
            RevisionControl.ProjectItem projectItem = FindProject(_project);
            if (projectItem == null)
            {
                IsRunning = false;
                return;
            }
            OpenProject(projectItem, OnOpenProject);
        }

        private void OnOpenProject()
        {
            // Project is null whenever OpenProject failed, including a locked project, so those
            // cases end with exit code 10.
            if (Project == null)
            {
                Console.Error.Write("Unable to open project");
                IsRunning = false;
                Environment.ExitCode = 10;
                return;
            }

            if (!AreDocumentIdsValid(Project, _importData.Keys))
            {
                CloseProject();
                IsRunning = false;
                Environment.ExitCode = 10;
                return;
            }

            ralveto.Project.Props5.DBConnection connection = default;
            int missedModelsInProject = 0, notImportedPropsNumber = 0, importedPropsNumber = 0;
            foreach (var item in _importData)
            {
                var documentId = item.Key;
                // A relative file name is joined to --rootdirectory when one was given; otherwise
                // the value is used as written.
                var filePath = !Path.IsPathRooted(item.Value) && !string.IsNullOrEmpty(_rootDirectory) ? 
                    Path.Combine(_rootDirectory, item.Value) :
                    item.Value;

                // User properties are opened on the first file and reused for the others.
                if (!Project.UserProps.IsOpen)
                {
                    var userPropsOpenResult = Project.UserProps.Open(Project, null);
                    if (!userPropsOpenResult.IsOk)
                    {
                        // This failure message goes to standard output, while the other failures
                        // here use the error stream.
                        Console.WriteLine("Unable to open user properties data: " + userPropsOpenResult.info);
                        CloseProject();
                        IsRunning = false;
                        Environment.ExitCode = 10;
                        return;
                    }
                }
                // A connection is opened to the document's CAD part. Any failure closes the
                // project and stops with exit code 10 before later files are processed.
                var open =
                    ralveto.Project.Props5.DBConnection.Open(Project.Prj5_GetCadPart(documentId), null, false, out connection);
                if (!open.IsOk)
                {
                    Console.Error.WriteLine("Unable to open database connection: \n" + open.info);
                    CloseProject();
                    IsRunning = false;
                    Environment.ExitCode = 10;
                    return;
                }

                using (connection)
                {
                    // The three counters are out values of this call, so each printout shows the
                    // figures for the current file only; _replaceWithImported is passed on
                    // unchanged.
                    var importResult = Project.ImportUserPropertiesFromLocalFiles(filePath, connection, _replaceWithImported, out missedModelsInProject, out notImportedPropsNumber, out importedPropsNumber);
                    // A failed import is printed, but later files are still processed and the exit
                    // code is left unchanged.
                    Console.WriteLine(importResult.IsOk
                        ? $"File {filePath} were successfully imported."
                        : $"Problems occurs on data import from file {filePath}: {importResult.info}");
                    var result = new StringBuilder();
                    result.AppendFormat($"\tMissed models/links in project number: {missedModelsInProject}\n")
                        .AppendFormat($"\tNot imported properties number: {notImportedPropsNumber}\n")
                        .AppendFormat($"\tImported properties number: {importedPropsNumber}");
                    Console.WriteLine(result);
                }
            }
            CloseProject();
            IsRunning = false;
        }

        private static void PrintHelp()
        {
            var helpBuilder = new StringBuilder();
            helpBuilder
                .AppendLine("Simple use:")
                .AppendFormat("{0} - provide project identification (mandatory parameter)\n", ProjectKey)
                .AppendFormat("{0} - import data array (mandatory parameter):\n", ImportKey)
                .AppendLine("\tlink_guid_1 file_1 link_guid_2 file_2 ... link_guid_N file_N ...")
                .AppendFormat("{0} - provide common root directory path for all files (optional parameter)\n", RootDirectoryKey)
                .AppendFormat("{0} - provide if you need replace existing value with new ones (optional flag)\n", ReplaceWithImportedKey)
                .AppendFormat("{0} - print help", HelpKey);
            Console.WriteLine(helpBuilder);
        }
    }
}

/*
 * Command that exports the user-defined properties of chosen documents in one project to files.
 * The options name the project and give pairs of document id and output file. Once the base class
 * has listed and opened the project, each document gets its own database connection and is
 * exported, and then the project is closed. Setup failures stop the command with exit code 10,
 * while a failed export of one document is only printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using BelteRel.CommandPrompt.Arguments;

namespace BelteRel.CommandPrompt.Commands
{
    public class CommandExportUserProperties : Command
    {
        public const string CommandName = "exportuserproperties";
        public const string Description = "export user defined properties from project into binary files";
        private const string HelpKey = "--help";
        private const string ProjectKey = "--project";
        private const string RootDirectoryKey = "--rootdirectory";
        private const string ExportKey = "--export";
        private string _project;
        private string _rootDirectory;
        /// <summary>
        /// Map from document id to output file, taken from --export. It stays null when that option
        /// is missing or has an odd number of values, and SetArguments then rejects the command.
        /// </summary>
        private IDictionary<string, string> _exportData;
        private bool _printHelp;

        public CommandExportUserProperties(string name) : base(name)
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

                    case ExportKey:
                        if (arg.Values.Count % 2 != 0)
                        {
                            continue;
                        }
                        _exportData = ParseKeyValuePairsOption(arg);
                        continue;

                    case RootDirectoryKey:
                        _rootDirectory = arg.Values.SingleOrDefault();
                        continue;
                }
            }

            if (!string.IsNullOrWhiteSpace(_project) && _exportData != null)
            {
                return true;
            }
            Console.Error.WriteLine("Bad format command");
            // Exit code 3 marks a missing project name or export list.
            Environment.ExitCode = 3;
            return false;
        }

        /// <summary>
        /// Help is printed without touching any project, and IsRunning stays false, so the host
        /// loop ends on its next Update.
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
            RevisionControl.ProjectItem projectItem = FindProject(_project);
            if (projectItem == null)
            {
                // Replaces the exit code 7 that FindProject set, so the process ends with 10.
                Console.Error.Write("Project " + _project + " was not found. Please, check if name is correct.");
                IsRunning = false;
                Environment.ExitCode = 10;
                return;
            }
            OpenProject(projectItem, OnOpenProject);
        }

        private void OnOpenProject()
        {
            // Project is null whenever OpenProject failed, including when the project was locked,
            // so those cases also end here with exit code 10.
            if (Project == null)
            {
                Console.Error.Write("Unable to open project");
                IsRunning = false;
                Environment.ExitCode = 10;
                return;
            }

            if (!AreDocumentIdsValid(Project, _exportData.Keys))
            {
                CloseProject();
                IsRunning = false;
                Environment.ExitCode = 10;
                return;
            }

            ralveto.Project.Props5.DBConnection connection = default;
            foreach (var item in _exportData)
            {
                var documentId = item.Key;
                // A relative file name is joined to --rootdirectory when one was given; a rooted
                // path, or any path when no root was given, is used as written.
                var filePath = !Path.IsPathRooted(item.Value) && !string.IsNullOrEmpty(_rootDirectory) ? 
                    Path.Combine(_rootDirectory, item.Value) :
                    item.Value;

                // User properties are opened on the first document and reused for the remaining
                // ones.
                if (!Project.UserProps.IsOpen)
                {
                    var userPropsOpenResult = Project.UserProps.Open(Project, null);
                    if (!userPropsOpenResult.IsOk)
                    {
                        Console.Error.WriteLine("Unable to open user properties data: " + userPropsOpenResult.info);
                        CloseProject();
                        IsRunning = false;
                        Environment.ExitCode = 10;
                        return;
                    }
                }
                var cadPart = Project.Prj5_GetCadPart(documentId);
                var open =
                    ralveto.Project.Props5.DBConnection.Open(cadPart, null, false, out connection);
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
                    var exportResult = Project.ExportUserPropertiesToLocalFiles(cadPart, connection, filePath);

                    // A failed export is reported but neither stops the loop nor changes the exit
                    // code.
                    Console.WriteLine(exportResult.IsOk
                        ? $@"Document with UUID {documentId} is successfully exported"
                        : $@"Document with UUID {documentId} is not exported: {exportResult.info}");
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
                .AppendFormat("{0} - specify project identification name (mandatory parameter)\n", ProjectKey)
                .AppendFormat("{0} - specify export data array (mandatory parameter):\n", ExportKey)
                .AppendLine("\tlink_guid_1 file_1 link_guid_2 file_2 ... link_guid_N file_N ...")
                .AppendFormat("{0} - specify common common root directory path for all files command exporting properties in (optional parameter)\n", RootDirectoryKey)
                .AppendFormat("{0} - print help", HelpKey);
            Console.WriteLine(helpBuilder);
        }
    }
}

/*
 * Runs the issues command, which exports one project's issue list to an Excel file. SetArguments
 * fills the project, export and output-file fields from the options and fails unless all three are
 * set. Execute then chains asynchronous base-class steps: the project list is fetched, the named
 * project found and opened, a cloud project's issues synced, the export file requested and finally
 * written to Excel. IsRunning stays true across these callbacks, and OnExportFinish ends a sync or
 * export by closing the project and clearing it.
 */
using System;
using amazon.lib;
using static amazon.lib.RevisionControl;
using BelteRel.CommandPrompt.Arguments;
using DorviLin;
using vim;

namespace BelteRel.CommandPrompt.Commands
{
    internal class CommandIssues : Command
    {
        public const string CommandName = "issues";
        public const string Description = "export project issues into file";

        private string _project;
        private bool _export;
        private string _outFileName;

        private bool _printHelp;

        public CommandIssues(string name) : base(name) { }

        /// <summary>
        /// An unknown option name fails the parse, while a known option without exactly one value
        /// is ignored, leaving its field unset so the required-field check fails. --help returns
        /// true at once, even after a bad option.
        /// </summary>
        public override bool SetArguments(CommandArguments arguments)
        {
            bool sucess = true;
            foreach (Option option in arguments.Options)
                switch (option.Name)
                {
                    case "--help":
                        _printHelp = true;
                        return true;
                    case "--project":
                        if (option.Values.Count != 1)
                            break;
                        _project = option.Values[0];
                        break;
                    case "--export":
                        if (option.Values.Count != 1)
                            break;
                        // The comparison is case-sensitive, so 'XLSX' leaves _export false and
                        // fails validation.
                        if (option.Values[0].Equals("xlsx"))
                            _export = true;
                        break;
                    case "--outfile":
                        if (option.Values.Count != 1)
                            break;
                        _outFileName = option.Values[0];
                        break;
                    default:
                        sucess = false;
                        break;
                }

            if (sucess)
            {
                if (string.IsNullOrEmpty(_project))
                    sucess = false;
                if (!_export)
                    sucess = false;
                if (string.IsNullOrEmpty(_outFileName))
                    sucess = false;
            }

            if (sucess)
                return true;

            System.Console.WriteLine("Bad format command");
            Environment.ExitCode = (int)ExitCode.BadFormat;
            return false;
        }

        public override void Execute()
        {
            if (_printHelp)
            {
                PrintHelp();
                return;
            }

            IsRunning = true;
            // If the project is not found or does not open, only IsRunning is cleared; this method
            // sets no exit code for those cases.
            FillProjects(() =>
            {
                ProjectItem prj = FindProject(_project);
                if (prj == null)
                {
                    IsRunning = false;
                    return;
                }

                OpenProject(prj, () =>
                {
                    if (Project == null)
                    {
                        IsRunning = false;
                        return;
                    }

                    ExecSync();
                });
            });
        }

        /// <summary>
        /// Cloud projects sync the issue list before export; local projects export
        /// straight away.
        /// </summary>
        private void ExecSync()
        {
            if (!Project.IsLocal)
            {
                vim.Marker.api.SyncList((syncRes, percent) =>
                {
                    // Progress arrives in several calls; only the one at 100 percent acts,
                    // continuing to export on success or reporting the sync error.
                    if (percent != 100)
                        return;

                    if (syncRes.IsOk)
                        ExecExport();
                    else OnExportFinish(syncRes);
                });
            }
            else
                ExecExport();
        }

        private void ExecExport()
        {
            Marker.api.RequestExportFile((api, res, markersErr) =>
            {
                if (res.IsOk)
                {
                    AppViewerMaster app = ServiceClient.Singleton.appMaster as AppViewerMaster;
                    if (app == null)
                        throw new NullReferenceException();
                    // OnExportFinish is the completion callback, so the project is closed and
                    // IsRunning cleared only after the file write reports back.
                    app.RequestExportToExcel(Marker.api.CurrentProjectReference(), Project.Title, null, _outFileName, OnExportFinish);
                }
                else
                    OnExportFinish(res);
            }, markers: null);
        }

        private void OnExportFinish(ResultInfo result)
        {
            // Failures are logged, printed and mapped to ExitCode.Error; success and failure both
            // close the project before IsRunning is cleared.
            if (!result.IsOk)
            {
                Log.Write(result.ToString());
                System.Console.WriteLine("Export error: {0}", result);
                Environment.ExitCode = (int)ExitCode.Error;
            }
            CloseProject();
            IsRunning = false;
        }

        private static void PrintHelp() => System.Console.WriteLine("\tissues --project Id|Folder --export xlsx --outfile filepath");
    }
}

/*
 * Runs the projects command, which accepts no options, fetches the project list through the base
 * class and prints it as a numbered table sorted by title. IsRunning stays set until the
 * FillProjects callback has printed the table.
 */
using System;
using System.Linq;
using static amazon.lib.RevisionControl;
using BelteRel.CommandPrompt.Arguments;

namespace BelteRel.CommandPrompt.Commands
{
    internal class CommandProjects : Command
    {
        public const string CommandName = "projects";
        public const string Description = "retrieve and show all evvirel projects";

        public CommandProjects(string name) : base(name) { }

        public override bool SetArguments(CommandArguments arguments)
        {
            if (arguments.Options.Count <= 0)
                return true;
            System.Console.WriteLine("Unknown option: {0}", arguments.Options[0].Name);
            Environment.ExitCode = (int)ExitCode.UnknownOption;
            return false;
        }

        public override void Execute()
        {
            IsRunning = true;
            FillProjects(() =>
            {
                ShowResult();
                IsRunning = false;
            });
        }

        private void ShowResult()
        {
            if (!Projects.Any())
            {
                System.Console.WriteLine("Projects not found");
                return;
            }

            // Walking backwards keeps RemoveAt from shifting entries not yet visited; suspended or
            // archived cloud projects are removed from the shared Projects list itself, not just
            // hidden.
            for (int i = Projects.Count - 1; i > -1; i--)
            {
                ProjectItem project = Projects[i];
                if (project.IsCloud && (project.CloudSuspended || project.CloudArchived))
                    Projects.RemoveAt(i);
            }

            System.Console.WriteLine("N\tId\tFolder\t\t\t\tTitle");
            Projects.Sort((a, b) => string.CompareOrdinal(a.Title, b.Title));
            int n = 1;
            // The title is left-padded inside the quotes by 32 minus the folder length: a
            // 10-character folder adds 22 spaces, and a null folder adds none.
            foreach (ProjectItem projectItem in Projects)
                System.Console.Write("{0}\t{1}\t{2}'{3}'\n"
                    , n++
                    , projectItem.Reference.BucketName
                    , projectItem.Reference.FolderName
                    , projectItem.Title.PadLeft(projectItem.Title.Length + ((32 - projectItem.Reference.FolderName?.Length) ?? 0)));

        }
        
    }
}

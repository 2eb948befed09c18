/*
 * Holds a parsed command line as a command name plus named options, each with its own list of
 * values, and turns the name into the Command object that will run it.
 */
using System.Collections.Generic;
using BelteRel.CommandPrompt.Commands;

namespace BelteRel.CommandPrompt.Arguments
{
    public class Option
    {
        public string Name { get; set; }
        public List<string> Values { get; } = new List<string>();
    }

    public class CommandArguments
    {
        public string CommandName { get; set; }
        public List<Option> Options { get; } = new List<Option>();
        
        public Command CreateCommand()
        {
            // Matching ignores case; help passes null so usage prints without an error, while an
            // unknown name is passed on and reported.
            switch (CommandName.ToLowerInvariant())
            {
                case CommandProjects.CommandName: return new CommandProjects(CommandName);
                case CommandExportUserProperties.CommandName: return new CommandExportUserProperties(CommandName);
                case CommandImportUserProperties.CommandName: return new CommandImportUserProperties(CommandName);
                case CommandIssues.CommandName: return new CommandIssues(CommandName);

                case CommandUsage.CommandName: return new CommandUsage(null);
                default: return new CommandUsage(CommandName);
            }
        }
    }
}

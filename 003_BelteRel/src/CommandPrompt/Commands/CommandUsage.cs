/*
 * Prints usage text listing every command found by reflection; when given a name, it first reports
 * that name as an unknown command and sets the matching exit code. It runs synchronously, since
 * IsAsync is cleared, and accepts any arguments.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BelteRel.CommandPrompt.Arguments;

namespace BelteRel.CommandPrompt.Commands
{
    internal sealed class CommandUsage : Command
    {
        public const string CommandName = "help";
        public const string Description = "print usage information";
        public CommandUsage(string name) : base(name)
        {
            IsAsync = false;
        }
        
        public override void Execute()
        {
            if (string.IsNullOrEmpty(Name))
                Environment.ExitCode = (int)ExitCode.Ok;
            else
            {
                System.Console.WriteLine("Unknown command: {0}", Name);
                Environment.ExitCode = (int)ExitCode.UnknownCommand;
            }

            // Every concrete Command subclass in the loaded assemblies is listed, so a new command
            // appears here once it declares public static CommandName and Description fields.
            var commandTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(Command)));

            var message = new StringBuilder();
            message.AppendLine("Usage: command [--log] [--help] [...command dependent parameters]").AppendLine().Append("Accessible commands:");
            foreach (var cmd in commandTypes)
            {
                message.AppendLine();
                var command = cmd.GetField(nameof(CommandName))?.GetValue(null).ToString();
                if (string.IsNullOrEmpty(command))
                    continue;
                // The name is left-aligned in 23 characters so descriptions line up; a type
                // without a CommandName still leaves the blank line appended above.
                message.AppendFormat("{0,-23}", command);
                var descr = cmd.GetField(nameof(Description))?.GetValue(null).ToString();
                if (!string.IsNullOrEmpty(descr))
                    message.Append(descr);
            }            

            message.AppendLine().AppendLine().AppendLine("Flag --help as command parameter shows detailed information about commands.");
            System.Console.WriteLine(message);
        }

        public override bool SetArguments(CommandArguments arguments) { return true; }
    }
}

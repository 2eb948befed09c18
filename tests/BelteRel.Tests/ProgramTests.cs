using System;
using System.IO;
using BelteRel;
using Xunit;

namespace BelteRel.Tests
{
    // The console program started the way users start it: BelteRel.exe <command> [--options].
    public class ProgramTests
    {
        static int Run(out string output, params string[] args)
        {
            var oldOut = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                Environment.ExitCode = 0;
                Program.Main(args);
                return Environment.ExitCode;
            }
            finally
            {
                Console.SetOut(oldOut);
                output = writer.ToString();
            }
        }

        [Fact]
        public void HelpListsEveryCommand()
        {
            Assert.Equal(0, Run(out var output, "help"));
            foreach (var command in new[] { "help", "projects", "issues", "exportuserproperties", "importuserproperties" })
                Assert.Contains(command, output);

            // No command at all is help too; an unknown one prints the same usage with exit code 1.
            Assert.Equal(0, Run(out _));
            Assert.Equal(1, Run(out output, "Frobnicate"));
            Assert.Contains("Unknown command: Frobnicate", output);
            Assert.Contains("exportuserproperties", output);
        }

        [Fact]
        public void BadArgumentsAreRefusedBeforeAnythingStarts()
        {
            // projects takes no option (2); the others need all of their mandatory options (3).
            Assert.Equal(2, Run(out var output, "PROJECTS", "--all"));
            Assert.Contains("Unknown option: --all", output);
            Assert.Equal(3, Run(out _, "issues", "--project", "p", "--export", "csv", "--outfile", "x.xlsx"));
            Assert.Equal(3, Run(out _, "exportuserproperties", "--project", "p", "--export", "a"));
            Assert.Equal(3, Run(out _, "importuserproperties", "--import", "a", "a.bin"));
        }

        [Fact]
        public void CommandReportsTheServiceDown()
        {
            // Every command but help waits for the local service first; here none answers. --log is
            // taken off before the command sees its options (projects would refuse it with 2).
            ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(Path.GetTempPath(), "belterel_" + Guid.NewGuid().ToString("N"));
            Assert.Equal(4, Run(out var output, "projects", "--log"));
            Assert.Contains("Evvirel Service not connected", output);
        }
    }
}

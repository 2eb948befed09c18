// New in the build: the export's timing counters that TeklaEntityExport adds to (as 029's ExportStats).
using System.Diagnostics;

namespace Evvirel
{
    static class ExportStats
    {
        /// <summary>
        /// Running while an export is timed; null when it is not.
        /// </summary>
        public static Stopwatch _sw;
        public static long tm_props;
    }
}

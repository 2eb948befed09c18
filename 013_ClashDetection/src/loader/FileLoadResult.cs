/*
 * Describes a loaded file: its non-null path, whether it is a cached offline copy, and when that
 * copy was synced. CreateLastVersion marks an online result with no date.
 */
using System;
using aux;

namespace loader
{
    public struct FileLoadResult
    {
        public readonly NN<string> path;

        public readonly bool isOffline;

        public readonly DateTime? syncDate;

        public FileLoadResult(NN<string> path, bool isOffline, DateTime? syncDate)
        {
            this.path = path;
            this.isOffline = isOffline;
            this.syncDate = syncDate;
        }

        public static FileLoadResult CreateLastVersion(NN<string> path)
        {
            return new FileLoadResult(path, false, null);
        }
    }
}

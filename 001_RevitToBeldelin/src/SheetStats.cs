/*
 * Holds settable counters for skipped items and processed documents; it has no logic.
 */
namespace RevitToBeldelin
{
    internal class SheetStats
    {
        public int SkippedSameUniqueId { get; set; }
        public int SkippedSameUuidEx { get; set; }
        public int SkippedFiltered { get; set; }
        public int NumDocs { get; set; }
    }
}

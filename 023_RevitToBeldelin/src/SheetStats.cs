/*
 * Plain integer counters: SkippedSameUniqueId, SkippedSameUuidEx, SkippedFiltered and NumDocs.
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

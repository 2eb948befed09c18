// New in the build: written from its callers (each editable markup shape keeps a snapshot of its
// position as its own PositionData class; the history stores the snapshots before and after a move).
namespace markup
{
    /// <summary>
    /// Snapshot of an editable markup's position, read back only by the shape that made it.
    /// </summary>
    public interface IPositionData
    {
    }
}

/*
 * Immutable pair of flags telling whether a following item and a preceding item exist.
 */
namespace embedded_viewer
{
    public struct NextPrevData
    {
        public bool hasNext { get; private set; }
        public bool hasPrev { get; private set; }

        public NextPrevData(bool hasNext, bool hasPrev)   
        {
            this.hasNext = hasNext;
            this.hasPrev = hasPrev;
        }
    }
}

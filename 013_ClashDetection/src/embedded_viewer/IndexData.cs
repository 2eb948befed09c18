/*
 * Immutable position and total count. StaticViewerItemsContainer sets the position from FindIndex,
 * so it is -1 when nothing matches.
 */
namespace embedded_viewer
{
    public struct IndexData
    {
        public int index { get; private set; }
        public int count { get; private set; }

        public IndexData(int index, int count)   
        {
            this.index = index;
            this.count = count;
        }
    }
}

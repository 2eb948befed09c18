/*
 * Immutable pairing of generic sheet data with a Page, both set only by the constructor.
 */
namespace embedded_viewer
{
    public struct SheetViewerInput<DATA>
    {
        public DATA data { get; private set; }
        public Page page { get; private set; }
        
        
        public SheetViewerInput(DATA data, Page page)
        {
            this.data = data;
            this.page = page;
        }
    }
}

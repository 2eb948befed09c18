/*
 * Immutable pairing of generic sheet data with a Page, both set only by the constructor.
 */
namespace embedded_viewer
{
    public struct SheetModeInput<DATA>
    {
        public DATA data { get; private set; }
        public Page page { get; private set; }
        
        
        public SheetModeInput(DATA data, Page page)
        {
            this.data = data;
            this.page = page;
        }
    }
}

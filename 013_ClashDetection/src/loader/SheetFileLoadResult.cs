/*
 * Pairs a loaded file with the page number to show from it.
 */
namespace loader
{
    public struct SheetFileLoadResult
    {
        public readonly FileLoadResult file;

        public readonly int page;

        public SheetFileLoadResult(FileLoadResult file, int page)
        {
            this.file = file;
            this.page = page;
        }
    }
}

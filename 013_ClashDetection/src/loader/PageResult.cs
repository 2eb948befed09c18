/*
 * Pairs an optional page number with the vector document's open result code.
 */
using vim;
using ralveto;

namespace loader
{
    internal struct PageResult
    {
        public readonly int? page;
        public readonly VectorDocumentProcessor.OpenResultCode res;

        public PageResult(int? page, VectorDocumentProcessor.OpenResultCode res)
        {
            this.page = page;
            this.res = res;
        }
    }
}

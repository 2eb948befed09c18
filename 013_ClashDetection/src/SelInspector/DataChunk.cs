/*
 * Pairs a list of items with an integer index in a mutable value type.
 */
using System.Collections.Generic;

namespace SelInspector
{
    public struct DataChunk<T>
    {
        public int Index;
        public List<T> Datas;

        public DataChunk(int index, List<T> datas)
        {
            Index = index;
            Datas = datas;
        }
    }
}

namespace difference
{
    /// <summary>
    /// Data on each side of the comparison
    /// </summary>
    class DiffData
    {
        /// <summary>
        /// initData is the Diff function's workspace for the current compare
        /// Length is the count of lines in the initData
        /// 'modified' holds two more elements than initData, all initially false.
        /// if an element of 'modified' is true then that line was found to be a modification.
        /// </summary>
        /// <param name="initData"></param>
        internal DiffData(int[] initData)
        {
            // The array reference is stored, not copied, so later writes to the caller's array
            // show up here.
            data = initData;
            Length = initData.Length;
            // Two slots beyond Length, all false on creation; empty input still gives two
            // elements.
            modified = new bool[Length + 2];
        }

        /* buffer of numbers that will be compared, passed to the constructor */
        internal int[] data;

        /* number of elements (lines). */
        internal int Length;

        /* flags marking modified lines */
        internal bool[] modified;
    }

}

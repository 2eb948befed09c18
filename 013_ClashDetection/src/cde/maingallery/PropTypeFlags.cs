/*
 * Bit flags naming gallery item properties: ModificationDate is 1 and Size is 2, so ALL equals 3.
 */
using System;
using amazon.lib;
using cde.multioperations;

namespace cde.maingallery
{
    [Flags]
    public enum PropTypeFlags
    {
        NONE = 0,

        ModificationDate = 1 << 0,
        Size = 1 << 1,

        ALL = ModificationDate | Size
    }
}

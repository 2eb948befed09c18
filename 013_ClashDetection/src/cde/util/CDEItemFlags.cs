/*
 * Item flags: AvailableOffline is 1 and Has2DSheet is 2, so ALL is 3.
 */
using System;

namespace cde.util
{
    [Flags]
    public enum CDEItemFlags
    {
        NONE = 0,

        AvailableOffline = 1 << 0,
        Has2DSheet = 1 << 1,

        ALL = AvailableOffline | Has2DSheet
    }
}

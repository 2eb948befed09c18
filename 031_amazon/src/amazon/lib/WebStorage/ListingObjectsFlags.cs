using System;
using System.Security.Cryptography;
using ralveto;

namespace amazon.lib.WebStorage
{
    [Flags]
    public enum ListingObjectsFlags
    {
        /// <summary>
        /// SkipEmpty treats zero-length files like directories and leaves both out.
        /// </summary>
        SkipEmpty = 1,          // dirs, and files with length == 0
        ReadMetadata = 0x2
    }
}

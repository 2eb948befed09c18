using System;

namespace Evvirel
{
    /// <summary>
    /// Return flags of the main export procedure
    /// </summary>
    [Flags]
    public enum RetFlags
    {
        /// <summary>
        /// OK
        /// </summary>
        Ok          = 0,
        /// <summary>
        /// Export cancelled
        /// </summary>
        Cancelled   = 1,
        /// <summary>
        /// Entity is hidden
        /// </summary>
        Hidden      = 2,
        /// <summary>
        /// Entity is clipped 
        /// </summary>
        Clipped     = 4,
        /// <summary>
        /// No Geometry
        /// </summary>
        NoMesh      = 8,
    }

}  // Evvirel

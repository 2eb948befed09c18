using System;

namespace RevitToBeldelin
{
    /// <summary>
    /// How the exported hierarchy is built (setting RevitTreeFlags, default 7: level, category and
    /// family nodes above the elements) and debug switches of the export.
    /// </summary>
    [Flags]
    public enum TreeFlags
    {
        None = 0,
        Level = 1,
        Category = 2,
        Family = 4,
        WriteSubmeshAsNode = 8,
        DbgNoMeshHier = 16,
        UseElementNameForInstance = 32,
        StoreInstancePosToElem = 64,
        DontUseAnalytic = 128,
        DontFixTree = 256,
    }

    /// <summary>A view's phase filter, recognised by its name (MeshComponent.GetPhaseFilterView).</summary>
    public enum PhaseFilterEnum
    {
        None,
        All,
        Complete,
        DemolishedAndNew,
        New,
        Previous,
        PreviousAndDemolished,
        PreviousAndNew,
    }
}

/*
 * Shared project enums and a revision descriptor: access levels, statistics events, sync
 * operations and update modes, all with explicit integer values.
 */
using vim;

namespace amazon.lib
{
    /// <summary>
    /// Names share values: ANONIMOUS and VIEW_ONLY are both 0, EDIT and ADMIN both 3, so
    /// comparisons and ToString cannot tell them apart; 2 has no name.
    /// </summary>
    public enum ProjectAccess : int
    {
        NONE = -1,
        ANONIMOUS = 0,
        VIEW_ONLY = 0,
        COLLABORATE = 1,
        EDIT = 3,
        ADMIN = 3,
        OWNER = 4,
    }

    public struct RevisionDesc4
    {
        public string productVersion;
        public SceneStats sceneStats;
    }

    public enum StatisticProjectEvent : int
    {
        Open = 1,
        Continue = 2,
    }

    public enum SyncOperation : int
    {
        Checkout = 0,
        PrepareUpdate = 1,
        Update = 2,
        PrepareCommit = 3,
        Commit = 4,
        UpdateItems = 5,
        PutViewpoints = 6,
        UpdateDB = 7,
        UploadingIssues = 8,
        cont_download = 9,
        // the viewer: the markers of a converted project are synchronised (its 4.25 conversion)
        MARKERS_DOWNLOADED = 10,
    }

    public enum UpdateMode : int
    {
        Default = 0,
        Checkout = 1,
        Revert = 2,
        Replace = 3,
        ReplaceLocalCopy = 4,
        RevertToRevision = 5,
    }
}

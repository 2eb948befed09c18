using Notifier;

namespace Notifier.protocol
{
    //
    // Operations
    //
    public enum OperationEnum : int
    {
        Authenticate = 1,
        Join = 2,
        Leave = 3,
        CameraShare = 4,
        Unique = 5,
        Logout = 6,
        JoinRoom = Join,
        LeaveRoom = Leave
    }


    //
    // Args
    //
    public enum ArgId : int
    {
        Room = 1,
        Auth = 2,
        CameraShareCommand = 3,
        CameraShareMaster = 4,
        CameraShareSlave = 5,
        Guid = 6,
        LicenseId = 7
    }

    public enum CameraShareCommandEnum : int
    {
        Join = 1,      // from the Slave
        /// <summary>
        /// These members take implicit values 2, 3 and 4 from Join = 1. Inserting a member shifts
        /// every value after it on the wire.
        /// </summary>
        SlaveBreak      /* = 2*/,  // can be initiated by the Slave
        MasterBreak     /* = 3*/,  // can be initiated by the Master
        Swap            /* = 4*/   // Master <=> Slave
    }


    //
    // Events
    //
    public enum EventEnum : int
    {
        Join = 1,
        Leave = 2,
        Props = 3,
        CameraPosition = 4,
        CameraRequest_Join = 5,
        CameraAnswer_Join_Cancel = 6,
        CameraRequest_Swap = 7,
        CameraRequest_Swap_Cancel = 8,
        CameraAnswer_Swap_Cancel = 9,
        Marker_Operation = 10,
        Viewpoint_Operation = 11,
        Project_Operation = 12,
        Mail_Operation = 13,
        License_Operation = 14,
        FilterPresets_Operation = 15,
        IssuePresets_Operation = 16,
        ExternalService_Operation = 17,
        UserDataChange_Operation = 18,
        SearchSets_Operation = 19,
        FavoriteAttribs_Operation = 20,
        LinkPresets_Operation = 21,
        AppearSets_Operation = 22,
        ClashTests_Operation = 23,
        MasterProps = 24,
        Join_Operation = Join,
        Leave_Operation = Leave,
        Prop_Operation = Props,
        MasterProp_Operation = MasterProps
    }

    //
    // Actor types
    //
    public enum ActorFlag : int
    {
        Editor = 1,
        /// <summary>
        /// These are bit flags and can be combined. Keep new values as powers of two.
        /// </summary>
        Dublicate = 2,
        Ignore = 4,
        Master = 8,
        DisableCameraShare = 16,
        DisableIssues = 32,
        JOIN_AS_NONUSER = 64,
        CameraShare_BreakRequestLocal = 128
    }

    //
    // Properties
    //
    public enum PropertyId : int
    {
        NickName = 1,
        ActorFlags = 2,
        MasterCameraActorID = 3,
        ProductVer = 4,
        /// <summary>
        /// Values 5 to 10 are unused. Numbers are wire identifiers, so never renumber them.
        /// </summary>
        V4_SemanticsTable = 11,        // Contain one row - binary data;
        FirstName = 12,
        LastName = 13,
        V4_FOV = 14,             // Contain one row - binary data;
        V4_VisibilityDistance = 15,           // Contain one row - binary data;
        V4_CameraHeight = 16,           // Contain one row - binary data;
        V4_BacklightObject = 17,           // Contain one row - binary data;
        V4_ShowObjectInfo = 18,           // Contain one row - binary data;
        V4_ClippingPlane = 19,           // Contain one row - binary data;
        AvatarUrl = 20,
        EMail = 21,
        V4_SheetPort = 22,           //same as V4_FloorplanDetails
        V4_SheetPortPosition = 23,           //same as V4_SectionrPosition
        V4_BacklightObjects = 24,           // Contain one row - binary data;
        V4_Isolate = 25,           // Contain one row - binary data;
        V4_BacklightObjectsAux = 26,           // Contain one row - binary data;
        V4_VisSelect = 27,
        V4_ColorSelect = 28,
        V4_PhaseSelect = 29,
    }

    //
    // Statuses
    //
    public enum ReturnEnum : int
    {
        OperationNotAllowedInCurrentState = 1,
        AuthenticationFailed = 2,
        Exception = 3,
    }

    //
    // Matser actor property id's
    //
    public enum MasterPropertyId : int
    {
        /// <summary>
        /// Only ShareFolder is explicit. The rest follow it sequentially, so order defines the
        /// protocol values.
        /// </summary>
        ShareFolder = 1, /// string
        HeadsLoaded     /* = 2*/, /// string containing json dict
        FOV             /* = 3*/, /// string
        VisibilityDistance  /* = 4*/, /// string
        CameraHeight        /* = 5*/, /// string
        ClippingPlane       /* = 6*/, /// string
        SheetPort           /* = 7*/, /// string (General info - guid, name, view details (scale, origin, ...))
        SheetPortPosition   /* = 8*/, /// string (view box in world position)
        ShowObjectInfo      /* = 9*/, /// string (show back face and cross by default)
        VisualOps           /* = 10*/, /// string (filter id, visibility, coloring, phases)
        Selection           /* = 11*/, /// string (json dictionary, SelectionValue)
        Clashes             /* = 12*/, /// string
    }
    //
    // ^ Notifier
    //
}

/// <summary>
/// Holds enums shared across the app. Two of them are [System.Flags] bit sets whose members combine
/// with |; the others are plain single-choice values.
/// </summary>
public enum IssueTypeIdentification
{
    NONE,
    CLASH,
    BCF,
    TWO_D,
    THREE_D,
}

public enum OpSet
{
    PropertyDefinedOnly,
    CategoryDefinedOnly,
    Boolean,
    Numeric,
    String,
}

/// <summary>
/// Each member is its own bit, so states combine: Loaded | Edit is 2 | 4 = 6.
/// </summary>
[System.Flags]
public enum ProjectElementStateEnum5
{
    None = 0,
    UpdateAvailable = 1 << 0,
    Loaded = 1 << 1,
    Edit = 1 << 2,
    Menu = 1 << 3,
    Deletable = 1 << 4,
    ClearCachable = 1 << 5,
    Unsubscribable = 1 << 6,
}

public enum RULER_UNIT
{
    RU_METER,
    RU_INCHES,
    RU_MILLIMETER,
    RU_FEET,
    RU_CENTIMETER,
    /// <summary>
    /// RU_TOTAL equals 5, the number of members declared above it.
    /// </summary>
    RU_TOTAL,
}

public enum SceneFormatVersionEnum
{
    Undefined = 0,
    v3 = 0x10000,
    v42 = 0x10001,
    v44 = 0x10002,
}

public enum SceneVisibilityEnum
{
    Normal,
    ForciblyHide,
    ForciblyVisible,
    ForciblyMakeTransparentAll,
    ForciblyMakeTransparentVisibleObjects,
}

public enum SeasonType
{
    eUnknown,
    eWinter,
    eSpring,
    eSummer,
    eAutumn,
}

/// <summary>
/// Highlighted | Selected is 1 | 2 = 3, and None = 0 means neither is set.
/// </summary>
[System.Flags]
public enum VisualStateEnum5
{
    None = 0,
    Highlighted = 1 << 0,
    Selected = 1 << 1,
}

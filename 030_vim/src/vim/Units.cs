// New in the build: written from its callers (UnitTransform; values of vimexp.Units (002)).
namespace vim
{
    /// <summary>
    /// Length units (same values as vimexp.Units).
    /// </summary>
    public enum Units
    {
        METERS      = 0,
        CENTIMETERS = 1,
        MILLIMETERS = 2,
        FEET        = 3,
        INCHES      = 4,
        YARDS       = 5,
        KILOMETERS  = 6,
        MILES       = 7,
        MICROMETERS = 8,
        MILS        = 9,
        MICROINCHES = 10
    }
}

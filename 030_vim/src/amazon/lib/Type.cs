// New in the build: written from its callers (the user property readers in ralveto/Project.DB5.cs).
namespace amazon.lib
{
    /// <summary>
    /// Value types of user properties (UserAttrib.value_type). Where a kind exists in
    /// ralveto.db.AttribBase.ValueType it has the same number, because the stored value_type is cast
    /// to that enum when values are read. Internal, so that it does not clash with System.Type in other
    /// assemblies that import amazon.lib.
    /// </summary>
    internal static class Type
    {
        public const int t_enum = 1;       // ValueType.Int64: the value id of the chosen item
        public const int t_double = 2;     // ValueType.Double
        public const int t_bool = 3;       // ValueType.Bool
        public const int t_string = 5;     // ValueType.DisplayString
        public const int t_length = 7;     // ValueType.DoubleLength
        public const int t_angle = 8;      // ValueType.DoubleAngle
        public const int t_area = 9;       // ValueType.DoubleArea
        public const int t_volume = 10;    // ValueType.DoubleVolume
        public const int t_blob = 15;      // ValueType.Binary
        public const int t_atlasKey = 100;
        public const int t_html = 101;
        public const int t_guid = 102;
    }
}

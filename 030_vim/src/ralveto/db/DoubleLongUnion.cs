// New in the build: written from its callers (Project.DBConnection.AttribValues.cs, Project.DBConnection.UserValues.cs, Project.DB5.cs and DBConnection value readers).
using System.Runtime.InteropServices;

namespace ralveto.db
{
    /// <summary>
    /// The same 8 bytes read as a double or as a long (double values are stored in long value_id columns).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct DoubleLongUnion
    {
        [FieldOffset(0)] public double Double;
        [FieldOffset(0)] public long Long;
    }
}

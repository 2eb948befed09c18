/*
 * Declares an empty public class with no members or behavior.
 */
namespace DaldaRo
{
    public class FlagEnumUIEditor
    {
    }
}

/*
 * A static field gives one process-wide check box id, shared by all instances.
 */
namespace Evvirel
{
    public struct CheckBoxId
    {
        public static string checkBoxId;
    }
}

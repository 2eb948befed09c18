/*
 * Holds one shared string identifier in a static, process-wide property.
 */
namespace RevitToBeldelin.SheetWindow.Components
{
	public struct CheckBoxId
	{
		public static string Id { get; set; }
	}
}

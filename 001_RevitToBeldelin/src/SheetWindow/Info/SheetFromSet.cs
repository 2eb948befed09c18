/*
 * Pairs a Revit view with a sheet, which the comparers allow to be null.
 */
using Autodesk.Revit.DB;

namespace RevitToBeldelin.SheetWindow.Info
{
	internal struct SheetFromSet
	{
		public View Item { get; set; }
		public ViewSheet Sheet { get; set; }
	}
}

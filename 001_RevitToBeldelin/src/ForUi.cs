/*
 * True when the current process's main window title lacks either the active view's title or the
 * document's title.
 */
using Autodesk.Revit.DB;
using System.Diagnostics;

namespace RevitToBeldelin
{
	public static class ForUi
	{
		public static bool ActiveViewIsViewPort(Document doc)
		{
			var name = Process.GetCurrentProcess().MainWindowTitle;
			return (!name.Contains(doc.ActiveView.Title) || !name.Contains(doc.Title));
		}
	}
}

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Evvirel
{
    public class MarkersApp : RevitToEvvirel
    {
        /// <summary>
        /// Exposes the shared instance inherited from RevitToEvvirel as the exporter interface.
        /// </summary>
        public static DorviLin.ICadExporter Instance => InternalInstance;
    }
}

using System.Collections.Generic;
using Autodesk.Revit.DB;
using vimexp;

namespace RevitToBeldelin.Sheets
{
  internal partial class PlansExporter
  {
    /// <summary>
    /// Adds a 3D view as a viewpoint: its camera (ToSCamera), its active section box as six
    /// section planes, one per face, keeping the inside of the box (hf), bound to its document's scene. The home view is
    /// also the project's home viewpoint. A view already added under its name is skipped.
    /// </summary>
    private void Add3dView(View3D view, bool isHomeView)
    {
      if (view == null || view.IsTemplate || HasViewpointWithSameName(view.Name))
        return;

      var svp = new vim.SViewPoint5Import
      {
        guid = view.UniqueId,
        name = view.Name,
        owningSourceId = CommonUtils.GetDocId(view.Document),
        camera = ToSCamera(view),
        sections = new List<vim.SPlane5>()
      };

      if (view.IsSectionBoxActive)
      {
        var box = view.GetSectionBox();
        var planes = new SectionBoxPlanes { orig = box.Transform.Origin, svp_sections = svp.sections };
        var t = box.Transform;
        AddSectionPlane(t.BasisX, box.Max.X, ref planes);
        AddSectionPlane(-t.BasisX, -box.Min.X, ref planes);
        AddSectionPlane(t.BasisY, box.Max.Y, ref planes);
        AddSectionPlane(-t.BasisY, -box.Min.Y, ref planes);
        AddSectionPlane(t.BasisZ, box.Max.Z, ref planes);
        AddSectionPlane(-t.BasisZ, -box.Min.Z, ref planes);
      }

      if (_doc2Bind != null && _doc2Bind.TryGetValue(svp.owningSourceId, out var bind))
        svp.SetBindingData(bind);

      if (isHomeView)
        Viewpoints5.homeGuid = svp.guid;
      Add(svp);
    }
  }
}

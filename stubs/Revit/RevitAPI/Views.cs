// Stand-in for Revit's API (RevitAPI.dll): views, sheets, viewports, view filters and overrides, transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's views, sheets, viewports, filters, graphic overrides, transactions and ray
    /// casting with plain in-memory state. Setters store values in fields or in dictionaries keyed
    /// by the id's integer value, and getters read them back with defaults. Nothing beyond the
    /// objects themselves is updated.
    /// </summary>
    public class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ.Negate();
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
        public bool CropBoxActive { get; set; }
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 1, 1);
        public int Scale { get; set; } = 100;
        public Level GenLevel { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public bool IsTemplate { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        /// <summary>
        /// Always true in this stub, while Revit returns false for views that have no discipline.
        /// </summary>
        public bool HasViewDiscipline() => true;
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public bool CanModifyDisplayStyle() => true;
        public string Title => Name;
        public bool IsViewSuitableFor3DOverlay() => false;
        private readonly Dictionary<int, OverrideGraphicSettings> _filters = new Dictionary<int, OverrideGraphicSettings>();
        private readonly Dictionary<int, bool> _filterVisibility = new Dictionary<int, bool>();
        public ICollection<ElementId> GetFilters() => _filters.Keys.Select(k => new ElementId(k)).ToList();
        public void AddFilter(ElementId id) { if (!_filters.ContainsKey(id.IntegerValue)) _filters[id.IntegerValue] = new OverrideGraphicSettings(); }
        public void RemoveFilter(ElementId id) { _filters.Remove(id.IntegerValue); _filterVisibility.Remove(id.IntegerValue); }
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings s) => _filters[id.IntegerValue] = s;
        public OverrideGraphicSettings GetFilterOverrides(ElementId id) => _filters.TryGetValue(id.IntegerValue, out var s) ? s : new OverrideGraphicSettings();
        public void SetFilterVisibility(ElementId id, bool visible) => _filterVisibility[id.IntegerValue] = visible;
        public bool GetFilterVisibility(ElementId id) => !_filterVisibility.TryGetValue(id.IntegerValue, out var v) || v;
        public HashSet<ElementId> TemporaryHidden { get; } = new HashSet<ElementId>();
        public HashSet<ElementId> Hidden { get; } = new HashSet<ElementId>();
        public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (var i in ids) TemporaryHidden.Add(i); }
        /// <summary>
        /// Empty in this stub, so nothing is isolated and IsTemporaryHideIsolateActive stays false.
        /// In Revit this temporarily isolates the given elements.
        /// </summary>
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { }
        public void HideElements(ICollection<ElementId> ids) { foreach (var i in ids) Hidden.Add(i); }
        public void UnhideElements(ICollection<ElementId> ids) { foreach (var i in ids) Hidden.Remove(i); }
        public bool IsTemporaryHideIsolateActive() => TemporaryHidden.Count > 0;
        /// <summary>
        /// Clears the temporary hides whatever mode is passed, while Revit ends only the given
        /// mode.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => TemporaryHidden.Clear();
        public static ViewCropRegionShapeManager GetCropRegionShapeManagerForReferenceCallout(Document doc, ElementId id) => new ViewCropRegionShapeManager((View)doc.GetElement(id));
        private readonly Dictionary<int, OverrideGraphicSettings> _categoryOverrides = new Dictionary<int, OverrideGraphicSettings>();
        public OverrideGraphicSettings GetCategoryOverrides(ElementId id) => _categoryOverrides.TryGetValue(id.IntegerValue, out var s) ? s : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings s) => _categoryOverrides[id.IntegerValue] = s;
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);
        public SunAndShadowSettings SunAndShadowSettings { get; set; } = new SunAndShadowSettings();
    }

    public class ViewCropRegionShapeManager : APIObject
    {
        private readonly View _view;
        public ViewCropRegionShapeManager(View v) { _view = v; }
        public IList<CurveLoop> GetCropShape()
        {
            var b = _view.CropBox; var t = b.Transform;
            var p = new[] { new XYZ(b.Min.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Max.Y, 0), new XYZ(b.Min.X, b.Max.Y, 0) }.Select(t.OfPoint).ToArray();
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Add(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return new List<CurveLoop> { loop };
        }
    }

    public class ViewOrientation3D : APIObject
    {
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
    }

    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public bool IsLocked { get; set; }
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { _sectionBox = box; IsSectionBoxActive = true; }
        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(10, -10, 10), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D o)
        {
            _orientation = o; ViewDirection = o.ForwardDirection.Negate(); UpDirection = o.UpDirection; Origin = o.EyePosition;
            RightDirection = o.ForwardDirection.CrossProduct(o.UpDirection).Normalize();
        }
        /// <summary>
        /// The viewFamilyTypeId argument is ignored here, unlike Revit, which creates the view from
        /// that type.
        /// </summary>
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            var v = doc.AddElement(new View3D { Name = "{3D}" });
            v.SetOrientation(new ViewOrientation3D(new XYZ(10, -10, 10), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize()));
            return v;
        }
    }

    public class PlanViewRange : APIObject
    {
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>
        { { PlanViewPlane.TopClipPlane, 7.5 }, { PlanViewPlane.CutPlane, 4 }, { PlanViewPlane.BottomClipPlane, 0 }, { PlanViewPlane.ViewDepthPlane, 0 } };
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane p) => _offsets.TryGetValue(p, out var d) ? d : 0;
        public void SetOffset(PlanViewPlane p, double d) => _offsets[p] = d;
        /// <summary>
        /// Gives the one LevelId for every plane, while Revit keeps a separate level for each
        /// plane.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane p) => LevelId;
    }

    public class ViewPlan : View
    {
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetPrimaryViewId() => PrimaryViewId;
    }

    public class ImageView : ViewPlan { }
    public class ViewSection : View { }
    public class ViewDrafting : View { }
    public class ViewSchedule : View { }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ViewportRotation Rotation { get; set; } = ViewportRotation.None;
        public Outline BoxOutline { get; set; } = new Outline(XYZ.Zero, new XYZ(1, 1, 0));
        public Outline GetBoxOutline() => BoxOutline;
        public XYZ GetBoxCenter() => BoxOutline.MinimumPoint.Add(BoxOutline.MaximumPoint).Divide(2);
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
        public List<ElementId> Viewports { get; } = new List<ElementId>();
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Viewports.Select(v => (Document.GetElement(v) as Viewport)?.ViewId).Where(v => v != null));
        public ICollection<ElementId> GetAllViewports() => Viewports;
        public ElementId CurrentRevision { get; set; } = ElementId.InvalidElementId;
        public ElementId GetCurrentRevision() => CurrentRevision;
        /// <summary>
        /// Always empty in this stub, while Revit returns the cloud number shown on the sheet.
        /// </summary>
        public string GetRevisionCloudNumberOnSheet(ElementId revisionId) => "";
        public string GetRevisionNumberOnSheet(ElementId revisionId) => (Document.GetElement(revisionId) as Revision)?.SequenceNumber.ToString() ?? "";
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _views = new List<View>();
        public bool Insert(View v) { if (_views.Contains(v)) return false; _views.Add(v); return true; }
        public bool IsEmpty => _views.Count == 0;
        public int Size => _views.Count;
        public bool Contains(View v) => _views.Contains(v);
        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class OverrideGraphicSettings : APIObject
    {
        public Color ProjectionFillColor { get; private set; } = Color.InvalidColorValue;
        public ElementId ProjectionFillPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetProjectionFillColor(Color c) { ProjectionFillColor = c; return this; }
        public OverrideGraphicSettings SetProjectionFillPatternId(ElementId id) { ProjectionFillPatternId = id; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }

    public class Transaction : APIObject
    {
        public string Name { get; }
        /// <summary>
        /// The document is ignored, and Start, Commit and RollBack only return a status. Changes
        /// made inside a transaction are therefore never undone, whereas Revit reverts them on
        /// rollback.
        /// </summary>
        public Transaction(Document doc, string name) { Name = name; }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        /// <summary>
        /// Always true here, while Revit returns false until Start has been called.
        /// </summary>
        public bool HasStarted() => true;
    }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class FailureHandlingOptions { }

    public class ReferenceWithContext : APIObject
    {
        public Reference Reference { get; set; }
        public double Proximity { get; set; }
        public Reference GetReference() => Reference;
    }

    /// <summary>Casts a ray through the view's elements and finds the nearest triangle hit.</summary>
    public class ReferenceIntersector : APIObject
    {
        private readonly View3D _view;
        public ReferenceIntersector(View3D view) { _view = view; }
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            ReferenceWithContext best = null;
            // Tests every element of the document, whatever the view hides or filters. Revit's
            // intersector only looks at elements the 3D view shows.
            foreach (var e in _view.Document.Elements)
            {
                foreach (var o in e.get_Geometry(new Options()))
                {
                    var meshes = o is Solid s ? s.Faces.Select(f => f.Mesh) : o is GeometryInstance gi ? gi.GetInstanceGeometry().OfType<Solid>().SelectMany(x => x.Faces).Select(f => f.Mesh) : Enumerable.Empty<Mesh>();
                    foreach (var m in meshes)
                        for (int i = 0; i < m.NumTriangles; i++)
                        {
                            var t = m.get_Triangle(i);
                            var hit = Hit(origin, d, t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2));
                            if (hit > 0 && (best == null || hit < best.Proximity))
                                best = new ReferenceWithContext { Proximity = hit, Reference = new Reference(e) { GlobalPoint = origin.Add(d.Multiply(hit)) } };
                        }
                }
            }
            return best;
        }
        private static double Hit(XYZ o, XYZ d, XYZ a, XYZ b, XYZ c)
        {
            var e1 = b - a; var e2 = c - a; var p = d.CrossProduct(e2); var det = e1.DotProduct(p);
            if (Math.Abs(det) < 1e-12) return -1;
            var tv = o - a; var u = tv.DotProduct(p) / det; if (u < 0 || u > 1) return -1;
            var q = tv.CrossProduct(e1); var v = d.DotProduct(q) / det; if (v < 0 || u + v > 1) return -1;
            return e2.DotProduct(q) / det;
        }
    }
}

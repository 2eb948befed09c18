// Stand-in for Revit's API (RevitAPI.dll): the custom export: CustomExporter walks a 3D view's elements as Revit
// does and calls the export context's callbacks with their geometry (meshes in the space of the current instance
// or link, the instance and link transforms on the nodes, the material before the meshes that use it).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's render nodes and CustomExporter. Export starts the context, opens the view
    /// node and walks the host document's elements collected for the view, skipping views and
    /// uncategorised elements; it descends into each loaded link's document (all of its non-type
    /// elements) and into geometry instances. For each solid face or mesh it sends a MaterialNode
    /// and then the polymesh. A Begin callback's Proceed decides whether children are visited, and
    /// Finish runs even when the walk throws.
    /// </summary>
    public abstract class RenderNode : APIObject
    {
        public string NodeName { get; set; } = "";
    }

    public class ViewNode : RenderNode
    {
        public ElementId ViewId { get; }
        public ElementId LevelOfDetail => ElementId.InvalidElementId;
        public ViewNode(ElementId viewId) { ViewId = viewId; }
    }

    public class GroupNode : RenderNode
    {
        private readonly Transform _transform;
        public GroupNode(Transform t) { _transform = t; }
        public Transform GetTransform() => _transform;
    }

    public class InstanceNode : GroupNode
    {
        private readonly ElementId _symbolId;
        public InstanceNode(ElementId symbolId, Transform t) : base(t) { _symbolId = symbolId; }
        public ElementId GetSymbolId() => _symbolId;
    }

    public class LinkNode : GroupNode
    {
        private readonly Document _doc;
        public ElementId SymbolId { get; }
        public LinkNode(Document doc, ElementId symbolId, Transform t) : base(t) { _doc = doc; SymbolId = symbolId; }
        public Document GetDocument() => _doc;
        public ElementId GetSymbolId() => SymbolId;
    }

    public class FaceNode : RenderNode
    {
        private readonly Face _face;
        public FaceNode(Face f) { _face = f; }
        public Face GetFace() => _face;
    }

    public class ContentNode : RenderNode
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Autodesk.Revit.DB.Visual.Asset Asset { get; set; }
        public Transform GetTransform() => Transform;
        public Autodesk.Revit.DB.Visual.Asset GetAsset() => Asset;
    }
    public class RPCNode : ContentNode { }
    public class LightNode : ContentNode { }

    public class MaterialNode : RenderNode
    {
        private readonly Material _material;
        public MaterialNode(ElementId id, Material m) { MaterialId = id; _material = m; NodeName = m?.Name ?? ""; }
        public ElementId MaterialId { get; }
        public Color Color => _material?.Color ?? new Color(128, 128, 128);
        public double Transparency => (_material?.Transparency ?? 0) / 100.0;
        public int Glossiness => _material?.Shininess ?? 0;
        public int Smoothness => _material?.Smoothness ?? 0;
        public bool IsValidObject => true;
        public bool HasOverriddenAppearance => false;
        /// <summary>The material's appearance asset; a material without one shows the generic appearance (an asset with no properties).</summary>
        public Autodesk.Revit.DB.Visual.Asset GetAppearance() =>
            (_material?.Document?.GetElement(_material.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset()
            ?? new Autodesk.Revit.DB.Visual.Asset { Name = "Generic", LibraryName = "" };
        public Autodesk.Revit.DB.Visual.Asset GetAppearanceOverride() => null;
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        /// <summary>
        /// This stub never calls OnRPC or OnLight, whereas Revit calls them for RPC content and
        /// lights in the exported view.
        /// </summary>
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>Walks a 3D view's elements and hands their geometry to an export context.</summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document _doc;
        private readonly IExportContext _ctx;
        public bool IncludeGeometricObjects { get; set; } = true;
        /// <summary>
        /// Stored but never read here; in Revit, setting it true stops the export at an unexpected
        /// error.
        /// </summary>
        public bool ShouldStopOnError { get; set; }
        public CustomExporter(Document doc, IExportContext context) { _doc = doc; _ctx = context; }
        /// <summary>
        /// Fixed at true here; Revit's answer depends on whether its rendering support is
        /// installed.
        /// </summary>
        public static bool IsRenderingSupported() => true;
        public void Dispose() { }

        public void Export(View3D view) => Export((View)view);
        public void Export(View view)
        {
            if (!_ctx.Start()) return;
            try
            {
                if (_ctx.OnViewBegin(new ViewNode(view.Id) { NodeName = view.Name }) == RenderNodeAction.Proceed)
                    WalkDocument(_doc, view.Id);
                _ctx.OnViewEnd(view.Id);
            }
            finally { _ctx.Finish(); }
        }

        private void WalkDocument(Document doc, ElementId viewId)
        {
            var elements = doc == _doc ? new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType().ToElements()
                                       : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            foreach (var e in elements)
            {
                if (_ctx.IsCanceled()) return;
                if (e is View || e.Category == null) continue;
                if (_ctx.OnElementBegin(e.Id) == RenderNodeAction.Proceed)
                {
                    if (e is RevitLinkInstance link)
                    {
                        var ld = link.GetLinkDocument();
                        if (ld != null)
                        {
                            var node = new LinkNode(ld, link.GetTypeId(), link.GetTotalTransform()) { NodeName = link.Name };
                            if (_ctx.OnLinkBegin(node) == RenderNodeAction.Proceed) WalkDocument(ld, null);
                            _ctx.OnLinkEnd(node);
                        }
                    }
                    else WalkGeometry(doc, e.get_Geometry(new Options()));
                }
                _ctx.OnElementEnd(e.Id);
            }
        }

        private void WalkGeometry(Document doc, GeometryElement geometry)
        {
            foreach (var o in geometry)
            {
                if (o is GeometryInstance gi)
                {
                    var node = new InstanceNode(gi.SymbolId, gi.Transform);
                    if (_ctx.OnInstanceBegin(node) == RenderNodeAction.Proceed) WalkGeometry(doc, gi.SymbolGeometry);
                    _ctx.OnInstanceEnd(node);
                }
                else if (o is Solid s)
                {
                    foreach (var f in s.Faces)
                    {
                        var fn = new FaceNode(f);
                        if (_ctx.OnFaceBegin(fn) == RenderNodeAction.Proceed)
                        {
                            _ctx.OnMaterial(new MaterialNode(f.MaterialElementId, doc.GetElement(f.MaterialElementId) as Material));
                            _ctx.OnPolymesh(new PolymeshTopology(f.Mesh));
                        }
                        _ctx.OnFaceEnd(fn);
                    }
                }
                else if (o is Mesh m)
                {
                    _ctx.OnMaterial(new MaterialNode(m.MaterialElementId, doc.GetElement(m.MaterialElementId) as Material));
                    _ctx.OnPolymesh(new PolymeshTopology(m));
                }
            }
        }
    }
}

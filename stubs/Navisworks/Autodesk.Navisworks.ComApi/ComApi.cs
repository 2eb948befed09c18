// Stand-in for Navisworks' COM API (Autodesk.Navisworks.Api.Interop.ComApi) and its bridge to the .NET API
// (Autodesk.Navisworks.Api.ComApi.ComApiBridge). The COM state is a view of the .NET document: paths are the
// items' 1-based index paths, each geometry item is one fragment whose GenerateSimplePrimitives hands its
// triangles, in the item's own space, to the caller's InwSimplePrimitivesCB, as the host does; saved views are
// the document's saved viewpoints; the image plug-in writes a blank JPEG of the asked size (no renderer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [Flags]
    public enum nwEVertexProperty { eNONE = 0, eNORMAL = 1, eCOLOR = 2, eTEX_COORD = 4, eTEXTURE = 8 }
    public enum nwEProjection { eProjection_PERSPECTIVE = 0, eProjection_ORTHOGRAPHIC = 1 }
    public enum nwETestResultStatus { eTestResultStatus_NEW = 0, eTestResultStatus_ACTIVE, eTestResultStatus_REVIEWED, eTestResultStatus_APPROVED, eTestResultStatus_RESOLVED }
    public enum nwEObjectType { eObjectType_nwLPlane3f = 1, eObjectType_nwLUnitVec3f = 2 }

    public interface InwSimpleVertex
    {
        object coord { get; }
        object color { get; }
        object normal { get; }
        object tex_coord { get; }
    }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }

    public class InwLTransform3f
    {
        /// <summary>Row-major 4x4 (row vectors: translation in elements 12-14).</summary>
        public object Matrix { get; }
        public InwLTransform3f(Transform3D t)
        {
            var m = new double[16];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i * 4 + j] = t.Linear.Get(i, j);
            m[12] = t.Translation.X; m[13] = t.Translation.Y; m[14] = t.Translation.Z; m[15] = 1;
            Matrix = m;
        }
    }

    public class InwLUnitVec3f
    {
        public double data1 { get; private set; }
        public double data2 { get; private set; }
        public double data3 { get; private set; }
        public void SetValue(double x, double y, double z) { data1 = x; data2 = y; data3 = z; }
    }

    public class InwLPos3f
    {
        public double data1 { get; set; }
        public double data2 { get; set; }
        public double data3 { get; set; }
    }

    public class InwLPlane3f
    {
        public InwLUnitVec3f Normal { get; private set; }
        public double Distance { get; private set; }
        public void SetValue(InwLUnitVec3f normal, double distance) { Normal = normal; Distance = distance; }
    }

    public class InwLRotation3f
    {
        readonly Rotation3D r;
        public InwLRotation3f(Rotation3D r) { this.r = r.Normalize(); }
        public double angle => 2 * Math.Acos(Math.Max(-1, Math.Min(1, r.D)));
        public InwLUnitVec3f GetAxis()
        {
            var v = new InwLUnitVec3f();
            var s = Math.Sqrt(r.A * r.A + r.B * r.B + r.C * r.C);
            if (s < 1e-12) v.SetValue(0, 0, 1); else v.SetValue(r.A / s, r.B / s, r.C / s);
            return v;
        }
    }

    public class InwNvCamera
    {
        public InwLPos3f Position { get; set; }
        public InwLRotation3f Rotation { get; set; }
        public nwEProjection Projection { get; set; }
    }

    public class InwNvViewPoint
    {
        public InwNvCamera Camera { get; set; }
    }

    public class InwOaClipPlane
    {
        public bool Enabled { get; set; }
        public InwLPlane3f Plane { get; set; } = new InwLPlane3f();
    }

    public class InwClippingPlaneColl2
    {
        readonly List<InwOaClipPlane> planes = new List<InwOaClipPlane>();
        public int Count => planes.Count;
        /// <summary>1-based, as COM collections.</summary>
        public InwOaClipPlane this[int index] => planes[index - 1];
        public void CreatePlane(int index) { planes.Insert(Math.Min(index - 1, planes.Count), new InwOaClipPlane()); }
    }

    public class InwOpAnonView
    {
        internal Viewpoint Viewpoint;
        internal InwClippingPlaneColl2 Planes = new InwClippingPlaneColl2();
        internal InwOpAnonView(Viewpoint v) { Viewpoint = v; }
        public InwNvViewPoint ViewPoint => new InwNvViewPoint
        {
            Camera = new InwNvCamera
            {
                Position = new InwLPos3f { data1 = Viewpoint.Position.X, data2 = Viewpoint.Position.Y, data3 = Viewpoint.Position.Z },
                Rotation = new InwLRotation3f(Viewpoint.Rotation),
                Projection = Viewpoint.Projection == ViewpointProjection.Orthographic ? nwEProjection.eProjection_ORTHOGRAPHIC : nwEProjection.eProjection_PERSPECTIVE
            }
        };
        public object ClippingPlanes() => Planes;
    }

    public class InwOpSavedView
    {
        public string name { get; set; }
    }

    public class InwOpView : InwOpSavedView
    {
        public InwOpAnonView anonview { get; set; }
    }

    public class InwOpFolderView : InwOpSavedView
    {
        readonly List<InwOpSavedView> views = new List<InwOpSavedView>();
        internal InwOpFolderView(IEnumerable<InwOpSavedView> views) { this.views.AddRange(views); }
        public IEnumerable SavedViews() => views;
    }

    public class InwOaProperty
    {
        public string name { get; set; }
        public object value { get; set; }
    }

    public class InwOaPropertyVec
    {
        readonly List<InwOaProperty> props = new List<InwOaProperty>();
        public InwOaPropertyVec(IEnumerable<InwOaProperty> props) { this.props.AddRange(props); }
        public IEnumerable Properties() => props;
        internal object Get(string name) => props.FirstOrDefault(p => p.name == name)?.value;
    }

    public class InwOaPath
    {
        public ModelItem Item { get; }
        internal InwOaPath(ModelItem item, IList<int> zeroBasedPath)
        {
            Item = item;
            var arr = Array.CreateInstance(typeof(int), new[] { zeroBasedPath.Count }, new[] { 1 });
            for (int i = 0; i < zeroBasedPath.Count; i++) arr.SetValue(zeroBasedPath[i] + 1, i + 1);
            ArrayData = arr;
        }
        /// <summary>The 1-based index path (a 1-based array).</summary>
        public object ArrayData { get; }
        public InwNodeFragsColl Fragments() => new InwNodeFragsColl(Item.DescendantsAndSelf.Where(i => i.HasGeometry).Select(i => new InwOaFragment3(i, this)));
    }

    public class InwNodeFragsColl : IEnumerable
    {
        readonly List<InwOaFragment3> frags;
        internal InwNodeFragsColl(IEnumerable<InwOaFragment3> frags) { this.frags = frags.ToList(); }
        public int Count => frags.Count;
        /// <summary>1-based, as COM collections.</summary>
        public object this[int index] => frags[index - 1];
        public IEnumerator GetEnumerator() => frags.GetEnumerator();
    }

    class SimpleVertex : InwSimpleVertex
    {
        public object coord { get; set; }
        public object color { get; set; }
        public object normal { get; set; }
        public object tex_coord { get; set; }
    }

    public class InwOaFragment3
    {
        readonly ModelItem item;
        internal InwOaFragment3(ModelItem item, InwOaPath owner)
        {
            this.item = item;
            path = item == owner.Item ? owner : ComApiBridgeHelper.PathOf(item);
        }
        public InwOaPath path { get; }
        public nwEVertexProperty VertexProps => nwEVertexProperty.eNORMAL | nwEVertexProperty.eCOLOR;
        public InwLTransform3f GetLocalToWorldMatrix() => new InwLTransform3f(item.WorldTransform);

        /// <summary>Diffuse, specular, shininess and transparency as the host's 1-based 14-float array.</summary>
        public object Appearance
        {
            // Only the colour (slots 4 to 6) and the transparency (slot 14) come from the item.
            // Slots 7 to 9 and 13 get fixed values and every other slot stays 0, while the host
            // fills the array from the fragment's material.
            get
            {
                var g = item.Geometry;
                var a = Array.CreateInstance(typeof(float), new[] { 14 }, new[] { 1 });
                var c = g.ActiveColor;
                for (int i = 1; i <= 14; i++) a.SetValue(0f, i);
                a.SetValue((float)c.R, 4); a.SetValue((float)c.G, 5); a.SetValue((float)c.B, 6);
                a.SetValue(0.1f, 7); a.SetValue(0.1f, 8); a.SetValue(0.1f, 9);
                a.SetValue(0.5f, 13);
                a.SetValue((float)g.ActiveTransparency, 14);
                return a;
            }
        }

        /// <summary>Calls back each triangle of the item with its vertices in the item's own space.</summary>
        public void GenerateSimplePrimitives(nwEVertexProperty props, InwSimplePrimitivesCB cb)
        {
            // The props argument is ignored and only coord and color are filled. Normal and
            // tex_coord stay null even though VertexProps reports eNORMAL, while the host supplies
            // normals when they are asked for. Only Triangle is ever called back, never Line,
            // Point or SnapPoint.
            var g = item.Geometry;
            var c = g.ActiveColor;
            SimpleVertex V(int i) => new SimpleVertex
            {
                coord = new float[] { (float)g.Positions[i * 3], (float)g.Positions[i * 3 + 1], (float)g.Positions[i * 3 + 2] },
                color = new float[] { (float)c.R, (float)c.G, (float)c.B, (float)(1 - g.ActiveTransparency) },
            };
            for (int t = 0; t + 2 < g.Triangles.Length; t += 3)
                cb.Triangle(V(g.Triangles[t]), V(g.Triangles[t + 1]), V(g.Triangles[t + 2]));
        }
    }

    public class InwOaNode
    {
        internal readonly ModelItem Item;
        internal InwOaNode(ModelItem item) { Item = item; }
        public bool IsGeometry => Item.HasGeometry && !Item.Children.Any();
        public bool IsOverrideHide => Item.IsHidden;
    }

    public class InwOaGroup : InwOaNode
    {
        internal InwOaGroup(ModelItem item) : base(item) { }
        public IEnumerable Children() => Item.Children.Select(ComApiBridgeHelper.Node).ToList();
    }

    public class InwOaPartition : InwOaGroup
    {
        internal InwOaPartition(ModelItem item) : base(item) { }
    }

    public class InwOpState10
    {
        internal InwOpAnonView current;
        public InwOpAnonView CurrentView
        {
            // The view is built on first read and then kept. A later View.CopyViewpointFrom gives
            // the document a new Viewpoint object, so this cached view keeps reporting the earlier
            // camera, while the host's CurrentView follows the live view.
            get => current ?? (current = new InwOpAnonView(Application.ActiveDocument.CurrentViewpoint.Value));
            set { current = value; Application.ActiveDocument.CurrentViewpoint.CopyFrom(value.Viewpoint); }
        }

        public IEnumerable SavedViews() => Application.ActiveDocument.SavedViewpoints.RootItem.Children.Select(ToView).ToList();

        static InwOpSavedView ToView(SavedItem item)
        {
            if (item is GroupItem g) return new InwOpFolderView(g.Children.Select(ToView)) { name = g.DisplayName };
            var sv = item as SavedViewpoint;
            return new InwOpView { name = item.DisplayName, anonview = sv == null ? null : new InwOpAnonView(sv.Viewpoint) };
        }

        /// <summary>
        /// Only the two listed object types can be made, any other type throws, and a and b are
        /// never read; the host's factory makes many more object types.
        /// </summary>
        public object ObjectFactory(nwEObjectType type, object a, object b)
        {
            switch (type)
            {
                case nwEObjectType.eObjectType_nwLPlane3f: return new InwLPlane3f();
                case nwEObjectType.eObjectType_nwLUnitVec3f: return new InwLUnitVec3f();
            }
            throw new ArgumentException("object type " + type);
        }

        /// <summary>
        /// The same fixed options come back for every plug-in name: the format that DriveIOPlugin
        /// writes as PNG, at 640 by 480. The host returns the named plug-in's own current options.
        /// </summary>
        public InwOaPropertyVec GetIOPluginOptions(string plugin) => new InwOaPropertyVec(new[]
        {
            new InwOaProperty { name = "export.image.format", value = "lcodpexpng" },
            new InwOaProperty { name = "export.image.width", value = 640 },
            new InwOaProperty { name = "export.image.height", value = 480 },
        });

        /// <summary>The image plug-in: a blank image of the options' size in the options' format (no renderer).</summary>
        public void DriveIOPlugin(string plugin, string fileName, InwOaPropertyVec options)
        {
            // The plugin argument is not read, so any plug-in name writes an image, whereas the
            // host runs only the plug-in it is given. Any format value other than the JPEG one
            // gives a PNG.
            int w = Convert.ToInt32(options.Get("export.image.width")), h = Convert.ToInt32(options.Get("export.image.height"));
            using (var bmp = new System.Drawing.Bitmap(w, h))
                bmp.Save(fileName, (string)options.Get("export.image.format") == "lcodpexjpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    static class ComApiBridgeHelper
    {
        internal static InwOaPath PathOf(ModelItem item) => new InwOaPath(item, Application.ActiveDocument.Models.CreateIndexPath(item));
        internal static InwOaNode Node(ModelItem item) => item.Children.Any() ? new InwOaGroup(item) : new InwOaNode(item);
    }
}

namespace Autodesk.Navisworks.Api.ComApi
{
    using Autodesk.Navisworks.Api.Interop.ComApi;

    public static class ComApiBridge
    {
        static readonly InwOpState10 state = new InwOpState10();
        public static InwOpState10 State => state;
        public static InwOaPath ToInwOaPath(this ModelItem item) => new InwOaPath(item, Application.ActiveDocument.Models.CreateIndexPath(item));
        public static ModelItem ToModelItem(InwOaPath path) => path.Item;
        public static Viewpoint ToViewpoint(InwOpAnonView view) => view.Viewpoint;
        public static InwOaPartition ToInwOaPartition(Model model) => new InwOaPartition(model.RootItem);
    }
}

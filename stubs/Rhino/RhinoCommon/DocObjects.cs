// Stand-in for RhinoCommon (see Rhino.cs): document objects, their attributes, layers, materials,
// block definitions, and the document's tables that hold them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Imitates the RhinoCommon document tables in memory, with each table keeping its own list.
    /// The indices and Guids that the tables give out point into those lists. An object finds its
    /// material by index, through its own attributes or through its layer, in the document's
    /// material table. A layer finds its parent and its children by scanning the table it was added
    /// to, so it has neither until LayerTable.Add has run. Meshing and rendering are not modelled:
    /// objects report counts and materials from what was stored.
    /// </summary>
    public enum ObjectType { None, Point, Curve, Surface, Brep, Mesh, InstanceReference, Extrusion }

    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }

    public class ObjectAttributes
    {
        readonly Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public bool Visible { get; set; } = true;

        /// <summary>
        /// A null value is stored here under its key, whereas RhinoCommon removes the key when the
        /// value is null.
        /// </summary>
        public bool SetUserString(string key, string value) { userStrings[key] = value; return true; }
        public string GetUserString(string key) => userStrings.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// The keys of the object's user strings, in the order they were set.
        /// </summary>
        public string[] GetUserStrings() => userStrings.Keys.ToArray();
    }

    public class RhinoObject
    {
        readonly Dictionary<int, TextureMapping> mappings = new Dictionary<int, TextureMapping>();

        internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public string Name => Attributes.Name;
        public RenderMaterial RenderMaterial { get; set; }
        public bool IsSelected { get; internal set; }

        /// <summary>
        /// Other geometry, such as a point or a curve, gives None here, whereas RhinoCommon reports
        /// the object's Point or Curve type.
        /// </summary>
        public virtual ObjectType ObjectType =>
            Geometry is Brep ? ObjectType.Brep : Geometry is Mesh ? ObjectType.Mesh : Geometry is Extrusion ? ObjectType.Extrusion : ObjectType.None;

        /// <summary>
        /// The material the object is drawn with: its layer's or its own, by its material source; null
        /// when that one is not set.
        /// </summary>
        public Material GetMaterial(bool frontMaterial)
        {
            // frontMaterial is not used, so both sides get the same material, whereas RhinoCommon
            // gives the back-face material when it is false.
            int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                ? Attributes.MaterialIndex
                : Document.Layers[Attributes.LayerIndex].RenderMaterialIndex;
            return index >= 0 && index < Document.Materials.Count ? Document.Materials[index] : null;
        }

        public void SetTextureMapping(int channel, TextureMapping mapping) { mappings[channel] = mapping; }
        public int[] GetTextureChannels() => mappings.Keys.OrderBy(c => c).ToArray();
        public TextureMapping GetTextureMapping(int channel) => mappings.TryGetValue(channel, out var m) ? m : null;

        /// <summary>
        /// Makes the object's render meshes and gives their count; the stand-in's objects keep theirs in their geometry.
        /// </summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // No meshes are made, and meshType, parameters and ignoreCustomParameters are not
            // used. The count is 1 for a Mesh, the face count for a Brep and 0 otherwise.
            // RhinoCommon meshes the object by those settings instead.
            return Geometry is Mesh ? 1 : Geometry is Brep brep ? brep.Faces.Count : 0;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc document, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(document, null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> objects = new List<RhinoObject>();
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public RhinoObject[] GetObjects() => objects.ToArray();
    }

    public class Layer
    {
        internal LayerTable table;

        public string Name { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// No layer is deleted here: the stand-in's layer table only grows.
        /// </summary>
        public bool IsDeleted => false;
        public int LayerIndex { get; internal set; } = -1;
        public int RenderMaterialIndex { get; set; } = -1;
        public RenderMaterial RenderMaterial { get; set; }

        /// <summary>
        /// The names of the parent layers and this one, joined by "::".
        /// </summary>
        public string FullPath
        {
            get
            {
                var parent = table?.FirstOrDefault(l => l.Id == ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        /// <summary>
        /// The direct child layers; null when there is none.
        /// </summary>
        public Layer[] GetChildren()
        {
            var children = table?.Where(l => l.ParentLayerId == Id).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }
    }

    public class Texture
    {
        public string FileName { get; set; }
    }

    public class Material
    {
        Texture bitmap, bump;

        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }

        public bool SetBitmapTexture(string filename) { bitmap = new Texture { FileName = filename }; return true; }
        public Texture GetBitmapTexture() => bitmap;
        public bool SetBumpTexture(string filename) { bump = new Texture { FileName = filename }; return true; }
        public Texture GetBumpTexture() => bump;
    }

    /// <summary>
    /// Which objects an enumeration gives: by default every visible object of every layer.
    /// </summary>
    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;

        internal bool Accepts(RhinoObject obj, RhinoDoc doc)
        {
            if (LayerIndexFilter >= 0 && obj.Attributes.LayerIndex != LayerIndexFilter)
                return false;
            if (!HiddenObjects && !obj.Attributes.Visible)
                return false;
            return !VisibleFilter || obj.Attributes.Visible && doc.Layers[obj.Attributes.LayerIndex].IsVisible;
        }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc document, bool selected, RhinoObject[] objects)
        {
            Document = document; Selected = selected; RhinoObjects = objects;
        }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    /// <summary>
    /// Nothing here deselects all objects at once, so this is never raised.
    /// </summary>
    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => objects.Count;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(doc, geometry, attributes);
            objects.Add(obj);
            return obj.Id;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var obj = new InstanceObject(doc, doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform, attributes);
            objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject Find(Guid objectId) => objects.FirstOrDefault(o => o.Id == objectId);

        public bool Select(Guid objectId, bool select)
        {
            var obj = Find(objectId);
            if (obj == null) return false;
            obj.IsSelected = select;
            doc.OnSelectionChanged(obj, select);
            return true;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.IsSelected).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => objects.Where(o => settings.Accepts(o, doc)).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> layers = new List<Layer>();

        public int Count => layers.Count;
        public Layer this[int index] => index >= 0 && index < layers.Count ? layers[index] : null;

        public int Add(Layer layer)
        {
            layer.table = this;
            layer.LayerIndex = layers.Count;
            layers.Add(layer);
            return layer.LayerIndex;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();
        public int Count => materials.Count;
        public Material this[int index] => materials[index];
        public int Add(Material material) { materials.Add(material); return materials.Count - 1; }
    }

    public class InstanceDefinitionTable
    {
        readonly RhinoDoc doc;
        readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

        public InstanceDefinition this[int index] => definitions[index];

        /// <summary>
        /// A block definition of the given geometry, each piece with its attributes; its objects are
        /// not in the document's object table.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            // description and basePoint are not kept here, whereas RhinoCommon stores the
            // description and uses basePoint as the definition's insertion point.
            var definition = new InstanceDefinition { Name = name, Index = definitions.Count };
            definition.objects.AddRange(geometry.Zip(attributes, (g, a) => new RhinoObject(doc, g, a)));
            definitions.Add(definition);
            return definition.Index;
        }
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> views = new List<RhinoView>();

        /// <summary>
        /// The view last made active; the first view added until then.
        /// </summary>
        public RhinoView ActiveView { get; set; }

        public RhinoView Add(string title, bool perspective)
        {
            var view = new RhinoView(new RhinoViewport(title, perspective));
            views.Add(view);
            if (ActiveView == null) ActiveView = view;
            return view;
        }

        public IEnumerator<RhinoView> GetEnumerator() => views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Render
{
    /// <summary>
    /// A render material: a name and its named fields ("diffuse" is a System.Drawing.Color).
    /// </summary>
    public class RenderMaterial
    {
        public string Name { get; set; }
        public RenderContentFields Fields { get; } = new RenderContentFields();
    }

    public class RenderContentFields
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Set(string name, object value) { values[name] = value; }
        public bool TryGetValue<T>(string name, out T value)
        {
            if (values.TryGetValue(name, out var v) && v is T t) { value = t; return true; }
            value = default(T);
            return false;
        }
    }

    /// <summary>
    /// How texture coordinates are mapped: UvwTransform transforms them.
    /// </summary>
    public class TextureMapping
    {
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }
}

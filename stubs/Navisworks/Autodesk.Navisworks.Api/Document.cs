// Stand-in for Navisworks' application and document model (Autodesk.Navisworks.Api): the open document holds
// the models put into it, each a tree of model items with properties and triangle geometry; selection,
// viewpoints, selection sets and grids are kept as they are set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches }

    public class DocumentEventArgs : EventArgs
    {
        public Document Document { get; }
        public DocumentEventArgs(Document document) { Document = document; }
    }

    public class FileSaveEventArgs : EventArgs
    {
        public string FileName { get; }
        public FileSaveEventArgs(string fileName) { FileName = fileName; }
    }

    public class ApplicationVersion
    {
        public string RuntimeProductName => "Navisworks Manage";
    }

    public class PluginRecord
    {
        public string Id { get; }
        public string Name { get; }
        public PluginRecord(string id, string name) { Id = id; Name = name; }
    }

    public class ApplicationPlugins
    {
        public List<PluginRecord> PluginRecords { get; } = new List<PluginRecord>();
    }

    public static class Application
    {
        static Document active;
        public static Document ActiveDocument => active;
        public static Document MainDocument => active;
        public static ApplicationVersion Version { get; } = new ApplicationVersion();
        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();
        public static event EventHandler<DocumentEventArgs> DocumentAdded;
        public static bool IsAutomated => false;

        /// <summary>The host opens <paramref name="document"/> as its main document (stand-in only).</summary>
        public static void Open(Document document)
        {
            active = document;
            DocumentAdded?.Invoke(null, new DocumentEventArgs(document));
        }
    }

    public enum SheetType { Sheet3d, Sheet2d }

    public class SheetInfo : SavedItem
    {
        public string Id { get; }
        public SheetType SheetType { get; }
        public SheetInfo(string id, string displayName, SheetType type) { Id = id; DisplayName = displayName; SheetType = type; }
    }

    public class DocumentInfo
    {
        public List<SavedItem> Children { get; } = new List<SavedItem>();
    }

    public enum Tool { None, Select, SelectBox, Orbit, Pan, Zoom, Walk }

    public class Document
    {
        public string FileName { get; set; }
        public Units Units { get; set; } = Units.Meters;
        public DocumentModels Models { get; }
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        public DocumentGrids Grids { get; } = new DocumentGrids();
        public DocumentInfo DocumentInfo { get; } = new DocumentInfo();
        public View ActiveView { get; }
        public SheetInfo ActiveSheet { get; private set; } = new SheetInfo("3d", "3D", SheetType.Sheet3d);
        public Tool Tool { get; set; } = Tool.Select;
        public bool IsClear => Models.Count == 0;
        public object Clash => Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(this);
        /// <summary>The document's parts (Clash Detective) by their type.</summary>
        public Dictionary<Type, object> Parts { get; } = new Dictionary<Type, object>();
        public event EventHandler<EventArgs> FileNameChanged;
        public event EventHandler<FileSaveEventArgs> FileSaving;
        public event EventHandler<FileSaveEventArgs> FileSaved;

        public Document()
        {
            Models = new DocumentModels(this);
            ActiveView = new View(this);
        }

        public void SetActiveSheet(string id)
        {
            ActiveSheet = DocumentInfo.Children.OfType<SheetInfo>().FirstOrDefault(s => s.Id == id) ?? ActiveSheet;
        }

        /// <summary>
        /// The ignoreHidden argument is not used in this stub. Each root box comes from
        /// BoundingBox(), which passes true, so hidden items are always left out. Navisworks
        /// includes hidden items when the argument is false.
        /// </summary>
        public BoundingBox3D GetBoundingBox(bool ignoreHidden)
        {
            var box = BoundingBox3D.Empty;
            foreach (var m in Models)
                box = box.Extend(m.RootItem.BoundingBox());
            return box;
        }

        /// <summary>Navisworks writes a thumbnail of the current view; the stand-in has no renderer and answers a blank image.</summary>
        public System.Drawing.Bitmap GenerateThumbnail(int width, int height) => new System.Drawing.Bitmap(width, height);

        /// <summary>
        /// Nothing is written to disk in this stub. Only the three events fire and FileName
        /// changes, whereas Navisworks writes the document out to the file.
        /// </summary>
        public void Save(string fileName)
        {
            FileSaving?.Invoke(this, new FileSaveEventArgs(fileName));
            FileName = fileName;
            FileNameChanged?.Invoke(this, EventArgs.Empty);
            FileSaved?.Invoke(this, new FileSaveEventArgs(fileName));
        }
    }

    public class DocumentModels : IEnumerable<Model>, INotifyCollectionChanged
    {
        readonly Document doc;
        readonly List<Model> models = new List<Model>();
        internal DocumentModels(Document doc) { this.doc = doc; }
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public int Count => models.Count;
        public Model this[int i] => models[i];
        public Model First => models.FirstOrDefault();
        public ModelItemEnumerableCollection RootItems => new ModelItemEnumerableCollection(models.Select(m => m.RootItem));

        /// <summary>Appends a model (the host's File/Append; stand-in only).</summary>
        public void Add(Model model)
        {
            models.Add(model);
            model.RootItem.SetModel(model);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, model));
        }

        /// <summary>The zero-based path of an item: its model's index, then the child index at each level.</summary>
        public Collection<int> CreateIndexPath(ModelItem item)
        {
            var path = new List<int>();
            for (var i = item; i != null; i = i.Parent)
                path.Add(i.Parent == null ? models.IndexOf(i.Model) : i.Parent.ChildList.IndexOf(i));
            path.Reverse();
            return new Collection<int>(path);
        }

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden) { foreach (var i in items) i.IsHidden = hidden; }
        public void ResetAllHidden() { foreach (var m in models) foreach (var i in m.RootItem.DescendantsAndSelf) i.IsHidden = false; }
        /// <summary>
        /// Only items that carry geometry themselves get the override in this stub. Navisworks also
        /// applies it to the geometry below a group or collection item that is passed in.
        /// </summary>
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) if (i.Geometry != null) i.Geometry.TemporaryColor = color; }
        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double transparency) { foreach (var i in items) if (i.Geometry != null) i.Geometry.TemporaryTransparency = transparency; }
        public void ResetAllTemporaryMaterials()
        {
            foreach (var m in models)
                foreach (var i in m.RootItem.DescendantsAndSelf)
                    if (i.Geometry != null) { i.Geometry.TemporaryColor = null; i.Geometry.TemporaryTransparency = null; }
        }
        public IEnumerator<Model> GetEnumerator() => models.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Model
    {
        public string FileName { get; set; }
        public string SourceFileName { get; set; }
        public string Creator { get; set; } = "";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public Guid SourceGuid { get; set; } = Guid.NewGuid();
        public ModelItem RootItem { get; }
        public Transform3D Transform { get; set; } = new Transform3D();
        public UnitVector3D UpVector { get; set; } = UnitVector3D.UnitZ;
        public UnitVector3D FrontVector { get; set; } = new UnitVector3D(0, -1, 0);
        public UnitVector3D RightVector { get; set; } = UnitVector3D.UnitX;
        public UnitVector3D NorthVector { get; set; } = UnitVector3D.UnitY;
        public bool HasUpVector { get; set; }
        public bool HasFrontVector { get; set; }
        public bool HasNorthVector { get; set; }
        public Units Units { get; set; } = Units.Meters;
        public Model(string fileName, ModelItem root)
        {
            FileName = SourceFileName = fileName;
            RootItem = root;
        }
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        readonly IEnumerable<ModelItem> items;
        public ModelItemEnumerableCollection(IEnumerable<ModelItem> items) { this.items = items; }
        public ModelItem First => items.FirstOrDefault();
        public bool Any() => items.Any();
        /// <summary>The items that meet the condition.</summary>
        public IEnumerable<ModelItem> Where(SearchCondition condition) => items.Where(condition.Matches);
        public IEnumerator<ModelItem> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelItem
    {
        internal readonly List<ModelItem> ChildList = new List<ModelItem>();
        Model model;
        public string DisplayName { get; set; }
        public string ClassName { get; set; } = "LcOaNode";
        public string ClassDisplayName { get; set; } = "Group";
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();
        public ModelItem Parent { get; private set; }
        /// <summary>The item's transform relative to its parent (a model file's own is its model's).</summary>
        public Transform3D LocalTransform { get; set; } = new Transform3D();
        public ModelGeometry Geometry { get; private set; }
        readonly PropertyCategoryCollection categories = new PropertyCategoryCollection();

        /// <summary>The item's property categories; the first is the host's "Item" category (name, type, GUID, hidden).</summary>
        public PropertyCategoryCollection PropertyCategories
        {
            get
            {
                var item = categories.FindCategoryByName(PropertyCategoryNames.Item);
                if (item == null) categories.Insert(0, item = new PropertyCategory(PropertyCategoryNames.Item, "Item"));
                item.Properties.Clear();
                item.Properties.Add(new DataProperty(DataPropertyNames.ItemName, "Name", VariantData.FromDisplayString(DisplayName ?? "")));
                item.Properties.Add(new DataProperty("LcOaSceneBaseClassUserName", "Type", VariantData.FromDisplayString(ClassDisplayName ?? "")));
                item.Properties.Add(new DataProperty(DataPropertyNames.ItemGuid, "GUID", VariantData.FromDisplayString(InstanceGuid.ToString())));
                item.Properties.Add(new DataProperty("LcOaNodeHidden", "Hidden", VariantData.FromDisplayString(IsHidden ? "Yes" : "No")));
                return categories;
            }
        }
        public bool IsHidden { get; set; }
        public bool IsCollection { get; set; }
        public bool IsComposite { get; set; }
        public bool IsInsert { get; set; }
        public bool IsLayer { get; set; }

        public ModelItem(string displayName) { DisplayName = displayName; }

        public Model Model => model ?? Parent?.Model;
        public bool HasModel => model != null;
        internal void SetModel(Model m) { model = m; }
        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(ChildList);
        public IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(ChildList.SelectMany(c => c.DescendantsAndSelf));
        public IEnumerable<ModelItem> Descendants => ChildList.SelectMany(c => c.DescendantsAndSelf);
        public IEnumerable<ModelItem> AncestorsAndSelf { get { for (var i = this; i != null; i = i.Parent) yield return i; } }
        public bool HasGeometry => Geometry != null;
        public int InstanceHashCode => InstanceGuid.GetHashCode();
        /// <summary>
        /// This stub lists only the item itself. Navisworks gives every instance that shares this
        /// item's node.
        /// </summary>
        public ModelItemEnumerableCollection Instances => new ModelItemEnumerableCollection(new[] { this });

        /// <summary>The item's transform relative to its parent; a model's root item carries its model's transform.</summary>
        public Transform3D Transform => Parent == null && Model != null ? Transform3D.Multiply(LocalTransform, Model.Transform) : LocalTransform;

        /// <summary>The item's transform to the world: its own and its ancestors'.</summary>
        public Transform3D WorldTransform
        {
            get
            {
                var t = Transform;
                for (var p = Parent; p != null; p = p.Parent)
                    t = Transform3D.Multiply(t, p.Transform);
                return t;
            }
        }

        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            ChildList.Add(child);
            return child;
        }

        /// <summary>Gives the item triangle geometry: positions (x, y, z per vertex, in the item's own space) and
        /// three vertex indices per triangle (stand-in only).</summary>
        public ModelGeometry SetGeometry(double[] positions, int[] triangles, Color color, double transparency = 0)
        {
            Geometry = new ModelGeometry(this, positions, triangles, color, transparency);
            return Geometry;
        }

        public ModelItem FindFirstGeometry() => DescendantsAndSelf.FirstOrDefault(i => i.HasGeometry);

        public BoundingBox3D BoundingBox() => BoundingBox(true);
        public BoundingBox3D BoundingBox(bool ignoreHidden)
        {
            var box = BoundingBox3D.Empty;
            foreach (var i in DescendantsAndSelf)
                if (i.Geometry != null && !(ignoreHidden && i.IsHidden))
                    box = box.Extend(i.Geometry.BoundingBox);
            return box;
        }
    }

    public enum PrimitiveTypes { None = 0, Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8, Text = 16 }

    public class ModelGeometry
    {
        public ModelItem Item { get; }
        public double[] Positions { get; }
        public int[] Triangles { get; }
        public Color OriginalColor { get; }
        public Color PermanentColor { get; set; }
        public Color TemporaryColor { get; set; }
        public double OriginalTransparency { get; }
        public double? TemporaryTransparency { get; set; }
        public Color ActiveColor => TemporaryColor ?? PermanentColor ?? OriginalColor;
        public double ActiveTransparency => TemporaryTransparency ?? OriginalTransparency;
        /// <summary>The transform the user gave the item (the stand-in's items are never moved: identity).</summary>
        public Transform3D PermanentOverrideTransform => new Transform3D();
        /// <summary>
        /// This stub always answers 1. Navisworks counts the fragments the geometry is actually
        /// split into, which can be more than one.
        /// </summary>
        public int FragmentCount => 1;
        public int PrimitiveCount => Triangles.Length / 3;
        /// <summary>
        /// This stub always answers Triangles. Navisworks reports the primitive kinds the geometry
        /// actually contains.
        /// </summary>
        public PrimitiveTypes PrimitiveTypes => PrimitiveTypes.Triangles;

        internal ModelGeometry(ModelItem item, double[] positions, int[] triangles, Color color, double transparency)
        {
            Item = item; Positions = positions; Triangles = triangles; OriginalColor = color; OriginalTransparency = transparency;
        }

        public BoundingBox3D BoundingBox
        {
            get
            {
                var t = Item.WorldTransform;
                var box = BoundingBox3D.Empty;
                for (int i = 0; i + 2 < Positions.Length; i += 3)
                    box = box.Extend(t.Apply(new Point3D(Positions[i], Positions[i + 1], Positions[i + 2])));
                return box;
            }
        }
    }

    public class ModelItemCollection : List<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public void CopyFrom(IEnumerable<ModelItem> items) { Clear(); AddRange(items); }
        public void AddRange(ModelItemEnumerableCollection items) { base.AddRange(items); }
        /// <summary>The index paths of the items (zero-based, as the document's CreateIndexPath).</summary>
        public IEnumerable<Collection<int>> InternalGetPaths() => this.Select(i => Application.ActiveDocument.Models.CreateIndexPath(i));
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public bool IsEmpty => SelectedItems.Count == 0;
        public void Clear() => SelectedItems.Clear();
        public void CopyFrom(IEnumerable<ModelItem> items) => SelectedItems.CopyFrom(items);
    }

    public class GridLevel
    {
        public string DisplayName { get; }
        public double Elevation { get; }
        public GridLevel(string name, double elevation) { DisplayName = name; Elevation = elevation; }
    }

    public class GridSystem
    {
        public string DisplayName { get; }
        public List<GridLevel> Levels { get; } = new List<GridLevel>();
        public GridSystem(string name) { DisplayName = name; }
    }

    public class DocumentGrids
    {
        public List<GridSystem> Systems { get; } = new List<GridSystem>();
        public GridSystem ActiveSystem => Systems.FirstOrDefault();
    }
}

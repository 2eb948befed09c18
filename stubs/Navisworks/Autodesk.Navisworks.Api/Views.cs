// Stand-in for Navisworks' viewpoints, views, saved items (saved viewpoints, selection sets, folders), searches
// and properties (Autodesk.Navisworks.Api): values are kept as they are set; searches run over the document's items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ViewpointRenderStyle { FullRender, Shaded, Wireframe, HiddenLine }
    public enum ViewChange { Immediate, FromCamera, Animated }

    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D();
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        public ViewpointRenderStyle RenderStyle { get; set; } = ViewpointRenderStyle.Shaded;
        /// <summary>Vertical field of view (radians) or, orthographic, the view height.</summary>
        public double HeightField { get; set; } = Math.PI / 4;
        public Vector3D WorldUpVector { get; private set; }
        public bool HasWorldUpVector => WorldUpVector != null;
        public void AlignUp(Vector3D up) { WorldUpVector = up; }
        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();
    }

    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();
        public void CopyFrom(Viewpoint v) { Value = v.CreateCopy(); }
        public static explicit operator Viewpoint(DocumentCurrentViewpoint c) => c.Value;
    }

    public class PickItemResult
    {
        public ModelItem ModelItem { get; }
        public Point3D Point { get; }
        public PickItemResult(ModelItem item, Point3D point) { ModelItem = item; Point = point; }
    }

    public class View
    {
        readonly Document doc;
        string clippingPlanes = "{\"Type\":\"ClipPlaneSet\",\"Version\":1,\"OrientedBox\":null,\"Enabled\":false}";
        internal View(Document doc) { this.doc = doc; }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
        public string GetClippingPlanes() => clippingPlanes;
        /// <summary>
        /// Any string is stored as given and true is always returned, so nothing is parsed or
        /// checked here; the host parses the JSON and returns false when it cannot apply the
        /// clipping planes.
        /// </summary>
        public bool TrySetClippingPlanes(string json) { clippingPlanes = json; return true; }
        /// <summary>
        /// The change argument is ignored and the viewpoint is copied at once, whereas the host can
        /// also move the camera gradually, as with ViewChange.Animated.
        /// </summary>
        public void CopyViewpointFrom(Viewpoint v, ViewChange change) => doc.CurrentViewpoint.CopyFrom(v);
        public Viewpoint CreateViewpointCopy() => doc.CurrentViewpoint.Value.CreateCopy();
        /// <summary>The stand-in has no renderer: nothing is under the cursor.</summary>
        public PickItemResult PickItemFromPoint(int x, int y) => null;
        public PickItemResult PickItemFromRectangle(int x, int y, int width, int height) => null;
    }

    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public virtual bool IsGroup => false;
        public GroupItem Parent { get; internal set; }
        public CommentCollection Comments { get; } = new CommentCollection();
        /// <summary>
        /// MemberwiseClone is shallow. The copy shares this item's Comments and, for a group, its
        /// Children list, whose owner stays the original group. Adding to either item's collections
        /// therefore changes both, and items added through the copy get the original as Parent. The
        /// host's CreateCopy instead returns a separate item that is not attached to anything.
        /// </summary>
        public SavedItem CreateCopy() => (SavedItem)MemberwiseClone();
    }

    public class SavedItemCollection : List<SavedItem>
    {
        readonly GroupItem owner;
        public SavedItemCollection(GroupItem owner) { this.owner = owner; }
        public new void Add(SavedItem item) { item.Parent = owner; base.Add(item); }
    }

    public abstract class GroupItem : SavedItem
    {
        protected GroupItem() { Children = new SavedItemCollection(this); }
        public SavedItemCollection Children { get; }
        public override bool IsGroup => true;
        public abstract GroupItem CreateNewInstance();
    }

    public class FolderItem : GroupItem
    {
        public FolderItem() { }
        public FolderItem(string name) { DisplayName = name; }
        public override GroupItem CreateNewInstance() => new FolderItem();
    }

    public class MaterialOverride
    {
        public ModelItem Item { get; }
        public Color Color { get; }
        public double? Transparency { get; }
        public MaterialOverride(ModelItem item, Color color, double? transparency) { Item = item; Color = color; Transparency = transparency; }
    }

    public class AppearanceOverrides
    {
        public List<MaterialOverride> MaterialOverrides { get; } = new List<MaterialOverride>();
    }

    public class VisibilityOverrides
    {
        public ModelItemCollection Hidden { get; } = new ModelItemCollection();
    }

    public class SavedViewpoint : SavedItem
    {
        public Viewpoint Viewpoint { get; }
        public AppearanceOverrides AppearanceOverrides { get; set; }
        public VisibilityOverrides VisibilityOverrides { get; set; }
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint; }
        public bool ContainsAppearanceOverrides => AppearanceOverrides != null;
        public bool ContainsVisibilityOverrides => VisibilityOverrides != null;
        public AppearanceOverrides GetAppearanceOverrides() => AppearanceOverrides;
        public VisibilityOverrides GetVisibilityOverrides() => VisibilityOverrides;
    }

    public class DocumentSavedViewpoints
    {
        public FolderItem RootItem { get; } = new FolderItem("Saved Viewpoints");
    }

    public class SelectionSet : SavedItem
    {
        public SelectionSet() { }
        public SelectionSet(Search search) { Search = search; }
        public SelectionSet(IEnumerable<ModelItem> items) { ExplicitModelItems = new ModelItemCollection(items); }
        public Search Search { get; }
        public bool HasSearch => Search != null;
        public ModelItemCollection ExplicitModelItems { get; } = new ModelItemCollection();
    }

    public class DocumentSelectionSets
    {
        public FolderItem RootItem { get; } = new FolderItem("Sets");
        public void AddCopy(SavedItem item) => RootItem.Children.Add(item.CreateCopy());
        public void AddCopy(GroupItem parent, SavedItem item) => parent.Children.Add(item.CreateCopy());
        public void Clear() => RootItem.Children.Clear();
    }

    public enum SearchLocations { Self = 1, Children = 2, Descendants = 4, DescendantsAndSelf = 5 }

    public class SearchSelection
    {
        public ModelItemCollection Items { get; } = new ModelItemCollection();
        public bool SelectAllItems { get; private set; }
        public void SelectAll() { SelectAllItems = true; Items.Clear(); }
        public void CopyFrom(IEnumerable<ModelItem> items) { SelectAllItems = false; Items.CopyFrom(items); }
    }

    public class Search
    {
        public SearchSelection Selection { get; } = new SearchSelection();
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;
        public bool PruneBelowMatch { get; set; } = true;

        /// <summary>The items under the search's selection (the whole document with SelectAll) that meet every condition.</summary>
        public ModelItemCollection FindAll(Document document, bool ignoreHidden)
        {
            var result = new ModelItemCollection();
            var roots = Selection.SelectAllItems ? document.Models.RootItems.ToList() : Selection.Items.ToList();
            foreach (var root in roots)
                Visit(root, (Locations & SearchLocations.Self) != 0, ignoreHidden, result);
            return result;
        }

        void Visit(ModelItem item, bool test, bool ignoreHidden, ModelItemCollection result)
        {
            if (ignoreHidden && item.IsHidden) return;
            if (test && SearchConditions.All(c => c.Matches(item)))
            {
                result.Add(item);
                if (PruneBelowMatch) return;
            }
            if ((Locations & SearchLocations.Descendants) == 0 && !(Locations == SearchLocations.Children && !test)) return;
            foreach (var c in item.Children)
                Visit(c, true, ignoreHidden, result);
        }
    }

    public enum SearchConditionComparison { HasCategory, HasProperty, Equal, NotEqual, DisplayStringContains }

    [Flags]
    public enum SearchConditionOptions { None = 0, IgnoreNames = 1, IgnoreDisplayNames = 2, IgnoreCase = 4 }

    public class SearchCondition
    {
        public NamedConstant Category { get; }
        public NamedConstant Property { get; }
        public SearchConditionOptions Options { get; }
        public SearchConditionComparison Comparison { get; }
        public VariantData Value { get; }
        public SearchCondition(NamedConstant category, NamedConstant property, SearchConditionOptions options, SearchConditionComparison comparison, VariantData value)
        {
            Category = category; Property = property; Options = options; Comparison = comparison; Value = value;
        }
        public static SearchCondition HasCategoryByName(string name)
            => new SearchCondition(new NamedConstant(name), null, SearchConditionOptions.IgnoreDisplayNames, SearchConditionComparison.HasCategory, null);
        public static SearchCondition HasPropertyByName(string category, string property)
            => new SearchCondition(new NamedConstant(category), new NamedConstant(property), SearchConditionOptions.IgnoreDisplayNames, SearchConditionComparison.HasProperty, null);
        public SearchCondition EqualValue(VariantData value) => new SearchCondition(Category, Property, Options, SearchConditionComparison.Equal, value);

        /// <summary>Whether the item meets the condition (categories and properties matched by internal name).</summary>
        public bool Matches(ModelItem item)
        {
            // Options is never read, so IgnoreCase has no effect and names and values are always
            // compared exactly: Equal and DisplayStringContains are case-sensitive. The host
            // applies the option flags, for example matching categories and properties by display
            // name under IgnoreNames.
            var cat = item.PropertyCategories.FindCategoryByName(Category.Name);
            if (cat == null) return Comparison == SearchConditionComparison.NotEqual;
            if (Comparison == SearchConditionComparison.HasCategory) return true;
            var prop = cat.Properties.FindPropertyByName(Property.Name);
            switch (Comparison)
            {
                case SearchConditionComparison.HasProperty: return prop != null;
                case SearchConditionComparison.Equal: return prop != null && prop.Value.Equals(Value);
                case SearchConditionComparison.NotEqual: return prop == null || !prop.Value.Equals(Value);
                case SearchConditionComparison.DisplayStringContains: return prop != null && prop.Value.ToDisplayString().Contains(Value.ToDisplayString());
            }
            return false;
        }
    }

    public class NamedConstant
    {
        public string Name { get; }
        public string DisplayName { get; }
        public NamedConstant(string name) : this(name, name) { }
        public NamedConstant(string name, string displayName) { Name = name; DisplayName = displayName; }
        public override bool Equals(object obj) => obj is NamedConstant n && n.Name == Name;
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public override string ToString() => DisplayName;
    }

    /// <summary>A property value: a string, display string, integer, double, boolean or named constant.</summary>
    public class VariantData
    {
        readonly object value;
        readonly bool displayString;
        VariantData(object value, bool displayString) { this.value = value; this.displayString = displayString; }
        public static VariantData FromDisplayString(string s) => new VariantData(s, true);
        public static VariantData FromInt32(int i) => new VariantData(i, false);
        public static VariantData FromDouble(double d) => new VariantData(d, false);
        public static VariantData FromBoolean(bool b) => new VariantData(b, false);
        public static VariantData FromNamedConstant(NamedConstant c) => new VariantData(c, false);
        public bool IsDisplayString => displayString;
        public bool IsInt32 => value is int;
        public bool IsDouble => value is double;
        public bool IsBoolean => value is bool;
        public bool IsNamedConstant => value is NamedConstant;
        public int ToInt32() => (int)value;
        public double ToDouble() => Convert.ToDouble(value);
        public bool ToBoolean() => (bool)value;
        public NamedConstant ToNamedConstant() => (NamedConstant)value;
        public string ToDisplayString() => value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        public override bool Equals(object obj) => obj is VariantData v && Equals(v.value, value);
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => ToDisplayString();
    }

    public class DataProperty
    {
        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
        public DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
    }

    public class DataPropertyCollection : List<DataProperty>
    {
        public DataProperty FindPropertyByName(string name) => this.FirstOrDefault(p => p.Name == name);
        public DataProperty FindPropertyByDisplayName(string name) => this.FirstOrDefault(p => p.DisplayName == name);
    }

    public class PropertyCategory
    {
        public string Name { get; }
        public string DisplayName { get; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
        public PropertyCategory(string name, string displayName) { Name = name; DisplayName = displayName; }
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => this.FirstOrDefault(c => c.Name == name);
        public PropertyCategory FindCategoryByDisplayName(string name) => this.FirstOrDefault(c => c.DisplayName == name);
        public DataProperty FindPropertyByName(string category, string property) => FindCategoryByName(category)?.Properties.FindPropertyByName(property);
        public DataProperty FindPropertyByDisplayName(string category, string property) => FindCategoryByDisplayName(category)?.Properties.FindPropertyByDisplayName(property);

        /// <summary>Adds a property to the category of that name, made when missing (the host's loaders do this; stand-in only).</summary>
        public DataProperty Add(string category, string categoryDisplayName, string name, string displayName, VariantData value)
        {
            var cat = FindCategoryByName(category);
            if (cat == null) Add(cat = new PropertyCategory(category, categoryDisplayName));
            var p = new DataProperty(name, displayName, value);
            cat.Properties.Add(p);
            return p;
        }
    }

    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
        public const string Geometry = "LcOaNodeGeometry";
        public const string AutoCadEntityHandle = "LcOaNat64Attribute";
        public const string Material = "LcOaExMaterial";
    }

    public static class DataPropertyNames
    {
        public const string ItemIcon = "LcOaNodeIcon";
        public const string ItemName = "LcOaSceneBaseUserName";
        public const string ItemGuid = "LcOaNodeGuid";
        public const string AutoCadEntityHandleValue = "LcOaNat64AttributeValue";
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        public string Body { get; }
        public CommentStatus Status { get; }
        public string Author { get; }
        public DateTime CreationDate { get; } = DateTime.Now;
        public Comment(string body, CommentStatus status) : this(body, status, Environment.UserName) { }
        public Comment(string body, CommentStatus status, string author) { Body = body; Status = status; Author = author; }
    }

    public class CommentCollection : List<Comment>
    {
        public void CopyFrom(IEnumerable<Comment> comments) { Clear(); AddRange(comments); }
    }

    /// <summary>An undoable document edit; the stand-in applies edits at once.</summary>
    public class Transaction : IDisposable
    {
        public Document Document { get; }
        public string Name { get; }
        public bool Committed { get; private set; }
        public Transaction(Document document, string name) { Document = document; Name = name; }
        public void Commit() { Committed = true; }
        public void Dispose() { }
    }

    public class Title { }
    public class Selection { }
    public class VisualProperty { }
}

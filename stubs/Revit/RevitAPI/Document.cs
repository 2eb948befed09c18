// Stand-in for Revit's API (RevitAPI.dll): the document, which holds the elements put into it, element ids,
// parameters, categories, collectors and filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>
    {
        public int IntegerValue { get; }
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory c) { IntegerValue = (int)c; }
        public ElementId(BuiltInParameter p) { IntegerValue = (int)p; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public int Compare(ElementId o) => IntegerValue.CompareTo(o.IntegerValue);
        public int CompareTo(ElementId o) => Compare(o);
        public override bool Equals(object o) => o is ElementId e && e.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (!(a is null) && a.Equals(b));
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class Units : APIObject
    {
        public Units() { }
    }

    public class Settings : APIObject
    {
        internal Document Doc;
        /// <summary>
        /// The category table holds only the categories of elements added so far and those
        /// Category.GetCategory adds, whereas Revit's table lists all of the document's categories.
        /// </summary>
        public Categories Categories => Doc.CategoryTable;
    }

    public class ProjectPosition : APIObject
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    /// <summary>A Revit document: it holds the elements added to it by id.</summary>
    public class Document : APIObject
    {
        private readonly SortedDictionary<int, Element> _elements = new SortedDictionary<int, Element>();
        private int _nextId = 1000;
        internal Categories CategoryTable = new Categories();
        public Document(Autodesk.Revit.ApplicationServices.Application app = null) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; }
        public string PathName { get; set; } = "";
        public string Title { get; set; } = "Project1";
        public View ActiveView { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsLinked { get; set; }
        public bool IsModified { get; set; }
        /// <summary>
        /// Fixed at false in this stub, whereas Revit gives true for a family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsValidObject => !_closed;
        private bool _closed;
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();
        public SiteLocation SiteLocation { get; set; } = new SiteLocation();
        private PrintManager _printManager;
        public PrintManager PrintManager => _printManager ?? (_printManager = new PrintManager { Document = this });
        public Settings Settings => new Settings { Doc = this };
        public PhaseArray Phases { get; } = new PhaseArray();
        private readonly Units _units = new Units();
        public Units GetUnits() => _units;
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
        internal List<Workset> Worksets { get; } = new List<Workset>();
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(PathName) : null;
        public IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Puts an element into the document; it gets the next free id unless it has one.</summary>
        public T AddElement<T>(T e) where T : Element
        {
            if (e.Id == null || e.Id == ElementId.InvalidElementId) e.Id = new ElementId(_nextId++);
            e.Document = this;
            _elements[e.Id.IntegerValue] = e;
            if (e.Category != null && CategoryTable.All(c => c.Id != e.Category.Id)) CategoryTable.Add(e.Category);
            if (e is Phase ph) Phases.Add(ph);
            return e;
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.IntegerValue, out var e) ? e : null;
        public Element GetElement(string uniqueId) => uniqueId == null ? null : _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);
        /// <summary>
        /// Removes only the ids given and returns them even when no element had that id, whereas
        /// Revit also deletes the elements that depend on them and returns every deleted id.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id) { _elements.Remove(id.IntegerValue); return new List<ElementId> { id }; }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) { foreach (var id in ids) _elements.Remove(id.IntegerValue); return ids; }
        /// <summary>
        /// Does nothing in this stub, whereas Revit's Regenerate updates the model after changes.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Only clears IsModified and writes no file, whereas Revit saves the document to its path.
        /// </summary>
        public void Save() { IsModified = false; }
        public bool Close() => Close(true);
        /// <summary>
        /// Only marks the document closed, so IsValidObject turns false. saveModified is ignored
        /// and nothing is saved.
        /// </summary>
        public bool Close(bool saveModified) { _closed = true; return true; }
        /// <summary>
        /// Empty in this stub, whereas Revit reloads the latest changes from the central model.
        /// </summary>
        public void ReloadLatest(ReloadLatestOptions options) { }
        public ISet<ElementId> GetPrintSettingIds() => new HashSet<ElementId>(_elements.Values.OfType<PrintSetting>().Select(p => p.Id));

        /// <summary>Exports the views to a DWF/DWFX file. The stand-in has no DWF writer: the host's export is not
        /// reproduced, and the file is not written.</summary>
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) => false;
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options) => false;
        /// <summary>Exports views as images. The stand-in has no renderer: each image is written blank, of the asked size and resolution.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            // a set of no views exports the current view, as the plug-in's snapshot asks
            var ofSet = options.ExportRange == ExportRange.SetOfViews && options.Views.Count > 0;
            var views = ofSet ? options.Views : new List<ElementId> { ActiveView?.Id };
            foreach (var vid in views)
            {
                // the current view goes to FilePath itself (with the type's extension when it has none)
                var file = ofSet ? options.GetFileName(this, vid)
                    : System.IO.Path.HasExtension(options.FilePath) ? options.FilePath
                    : options.FilePath + (options.HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg");
                if (string.IsNullOrEmpty(file)) continue;
                int w = Math.Max(1, options.PixelSize), h = Math.Max(1, options.PixelSize * 3 / 4);
                using (var bmp = new System.Drawing.Bitmap(w, h))
                using (var image = new System.IO.MemoryStream())
                {
                    // at the asked resolution (DPI_300: 300 dots an inch); Mono's JPEG encoder writes none, so the
                    // JFIF header gets it (units: dots an inch, then the two densities)
                    var dpi = int.Parse(options.ImageResolution.ToString().Substring(4));
                    bmp.SetResolution(dpi, dpi);
                    bmp.Save(image, options.HLRandWFViewsFileType == ImageFileType.PNG ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                    var bytes = image.ToArray();
                    if (bytes.Length > 18 && bytes[3] == 0xE0 && System.Text.Encoding.ASCII.GetString(bytes, 6, 4) == "JFIF")
                    {
                        bytes[13] = 1;
                        bytes[14] = bytes[16] = (byte)(dpi >> 8);
                        bytes[15] = bytes[17] = (byte)dpi;
                    }
                    System.IO.File.WriteAllBytes(file, bytes);
                }
            }
        }
    }

    public enum ParameterSource { Builtin, Shared, Project }

    public abstract class Definition : APIObject
    {
        public string Name { get; set; }
        public BuiltInParameterGroup ParameterGroup { get; set; } = BuiltInParameterGroup.INVALID;
        public UnitType UnitType { get; set; } = UnitType.UT_Undefined;
        public ParameterType ParameterType { get; set; } = ParameterType.Text;
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public ElementId Id => new ElementId((int)BuiltInParameter);
    }

    /// <summary>A parameter with its value (an int, double, string or ElementId according to StorageType).</summary>
    public class Parameter : APIObject
    {
        public Definition Definition { get; set; }
        public StorageType StorageType { get; set; }
        public object Value { get; set; }
        public Element Element { get; internal set; }
        public Guid GUID { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public bool HasValue => Value != null;
        public bool IsReadOnly2 => false;
        /// <summary>
        /// A parameter that is not built in gets an id made from its name's hash, in the range
        /// 500000 to 599999, not the id of a parameter element as in Revit. For example, a hash of
        /// -1234567 gives 500000 + 34567 = 534567.
        /// </summary>
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((int)d.BuiltInParameter) : new ElementId(Math.Abs((Definition?.Name ?? "").GetHashCode() % 100000) + 500000);
        public Parameter() { }
        public Parameter(string name, object value, BuiltInParameter bip = BuiltInParameter.INVALID)
        {
            Definition = new InternalDefinition { Name = name, BuiltInParameter = bip };
            Value = value;
            StorageType = value is int || value is bool ? StorageType.Integer : value is double ? StorageType.Double : value is ElementId ? StorageType.ElementId : StorageType.String;
            if (value is bool b) Value = b ? 1 : 0;
            if (value is int) Definition.ParameterType = ParameterType.Integer;
            if (value is double) Definition.ParameterType = ParameterType.Number;
        }
        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public int AsInteger() => Value is int i ? i : 0;
        public double AsDouble() => Value is double d ? d : Value is int i ? i : 0;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Gives a double in the invariant culture with no units, and an ElementId as its element's
        /// name, whereas Revit formats the value in the document's display units.
        /// </summary>
        public string AsValueString() => Value == null ? null : Value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : Value is ElementId e ? Element?.Document?.GetElement(e)?.Name ?? e.ToString() : Value.ToString();
        /// <summary>
        /// Each Set in this stub stores any value and returns true. It does not check StorageType
        /// or whether the parameter is read-only, both of which Revit's Set checks.
        /// </summary>
        public bool Set(string v) { Value = v; return true; }
        public bool Set(int v) { Value = v; return true; }
        public bool Set(double v) { Value = v; return true; }
        public bool Set(ElementId v) { Value = v; return true; }
    }

    public class ParameterSet : List<Parameter>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
    }

    public class ParameterMap : IEnumerable<Parameter>
    {
        private readonly Dictionary<string, Parameter> _map = new Dictionary<string, Parameter>();
        public ParameterMap(IEnumerable<Parameter> ps) { foreach (var p in ps) _map[p.Definition.Name] = p; }
        public bool Contains(string name) => _map.ContainsKey(name);
        public Parameter this[string name] => _map[name];
        public int Size => _map.Count;
        public IEnumerator<Parameter> GetEnumerator() => _map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Category : APIObject
    {
        public ElementId Id { get; }
        public string Name { get; set; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public Category Parent { get; set; }
        public Material Material { get; set; }
        public Category(BuiltInCategory bic, string name) { Id = new ElementId((int)bic); Name = name; }
        public Category(int id, string name) { Id = new ElementId(id); Name = name; }
        public static Category GetCategory(Document doc, BuiltInCategory bic) => GetCategory(doc, new ElementId((int)bic));
        public static Category GetCategory(Document doc, ElementId id)
        {
            var c = doc.CategoryTable.FirstOrDefault(x => x.Id == id);
            if (c == null && id.IntegerValue < -1 && Enum.IsDefined(typeof(BuiltInCategory), id.IntegerValue))
            {
                c = new Category(id.IntegerValue, ((BuiltInCategory)id.IntegerValue).ToString().Replace("OST_", ""));
                doc.CategoryTable.Add(c);
            }
            return c;
        }
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> _l = new List<Category>();
        public void Add(Category c) => _l.Add(c);
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IEnumerator<Category> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public Category this[BuiltInCategory bic] => _l.FirstOrDefault(c => c.Id.IntegerValue == (int)bic);
        public Category this[string name] => _l.FirstOrDefault(c => c.Name == name);
    }

    public class Reference : APIObject
    {
        public ElementId ElementId { get; set; }
        public XYZ GlobalPoint { get; set; }
        public Reference(Element e) { ElementId = e.Id; }
    }
}

// Stand-in for MicroStation CONNECT's Bentley.DgnPlatformNET: a design file holds models, a model
// holds the elements and attachments put into it; only the members the MicroStation plug-in (021)
// uses. Units: a model's storage unit with its UORs per storage unit, as the host keeps them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.DgnPlatformNET
{
    public enum StatusInt { Success = 0, Error = 32768 }
    public enum DgnModelType { Normal = 0, Sheet = 1, Drawing = 3 }
    [Flags] public enum DgnModelSections { None = 0, ControlElements = 1, GraphicElements = 2, Dictionary = 4, Model = 3, All = 7 }
    public enum StandardUnit { None = 0, EnglishInches = 1125, EnglishFeet = 1150, MetricMeters = 2075, MetricCentimeters = 2100, MetricMillimeters = 2125 }
    public enum LevelCacheErrorCode { None = 0, CannotFindLevel = 56 }
    public enum ViewGroupStatus { Success = 0, InvalidView = 1 }
    public enum ProjectionAttachmentType { None = 0, Parametric = 1 }
    public enum MapUnits { Relative = 0, Meters = 1, Feet = 4 }

    public struct ElementId : IEquatable<ElementId>
    {
        readonly long value;
        public ElementId(ref long id) { value = id; }
        public static explicit operator long(ElementId id) => id.value;
        public static explicit operator ulong(ElementId id) => (ulong)id.value;
        public static explicit operator ElementId(long id) => new ElementId(ref id);
        public static explicit operator ElementId(ulong id) { long l = (long)id; return new ElementId(ref l); }
        public static bool operator ==(ElementId a, long b) => a.value == b;
        public static bool operator !=(ElementId a, long b) => a.value != b;
        public bool Equals(ElementId o) => value == o.value;
        public override bool Equals(object o) => o is ElementId e && Equals(e);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a.value == b.value;
        public static bool operator !=(ElementId a, ElementId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public struct LevelId : IEquatable<LevelId>
    {
        readonly int value;
        public LevelId(int id) { value = id; }
        public static explicit operator LevelId(int id) => new LevelId(id);
        public static explicit operator int(LevelId id) => id.value;
        public bool Equals(LevelId o) => value == o.value;
        public override bool Equals(object o) => o is LevelId l && Equals(l);
        public override int GetHashCode() => value;
        public static bool operator ==(LevelId a, LevelId b) => a.value == b.value;
        public static bool operator !=(LevelId a, LevelId b) => a.value != b.value;
        public static bool operator ==(LevelId a, int b) => a.value == b;
        public static bool operator !=(LevelId a, int b) => a.value != b;
        public override string ToString() => value.ToString();
    }

    public struct ModelId
    {
        readonly int value;
        public ModelId(int id) { value = id; }
        public static explicit operator ModelId(int id) => new ModelId(id);
        public static explicit operator int(ModelId id) => id.value;
        public static bool operator ==(ModelId a, ModelId b) => a.value == b.value;
        public static bool operator !=(ModelId a, ModelId b) => a.value != b.value;
        public override bool Equals(object o) => o is ModelId m && m.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    /// <summary>A unit: the standard unit it is, and its size as numerator/denominator of a meter.</summary>
    public class UnitDefinition
    {
        public StandardUnit IsStandardUnit { get; }
        public double Numerator { get; }
        public double Denominator { get; }
        public UnitDefinition(StandardUnit unit, double numerator, double denominator) { IsStandardUnit = unit; Numerator = numerator; Denominator = denominator; }
        public static UnitDefinition Meters => new UnitDefinition(StandardUnit.MetricMeters, 1, 1);
        public static UnitDefinition Millimeters => new UnitDefinition(StandardUnit.MetricMillimeters, 1000, 1);
    }

    public class SheetDefinition
    {
        public DPoint3d Origin { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string FormName { get; set; }
        public UnitDefinition Units { get; set; } = UnitDefinition.Meters;
        public UnitDefinition GetUnits() => Units;
        public void GetSize(out double width, out double height) { width = Width; height = Height; }
    }

    public class ModelInfo
    {
        public DPoint3d GlobalOrigin { get; set; }
        /// <summary>UORs per storage unit and storage units per master unit.</summary>
        public double UorPerStorage { get; set; } = 10000;
        public double StoragePerMaster { get; set; } = 1;
        public double UorPerSub => UorPerStorage;
        public double UorPerMaster => UorPerStorage * StoragePerMaster;
        public double UorPerMeter => UorPerStorage * StorageUnit.Numerator / StorageUnit.Denominator;
        public double AnnotationScaleFactor { get; set; } = 1;
        public bool IsUseAnnotationScaleOn { get; set; }
        public UnitDefinition StorageUnit { get; set; } = UnitDefinition.Meters;
        public UnitDefinition MasterUnit { get; set; } = UnitDefinition.Meters;
        public SheetDefinition SheetDefinition { get; set; }
        public UnitDefinition GetStorageUnit() => StorageUnit;
        public UnitDefinition GetMasterUnit() => MasterUnit;
        public SheetDefinition GetSheetDefinition() => SheetDefinition;
    }

    public class DgnAttachmentLoadOptions
    {
        /// <summary>
        /// This stub drops all three flags, so nothing reads them. In MicroStation these options
        /// steer how attachments are loaded.
        /// </summary>
        public DgnAttachmentLoadOptions(bool loadCaches, bool loadRasterRefs, bool loadUndisplayed) { }
    }

    /// <summary>What a model reference holds in common: a model, and through it its file.</summary>
    public abstract class DgnModelRef
    {
        public abstract DgnModel GetDgnModel();
        public DgnFile GetDgnFile() => GetDgnModel()?.File;
        public ModelInfo GetModelInfo() => GetDgnModel()?.Info;
        public DgnAttachmentCollection GetDgnAttachments() => new DgnAttachmentCollection(GetDgnModel().Attachments);
        public bool Is3d => GetDgnModel()?.Is3d ?? false;
        /// <summary>
        /// Loads nothing and always reports Success in this stub. In MicroStation this call reads
        /// and loads the attachments. Here a model has only the attachments added through
        /// CreateDgnAttachment.
        /// </summary>
        public StatusInt ReadAndLoadDgnAttachments(DgnAttachmentLoadOptions options) => StatusInt.Success;
    }

    public class DgnModel : DgnModelRef
    {
        internal readonly List<Element> elements = new List<Element>();
        internal readonly List<DgnAttachment> Attachments = new List<DgnAttachment>();
        long nextId = 1000;
        public DgnFile File { get; internal set; }
        public ModelInfo Info { get; } = new ModelInfo();
        public string ModelName { get; set; }
        public ModelId ModelId { get; internal set; }
        public DgnModelType ModelType { get; set; }
        public new bool Is3d { get; set; } = true;
        public bool TreatAs3d => Is3d;
        public LevelCache LevelCache { get; } = new LevelCache();

        public DgnModel(string name, DgnModelType type = DgnModelType.Normal, bool is3d = true) { ModelName = name; ModelType = type; Is3d = is3d; }
        public override DgnModel GetDgnModel() => this;
        public ModelId GetModelId() => ModelId;
        public LevelCache GetLevelCache() => GetFileLevelCache();
        /// <summary>Levels are kept per file; a model outside a file keeps its own.</summary>
        public LevelCache GetFileLevelCache() => File?.LevelCache ?? LevelCache;
        public IEnumerable<Element> GetGraphicElements() => elements.Where(e => e.IsGraphics).ToList();
        /// <summary>
        /// Only graphic elements are counted here, so a request without GraphicElements always
        /// gives 0. MicroStation also counts control elements when ControlElements is asked for.
        /// </summary>
        public int GetElementCount(DgnModelSections sections) => (sections & DgnModelSections.GraphicElements) != 0 ? elements.Count(e => e.IsGraphics) : 0;
        public IEnumerable<Element> GetElements() => elements.ToList();
        public StatusInt GetRange(out DRange3d range)
        {
            range = DRange3d.FromArray(elements.SelectMany(e => e.Points));
            return elements.Count == 0 ? StatusInt.Error : StatusInt.Success;
        }
        public Element FindElementById(ElementId id) => elements.FirstOrDefault(e => e.ElementId == id);
        /// <summary>
        /// Neither call touches the model in this stub. FillSections does nothing, and IsFilled
        /// hands back exactly the sections it is asked about, so every section always reads as
        /// filled. MicroStation reports which sections are actually loaded.
        /// </summary>
        public StatusInt FillSections(DgnModelSections sections) => StatusInt.Success;
        public DgnModelSections IsFilled(DgnModelSections sections) => sections;

        internal StatusInt Add(Element e)
        {
            if (elements.Contains(e)) return StatusInt.Error;
            long id = nextId++;
            e.Model = this;
            e.ElementId = new ElementId(ref id);
            elements.Add(e);
            return StatusInt.Success;
        }
        internal StatusInt Remove(Element e) => elements.Remove(e) ? StatusInt.Success : StatusInt.Error;

        /// <summary>Attaches another model (of this file or another) under a transform.</summary>
        public DgnAttachment CreateDgnAttachment(DgnModel target, string logicalName, DTransform3d toParent)
        {
            var a = new DgnAttachment(this, target, logicalName, toParent);
            Attachments.Add(a);
            return a;
        }
    }

    public class DgnAttachment : DgnModelRef
    {
        readonly DgnModel target;
        readonly DTransform3d toParent;
        public DgnModel Parent { get; }
        public string LogicalName { get; set; }
        public bool IsDisplayed { get; set; } = true;
        public bool DoNotDisplayAsNested { get; set; }
        public int NestDepth { get; set; } = 1;
        public bool IsMissingFile => target == null;
        public string AttachFileName => target?.File?.GetFileName();
        public string AttachModelName => target?.ModelName;
        public string AttachName => LogicalName;
        public DPoint2d[] ClipPoints { get; set; } = new DPoint2d[0];
        public DMatrix3d ClipRotMatrix { get; set; } = DMatrix3d.Identity;
        public DPoint3d RefOrigin { get; set; }
        public DPoint3d MasterOrigin { get; set; }
        public double StoredScale { get; set; } = 1;
        public ElementId ElementId { get; set; }

        internal DgnAttachment(DgnModel parent, DgnModel target, string logicalName, DTransform3d toParent)
        {
            Parent = parent; this.target = target; LogicalName = logicalName; this.toParent = toParent;
        }
        public override DgnModel GetDgnModel() => target;
        public DgnModelRef GetParent() => Parent;
        public int ClipPointCount => ClipPoints.Length;
        public DPoint2d[] GetClipPoints() => ClipPoints;
        public DMatrix3d GetClipRotMatrix() => ClipRotMatrix;
        public DPoint3d GetRefOrigin() => RefOrigin;
        public void GetMasterOrigin(ref DPoint3d origin) { origin = MasterOrigin; }
        public DMatrix3d GetRotation() => toParent.Matrix;
        public ElementId GetElementId() => ElementId;
        /// <summary>The transform from the attached model's coordinates to its parent's.</summary>
        public StatusInt GetTransformToParent(out DTransform3d transform, bool includeParents)
        {
            // includeParents is ignored, so the result is always this attachment's own transform
            // to its direct parent. In MicroStation, passing true also folds in the transforms of
            // the nested parents above it.
            transform = toParent;
            return StatusInt.Success;
        }
    }

    public class DgnAttachmentCollection : IEnumerable<DgnAttachment>
    {
        readonly List<DgnAttachment> items;
        internal DgnAttachmentCollection(List<DgnAttachment> items) { this.items = items; }
        public IEnumerator<DgnAttachment> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelIndex
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public DgnModelType ModelType { get; internal set; }
        public string Description { get; internal set; }
        public bool Is3D { get; internal set; }
    }

    /// <summary>A design file: its models, levels and view groups.</summary>
    public class DgnFile
    {
        readonly string fileName;
        public IReadOnlyList<DgnModel> Models => models;
        internal readonly List<DgnModel> models = new List<DgnModel>();
        public LevelCache LevelCache { get; } = new LevelCache();
        public ViewGroupCollection ViewGroups { get; } = new ViewGroupCollection();
        public NamedViewCollection NamedViews { get; } = new NamedViewCollection();
        public ModelId LastActiveModelId { get; set; }
        public bool IsOpen { get; set; } = true;

        public DgnFile(string fileName) { this.fileName = fileName; }
        public string GetFileName() => fileName;
        public DgnModel AddModel(DgnModel model)
        {
            model.File = model.File ?? this;
            model.ModelId = new ModelId(models.Count);
            models.Add(model);
            return model;
        }
        public IEnumerable<ModelIndex> GetModelIndexCollection() =>
            models.Select(m => new ModelIndex { Id = (int)m.ModelId, Name = m.ModelName, ModelType = m.ModelType, Is3D = m.Is3d }).ToList();
        /// <summary>
        /// Only finds a model already put in with AddModel, and nothing is read from disk.
        /// MicroStation loads the model from the file itself.
        /// </summary>
        public DgnModel LoadRootModelById(out StatusInt status, ModelId id)
        {
            var m = models.FirstOrDefault(x => (int)x.ModelId == (int)id);
            status = m == null ? StatusInt.Error : StatusInt.Success;
            return m;
        }
        public ViewGroupCollection GetViewGroups() => ViewGroups;
        public NamedViewCollection GetNamedViews() => NamedViews;
    }

    public class LevelHandle
    {
        public LevelId LevelId { get; }
        public string Name { get; }
        public bool Display { get; set; } = true;
        public double Transparency { get; set; }
        public LevelCacheErrorCode Status { get; }
        internal LevelHandle(LevelId id, string name, LevelCacheErrorCode status) { LevelId = id; Name = name; Status = status; }
    }

    public class LevelCache
    {
        readonly List<LevelHandle> levels = new List<LevelHandle> { new LevelHandle(new LevelId(64), "Default", LevelCacheErrorCode.None) };
        public LevelHandle CreateLevel(string name)
        {
            var l = new LevelHandle(new LevelId(64 + levels.Count), name, LevelCacheErrorCode.None);
            levels.Add(l);
            return l;
        }
        public IEnumerable<LevelHandle> GetHandles() => levels;
        /// <summary>A level that is not there comes back as a handle whose Status tells so.</summary>
        public LevelHandle GetLevel(LevelId id, bool includeRemoved) =>
            levels.FirstOrDefault(l => l.LevelId == id) ?? new LevelHandle(id, null, LevelCacheErrorCode.CannotFindLevel);
        public LevelHandle GetLevelByName(string name) => levels.FirstOrDefault(l => l.Name == name);
    }
}

/*
 * Shared enumerations, small structs and interfaces for the exporter: component kinds, length
 * units, material and node types, transform flags, and hooks for skipping models, merging links
 * and deferred actions.
 */
namespace vimexp
{
    using System;
    using ralveto;
    using vim.Vimexp2;

    /// <summary>
    /// PROPS and POS are the values vProp_Component and vPos_component place in Component.type.
    /// </summary>
    public enum ComponentType : int
    {
        PROPS     = 0,
        POS       = 1,
        LIGHT       = 2,
        MATERIALS   = 3,
    }

    internal struct LayerDef
    {
        public int    Id;
        public string Name;
    }

    /// <summary>
    /// meter is an alias of METERS, so both are 0 and SceneDescriptor.GetUnitScale treats them
    /// alike.
    /// </summary>
    public enum Units
    {
        METERS      = 0,
        CENTIMETERS = 1,
        MILLIMETERS = 2,
        FEET        = 3,
        INCHES      = 4,
        YARDS       = 5,
        KILOMETERS  = 6,
        MILES       = 7,
        MICROMETERS = 8,
        MILS        = 9,
        MICROINCHES = 10,
        meter = METERS
    }

    public struct BindingData
    {
        public ralveto.Project.PermanentInstanceCadPartId                                                           bindId;
        public vim.Transform_d worldTransform;
    }

    public interface IModelExportCanBeSkipped
    {
        bool CanBeSkipped(vim.ModelPersistentData modelPersistentData);
    }
    public interface ILinkMerger
    {
        void UpdateLink(vim.CadModelMergeData modelTag, vim.VimedTreeNode link, out ulong evvirelId);
    }

    public interface ILinkMergerFactory
    {
        ILinkMerger CreateLinkMerger(vim.CadMergeData data);
    }

    public interface IDeferredAction
    {
        void Invoke(EntityStorage exerciser);
    }
}

namespace vim.Vimexp2
{
    using System;
    using ralveto;
    using vimexp;

    /// <summary>
    /// Each value is fixed explicitly, so reordering members keeps its number.
    /// </summary>
    public enum MaterialType
    {
        GENERIC = 0,
        CERAMIC = 1,
        CONCRETE = 2,
        DECAL = 3,
        GLAZING = 4,
        WOOD = 5,
        MASONRYCMU = 6,
        METAL = 7,
        MIRROR = 8,
        PLASTIC = 9,
        GLASS = 10,
        STONE = 11,
        PAINT = 12,
        WATER = 13,
        UNKNOWN = 14,
        GRASS_LOW = 15,
        GRASS_MID = 16,
        GRASS_HIGH = 17,
    }

    /// <summary>
    /// Describes a run of num_polys polygons starting at index start_poly within mesh.
    /// </summary>
    public struct MeshSplitInfo
    {
        public vMesh    mesh;
        public int      start_poly;
        public int      num_polys;

        public MeshData meshData;
    }

    public enum NodeType
    {
        None = 0,
        File = 1,
        Layer = 2,
        Collection = 3,
        Family = 4,
        CompositeObject = 5,
        Insert = 6,
        Geometry = 7,
        Light = 8,
        Block = 9,
        RevitGroup = 10,
        Category = 11
    }

    /// <summary>
    /// Bit flags meant to be combined with |; for example POSITION | ROTATION | PARENT is 1 + 2 + 8
    /// = 11.
    /// </summary>
    [Flags]
    internal enum Flags : int
    {
        NONE = 0,
        POSITION = 1,
        ROTATION = 2,
        SCALE = 4,
        PARENT = 8,
        PROPS = 16,
        TRANSLATION_AS_ORIGIN = 32,
    }
}

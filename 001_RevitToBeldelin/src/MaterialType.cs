namespace RevitToBeldelin
{
    /// <summary>
    /// Kind of an exported material (MaterialDesc: data.material_type), in the order of the 18-entry
    /// bump, glossiness and roughness tables, which is that of vimexp.MaterialType. The upper-case
    /// names are matched against a Revit material's class and asset names (SetMaterialType); Diffuse
    /// (the generic kind), Metal (set from a metal asset) and Gap are not matched by name.
    /// </summary>
    public enum MaterialType
    {
        Diffuse = 0,
        CERAMIC = 1,
        CONCRETE = 2,
        DECAL = 3,
        GLAZING = 4,
        WOOD = 5,
        MASONRYCMU = 6,
        Metal = 7,
        MIRROR = 8,
        PLASTIC = 9,
        GLASS = 10,
        STONE = 11,
        PAINT = 12,
        WATER = 13,
        UNKNOWN = 14,
        GRASS_LOW = 15,
        GRASS_MID = 16,
        Gap = 17,
    }
}

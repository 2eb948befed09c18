/*
 * Tags each exportable object with a type code and version, and has it record itself into a
 * SceneDef through Save.
 */
namespace vim.Vimexp2
{
    using System.IO;
    using vimexp;

    /// <summary>
    /// Members are numbered in order from zero, so inserting or reordering one shifts every later
    /// code.
    /// </summary>
    public enum VIMEXP_TYPE : ushort
    {
        HEADER = 0,
        SCENE_DESCRIPTOR,
        TEXTURE,
        MATERIAL,
        MESH,
        LEVEL,
        OBJECT_DESCRIPTOR,
        MESH_OBJECT,
        GRID,
        POS_COMPONENT,
        PROP_COMPONENT,

        STRING_DICTIONARY,
        LIGHT_COMPONENT,
        MATERIAL_LINKER,
        PAHSES
    };

    public interface IVIMEXP_Object
    {
        VIMEXP_TYPE VIMEXP_object_type { get; }
        ushort VIMEXP_object_version { get; }

        bool Save(BinaryWriter writer, SceneDef sceneDef);
    }
}

/*
 * Document node kinds, and scene change kinds as bit values.
 */
using amazon.lib;

namespace documents
{
    public enum DocumentNodeTypeEnum
    {
        Unknown = 0,
        Root,
        Catalog,
        FakeCatalog,
        Item,
        Folder,
    }

    public enum SceneChangeTypeEnum
    {
        Unknown = -1,
        None = 0,
        /// <summary>
        /// All is 0x0FFFFFFF, so it contains each listed bit from 0x1 to 0x10.
        /// </summary>
        All = 0x0FFFFFFF,
        SectionCut = 0x1,
        Sheet = 0x2,
        ColorCoding = 0x4,
        Visibility = 0x8,
        ObjectSelection = 0x10,
    }
}

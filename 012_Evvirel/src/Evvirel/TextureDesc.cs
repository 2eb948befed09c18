/*
 * Describes a texture file. Its Id is hashed from the file name alone, so same-named files in
 * different folders share an Id.
 */
using System.IO;
using vim;

namespace Evvirel
{
    class TextureDesc : vim.Vimexp2.SceneTexture
    {
        // create a proxy
        public TextureDesc(string _path)
        {
            path = _path;
            Id = vimexp.Utils.LongToGUID(Hash.Long(Path.GetFileName(path)));
        }
    }
}

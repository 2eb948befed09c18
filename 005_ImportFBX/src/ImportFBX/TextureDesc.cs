/*
 * Resolves a texture path from an FBX file. It tries the path as given, then relative to the
 * folder of vizFBX_Loader.m_fbx_path, then the file name alone in that folder. A found path gets
 * an Id from its hash code; otherwise path stays null and Id is Guid.Empty.
 */
using System;
using System.IO;
using vim.Vimexp2;
using vimexp;

namespace ImportFBX
{
    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = null;
            if (File.Exists(_path))
                path = _path;
            else
            {
                _path = Path.Combine(Path.GetDirectoryName(vizFBX_Loader.m_fbx_path), _path);
                if (File.Exists(_path))
                    path = _path;
                else
                {
                    _path = Path.Combine(Path.GetDirectoryName(vizFBX_Loader.m_fbx_path), Path.GetFileName(_path));
                    if (File.Exists(_path))
                        path = _path;
                }

            }


            if (!string.IsNullOrEmpty(path))
                Id = vimexp.Utils.IntToGUID(path.GetHashCode());
            else
                Id = System.Guid.Empty;
        }
    }
}

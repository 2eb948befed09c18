/*
 * Locates a texture file and gives it an Id derived from its file name. When the given path does
 * not exist, the same file name is looked up in the shared material texture folders 1, 3 and 2, in
 * that order. If none of them has it, the failure is logged and the texture stays invalid with no
 * Id set.
 */
using System;
using System.IO;
using amazon.lib;
using vim;
namespace Evvirel
{
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        /// <summary>
        /// Stays false unless a texture file was found.
        /// </summary>
        public bool isValid;
        private static string ProgramFolder
        {
            get { return Environment.GetEnvironmentVariable("ProgramFiles"); }
        }
        private static string ProgramFolderX86
        {
            get { return Environment.GetEnvironmentVariable("ProgramFiles(x86)"); }
        }

        public static string MaterialsFolder2
        {
            get
            {
                string folder = @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\";
                // Prefers the ProgramFiles folder when the texture folder exists there; otherwise
                // it returns the ProgramFiles(x86) path without checking it.
                if (Directory.Exists(ProgramFolder + folder))
                    return ProgramFolder + folder;
                return ProgramFolderX86 + folder;
            }
        }
        public static string MaterialsFolder1
        {
            get
            {
                string folder = @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\";
                if (Directory.Exists(ProgramFolder + folder))
                    return ProgramFolder + folder;
                return ProgramFolderX86 + folder;
            }
        }
        public static string MaterialsFolder3
        {
            get
            {
                string folder = @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";
                if (Directory.Exists(ProgramFolder + folder))
                    return ProgramFolder + folder;
                return ProgramFolderX86 + folder;
            }
        }
        public TextureDesc(string _path)
        {
            path = _path;
            string filename = Path.GetFileName(_path);
            if (!File.Exists(path))
            {
                path = Path.Combine(MaterialsFolder1, filename);
                if (!File.Exists(path))
                {
                    path = Path.Combine(MaterialsFolder3, filename);
                    if (!File.Exists(path))
                    {
                        path = Path.Combine(MaterialsFolder2, filename);
                        if (!File.Exists(path))
                        {
                            Log.Write("Can't find texture by path:{0}", _path);
                            return;
                        }
                    }
                }
            }

            // The Id hashes only the file name, so textures with the same name in different
            // folders share one Id.
            Id = vimexp.Utils.LongToGUID(Hash.Long(Path.GetFileName(path)));
            isValid = true;
        }
    }
}

/*
 * Resolves an AutoCAD material's diffuse and bump textures to image files, registers each found
 * file with the export scene, and returns the new texture's id. GetDiffTexture and GetBumpTexture
 * pick the image and pass its path to GetTexturePath. That method tries the stored path, then the
 * drawing's folder, then three shared material folders. AddTexture wraps a found path in a
 * TextureDesc and adds it to the scene. Unresolved or unsupported textures give Guid.Empty.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

using vim;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
  public class TextureDesc : SceneTexture
  {
    public TextureDesc(string _path)
    {
      path = _path;

      // The id depends only on the file name, not its folder, so the same file name in two folders
      // gives the same id.
      vimexp.Guid id = vimexp.Utils.LongToGUID(Hash.Long(Path.GetFileName(path), 0), 0);

      Id = id;
    }
  }
  class Textures
  {
    #region UI Helpers

    private static string ProgramFolder
    {
      get
      {
        // A 64-bit process, or a 32-bit process on 64-bit Windows (which has
        // PROCESSOR_ARCHITEW6432 set), gets the x86 Program Files folder; only 32-bit Windows gets
        // ProgramFiles.
        if (System.IntPtr.Size == 8 || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
          return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        else
          return Environment.GetEnvironmentVariable("ProgramFiles");
      }
    }

    public static String MaterialsFolder2 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\"; } }

    public static String MaterialsFolder1 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\"; } }

    public static String MaterialsFolder3 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\"; } }

    #endregion

    static public vimexp.Guid GetDiffTexture(Autodesk.AutoCAD.DatabaseServices.Material acad_mat)
    {
      // Only image-file and wood diffuse maps are handled. Wood is replaced by a fixed birch
      // image, looked up by name through the same folder search.
      if (acad_mat.Diffuse.Map.Texture is ImageFileTexture)
      {
        string tex_path = ((ImageFileTexture)acad_mat.Diffuse.Map.Texture).SourceFileName;

        return AddTexture( GetTexturePath( tex_path ));
      }

      else if (acad_mat.Diffuse.Map.Texture is WoodTexture)
        return AddTexture(GetTexturePath(@"Woods - Plastics.Finish Carpentry.Wood.Red Birch.jpg"));

      // Other texture types, and a missing map texture, give Guid.Empty.
      return vimexp.Guid.Empty;
    }

    static public vimexp.Guid GetBumpTexture(Autodesk.AutoCAD.DatabaseServices.Material acad_mat)
    {
      // Unlike the diffuse path, the bump texture is read from Bump.Texture directly, and only
      // image files are supported.
      if (acad_mat.Bump.Texture is ImageFileTexture)
      {
        string tex_path = ((ImageFileTexture)acad_mat.Bump.Texture).SourceFileName;

        return AddTexture(GetTexturePath(tex_path));
      }

      return vimexp.Guid.Empty;
    }

    //return path, if file exse, change path/change path, change path/change shift, return empty or alternative path
    static private string GetTexturePath(string value)
    {
      if (File.Exists(value))
        return value;
      // Only the file name is kept, so a path from another machine can still match a file of the
      // same name nearby.
      string name = Path.GetFileName(value);

      // if file exists in parent .dwg folder
      if (File.Exists(Path.Combine(Export.m_dwg_file_path, name)) )
        return Path.Combine(Export.m_dwg_file_path, name);

      // Shared folders are searched in the order 2, 1, 3, and the first match is returned.
      if (File.Exists(MaterialsFolder2 + name) )
        return MaterialsFolder2 + name;
      if (File.Exists(MaterialsFolder1 + name) )
        return MaterialsFolder1 + name;
      if (File.Exists(MaterialsFolder3 + name) )
        return MaterialsFolder3 + name;
	  // An empty result makes AddTexture return Guid.Empty without adding anything to the scene.
	  return string.Empty;
    }


    static private vimexp.Guid AddTexture(string texture_path)
    {
      if (!string.IsNullOrEmpty(texture_path))
      {
        // Each non-empty path creates a new TextureDesc and adds it to the scene.
        TextureDesc texture = new TextureDesc(texture_path);

        Export.GetScene().Add(texture);

        return texture.Id;
      }

      return vimexp.Guid.Empty;
    }
  }
}

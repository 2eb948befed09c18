/*
 * Looks the texture name up in the temp directory. If the file exists, the path is set and the Id
 * is a hash of the file name; otherwise the Id stays Empty.
 */
using System;
using System.IO;

namespace Beldelin
{
	internal class TextureDesc : vim.Vimexp2.SceneTexture
	{
		public TextureDesc(string texture_name)
		{
			Id = vimexp.Guid.Empty;
			string file_name = Path.GetTempPath() + texture_name;

			if(File.Exists(file_name))
			{
				path = file_name;
				Id = vimexp.Utils.IntToGUID((uint) Path.GetFileName(path).GetHashCode());
			}
		}
	}
}

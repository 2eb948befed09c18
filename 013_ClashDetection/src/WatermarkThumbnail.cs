/*
 * Handles picking a watermark image. A picked file becomes the original path, and its texture is
 * downscaled to fit 256 by 256 with its aspect ratio kept. The result is saved as a PNG to a
 * temporary file, whose path becomes the thumbnail path. Images already within the limit keep
 * their own path, and a read, scale or save failure yields null.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using aux;

[Serializable]
public sealed class WatermarkThumbnail : PictureThumbnail
{
	private const int WATERMARK_SIZE = 256;

	#region --------------  Fields 'n' props  ------------------
	private string _originalThumbnailFilePath = String.Empty;

	public override void ResetModel()
	{
		base.ResetModel();

		_originalThumbnailFilePath = String.Empty;
	}

	public string OriginalThumbnailFilePath
	{
		get => _originalThumbnailFilePath;
		set
		{
			// The case-insensitive compare means re-picking the same path in different casing does
			// not reprocess the image.
			if (String.Compare(_originalThumbnailFilePath, value, true) == 0)
				return;

			_originalThumbnailFilePath = value;

			ThumbnailFilePath = NormilizeWatermarkTexture(_originalThumbnailFilePath);
		}
	}
	#endregion


	#region --------------  Routine  ---------------------------
	protected override void AddAttachment(bool result, string path)
	{
		// A failed or empty pick leaves the current watermark unchanged.
		if (!result || String.IsNullOrEmpty(path))
			return;

		OriginalThumbnailFilePath = path;
	}

	private string NormilizeWatermarkTexture(string path)
	{
		if (String.IsNullOrEmpty(path))
			return path;

		Texture2D tempTexture = null;

		try
		{
			//---
			var bytes = File.ReadAllBytes(path);

			tempTexture = TextureHelper.CreateFromBytes(bytes, "watermark", false,
				true, false, FilterMode.Bilinear, TextureWrapMode.Repeat);

			//--- resize
			bool isUpdated = false;

			var newSize = GetSizeDownscaledToSquare(tempTexture.width, tempTexture.height, WATERMARK_SIZE);

			// Only a size change leads to scaling and a new temporary file.
			if (newSize.x != tempTexture.width || newSize.y != tempTexture.height)
			{
				tempTexture = TextureOperations.Scale2FitIfLarger(tempTexture, newSize.x, newSize.y, true);

				if (tempTexture == null)
				{
					Debug.LogError("Failed to downscale watermark texture ");
					return null;
				}
				else
					isUpdated = true;
			}

			//--- save to temp file if there were changes
			if (isUpdated)
			{
				var tempPath = Path.GetTempFileName();
				bytes = tempTexture.EncodeToPNG();

				using (var fileStream = File.Create(tempPath, bytes.Length))
				{
					fileStream.Write(bytes, 0, bytes.Length);
					fileStream.Close();
				}

				//---
				return tempPath;
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return null;
		}
		finally
		{
			// Destroys whatever texture tempTexture holds on exit, whether the method returned a
			// path, a saved file or null.
			if (tempTexture != null)
				TextureHelper.DestroyTexture(tempTexture);
		}

		//---
		return path;
	}

	/// <summary>
	/// Integer math truncates. For example, 1024x512 gives 256x128, 300x600 gives 128x256, 512x512
	/// gives 256x256, and 200x100 is unchanged.
	/// </summary>
	private static Vector2Int GetSizeDownscaledToSquare(int orig_x, int orig_y, int lenSide)
	{
		var output = new Vector2Int(orig_x, orig_y);

		if (orig_x > lenSide || orig_y > lenSide)
		{
			output.Set(lenSide, lenSide);

			if (orig_x > orig_y)
				output.y = output.y * orig_y / orig_x;
			else if (orig_x < orig_y)
				output.x = output.x * orig_x / orig_y;
		}

		return output;
	}
	#endregion
}

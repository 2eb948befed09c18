// New in the build: written from its callers (chat and issue attachments, photos and screenshots for issues,
// the watermark, document previews, the project thumbnail, and the PNG workers Platform hands to ralveto.Utils).
using System.IO;
using amazon.lib;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Loads, scales and converts the textures that become attachments, issue images and previews.
    /// </summary>
    public static class TextureOperations
    {
        /// <summary>
        /// The largest side of an issue's image (2048 on devices whose textures can't be larger).
        /// </summary>
        const int MaxIssueTextureSize = 4096;

        /// <summary>
        /// The image file at path as a texture; a file that can't be read or decoded gives a texture of size 0
        /// (the callers drop those).
        /// </summary>
        public static Texture2D LoadTexture(string path, bool mipmap)
        {
            Texture2D texture = null;
            if (File.Exists(path))
                texture = TextureHelper.CreateFromBytes(File.ReadAllBytes(path), Path.GetFileName(path), false, mipmap);
            return texture ?? TextureHelper.CreateEmpty(Path.GetFileName(path), 0, 0);
        }

        /// <summary>
        /// A new texture of exactly width x height, sampled bilinearly from source. The source stays.
        /// </summary>
        public static Texture2D Resize(Texture2D source, int width, int height)
        {
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = height > 1 ? (float)y / (height - 1) : 0.5f;
                for (int x = 0; x < width; x++)
                {
                    float u = width > 1 ? (float)x / (width - 1) : 0.5f;
                    pixels[y * width + x] = Sample(source, u, v);
                }
            }
            return TextureHelper.CreateFromPixels(pixels, source.name, width, height);
        }

        static Color Sample(Texture2D source, float u, float v)
        {
            float fx = u * (source.width - 1), fy = v * (source.height - 1);
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = Mathf.Min(x0 + 1, source.width - 1), y1 = Mathf.Min(y0 + 1, source.height - 1);
            float tx = fx - x0, ty = fy - y0;
            var bottom = Color.Lerp(source.GetPixel(x0, y0), source.GetPixel(x1, y0), tx);
            var top = Color.Lerp(source.GetPixel(x0, y1), source.GetPixel(x1, y1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        /// <summary>
        /// The source itself when it fits into maxWidth x maxHeight, else a new texture scaled down to fit with
        /// its aspect kept; destroySource destroys the source once a new one is made.
        /// </summary>
        public static Texture2D Scale2FitIfLarger(Texture2D source, int maxWidth, int maxHeight, bool destroySource)
        {
            if (source == null || (source.width <= maxWidth && source.height <= maxHeight))
                return source;
            float scale = Mathf.Min((float)maxWidth / source.width, (float)maxHeight / source.height);
            var result = Resize(source, Mathf.Max(1, Mathf.RoundToInt(source.width * scale)), Mathf.Max(1, Mathf.RoundToInt(source.height * scale)));
            if (destroySource)
                TextureHelper.DestroyTexture(source);
            return result;
        }

        /// <summary>
        /// Scale2FitIfLarger that keeps the source; the caller destroys it when a new texture comes back.
        /// </summary>
        public static Texture2D FitTextureIfLarger(this Texture2D source, int maxWidth, int maxHeight)
        {
            return Scale2FitIfLarger(source, maxWidth, maxHeight, false);
        }

        /// <summary>
        /// An issue's image at most MaxIssueTextureSize on each side; a larger source is replaced (destroyed).
        /// </summary>
        public static Texture2D Scale2FitIfLargerForIssue(this Texture2D source)
        {
            int max = vim.HostApp.textureMax2048 ? 2048 : MaxIssueTextureSize;
            return Scale2FitIfLarger(source, max, max, true);
        }

        /// <summary>
        /// The source itself when it has the size already, else TextureHelper.CropAndResize's new texture.
        /// </summary>
        public static Texture2D CropAndResize(Texture2D source, int width, int height)
        {
            if (source.width == width && source.height == height)
                return source;
            return source.CropAndResize(width, height);
        }

        /// <summary>
        /// Tells the user that an attachment is over the upload limit (in megabytes).
        /// </summary>
        public static void ShowAttachmentTooLargeMsg()
        {
            Trace.Warning(string.Format(UserText.AttachmentTextSizeIsLimited, Web.MAX_UPLOAD_SIZE / 1024f / 1024f));
        }

        /// <summary>
        /// Writes the image read from src into dst as PNG (ralveto.Utils.ConvertToPngWorker).
        /// </summary>
        public static void ConvertToPng(Stream src, Stream dst)
        {
            var texture = Decode(src);
            WritePng(texture, dst);
        }

        /// <summary>
        /// Writes the image read from src into dst as a PNG of width x height, its middle cut to that aspect
        /// (ralveto.Utils.CropAndResizePngWorker).
        /// </summary>
        public static void CropAndResizePng(Stream src, Stream dst, int width, int height)
        {
            var texture = Decode(src);
            var result = CropAndResize(texture, width, height);
            if (result != texture)
                TextureHelper.DestroyTexture(texture);
            WritePng(result, dst);
        }

        static Texture2D Decode(Stream src)
        {
            var ms = new MemoryStream();
            src.CopyTo(ms);
            var texture = TextureHelper.CreateFromBytes(ms.ToArray(), "png conversion");
            if (texture == null)
                throw new InvalidDataException("not an image");
            return texture;
        }

        static void WritePng(Texture2D texture, Stream dst)
        {
            var png = texture.EncodeToPNG();
            TextureHelper.DestroyTexture(texture);
            dst.Write(png, 0, png.Length);
        }
    }
}

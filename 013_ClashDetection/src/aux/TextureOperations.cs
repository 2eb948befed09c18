// New in the build: written from its callers (attachments, issue images, watermark, screenshots, thumbnails and
// the PNG worker that Platform hands to ralveto.Utils).
using System.IO;
using amazon.lib;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Texture loading and scaling on the CPU. A method that returns a new texture leaves the source
    /// alone unless it says otherwise; the caller destroys what it no longer needs.
    /// </summary>
    public static class TextureOperations
    {
        /// <summary>
        /// The longest side an issue image keeps: the attachments' cap (see ChatMessageController).
        /// </summary>
        private const int IssueTextureMaxSize = 4096;

        /// <summary>
        /// The image file as a readable texture (an empty one when it can't be decoded).
        /// </summary>
        public static Texture2D LoadTexture(string path, bool mipChain)
        {
            var bytes = File.ReadAllBytes(path);
            return TextureHelper.CreateFromBytes(bytes, Path.GetFileName(path), false, mipChain);
        }

        /// <summary>
        /// The source itself when it fits into maxWidth x maxHeight, else a new copy scaled down to
        /// fit with its aspect ratio kept.
        /// </summary>
        public static Texture2D FitTextureIfLarger(Texture2D source, int maxWidth, int maxHeight)
        {
            if (source.width <= maxWidth && source.height <= maxHeight)
                return source;

            float scale = Mathf.Min((float)maxWidth / source.width, (float)maxHeight / source.height);
            int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            return Resize(source, width, height);
        }

        /// <summary>
        /// As FitTextureIfLarger; when a copy is made and destroySource is set, the source is destroyed.
        /// </summary>
        public static Texture2D Scale2FitIfLarger(Texture2D source, int maxWidth, int maxHeight, bool destroySource)
        {
            var result = FitTextureIfLarger(source, maxWidth, maxHeight);
            if (destroySource && result != source)
                source.DestroyTexture();
            return result;
        }

        /// <summary>
        /// An issue image kept within the issue size; a replaced source is destroyed.
        /// </summary>
        public static Texture2D Scale2FitIfLargerForIssue(Texture2D source)
        {
            return Scale2FitIfLarger(source, IssueTextureMaxSize, IssueTextureMaxSize, true);
        }

        /// <summary>
        /// A new texture of the given size, each pixel the average of the source pixels it covers
        /// (the nearest one when scaling up).
        /// </summary>
        public static Texture2D Resize(Texture2D source, int width, int height)
        {
            var src = source.GetPixels();
            var pixels = new Color[width * height];
            float sx = (float)source.width / width;
            float sy = (float)source.height / height;
            for (int y = 0; y < height; y++)
            {
                int y0 = Mathf.Min(source.height - 1, (int)(y * sy));
                int y1 = Mathf.Clamp((int)((y + 1) * sy), y0 + 1, source.height);
                for (int x = 0; x < width; x++)
                {
                    int x0 = Mathf.Min(source.width - 1, (int)(x * sx));
                    int x1 = Mathf.Clamp((int)((x + 1) * sx), x0 + 1, source.width);
                    float r = 0, g = 0, b = 0, a = 0;
                    for (int j = y0; j < y1; j++)
                        for (int i = x0; i < x1; i++)
                        {
                            var c = src[j * source.width + i];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                    float n = (y1 - y0) * (x1 - x0);
                    pixels[y * width + x] = new Color(r / n, g / n, b / n, a / n);
                }
            }
            return TextureHelper.CreateFromPixels(pixels, source.name, width, height);
        }

        /// <summary>
        /// A new texture: the middle of the source cut to the target's aspect ratio and scaled.
        /// </summary>
        public static Texture2D CropAndResize(Texture2D source, int width, int height)
        {
            return source.CropAndResize(width, height);
        }

        /// <summary>
        /// Decodes the image in src and writes it to dst as PNG.
        /// </summary>
        public static void ConvertToPng(Stream src, Stream dst)
        {
            var buffer = new MemoryStream();
            src.CopyTo(buffer);
            var texture = TextureHelper.CreateFromBytes(buffer.ToArray(), "png");
            try
            {
                var png = texture.EncodeToPNG();
                dst.Write(png, 0, png.Length);
            }
            finally
            {
                texture.DestroyTexture();
            }
        }

        /// <summary>
        /// Warns that an attachment is over the upload limit (shown in megabytes).
        /// </summary>
        public static void ShowAttachmentTooLargeMsg()
        {
            Trace.Warning(string.Format(UserText.AttachmentTextSizeIsLimited, Web.MAX_UPLOAD_SIZE / 1024f / 1024f));
        }
    }
}

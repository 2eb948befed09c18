/*
 * Every factory method creates a texture, estimates its size in bytes and adds that to a static
 * running total keyed by the texture; DestroyTexture, DestroyTextureImmediate and
 * ReleaseRenderTexture take it back out. The total is an estimate from width, height, bytes per
 * pixel and mip chain, not a measurement. A texture destroyed by any other route stays in the
 * total.
 */
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Creates and destroys the textures the viewer makes at run time, each with a name that tells
    /// who made it, and keeps the count of their memory (GetTextureMemoryUsage) for the scene's
    /// memory strategy.
    /// </summary>
    public static class TextureHelper
    {
        /// <summary>
        /// Only textures made here get entries, and only the three destroy and release methods
        /// remove them.
        /// </summary>
        static readonly Dictionary<Texture, long> tracked = new Dictionary<Texture, long>();
        static long memoryUsage;

        public static long GetTextureMemoryUsage()
        {
            return memoryUsage;
        }

        /// <summary>
        /// With markNonReadable, Apply uploads the texture and drops its CPU copy, so no pixels can
        /// be set on it afterwards.
        /// </summary>
        public static Texture2D CreateEmpty(string name, int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false, bool linear = false, bool markNonReadable = false)
        {
            var texture = new Texture2D(width, height, format, mipChain, linear) { name = name };
            if (markNonReadable)
            {
                texture.Apply(mipChain, true);
            }
            return Track(texture, BytesPerPixel(format), mipChain);
        }

        /// <summary>
        /// Decodes a PNG or JPEG; null when the bytes are not an image.
        /// </summary>
        public static Texture2D CreateFromBytes(byte[] data, string name, bool markNonReadable = false, bool mipChain = false, bool linear = false, FilterMode filterMode = FilterMode.Bilinear, TextureWrapMode wrapMode = TextureWrapMode.Repeat)
        {
            // The 2×2 size is temporary: LoadImage resizes the texture to the image. That is why
            // it is tracked only after a successful load, and a failed load is destroyed without
            // ever being counted.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain, linear) { name = name, filterMode = filterMode, wrapMode = wrapMode };
            if (!texture.LoadImage(data, markNonReadable))
            {
                Object.Destroy(texture);
                return null;
            }
            return Track(texture, 4, mipChain);
        }

        public static Texture2D CreateFromPixels(Color[] pixels, string name, int width, int height)
        {
            // pixels must hold width × height colours.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(pixels);
            texture.Apply();
            return Track(texture, 4, false);
        }

        /// <summary>
        /// A new texture of the given size: the middle of the source, cut to the target's aspect
        /// ratio, scaled by nearest pixel. The caller destroys it.
        /// </summary>
        public static Texture2D CropAndResize(this Texture2D source, int width, int height)
        {
            // The largest region with the target's aspect ratio is centred in the source and
            // sampled at pixel centres. For 400×300 to 100×100: scale 3, x0 = 50, y0 = 0, and
            // pixel x = 0 reads source column 51. The min calls keep rounding inside the last row
            // and column, and GetPixel needs a readable source.
            float scale = Mathf.Min((float)source.width / width, (float)source.height / height);
            float x0 = (source.width - width * scale) / 2f;
            float y0 = (source.height - height * scale) / 2f;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int sy = Mathf.Min(source.height - 1, (int)(y0 + (y + 0.5f) * scale));
                for (int x = 0; x < width; x++)
                {
                    int sx = Mathf.Min(source.width - 1, (int)(x0 + (x + 0.5f) * scale));
                    pixels[y * width + x] = source.GetPixel(sx, sy);
                }
            }
            return CreateFromPixels(pixels, source.name + " preview", width, height);
        }

        /// <summary>
        /// A sprite over the whole texture, pivot in the middle.
        /// </summary>
        public static Sprite CreateSprite(this Texture2D texture)
        {
            return texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Every pixel to zero (transparent black); the caller applies.
        /// </summary>
        public static void FillZero(this Texture2D texture)
        {
            // A new Color32 array is all zeros, so every pixel becomes 0,0,0,0.
            texture.SetPixels32(new Color32[texture.width * texture.height]);
        }

        public static RenderTexture GetRenderTexture(string name, bool create, int width, int height, int depth = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1, RenderTextureMemoryless memoryless = RenderTextureMemoryless.None, VRTextureUsage vrUsage = VRTextureUsage.None)
        {
            var texture = new RenderTexture(width, height, depth, format, readWrite)
            {
                name = name,
                antiAliasing = antiAliasing,
                memorylessMode = memoryless,
                vrUsage = vrUsage,
            };
            if (create)
            {
                texture.Create();
            }
            // The estimate is 4 bytes for each sample times the MSAA count, plus the depth bits
            // over 8. For example, antiAliasing 4 with depth 24 gives 16 + 3 = 19 bytes per pixel.
            // The texture is counted even when create is false.
            return Track(texture, 4 * Mathf.Max(1, antiAliasing) + depth / 8, false);
        }

        public static void ReleaseRenderTexture(RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }
            // The texture is detached as the active target before it is released.
            if (RenderTexture.active == texture)
            {
                RenderTexture.active = null;
            }
            texture.Release();
            DestroyTexture(texture);
        }

        /// <summary>
        /// It leaves the total at once, even though Object.Destroy takes effect later in the frame.
        /// </summary>
        public static void DestroyTexture(this Texture texture)
        {
            if (texture == null)
            {
                return;
            }
            Untrack(texture);
            Object.Destroy(texture);
        }

        public static void DestroyTextureImmediate(Texture texture, bool allowDestroyingAssets)
        {
            if (texture == null)
            {
                return;
            }
            Untrack(texture);
            Object.DestroyImmediate(texture, allowDestroyingAssets);
        }

        static T Track<T>(T texture, int bytesPerPixel, bool mipChain) where T : Texture
        {
            // Working in long keeps large sizes from overflowing. For 1024×1024 at 4 bytes with
            // mips: 4,194,304 + 1,398,101 = 5,592,405.
            long bytes = (long)texture.width * texture.height * bytesPerPixel;
            if (mipChain)
            {
                // A full mip chain adds a third.
                bytes += bytes / 3;
            }
            tracked[texture] = bytes;
            memoryUsage += bytes;
            return texture;
        }

        static void Untrack(Texture texture)
        {
            long bytes;
            // A texture that was not made here is ignored, so destroying it never changes the
            // total.
            if (tracked.TryGetValue(texture, out bytes))
            {
                tracked.Remove(texture);
                memoryUsage -= bytes;
            }
        }

        /// <summary>
        /// Only Alpha8 and RGB24 are told apart; every other format, including compressed ones,
        /// counts as 4 bytes.
        /// </summary>
        static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                    return 1;
                case TextureFormat.RGB24:
                    return 3;
                default:
                    return 4;
            }
        }
    }
}

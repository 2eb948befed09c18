// New in the build: written from its callers (the texture cache decodes and downsizes images through
// ImageLoader inside a using block) and the comments of ImageLoader's other part: decoding flips the image
// vertically once (stb_image's origin is bottom left), and the native buffer is freed on Dispose.
using System;

namespace StbImage {
  public partial class ImageLoader {
    /// <summary>
    /// Decodes a compressed image (png, jpg, ...) into channels 8-bit channels (0 keeps the file's); null when
    /// stb_image can't read it.
    /// </summary>
    public static unsafe ImageLoader FromCompressedBytes(byte[] bytes, int channels) {
      if (!verticalFlipInitialized) {
        StbImage.stbi_set_flip_vertically_on_load(1);
        verticalFlipInitialized = true;
      }
      int x; int y; int fileChannels;
      IntPtr p;
      fixed (byte* ptr = bytes) {
        p = StbImage.stbi_load_from_memory(ptr, bytes.Length, out x, out y, out fileChannels, channels);
      }
      if (p == IntPtr.Zero) return null;
      return new ImageLoader(p, new ImageInfo(x, y, channels == 0 ? fileChannels : channels));
    }

    protected virtual void Dispose(bool disposing) {
      if (disposedValue) return;
      if (nativePointer != IntPtr.Zero) {
        StbImage.stbi_image_free(nativePointer);
        nativePointer = IntPtr.Zero;
      }
      disposedValue = true;
    }

    ~ImageLoader() {
      Dispose(false);
    }
  }
}

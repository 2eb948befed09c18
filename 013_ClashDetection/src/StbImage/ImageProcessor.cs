using UnityEngine;
using Unity.Burst;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections;

namespace StbImage {
  public class ImageInfo {
    public readonly int Width;
    public readonly int Height;
    public readonly int Channels;

    public ImageInfo(int w, int h, int ch) {
      Width = w;
      Height = h;
      Channels = ch;
    }

    public byte[] CreateBuffer(out int length) {
      // Assumes 8 bits per channel, tightly packed. For example, 256×256×4 gives 262144 bytes.
      length = Width * Height * Channels;
      return new byte[length];
    }

    /// <summary>
    /// Reads only the header through stb_image. Returns null when the format is not recognised.
    /// </summary>
    public static unsafe ImageInfo FromCompressedBytes(byte[] bytes) {
      int xRes; int yRes; int channels;
      fixed (byte* ptr = bytes) {
        var result = StbImage.stbi_info_from_memory(
          ptr, bytes.Length,
          out xRes, out yRes, out channels
        );
        if (result != 1) return null;
      }
      return new ImageInfo(xRes, yRes, channels);
    }
  }

  public partial class ImageLoader : IDisposable {
    [NonSerialized]
    public IntPtr nativePointer;
    [NonSerialized]
    public ImageInfo info;

    // By default stbapi loads an upside down image as the origin is at
    // the bottom left corner, so we need to flip vertically once for the image
    // to match the coordinate system, called only on first Load call
    static bool verticalFlipInitialized = false;

    bool disposedValue = false; // To detect redundant calls

    ImageLoader(IntPtr p, ImageInfo info) {
      this.nativePointer = p;
      this.info = info;
    }

    /// <summary>
    /// Copies data from the native pointer to managed array and returns it.
    /// Use to modify bytes or to store in Texture2D's rawdata
    /// </summary>
    /// <returns>Byte array from the native pointer</returns>
    public byte[] ToRawBytes() {
      var rawBytes = info.CreateBuffer(out int length);
      // Copies exactly Width*Height*Channels bytes from native memory, so info must match the
      // buffer.
      Marshal.Copy(nativePointer, rawBytes, 0, length);
      return rawBytes;
    }

    public void Dispose() {
      Dispose(true);
    }
  }

  public static class ImagePngConverter {
    // The encoder is told once to flip the image vertically on write,
    // on the first Convert call
    static bool verticalFlipInitialized = false;

    /// <summary>
    /// Converts the supplied image into PNG
    /// </summary>
    /// <param name="sourceImage">Data of the source image</param>
    /// <returns>Converted bytes</returns>
    public static unsafe byte[] ConvertFromSource(ImageLoader sourceImage) {
      byte* ptr = (byte*)sourceImage.nativePointer;
      return Convert(ptr, sourceImage.info);
    }

    /// <summary>
    /// Converts the supplied bytes into PNG
    /// </summary>
    /// <param name="sourceBytes">Source bytes</param>
    /// <param name="sourceInfo">Resolution info of the source bytes</param>
    /// <returns>Converted bytes</returns>
    public static unsafe byte[] ConvertFromRawBytes(byte[] sourceBytes, ImageInfo sourceInfo) {
      // The managed array is pinned only while the native encoder reads it.
      fixed (byte* sourcePtr = sourceBytes) {
        return Convert(sourcePtr, sourceInfo);
      }
    }

    private static unsafe byte[] Convert(byte* sourcePtr, ImageInfo sourceInfo) {
      if (!verticalFlipInitialized) {
        StbImage.stbi_flip_vertically_on_write(1);
        verticalFlipInitialized = true;
      }
      int bytesLen;
      var ptr = StbImage.StbApiEncodePng(
        sourcePtr, 0,
        sourceInfo.Width, sourceInfo.Height, sourceInfo.Channels,
        out bytesLen
      );
      var bytes = new byte[bytesLen];
      // The PNG is copied into managed memory before the native buffer is freed. The order cannot
      // be swapped.
      Marshal.Copy(ptr, bytes, 0, bytesLen);
      StbImage.stbi_image_free(ptr);
      return bytes;
    }
  }

  public static class ImageResizer {
    public static unsafe byte[] ResizeFromSource(ImageLoader sourceImage, 
      int targetWidth, int targetHeight) {

      var assumedOutputInfo = new ImageInfo(targetWidth, targetHeight, sourceImage.info.Channels);
      
      var rawBytes = assumedOutputInfo.CreateBuffer(out int bytesLen);
      int result;

      fixed (byte* rawBytesPtr = rawBytes) {
        result = StbImage.StbApiResize(
          (byte*)sourceImage.nativePointer,
          sourceImage.info.Width, sourceImage.info.Height, 
          0,
          rawBytesPtr,
          targetWidth, targetHeight,
          0,
          sourceImage.info.Channels
        );
      }
      // Returns null when stb's resize reports failure.
      if (result != 1) return null;
      return rawBytes;
    }

    public static unsafe byte[] CropAndResizeFromSource(ImageLoader sourceImage, ImageInfo tgtInfo) {
      var srcInfo = sourceImage.info;
      float srcAspect = (float)srcInfo.Width / (float)srcInfo.Height;
      float tgtAspect = (float)tgtInfo.Width / (float)tgtInfo.Height;

      float pixelDif = srcAspect - tgtAspect;
      // Aspect ratios within 0.1 of each other are resized without cropping, so slight distortion
      // is accepted.
      if (pixelDif < 0.1f && pixelDif > -0.1f) {
        return ResizeFromSource(sourceImage, tgtInfo.Width, tgtInfo.Height);
      }

      var cropCorners = GetCropCorners(
        srcInfo.Width, srcInfo.Height,
        tgtInfo.Width, tgtInfo.Height
      );

      var rawBytes = tgtInfo.CreateBuffer(out int bytesLen);
      int result;
      
      fixed (byte* rawBytesPtr = rawBytes) {
        result = StbImage.StbApiResizeRegion(
          (byte*)sourceImage.nativePointer,
          srcInfo.Width, srcInfo.Height, 0,
          rawBytesPtr,
          tgtInfo.Width, tgtInfo.Height, 0,
          srcInfo.Channels,
          cropCorners.s0, cropCorners.t0,
          cropCorners.s1, cropCorners.t1
        );
      }
      if (result != 1) return null;
      return rawBytes;
    }

    private struct CropCorners {
      public float s0;
      public float t0;
      public float s1;
      public float t1;
    }

    /// <summary>
    /// Returns a centred crop window in 0..1 UV with the target aspect. For 1000×500 to a square
    /// target: width 500, s0 = 250 px = 0.25, s1 = 0.75, t0 = 0, t1 = 1.
    /// </summary>
    private static CropCorners GetCropCorners(
      int srcWidth, int srcHeight, int tgtWidth, int tgtHeight) {
      
      float srcAspect = (float)srcWidth / (float)srcHeight;
      float tgtAspect = (float)tgtWidth / (float)tgtHeight;

      float resWidth;
      float resHeight;
      // A wider source keeps its full height and trims the sides. Otherwise it keeps its full
      // width and trims the top and bottom.
      if (srcAspect > tgtAspect) {
        resHeight = srcHeight;
        resWidth = srcHeight * tgtAspect;
      } else {
        resWidth = srcWidth;
        resHeight = srcWidth / tgtAspect;
      }
      float s0 = (srcWidth - resWidth) / 2f;
      float t0 = (srcHeight - resHeight) / 2f;

      float s0UV = s0 / srcWidth;
      float t0UV = t0 / srcHeight;

      return new CropCorners{
        s0 = s0UV,
        t0 = t0UV,
        s1 = 1f - s0UV,
        t1 = 1f - t0UV
      };
    }
  }
}

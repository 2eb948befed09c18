/*
 * Binds native stb image functions with the cdecl convention: reading image size and channels from
 * a memory buffer, decoding it, resizing whole images or regions, encoding PNG, and setting global
 * flip flags for loading and writing.
 */
using System;
using System.Runtime.InteropServices;

namespace StbImage
{
    public static class StbImage
    {
        private const string PluginName = "StbImage";

        // Pull in native methods.
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int stbi_info_from_memory(byte* buffer, int len,
            out int x,
            out int y,
            out int comp);

        /// <summary>
        /// In stb this is a global setting that applies to every later load; a nonzero flag flips
        /// rows vertically.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_set_flip_vertically_on_load(int flag_true_if_should_flip);

        /// <summary>
        /// Returns the decoded pixels, or a null pointer on failure; req_comp 0 keeps the file's
        /// channel count, otherwise output has req_comp channels while comp still reports the
        /// file's count. The buffer must be released with stbi_image_free.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr stbi_load_from_memory(byte* buffer, int len,
            out int x,
            out int y,
            out int comp,
            int req_comp);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_image_free(IntPtr retval_from_stbi_load);


        /// <summary>
        /// Strides are bytes per row; for tightly packed rows a width of 256 with 4 channels gives
        /// 256 * 4 = 1024.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        //  stbir_pixel_layout num_channels
        public static extern unsafe int StbApiResize(
            byte* input_pixels, int input_w, int input_h, int input_stride_in_bytes,
            byte* output_pixels, int output_w, int output_h, int output_stride_in_bytes, int num_channels);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int StbApiResizeRegion(
            byte* input_pixels, int input_w, int input_h, int input_stride_in_bytes,
            byte* output_pixels, int output_w, int output_h, int output_stride_in_bytes, int num_channels,
            float s0, float t0, float s1, float t1);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr StbApiEncodePng(byte* pixels, int stride_bytes, int x, int y, int n, out int out_len);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_flip_vertically_on_write(int flip_boolean);
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Evvirel
{
    /// <summary>A picture of a window as the screen shows it (the new issue's snapshot).</summary>
    class ScreenCapture
    {
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int left, top, right, bottom; }

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        public Image CaptureWindow(IntPtr handle)
        {
            if (!GetWindowRect(handle, out var r) || r.right <= r.left || r.bottom <= r.top)
                throw new InvalidOperationException("The window has no area on the screen");
            var bmp = new Bitmap(r.right - r.left, r.bottom - r.top);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.left, r.top, 0, 0, bmp.Size);
            return bmp;
        }

        /// <summary>The image scaled to the given width (height in proportion), as PNG.</summary>
        public MemoryStream ImageResizeToStream(Image img, int width)
        {
            int height = Math.Max(1, img.Height * width / Math.Max(1, img.Width));
            var ms = new MemoryStream();
            using (var small = new Bitmap(img, new Size(width, height)))
                small.Save(ms, ImageFormat.Png);
            return ms;
        }
    }
}

/*
 * WPF multi-binding converter that loads an image from a file path. It needs a string in values[0]
 * and an ImageBrush in values[1] and returns null otherwise, though the brush is only checked for
 * presence. The whole file is read into memory and wrapped in a MemoryStream.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Evvirel
{
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        public static BitmapImage BitmapImageFromFile(string path)
        {
            try
            {
                // Any exception while reading the file or building the image gives null rather
                // than throwing.
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }

        }
        public static BitmapImage BitmapImageFromStream(Stream stream)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;

        }
        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            MemoryStream stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            return BitmapImageFromStream(stream);
        }
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Fewer than two bound values gives null.
            if (values == null || values.Length < 2) return null;

            string filename = values[0] as string;
            ImageBrush brush = values[1] as ImageBrush;

            if (filename == null || brush == null) return null;

            if (filename != null)
            {
                return BitmapImageFromFile(filename);
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

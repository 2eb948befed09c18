/*
 * Turns a file path, bound as the first value of a WPF multi-binding, into a BitmapImage. The
 * second value must be an ImageBrush, but it is only checked and never used. Convert checks its
 * inputs, reads the file's bytes into a memory stream and loads a bitmap from it. Converting back
 * is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitToBeldelin.SheetWindow.Components.Controls.Buttons
{
	public class ImageBrushAvatarMultiConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values == null || values.Length < 2)
			{
				return null;
			}

			if (!(values[0] is string avatarUrl))
			{
				return null;
			}

			if (!(values[1] is ImageBrush))
			{
				return null;
			}

			var result = BitmapImageFromFile(avatarUrl);

			return result;
		}

		public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#region Private

		/// <summary>
		/// Any exception while reading or decoding the file yields null, so the binding shows no
		/// image instead of failing.
		/// </summary>
		private static BitmapImage BitmapImageFromFile(string path)
		{
			try
			{
				return BitmapImageFromByteArray(File.ReadAllBytes(path));
			}
			catch
			{
				return null;
			}
		}

		private static BitmapImage BitmapImageFromByteArray(byte[] bytes)
		{
			var ms = new MemoryStream(bytes);
			ms.Seek(0, SeekOrigin.Begin);
			return BitmapImageFromStream(ms);
		}

		private static BitmapImage BitmapImageFromStream(Stream stream)
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.StreamSource = stream;
			image.EndInit();
			return image;
		}

		#endregion
	}
}

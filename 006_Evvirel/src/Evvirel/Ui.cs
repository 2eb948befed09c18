/*
 * Provides WPF pieces for showing a signed-in user: a multi-value converter that loads an avatar
 * image from a file path, and a button control that exposes the user's avatar, name and
 * online-status image as dependency properties. The converter reads the whole file into memory,
 * builds a BitmapImage from it and returns null on any failure. The button's updateProperties sets
 * the avatar and picks the status image file name from the online state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.IO;
using amazon.lib;

using System.Windows.Data;
using Evvirel.UI.ViewModel;
using Evvirel.Properties;
using vim;
using WinForms = System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using System.Windows.Threading;
using Evvirel.UI.Model;

namespace Evvirel
{
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Any exception while reading or decoding is swallowed and yields null, so a missing or
        /// broken file returns null instead of throwing.
        /// </summary>
        public static BitmapImage BitmapImageFromFile(string path)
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

        public static BitmapImage BitmapImageFromStream(Stream stream)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }

        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            // The file's bytes are already in memory, so the file itself is not kept open. The
            // MemoryStream is handed to the image and is not disposed here.
            var stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            return BitmapImageFromStream(stream);
        }

        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] must be the avatar path string and values[1] an ImageBrush. The brush is
            // only checked for presence, and the image is built from the path alone.
            if (values == null || values.Length < 2) return null;
            var avatarPath = values[0] as string;
            var backgroundBrush = values[1] as ImageBrush;
            if (avatarPath == null || backgroundBrush == null)
            {
                return null;
            }
            else if (avatarPath != null)
            {
                return BitmapImageFromFile(avatarPath);
            }
            return null;
        }



        public object[] ConvertBack(object value, System.Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SignButton : Button
    {
        private static readonly string onlineImage = "avatar_online.png";
        private static readonly string offlineImage = "avatar_offline.png";

        /// <summary>
        /// Registered without metadata, so each property starts as null.
        /// </summary>
        public static readonly DependencyProperty UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        static SignButton()
        {
            // Makes WPF look up the default style keyed by the SignButton type instead of Button's
            // style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }        

        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            // OnlineImage holds one of two fixed file names, chosen by isOnline.
            OnlineImage = isOnline ? onlineImage : offlineImage;
        }

        public string UserImage
        {
            get { return (string)GetValue(SignButton.UserImageProperty); }
            set { SetValue(SignButton.UserImageProperty, value); }
        }

        public string UserName
        {
            get { return (string)GetValue(SignButton.UserNameProperty); }
            set { SetValue(SignButton.UserNameProperty, value); }
        }

        public string OnlineImage
        {
            get { return (string)GetValue(SignButton.OnlineImageProperty); }
            set { SetValue(SignButton.OnlineImageProperty, value); }
        }
    }
}

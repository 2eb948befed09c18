/*
 * Supplies WPF pieces for a sign-in style button: a converter that scales a bound number by a
 * percentage, a multi-binding converter that loads an avatar file into a BitmapImage, and a Button
 * subclass with string dependency properties for the avatar path, user name and status image. The
 * converters are used from XAML bindings: ImageBrushAvatarMultiConverter expects the avatar path
 * plus the target ImageBrush, and PercentageConverter reads its percentage from the binding
 * parameter. SignButton.updateProperties fills the avatar and status properties from code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Globalization;

namespace Evvirel {
    // Converter for percenntage value in syle (font.height)
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Shared instance handed out by ProvideValue, so every XAML use of the extension reuses
        /// one converter.
        /// </summary>
        private static PercentageConverter _instance;

        /// <summary>
        /// Multiplies the value by the integer in parameter as a percentage. For example, value 20
        /// with parameter "150" gives 20 * 150 * 0.01 = 30. The parameter must parse as an integer
        /// string, otherwise int.Parse throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (System.Convert.ToDouble(value)) * int.Parse(parameter as string) * 0.01;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates the single instance on first use and returns that same instance on every later
        /// call.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PercentageConverter());
        }
    }

    /// <summary>
    /// Converter from path to BitmapImage for User avatar image
    /// </summary>
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Any failure while reading or decoding the file, such as a missing path, is swallowed and
        /// yields null, so the binding shows no image instead of throwing.
        /// </summary>
        public static BitmapImage BitmapImageFromFile(string path)
        {
            try {
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            } catch {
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

        /// <summary>
        /// Needs at least two values: a string path first and an ImageBrush second. The brush only
        /// gates the conversion, and any missing or mistyped value returns null.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) {
                return null;
            }

            string imageUrl = values[0] as string;
            ImageBrush imageBrush = values[1] as ImageBrush;

            if (imageUrl == null || imageBrush == null) {
                return null;
            }

            if (imageUrl is string) {
                return BitmapImageFromFile(imageUrl);
            } else {
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SignButton : Button
    {
        private static string onlineImage = "avatar_online.png";
        private static string offlineImage = "avatar_offline.png";

        public static readonly DependencyProperty UserImageProperty =
            DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty UserNameProperty =
                                    DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty OnlineImageProperty =
                                    DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        static SignButton()
        {
            //This OverrideMetadata tells the system that this element wants to provide a style that is different than its base class.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        /// <summary>
        /// Maps the online flag to one of two fixed image file names; the avatar path is stored as
        /// given.
        /// </summary>
        public void updateProperties(bool isOnline, string avatarUrl)
        {
            this.UserImage = avatarUrl;
            this.OnlineImage = isOnline ? onlineImage : offlineImage;
        }

        public string UserImage
        {
            get { return (string)GetValue(UserImageProperty); }
            set { SetValue(UserImageProperty, value); }
        }

        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        public string OnlineImage
        {
            get { return (string)GetValue(OnlineImageProperty); }
            set { SetValue(OnlineImageProperty, value); }
        }
    }
}

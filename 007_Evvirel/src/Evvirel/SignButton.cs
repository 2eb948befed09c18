/*
 * A WPF Button subclass that carries a user image, a user name and an online-status image as
 * dependency properties for its style to bind to; updateProperties sets the image and picks one of
 * two fixed status image names.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    public class SignButton : Button
    {
        private static string onlineImage = "avatar_online.png";
        private static string offlineImage = "avatar_offline.png";

        public SignButton()
        {
        }

        /// <summary>
        /// Makes WPF look up the default style keyed by SignButton instead of Button's, so the
        /// control's look comes from that style.
        /// </summary>
        static SignButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        public static readonly DependencyProperty UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        /// <summary>
        /// avatarUrl is stored unchanged; only isOnline is mapped, to the online or offline file
        /// name.
        /// </summary>
        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            OnlineImage = isOnline ? onlineImage : offlineImage;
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

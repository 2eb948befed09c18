/*
 * Button exposing three string dependency properties for showing a user: avatar image, user name
 * and online-status image.
 */
using System.Windows;
using System.Windows.Controls;
using Evvirel;

namespace Evvirel
{
    public class SignButton : Button
    {
        private static string onlineImage = "avatar_online.png";
        private static string offlineImage = "avatar_offline.png";

        public static readonly DependencyProperty UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        /// <summary>
        /// Makes the control look up its default style by the SignButton type.
        /// </summary>
        static SignButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        /// <summary>
        /// Sets the avatar and picks between the two status image file names by isOnline. UserName
        /// is left unchanged.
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

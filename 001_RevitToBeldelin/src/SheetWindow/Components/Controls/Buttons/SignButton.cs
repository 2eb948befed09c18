/*
 * Button subclass with two string dependency properties for its default style to bind: a user
 * image path and an online-status image name. The static constructor registers both properties and
 * points the default style key at this type. UpdateProperties sets both at once from a status flag
 * and an avatar path.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitToBeldelin.SheetWindow.Components.Controls.Buttons
{
	public class SignButton : Button
	{
		private const string OnlineImageName = "avatar_online.png";
		private const string OfflineImageName = "avatar_offline.png";

		static SignButton()
		{
			UserImageProperty = DependencyProperty.Register(
				"UserImage",
				typeof(string),
				typeof(SignButton));

			OnlineImageProperty = DependencyProperty.Register(
				"OnlineImage",
				typeof(string),
				typeof(SignButton));

			DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
		}

		public string UserImage
		{
			get => (string) GetValue(UserImageProperty);
			set => SetValue(UserImageProperty, value);
		}

		public string OnlineImage
		{
			get => (string) GetValue(OnlineImageProperty);
			set => SetValue(OnlineImageProperty, value);
		}

		/// <summary>
		/// Maps the flag to one of two fixed file names and stores the avatar path exactly as
		/// given, including null.
		/// </summary>
		public void UpdateProperties(bool isOnline, string avatarUrl)
		{
			UserImage = avatarUrl;
			OnlineImage = isOnline ? OnlineImageName : OfflineImageName;
		}

		private static DependencyProperty UserImageProperty { get; }
		private static DependencyProperty OnlineImageProperty { get; }
	}
}

using System;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// A window's rectangle in screen pixels, edge by edge.
    /// </summary>
    public struct Rectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The player window and the platform under it, as the viewer asks about them: the window's
    /// mode, title, rectangle and monitor, the tooltip delay, the version line for reports. It
    /// answers from what the engine reports (Screen, Display, Application). The native window
    /// handle, OpenGL state and clipboard images belong to the desktop player's native layer and
    /// are not available here: the handle is zero, glEnable does nothing and the clipboard holds
    /// no image.
    /// </summary>
    public static class PlatformHelper
    {
        private static string mainWindowTitle = Application.productName;

        public static FullScreenMode WindowStateMode => Screen.fullScreenMode;

        public static string MainWindowTitle
        {
            get { return mainWindowTitle; }
            set { mainWindowTitle = value; }
        }

        public static IntPtr MainWindowHandler { get; private set; } = IntPtr.Zero;

        /// <summary>
        /// The index of the display that shows the window.
        /// </summary>
        public static int MonitorPointer => 0;

        public static Rectangle WindowRect => new Rectangle { Left = 0, Top = 0, Right = Screen.width, Bottom = Screen.height };

        /// <summary>
        /// Seconds before a tooltip appears: at once on touch screens, where there is no hover.
        /// </summary>
        public static float TooltipDelay => Application.isMobilePlatform ? 0f : 0.5f;

        /// <summary>
        /// The bottom bar gets the taller layout on touch platforms.
        /// </summary>
        public static bool IsBotomBarExtended => Application.isMobilePlatform;

        public static bool IsOpenGLEnabled => SystemInfo.graphicsDeviceVersion.StartsWith("OpenGL");

        /// <summary>
        /// Whether the system may sleep; a running process turns it off.
        /// </summary>
        public static bool IsSleepModeActive { get; set; } = true;

        /// <summary>
        /// The two-letter language of the input, which decides the keyboard layout ("fr" and "nl"
        /// mean AZERTY).
        /// </summary>
        public static string KeyboardLayout => System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        public static string GetExtendedVersionInfo()
        {
            return $"{Application.productName} / {Application.platform} / {SystemInfo.operatingSystem} / {SystemInfo.graphicsDeviceName} {SystemInfo.graphicsDeviceVersion}";
        }

        public static void FindMainWindow()
        {
            MainWindowHandler = IntPtr.Zero;
        }

        public static void MaximizeWindow()
        {
            Screen.fullScreenMode = FullScreenMode.MaximizedWindow;
        }

        public static void InitializeLogRedirection()
        {
        }

        public static void RequestClipboardGetImage(Action<byte[]> callback)
        {
            callback?.Invoke(null);
        }

        public static void glEnable(uint cap)
        {
        }
    }
}

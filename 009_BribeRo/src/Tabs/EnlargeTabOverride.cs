/*
 * Resizes the window that holds a tab while the tab is visible and puts the old size back when it
 * becomes invisible. It keeps the window centred on the same spot. `ApplyTo` attaches the
 * behaviour, `Loaded` finds the parent window, and visibility changes drive the resizing.
 */
using System.Windows;

namespace BribeRo.Tabs
{
    public class EnlargeTabOverride
    {
        private readonly FrameworkElement tab;
        private Size defaultSize;
        private readonly Size targetSize;

        private EnlargeTabOverride(FrameworkElement tab, Size targetSize)
        {
            this.tab = tab;
            this.targetSize = targetSize;
            // The parent window is only reachable after the tab is loaded, so the visibility
            // handler is wired from `Loaded`.
            tab.Loaded += EnlargeTab_OnLoaded;
        }

        private Window parentWindow;

        private void EnlargeTab_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(tab);
            // `Loaded` can fire more than once, so the handler is removed before it is added; this
            // prevents duplicate subscriptions that would resize twice.
            tab.IsVisibleChanged -= ActualizeTabResizability;
            tab.IsVisibleChanged += ActualizeTabResizability;
        }

        private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
        {
            bool mode = true;
            // Visibility changes before a window is found are ignored.
            if (parentWindow == null) return;

            var bIsHidden = (bool)args.NewValue;
            // `NewValue` is the tab's new `IsVisible` value, so this branch runs when the tab
            // becomes visible.
            if (bIsHidden == mode)
            {
                var size = new Size(parentWindow.Width, parentWindow.Height);
                defaultSize = size;
                parentWindow.Width = targetSize.Width;
                parentWindow.Height = targetSize.Height;
                // Shifting by half the growth keeps the centre fixed. For example, width 600 to
                // 800 moves `Left` back by 100.
                parentWindow.Left -= (parentWindow.Width - size.Width) / 2;
                parentWindow.Top -= (parentWindow.Height - size.Height) / 2;
            }
            else
            {
                // defaultSize holds the window size saved when the tab was last shown.
                parentWindow.Left += (parentWindow.Width - defaultSize.Width) / 2;
                parentWindow.Top += (parentWindow.Height - defaultSize.Height) / 2;
                parentWindow.Width = defaultSize.Width;
                parentWindow.Height = defaultSize.Height;
            }
        }

        public static EnlargeTabOverride ApplyTo(FrameworkElement tab, Size targetSize)
        {
            return new EnlargeTabOverride(tab, targetSize);
        }
    }
}

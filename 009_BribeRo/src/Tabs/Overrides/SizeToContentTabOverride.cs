/*
 * Switches the parent window to a given `SizeToContent` mode while a tab is visible. When the tab
 * becomes invisible, it restores the earlier mode and size. Wiring mirrors the other tab
 * overrides: `ApplyTo`, then `Loaded`, then visibility changes.
 */
using System.Windows;

namespace BribeRo.Tabs.Overrides
{
    public class SizeToContentTabOverride
    {
        private readonly FrameworkElement tab;
        private Size defaultSize;
        private SizeToContent defaultSizeToContent;
        private SizeToContent targetSizeToContent;

        private SizeToContentTabOverride(FrameworkElement tab, SizeToContent targetSizeToContent)
        {
            this.tab = tab;
            this.targetSizeToContent = targetSizeToContent;
            tab.Loaded += EnlargeTab_OnLoaded;
        }

        private Window parentWindow;

        private void EnlargeTab_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(tab);
            // Removing before adding stops repeated `Loaded` events from stacking handlers.
            tab.IsVisibleChanged -= ActualizeTabResizability;
            tab.IsVisibleChanged += ActualizeTabResizability;
        }

        private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
        {
            bool mode = true;
            if (parentWindow == null) return;

            var bIsHidden = (bool)args.NewValue;
            // When the tab becomes visible, the window's current mode and size are saved before
            // the target mode is applied.
            if (bIsHidden == mode)
            {
                this.defaultSizeToContent = this.parentWindow.SizeToContent;
                this.defaultSize = new Size(parentWindow.Width, parentWindow.Height);
                this.parentWindow.SizeToContent = targetSizeToContent;
            }
            else
            {
                // The mode is restored first, then the explicit width and height saved on showing.
                this.parentWindow.SizeToContent = this.defaultSizeToContent;
                parentWindow.Width = defaultSize.Width;
                parentWindow.Height = defaultSize.Height;
            }
        }

        public static SizeToContentTabOverride ApplyTo(FrameworkElement tab, SizeToContent targetSizeToContent)
        {
            return new SizeToContentTabOverride(tab, targetSizeToContent);
        }
    }
}

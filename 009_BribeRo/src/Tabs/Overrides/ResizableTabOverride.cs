using System.Collections.Generic;
using System.Windows;

namespace BribeRo.Tabs.Overrides
{
	/// <summary>
	/// Allows user to resize tab and parent window and restores previous values when tab is hidden
	/// </summary>
	public class ResizableTabOverride
	{
		private readonly FrameworkElement tab;
		private Size defaultSize;
		/// <summary>
		/// Counts, for each window, how many tabs handled by this override are currently shown. The
		/// dictionary is static and shared across all instances.
		/// </summary>
		private static readonly Dictionary<Window, int> Counter = new Dictionary<Window, int>();

		private ResizableTabOverride(FrameworkElement tab)
		{
			this.tab = tab;
			tab.Loaded += ResizableTab_OnLoaded;
		}

		// ReSharper disable once InconsistentNaming
		private Window parentWindow;

		private void ResizableTab_OnLoaded(object sender, RoutedEventArgs e)
		{
			parentWindow = Window.GetWindow(tab);
			tab.IsVisibleChanged += ActualizeTabResizability;
		}

		/// <summary>
		/// Calculates current tab visibility state by event args and counts number of non-hidden tabs on parent window
		/// </summary>
		private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
		{
			// The argument is the new IsVisible value, so "hidden" here actually means shown.
			const bool mode = true;
			if (parentWindow == null) return;

			if (!Counter.ContainsKey(parentWindow))
			{
				Counter[parentWindow] = 0;
			}

			var bIsHidden = (bool)args.NewValue;
			if (bIsHidden == mode)
			{
				// Every show stores the current window size before allowing resizing, so the last
				// tab shown decides what size is restored.
				int value = ++Counter[parentWindow];
				if (value >= 0)
				{
					// Switching window to resizables state and memorizing initial size
					defaultSize = new Size(parentWindow.Width, parentWindow.Height);
					parentWindow.ResizeMode = ResizeMode.CanResize;
				}
			}
			else if ((--Counter[parentWindow]) <= 0)
			{
				// Restoring initial parent window state
				parentWindow.ResizeMode = ResizeMode.CanMinimize;
				parentWindow.Width = defaultSize.Width;
				parentWindow.Height = defaultSize.Height;
			}
		}

		public static ResizableTabOverride ApplyTo(FrameworkElement tab)
		{
			return new ResizableTabOverride(tab);
		}
	}
}

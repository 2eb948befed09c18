/*
 * Subclasses the WPF virtualizing panel to expose its protected BringIndexIntoView publicly.
 */
namespace RevitToBeldelin.SheetWindow.Components
{
	public class VirtualizingStackPanel : System.Windows.Controls.VirtualizingStackPanel
	{
		public void BringIntoView(int index)
		{
			this.BringIndexIntoView(index);
		}
	}
}

/*
 * Home entry of the trail. It carries no data and both shows and opens through the overloads for
 * its own type.
 */
namespace cde.treetrace
{
	public class HomeElement : ITreeTraceElement
	{
		public void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}

		public void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public TreeTraceElementType ElementType => TreeTraceElementType.Home;
	}
}

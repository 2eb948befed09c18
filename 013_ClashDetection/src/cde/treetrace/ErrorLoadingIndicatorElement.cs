/*
 * Trail marker shown for a load error. It displays through its own view overload and cannot be
 * opened.
 */
namespace cde.treetrace
{
	public class ErrorLoadingIndicatorElement : ITreeTraceElement
	{
		public void OpenIn(ITreeTraceElementOpener opener)
		{
		}

		public void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public TreeTraceElementType ElementType => TreeTraceElementType.Error;
	}
}

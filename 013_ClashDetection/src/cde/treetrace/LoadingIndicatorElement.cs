/*
 * Trail placeholder shown while loading. It displays through its view overload and cannot be
 * opened.
 */
namespace cde.treetrace
{
	public class LoadingIndicatorElement : ITreeTraceElement
	{
		public void OpenIn(ITreeTraceElementOpener opener)
		{
		}

		public void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public TreeTraceElementType ElementType => TreeTraceElementType.Loading;
	}
}

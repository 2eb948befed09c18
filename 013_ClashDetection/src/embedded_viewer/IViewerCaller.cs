/*
 * Contract for an object that presents itself inside a given embedded viewer.
 */
namespace embedded_viewer {
	public interface IViewerCaller {
		void ShowIn(IEmbeddedViewer viewer);
	}
}

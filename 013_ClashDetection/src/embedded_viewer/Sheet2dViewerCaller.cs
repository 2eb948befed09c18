
/*
 * Holds an NN<SheetRevision> and, when shown, passes it to the viewer's OpenSheet.
 */
namespace embedded_viewer
{
    public class Sheet2dViewerCaller : IViewerCaller
    {
        private NN<SheetRevision> data;

        public Sheet2dViewerCaller(NN<SheetRevision> data)
        {
            this.data = data;
        }

        void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenSheet(data);
        }
    }
}

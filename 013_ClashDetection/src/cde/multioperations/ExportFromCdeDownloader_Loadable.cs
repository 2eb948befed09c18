/*
 * Pairs one file's loader with the record that collects its name, link and eventual local path; it
 * stays queued until LoadNextPath dequeues it.
 */
using loader;

namespace cde.multioperations
{
public partial class ExportFromCdeDownloader
{
    private class Loadable
    {
        public ILoader<ICdeFileWithVersionResult> Loader
        {
            get;
        }

        public ExportFromCdeData FileData
        {
            get;
        }

        public Loadable(ILoader<ICdeFileWithVersionResult> loader, ExportFromCdeData exportFromCdeData)
        {
            Loader = loader;
            FileData = exportFromCdeData;
        }
    }
}
}

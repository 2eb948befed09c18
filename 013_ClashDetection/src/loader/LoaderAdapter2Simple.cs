/*
 * Lets a loader that reports version details serve where a plain file loader is expected.
 */
using System;
using embedded_viewer;


namespace loader
{
    public class LoaderAdapter2Simple : ILoader<ICdeFileResult>
    {
        private ILoader<ICdeFileWithVersionResult> advancedLoadable;
        private IVersionTarget versionTarget;

        public LoaderAdapter2Simple(ILoader<ICdeFileWithVersionResult> advancedLoadable, IVersionTarget versionTarget = null)
        {
            this.advancedLoadable = advancedLoadable;
            this.versionTarget = versionTarget;
        }

        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            advancedLoadable.Load(advancedData =>
            {
                // The optional version target is told the loaded version before the handler runs,
                // and the result is then passed on unchanged.
                versionTarget?.HandleLoadedVersion(advancedData.version, advancedData.versionNumber);

                loadHandler?.Invoke(advancedData);
            });
        }
    }
}

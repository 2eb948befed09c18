/*
 * Property-grid provider for Procore files with no constructor of its own, so its row list starts
 * empty and its source id is null. Completion is reported at once.
 */
using System.Collections.Generic;

namespace paramData
{
    public sealed class ProcoreFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        public override bool RequiresExtraDownload => false;

        public override event System.Action<IPropertyGridDataProvider> OnDownloadFinished;

        public override void DownloadExtraParamDatas()
        {
            OnDownloadFinished?.Invoke(this);
        }

        public override List<IParamData> GetInstantParamDatas()
        {
            return paramDatas;
        }
    }
}

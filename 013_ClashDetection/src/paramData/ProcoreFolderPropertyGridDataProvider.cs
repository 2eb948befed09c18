/*
 * Procore folder provider with the same empty list and null source id as the file one;
 * OnDownloadFinished fires synchronously because nothing is downloaded.
 */
using System;
using System.Collections.Generic;

namespace paramData
{
	public sealed class ProcoreFolderPropertyGridDataProvider : PropertyGridDataProviderBase
	{
		public override bool RequiresExtraDownload => false;

		public override event Action<IPropertyGridDataProvider> OnDownloadFinished;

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

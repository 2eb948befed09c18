/*
 * Builds property-grid rows for a Forge folder from the model: the name, plus the creation date
 * and creator when folder info is present. Completion is reported at once because nothing is
 * downloaded.
 */
using System;
using System.Collections.Generic;
using cde.maingallery;

namespace paramData
{
	public sealed class ForgeFolderPropertyGridDataProvider : PropertyGridDataProviderBase
	{
		public ForgeFolderPropertyGridDataProvider(ForgeFolderModel model) : base(model?.Folder?.id)
		{
			if (model != null)
			{
				paramDatas.Add(new ParamDataName(model.Name));

				var forgeFolderInfo = model.Folder;
				if (forgeFolderInfo != null)
				{
					TryAddDataField(aux.UserText.Created, forgeFolderInfo.createTime, 5);
					TryAddUserField(aux.UserText.CreatedBy, forgeFolderInfo.createUserName, 6, forgeFolderInfo.createUserName);
				}
				// Runs even when only the name row exists; that row already sorts first with order
				// 0.
				SortParamDatas();
			}
		}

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

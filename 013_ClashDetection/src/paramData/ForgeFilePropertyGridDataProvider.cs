/*
 * Builds all property-grid rows for a Forge file from the model alone. No download is needed, so
 * DownloadExtraParamDatas raises OnDownloadFinished synchronously.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using cde.maingallery;

namespace paramData
{
	public sealed class ForgeFilePropertyGridDataProvider : PropertyGridDataProviderBase
	{
		/// <summary>
		/// The raw Forge file id is the source id, with no prefix.
		/// </summary>
		public ForgeFilePropertyGridDataProvider(ForgeFileModel model) : base(model?.File?.id)
		{
			if (model != null)
			{
				paramDatas.Add(new ParamDataName(model.Name));

				var forgeFileInfo = model.File;
				if (forgeFileInfo != null)
				{
					TryAddDataField(aux.UserText.Modified, forgeFileInfo.lastModifiedTime, 2);
					// The user name is also passed as the email argument, so it is the key tried
					// when resolving a display name.
					TryAddUserField(aux.UserText.UpdatedBy, forgeFileInfo.lastModifiedUserName, 4, forgeFileInfo.lastModifiedUserName);
					TryAddDataField(aux.UserText.Created, forgeFileInfo.createTime, 5);
					TryAddUserField(aux.UserText.CreatedBy, forgeFileInfo.createUserName, 6, forgeFileInfo.createUserName);
					// No size row is added when version or its storage size is null or zero.
					TryAddSizeField(forgeFileInfo.version?.storageSize);
				}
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

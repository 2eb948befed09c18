/*
 * Box folder counterpart of the file provider. The constructor adds the name row and stores the
 * item id. DownloadExtraParamDatas requests the folder info, appends the same date, user, size and
 * description rows, sorts them and then reports completion.
 */
using System;
using System.Collections.Generic;
using aux;
using cde.maingallery;
using paramData;

namespace paramData
{
	public sealed class BoxFolderPropertyGridDataProvider : PropertyGridDataProviderBase
	{
		private string fileId;

		/// <summary>
		/// Uses the same "box"-prefixed source id as Box files, so a file and a folder with one
		/// item id compare as the same source.
		/// </summary>
		public BoxFolderPropertyGridDataProvider(BoxItemModel model) : base("box"+model?.Item?.id)
		{
			if (model != null)
			{
				fileId = model.Item?.id;
				paramDatas.Add(new ParamDataName(model.Name));
			}
		}

		public override bool RequiresExtraDownload => true;
		public override event Action<IPropertyGridDataProvider> OnDownloadFinished;

		public override void DownloadExtraParamDatas()
		{
			if (!string.IsNullOrEmpty(fileId))
			{
				// OnDownloadFinished fires once the callback runs, whether or not info came back;
				// an empty id skips both the request and the event.
				amazon.lib.Box.RequestFolderInfo(LoadedProject.Instance, fileId, (p, r, bf) =>
				{
					if (bf != null)
					{
						TryAddUserField(UserText.UpdatedBy, bf.modified_by.name, 4, bf.modified_by.login);
						TryAddDataField(UserText.Modified, bf.ContentModifiedAt, 2);
						TryAddDataField(UserText.Created, bf.ContentCreatedAt, 5);
						TryAddUserField(UserText.CreatedBy, bf.created_by.name, 6, bf.created_by.login);
						TryAddDataField(UserText.Updated, bf.ModifiedAt, 3);
						TryAddSizeField(bf.size);

						TryAddStringField(UserText.Description, bf.description, 9, true);

						SortParamDatas();
					}
					OnDownloadFinished?.Invoke(this);
				});
			}
		}

		public override List<IParamData> GetInstantParamDatas()
		{
			return paramDatas;
		}
	}
}

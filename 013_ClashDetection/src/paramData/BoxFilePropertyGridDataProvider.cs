/*
 * Supplies property-grid rows for a Box file. The name row is available at once.
 * DownloadExtraParamDatas asks Box for the file details, adds date, user, size and description
 * rows in its callback, sorts them by order number and then raises OnDownloadFinished.
 * GetInstantParamDatas returns the live list, so a caller holding it sees the downloaded rows once
 * the callback has run.
 */
using System;
using System.Collections.Generic;
using aux;
using cde.maingallery;
using paramData;

namespace paramData
{
    public sealed class BoxFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        private string fileId;

        /// <summary>
        /// The source id is prefixed with "box", so item id 123 gives "box123" and never equals a
        /// Forge id with the same raw value. A null model gives just "box".
        /// </summary>
        public BoxFilePropertyGridDataProvider(BoxItemModel model) : base("box" + model?.Item?.id)
        {
            if (model != null)
            {
                var fileName = model.Name;
                var isFolder = model.IsFolder;
                var fileExtension = model.FileExtension;

                paramDatas.Add(new ParamDataName(fileName));
                fileId = model.Item?.id;
            }
        }

        public override bool RequiresExtraDownload => true;

        public override event Action<IPropertyGridDataProvider> OnDownloadFinished;

        public override void DownloadExtraParamDatas()
        {
            // With no id the method returns without making a request and without raising
            // OnDownloadFinished.
            if (!string.IsNullOrEmpty(fileId))
            {
                amazon.lib.Box.RequestFileInfo(LoadedProject.Instance, fileId, (p, r, bf) =>
                {
                    // A null result still raises OnDownloadFinished, leaving only the name row.
                    if (bf != null)
                    {
                        TryAddUserField(UserText.UpdatedBy, bf.modified_by.name, 4, bf.modified_by.login);
                        TryAddDataField(UserText.Modified, bf.ContentModifiedAt, 2);
                        TryAddDataField(UserText.Created, bf.ContentCreatedAt, 5);
                        TryAddUserField(UserText.CreatedBy, bf.created_by.name, 6, bf.created_by.login);
                        TryAddDataField(UserText.Updated, bf.ModifiedAt, 3);
                        TryAddSizeField(bf.size);
                        // Forced, so a Description row appears even when the description is empty.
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

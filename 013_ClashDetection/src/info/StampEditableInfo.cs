/*
 * Shows a stamp value within the multi-mode editable field base, which handles the mode and
 * inheritance. In NORMAL mode the raw text is looked up as an abbreviation in the stamp catalog,
 * which supplies a color and a description. An unknown abbreviation is shown as its raw text in
 * the default color.
 */
using UnityEngine;

namespace info
{
	public class StampEditableInfo : BaseMultiModeEditableInfo, IRefreshableBy<StampEditableInfo.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public string text;
            public Mode mode;
            public bool isInherited;
            public BaseEditableInfo.Data baseData;

            public RefreshData(BaseEditableInfo.Data baseEditData, string text, Mode mode, bool isInherited)
            {
                this.text = text;
                this.mode = mode;
                this.isInherited = isInherited;
                this.baseData = baseEditData;
            }
        }

        [Header("StampEditableInfo")]
        [SerializeField]  private StampView stampView = null;
        [SerializeField]  private ZText stampLabel    = null;

		public void Refresh(RefreshData refreshData)
        {
            Refresh(refreshData.baseData, refreshData.mode, refreshData.isInherited);
            // In other modes only the base class is refreshed, and the stamp view and label keep
            // their previous content.
            if (refreshData.mode == Mode.NORMAL)
            {
                Color color = ColorsDef.wb_def;
                string text;
                StampType caption = aux.LSingleton<Stamps>.Instance.GetStampByABR(refreshData.text);
                if(caption == null) {
                    text = refreshData.text;
                }
                else {
                    color = ColorsDef.ConvertToColor(StampsHelper.GetColorOrDefault(caption.vimStampData, caption.vimCategoryData));
                    // A known stamp with an empty description still shows the raw abbreviation,
                    // but in the stamp's color; otherwise the description replaces it.
                    text = string.IsNullOrEmpty(caption.desc) ? refreshData.text : caption.desc;
                }
                
                // The stamp badge always gets the raw text, while the label beside it gets the
                // resolved description.
                stampView.Refresh(refreshData.text, color);
                stampLabel.text = text;
            }
        }
    }
}

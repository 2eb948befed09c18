/*
 * Info field shown as a single button that runs the duplicate action passed to the constructor. It
 * binds to the duplicate-template controller and always reports that it has data.
 */
using UnityEngine;

namespace info
{
    public class DuplicateTemplateInfo : GenericBaseInfo<MarkerInfoSingleButton.RefreshData, MarkerInfoGuiElements.SingleButtonController>, ISingleInfoField
    {
        private System.Action DuplicateHandler;

        public DuplicateTemplateInfo(System.Action DuplicateHandler)
        {
            this.DuplicateHandler = DuplicateHandler;

            Init();
        }

        protected override MarkerInfoSingleButton.RefreshData GetViewData()
        {
            return new MarkerInfoSingleButton.RefreshData()
            {
                ClickHandler = DuplicateHandler
            };
        }

        protected override MarkerInfoGuiElements.SingleButtonController Controller => ge.duplicateTemplateFieldController;
        protected override bool HasDataForController()
        {
            return true;
        }
    }
}

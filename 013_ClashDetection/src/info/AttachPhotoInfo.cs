/*
 * Shows a single-button info field whose click runs the photo action given to the constructor. The
 * base class is bound to the photo-field controller, and each view refresh wraps the stored action
 * in a new RefreshData.
 */
using System;
using UnityEngine;

namespace info
{
    public class AttachPhotoInfo : GenericBaseInfo<MarkerInfoSingleButton.RefreshData, MarkerInfoGuiElements.SingleButtonController>, ISingleInfoField, ICommonInfoField
    {
        private Action PhotoHandler;
        protected override MarkerInfoGuiElements.SingleButtonController Controller {
            get {
                return this.ge.photoFieldController;
            }
        }

        public AttachPhotoInfo(Action PhotoHandler)
        {
            this.PhotoHandler = PhotoHandler;
            Init();
        }

        protected override MarkerInfoSingleButton.RefreshData GetViewData()
        {
            return new MarkerInfoSingleButton.RefreshData() { ClickHandler = this.PhotoHandler };
        }

        /// <summary>
        /// Returns true unconditionally, so this check never depends on any state.
        /// </summary>
        protected override bool HasDataForController()
        {
            return true;
        }
    }
}

/*
 * Message view with an extra sync element; clicks on that element are raised as the OnSyncClicked
 * event.
 */
using System;
using aux;
using ui.common;
using UnityEngine;
using Daltalia;
using Daltalia.Localization;

namespace messagesqueue
{
    public class SyncMessageView : BaseMessageView
    {
        [SerializeField]
        private Element syncElement;

        public event Action OnSyncClicked;

        private void FireOnSyncClicked()
        {
            this.OnSyncClicked?.Invoke();
        }

        protected override void Start()
        {
            base.Start();
            // The click handler is attached once, after the base view has started.
            syncElement.clickCallback += FireOnSyncClicked;
        }

        public void SetReloginBtnVisible(bool visible)
        {
            syncElement.setEnabled(visible);
        }
    }
}

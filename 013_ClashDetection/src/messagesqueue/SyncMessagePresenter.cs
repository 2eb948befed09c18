/*
 * Presents a sync notice with a fixed localized label and source. It forwards the view's sync
 * click to the message's sync command for as long as the view is attached.
 */
using aux;
using ui.common;
using UnityEngine;
using Daltalia;

namespace messagesqueue
{
	public class SyncMessagePresenter : BaseMessagePresenter<SyncMessage, SyncMessageView>
	{
		public SyncMessagePresenter(SyncMessage data, SyncMessageView prefab) : 
			base(data, prefab)
		{
		}

		protected override string GetLabelText()
		{
            return UserText.GetLocalizedString("The project was updated on the cloud.");
		}

        protected override string GetSourceText()
        {
            return UserText.GetLocalizedString("Sync");
		}

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            // The handler is attached only when a view exists, and UnsubscribeFromView checks the
            // same condition before removing it.
            if (View != null)
            {
                View.OnSyncClicked += this.data.FireOnSyncCommand;
            }

        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            if (View != null)
            {
                View.OnSyncClicked -= this.data.FireOnSyncCommand;
            }
           
    }
	}
}

/*
 * One request that adds a Box shortcut for a folder and sends the outcome to callbacks. Cancel
 * drops both callbacks, so a later success is ignored. A later failure is then posted to the
 * global message queue instead of going to the caller.
 */
using System;

namespace integration.box {
	public class ConnectBoxFolderRequest : loader.ICancelable {
		public amazon.lib.Box.ItemShort folder { get; private set; }

		private System.Action onSuccess;
		private System.Action<string> onError;

		public ConnectBoxFolderRequest(
			amazon.lib.Box.ItemShort folder,
			Action onSuccess,
			Action<string> onError) {
			this.folder = folder;
			this.onSuccess = onSuccess;
			this.onError = onError;
		}

		public void Call() {
			BoxHelper.RequestAddShortcut(folder.id, folder.name, HandleRequestDone);
		}

		public void Cancel() {
			this.onSuccess = null;
			this.onError = null;
		}

		private void HandleRequestDone(amazon.lib.ResultInfo resultInfo) {
			if (resultInfo.IsOk) {
				onSuccess?.Invoke();
				return;
			}

			// onError is null either after Cancel or when the caller gave none; either way the
			// failure is still reported as an error message.
			if (onError == null) {
				aux.LSingleton<messagesqueue.MessagesQueue>.Instance.AddSimpleMessage(
					messagesqueue.Severity.Error,
					aux.UserText.ProjectIntegrations,
					aux.UserText.FailedToConnectBoxFolderFormat,
					this.folder.name,
					resultInfo.UserInfo);
			} else {
				var text = string.Format(
					aux.UserText.FailedToConnectBoxFolderFormat,
					this.folder.name,
					resultInfo.UserInfo);

				onError.Invoke(text);
			}
		}
	}
}

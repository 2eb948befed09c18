/*
 * Ties the connect-Box-folder dialog to the application's screen state. Show subscribes, makes
 * this the current screen, and activates the mode on the view singleton. A later state change to
 * another screen closes it, but message, modal and progress screens leave it open on top.
 * Visibility is kept in isVisible, which minimizes the view when it turns false.
 */
using System;

namespace integration.box {
	public class ConnectBoxFolderScreen {
		public EventedPropertyGet<bool> IsVisible => isVisible;
		private EventedProperty<bool> isVisible = new EventedProperty<bool>();

		public event Action OnClosedByInternalUserActions;

		private const application.logic.ScreensEnum thisScreenEnum = application.logic.ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;

		private ConnectBoxFolderModeView view => aux.Singleton<integration.box.ConnectBoxFolderModeView>.Instance;

		private MainBottomToolbar.Connection toolbarConnection;
		private ConnectBoxFolderMode mode;

		public ConnectBoxFolderScreen() {
			toolbarConnection = new MainBottomToolbar.Connection();
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

			isVisible.OnChanged += IsThisVisible_OnChanged;

			this.mode = new ConnectBoxFolderMode();
		}

		public void Show() {
			Open();
		}

		private void Open() {
			Subscribe();
			// Visibility is set before the screen state changes, so when ProcessStateChanging sees
			// this screen it finds isVisible already true and does not call Open again.
			SetThisScreenState();
			this.mode.Activate(view);
		}

		private void Close() {
			isVisible.Value = false;
			Unsubscribe();
			this.mode.Clear();
		}

		private void SetThisScreenState() {
			isVisible.Value = true;
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;
		}

		private void Subscribe() {
			// Unsubscribing first keeps repeated Open calls from adding duplicate handlers.
			Unsubscribe();

			this.mode.OnHideNeeded += Mode_OnHideNeeded;

			aux.Singleton<MainBottomToolbar>.Instance.ConnectHandler(toolbarConnection);
		}

		private void Unsubscribe() {
			this.mode.OnHideNeeded -= Mode_OnHideNeeded;

			aux.Singleton<MainBottomToolbar>.Instance.DisconnectHandler(toolbarConnection);
		}

		private void Mode_OnHideNeeded() {
			// Close is not called here directly; it runs from ProcessStateChanging when the
			// reverted state reaches it.
			aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
			this.OnClosedByInternalUserActions?.Invoke();
		}

		private void IsThisVisible_OnChanged(bool visible) {
			view.IsMinimized = !visible;
		}

		private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {
			// Overlay screens open on top of this one without closing it.
			if (to == application.logic.ScreensEnum.MEASSAGE_BOX ||
				to == application.logic.ScreensEnum.MODAL_BOX ||
				to == application.logic.ScreensEnum.PROGRESS_SCREEN) {
				return;
			}

			var isOpen = to == application.logic.ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;

			if (isOpen != isVisible.Value) {
				if (isOpen) {
					Open();
				} else {
					Close();
				}
			}
		}
	}
}

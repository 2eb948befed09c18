/*
 * One row of the Box folder list, plus the model it renders. Refresh draws the model into the row,
 * switching between normal, loading and error states. The two buttons re-raise their clicks as
 * events that carry the current model. Clear resets the row before it goes back to the pool.
 */
using UnityEngine;
using amazon.lib;
using System;

#pragma warning disable 649

namespace integration.box {
	public class BoxListSubviewElement : MonoBehaviour {
		[SerializeField]
		public RectTransform container;
		[SerializeField]
		private ZText folderTitleElement;
		[SerializeField]
		private GameObject loadingBlockContainer;
		[SerializeField]
		private GameObject errorContainer;


		[SerializeField]
		private ui5.RawImageAnimation loadingAnim;
		[SerializeField]
		private ZText errorLabel;
		[SerializeField]
		private UnityEngine.UI.Button openBtn;
		[SerializeField]
		private UnityEngine.UI.Button detachBtn;
		[SerializeField]
		private ZText detachBtnLabel;

		public event Action<BoxListSubviewElementModel> OnOpenClick;
		public event Action<BoxListSubviewElementModel> OnDetachClick;

		public BoxListSubviewElementModel Model { get; private set; }

		void Start() {
			// Listeners are added only here in Start; Refresh and Clear never touch them.
			openBtn.onClick.AddListener(DispatchOpenClick);
			detachBtn.onClick.AddListener(DispatchDetachClick);
		}

		public void Refresh(BoxListSubviewElementModel model) {
			this.Model = model;

			folderTitleElement.text = model.Title;

			// A non-null ErrorResult both shows the error block and changes the detach label from
			// disconnect to retry.
			errorContainer.SetActive(model.ErrorResult != null);
			errorLabel.text = GetErrorText(model.ErrorResult);
			detachBtnLabel.text = model.ErrorResult == null ? aux.UserText.DisconnectFolder : aux.UserText.Retry;

			loadingBlockContainer.SetActive(model.IsLoading);
			// While loading, the detach button is hidden, so the detach action cannot be sent
			// again during the request.
			detachBtn.gameObject.SetActive(!model.IsLoading);
			UIHelper.SetPassive(detachBtn, !model.IsDisconnectable);

			if (model.IsLoading) {
				loadingAnim.Play();
			} else {
				loadingAnim.Stop();
			}
		}

		/// <summary>
		/// Maps a failed result to a message, checking in order: not logged in, no access, offline,
		/// NotFound, timeout or connection error, then any UserInfo text, and finally a generic
		/// unknown error. A non-empty message is wrapped in the failed-to-disconnect format.
		/// </summary>
		private string GetErrorText(ResultInfo? resultOptional) {
			if (resultOptional == null) {
				return string.Empty;
			}

			var errorText = string.Empty;

			var result = resultOptional.Value;
			if (loader.Helper.IsNoLoginResult(result.res)) {
				errorText = BoxHelper.NotLoggedInText;
			} else if (loader.Helper.IsNoAccessResult(result.res)) {
				errorText = aux.UserText.AccessDeniedReason;
			} else if (loader.Helper.IsOfflineResult(result.res)) {
				errorText = aux.UserText.NoInternetConnection;
			} else if (result.res == amazon.lib.Result.NotFound) {
				errorText = aux.UserText.CDEShortcutDoesNotExist;
			} else if (result.res == amazon.lib.Result.Timeout ||
				result.res == amazon.lib.Result.ConnectionError) {
				// For a network failure, UserInfo is formatted into the detailed message when
				// present; otherwise the simple network message is used.
				errorText = string.IsNullOrEmpty(result.UserInfo) ? aux.UserText.NetworkErrorSimple : string.Format(aux.UserText.NetworkErrorFormat, result.UserInfo);
			} else if (!string.IsNullOrEmpty(result.UserInfo)) {
				errorText = result.UserInfo;
			} else {
				errorText = aux.UserText.UnknownError;
			}

			if (string.IsNullOrEmpty(errorText)) {
				return string.Empty;
			} else {
				return string.Format(aux.UserText.FailedToDisconnectBoxFolderFormat, errorText);
			}
		}

		public void Clear() {
			// Model becomes null, so a click that arrives after Clear raises its event with a null
			// model.
			Model = null;
			loadingAnim.Stop();

			folderTitleElement.text = string.Empty;
			errorLabel.text = string.Empty;

			UIHelper.SetPassive(openBtn, false);
			UIHelper.SetPassive(detachBtn, false);

			errorContainer.SetActive(false);
			loadingBlockContainer.SetActive(false);
		}

		private void DispatchOpenClick() {
			OnOpenClick?.Invoke(Model);
		}

		private void DispatchDetachClick() {
			OnDetachClick?.Invoke(Model);
		}
	}

	public class BoxListSubviewElementModel {
		public vim.ProjectExternalLinks.Shortcut Shortcut { get; private set; }

		public bool IsDisconnectable { get; set; }
		public bool IsLoading { get; set; }
		public ResultInfo? ErrorResult { get; set; }

		/// <summary>
		/// Id is the shortcut's path_id, which is the key the list view uses to match models to
		/// rows.
		/// </summary>
		public string Id => Shortcut.path_id;
		public string Title => Shortcut.name;

		public BoxListSubviewElementModel(vim.ProjectExternalLinks.Shortcut shortcut) {
			Shortcut = shortcut;
		}
	}
}

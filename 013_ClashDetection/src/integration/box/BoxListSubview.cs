/*
 * A panel in the integrations list that shows the Box folders linked to the project, or a connect
 * prompt when the Box integration is off. Refresh rebuilds everything: it releases the current
 * element views to the pool, switches the enabled and disabled containers, and spawns one element
 * for each shortcut, sorted in natural order by title. Changes to three global observers each
 * trigger a full Refresh. Detaching asks for confirmation, marks the row as loading, sends the
 * removal request, and then either removes the row or shows the error on it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using cde.maingallery;


namespace integration.box {
	[System.Serializable]
	public class BoxListSubview : IIntegrationListScreenSubview {
		public string IntegrationSortingLabel => BoxHelper.GetCde().nn.ProviderReadable();

		/// <summary>
		/// Container of all subview
		/// </summary>
		public RectTransform container => _container;
		[SerializeField]
		private RectTransform _container;
		[Header("Disabled")]
		[SerializeField]
		private GameObject disabledContainer;
		[SerializeField]
		private Button connectProjectButton;
		[SerializeField]
		private ZText descriptionLabel;
		[Header("Enabled")]
		[SerializeField]
		private GameObject enabledContainer;
		[SerializeField]
		private Button connectNewFolderButton;
		[SerializeField]
		private BoxListSubviewElementPooler elementsPooler;

		public bool IsIntegrationActive => GlobalObservers.isBoxIntegrationActive.Value;

		/// <summary>
		/// Element views that are spawned now and subscribed to the open and detach handlers; Clear
		/// and the detach success path must unsubscribe each element before releasing it.
		/// </summary>
		private List<BoxListSubviewElement> elements = new List<BoxListSubviewElement>();

		public void Init() {
			// Init is expected to run once, because each call adds another set of Refresh
			// subscriptions and button listeners.
			GlobalObservers.isBoxIntegrationActive.OnChanged += isActive => Refresh();
			GlobalObservers.canAddBoxShortcut.OnChanged += can => Refresh();
			GlobalObservers.canRemoveBoxShortcut.OnChanged += can => Refresh();

			connectProjectButton.onClick.AddListener(HandleConnectProjectClick);
			connectNewFolderButton.onClick.AddListener(HandleConnectNewFolderClick);
		}

		public void Refresh() {
			Clear();

			disabledContainer.SetActive(!IsIntegrationActive);
			enabledContainer.SetActive(IsIntegrationActive);

			// Both connect buttons are made passive when adding a shortcut is not allowed.
			UIHelper.SetPassive(connectProjectButton, !GlobalObservers.canAddBoxShortcut.Value);
			UIHelper.SetPassive(connectNewFolderButton, !GlobalObservers.canAddBoxShortcut.Value);
			
			var folders = GetFolders();
			foreach (var folder in folders) {
				var item = elementsPooler.Spawn();

				item.Refresh(folder);

				item.OnOpenClick += Element_OnOpenClick;
				item.OnDetachClick += Element_OnDetachClick;

				this.elements.Add(item);
			}

			this.descriptionLabel.text = aux.UserText.BoxDescription;
		}

		/// <summary>
		/// Runs the detach flow for a shortcut without a click, and returns the container of the
		/// matching row (null if there is none) so the caller can point at it.
		/// </summary>
		public RectTransform ImitateOnDetachClick(vim.ProjectExternalLinks.Shortcut shortcut) {
			var model = new BoxListSubviewElementModel(shortcut);
			Element_OnDetachClick(model);

			return this.elements.Find(x => x.Model.Id == model.Id)?.container;
		}

		private void HandleConnectProjectClick() {
			aux.LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}

		private void HandleConnectNewFolderClick() {
			aux.LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}

		private void Element_OnOpenClick(BoxListSubviewElementModel model) {
			var openData = BoxOpenData.GetForShortcut(model.Shortcut);
			aux.LSingleton<cde.Gallery>.Instance.ShowMainGallery(openData);
		}

		private void Element_OnDetachClick(BoxListSubviewElementModel model) {
			// Elements are looked up by Id rather than by reference, because the model passed in
			// may be a fresh instance (as ImitateOnDetachClick builds) and the row may have been
			// rebuilt while the request was running.
			System.Action<ResultInfo> onDetachRequestDone = (resultInfo) => {
				model.IsLoading = false;

				var element = elements.Find(x => x.Model.Id == model.Id);

				if (resultInfo.IsOk) {
					// Delete element's content and return to pool
					if (element != null) {
						elementsPooler.Release(element);

						this.elements.Remove(element);

						element.OnOpenClick -= Element_OnOpenClick;
						element.OnDetachClick -= Element_OnDetachClick;
					}

					// All folders are disconnected
					if (elements.Count == 0) {
						// With no rows left, a full Refresh re-reads the shortcuts and
						// re-evaluates the containers.
						Refresh();
					}
				} else {
					// Show error
					if (element != null) {
						// The error is stored on the model, and the element re-renders it,
						// changing the detach button to its retry label.
						model.ErrorResult = resultInfo;
						element.Refresh(model);
					}
				}
			};

			System.Action<bool> onDetachRequestConfirmed = (isConfirmed) => {
				if (isConfirmed) {
					model.IsLoading = true;
					// The earlier error is cleared so that the row shows only the loading state
					// while the request runs.
					model.ErrorResult = null;

					var element = elements.Find(x => x.Model.Id == model.Id);
					if (element != null) {
						element.Refresh(model);
					}

					BoxHelper.RequestRemoveShortcut(model.Shortcut, onDetachRequestDone);
				}
			};

			MessageBoxPopup.Instance.ShowConfirmation(
			aux.UserText.DisconnectBoxFolderWarning,
			aux.UserText.Disconnect,
			aux.UserText.Cancel,
			onDetachRequestConfirmed);
		}

		private List<BoxListSubviewElementModel> GetFolders() {
			var canDisconnect = GlobalObservers.canRemoveBoxShortcut.Value;

			List<BoxListSubviewElementModel> list = new List<BoxListSubviewElementModel>();

			var shortcuts = BoxHelper.GetShortcuts();
			foreach (var shortcut in shortcuts) {
				var model = new BoxListSubviewElementModel(shortcut);
				// Whether a row can be disconnected is taken once, when the list is built; a later
				// change in canRemoveBoxShortcut is picked up by the Refresh it triggers.
				model.IsDisconnectable = canDisconnect;

				list.Add(model);
			}

			list.Sort((x, y) => aux.NaturalOrderComparer.Instance.Compare(x.Title, y.Title));

			return list;
		}

		private void Clear() {
			foreach (var el in elements) {
				// Handlers are removed before the element goes back to the pool, so a reused
				// element does not call this subview twice.
				el.OnOpenClick -= Element_OnOpenClick;
				el.OnDetachClick -= Element_OnDetachClick;

				elementsPooler.Release(el);
			}

			elements.Clear();

		}
	}
}

/*
 * A screen for picking a Box folder to connect to the project. It shows one of four states
 * (loading, error, empty, or a folder list), and each state starts from Clear. It does no loading
 * itself: folder opens, root opens, refresh, cancel and connect are raised as events for the owner
 * to handle. The selected folder enables the connect button and is shown in the tree trace after
 * the current folder's path. Input goes through a queue that holds an Escape hotkey bound to the
 * cancel button and the item list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace integration.box {
	public class ConnectBoxFolderModeView : ui5.Screen5,
		input2.IToggleConsumer,
		input2.IConsumer,
		cde.treetrace.ITreeTraceElementOpener {
		[SerializeField]
		private Canvas canvas;
		[Header("Top Toolbar")]
		[SerializeField]
		private ZText topbarLabel;
		[SerializeField]
		private Button refreshBtn;
		[SerializeField]
		private Button connectFolderBtn;
		[SerializeField]
		private Button cancelBtn;
		[SerializeField]
		private GameObject connectingAnimHolder;
		[SerializeField]
		private ui5.RawImageAnimation connectingAnim;
		[Header("TreeTrace")]
		[SerializeField]
		private cde.treetrace.TreeTrace treeTrace;
		[Header("Search")]
		[SerializeField]
		private SimpleFilterViewImpl5 searchView;
		[Header("List")]
		[SerializeField]
		private ui6.CustomHeightListBuilder5 listBuilder;
		[SerializeField]
		private ConnectBoxFolderItem itemPrefab;
		[SerializeField]
		private DelimeterView5 delimeterPrefab;
		[Header("No items views")]
		[SerializeField]
		private ZText noItemsLabel;
		[SerializeField]
		private GameObject foldersLoadingAnimHolder;
		[SerializeField]
		private ui5.RawImageAnimation foldersLoadingAnim;

		private List<ConnectBoxFolderItemPresenter> presenters = new List<ConnectBoxFolderItemPresenter>();
		/// <summary>
		/// Tree trace controller for the breadcrumb; its element clicks come back through the Open
		/// overloads below.
		/// </summary>
		private cde.treetrace.ITreeTraceController ttController = new cde.treetrace.TreeTraceController(null);
		private ui.groups_list.GroupsListGeneric<ConnectBoxFolderItemPresenter> itemsList;

		/// <summary>
		/// Folder whose contents are listed, set by the owner through SetTreeTraceFolder.
		/// </summary>
		private ConnectBoxFolderItemModel currentFolder;
		/// <summary>
		/// Folder picked in the list; when it is null, the connect button is passive.
		/// </summary>
		private ConnectBoxFolderItemModel selectedFolder;

		private input2.tools.ConsumersQueueAll queue;

		public event Action OnCancelRequested;
		public event Action OnRefreshRequested;
		public event Action OnOpenRootRequested;
		public event Action<amazon.lib.Box.ItemShort> OnOpenFolderRequested;
		public event Action<amazon.lib.Box.ItemShort> OnConnectFolderRequested;

		protected override void Awake() {
			base.Awake();

			// This is set in Awake, so it is in place before base.Start runs.
			this.forceHideOnStart = false;
		}

		protected override void Start() {
			base.Start();

			// The list must exist before InitHotkeys, because the input queue registers itemsList.
			InitList();
			
			InitHotkeys();

			searchView.OnFilterValueChanged += HandleSearchValueChanged;

			connectFolderBtn.onClick.AddListener(HandleConnectBtnClick);
			cancelBtn.onClick.AddListener(HandleCancelBtnClick);
			refreshBtn.onClick.AddListener(HandleRefreshBtnClick);

			ttController.InitView(treeTrace);

			this.ttController.OnElementClick += TtController_OnElementClick;
		}

		private void InitList() {
			itemPrefab.CreatePool();
			delimeterPrefab.CreatePool();

			itemsList = new ui.groups_list.GroupsListGeneric<ConnectBoxFolderItemPresenter>(
				listBuilder,
				CreateDelimiter,
				null,
				aux.NaturalOrderComparer.Instance);
			itemsList.ToggleMultiOpertaions(false);
			itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

			itemsList.FullRefresh(presenters, true);
			// The list starts active only if the canvas is enabled.
			itemsList.IsActive = this.canvas.enabled;
		}

		private ui.groups_list.IDelimeterInGroup CreateDelimiter() {
			return new info.DelimeterPresenter(delimeterPrefab);
		}

		public void SetTreeTraceFolder(ConnectBoxFolderItemModel currentFolder) {
			this.currentFolder = currentFolder;

			// The breadcrumb is redrawn at once, together with any folder that is already
			// selected.
			RefreshTreeTrace();
		}

		public void SetConnectionProgressVisible(bool value) {
			if (value) {
				connectingAnim.Play();
				topbarLabel.text = aux.UserText.ConnectingProjectToBoxFolder;
			} else {
				connectingAnim.Stop();
				topbarLabel.text = aux.UserText.SelectFolderToConnectToBox;
			}
			connectingAnimHolder.SetActive(value);
			// While connecting, the connect button is hidden and refresh is made passive, so no
			// second connect or refresh can start.
			connectFolderBtn.gameObject.SetActive(!value);
			UIHelper.SetPassive(refreshBtn, value);
		}

		public void ShowLoadingFolders() {
			Clear();

			foldersLoadingAnimHolder.SetActive(true);
			noItemsLabel.gameObject.SetActive(true);

			foldersLoadingAnim.Play();
			noItemsLabel.text = aux.UserText.LoadingFoldersList;

			SetVisible(true);
		}

		public void ShowError(string message) {
			Clear();

			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = message;

			SetVisible(true);
		}

		public void ShowEmpty() {
			Clear();

			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = aux.UserText.NoItems;

			SetVisible(true);
		}

		public void ShowFolders(List<ConnectBoxFolderItemModel> homeFolders) {
			Clear();

			foreach (var folder in homeFolders) {
				var presenter = new ConnectBoxFolderItemPresenter(folder, itemPrefab);
				// Each handler captures the presenter of its own iteration, so clicks act on the
				// row that raised them.
				presenter.OnClick += () => {
					HandleItemClick(presenter);
				};
				presenter.OnDoubleClick += () => {
					HandleItemDoubleClick(presenter);
				};
				// Only selection is handled here; deselecting a row leaves selectedFolder as it
				// is.
				presenter.OnIsSelectedChanged += () => {
					if (presenter.IsSelected) {
						SetSelectedFolder(presenter.data);
					}
				};

				this.presenters.Add(presenter);
			}

			// itemsList is created in Start; if this runs earlier, the presenters are only
			// collected and appear when InitList refreshes the list.
			itemsList?.FullRefresh(presenters, true);

			SetVisible(true);
		}

		public void Hide() {
			Clear();
			SetVisible(false);
		}

		private int ComparePresenters(ConnectBoxFolderItemPresenter x, ConnectBoxFolderItemPresenter y) {
			return aux.NaturalOrderComparer.Instance.Compare(y.data.Title, x.data.Title);
		}

		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {

		}

		private void Clear() {
			// Clearing the selection goes with making the connect button passive below; the tree
			// trace keeps its last drawing until RefreshTreeTrace runs again.
			selectedFolder = null;

			presenters.Clear();
			itemsList?.FullRefresh(presenters, true);
			foldersLoadingAnim.Stop();
			foldersLoadingAnimHolder.SetActive(false);
			noItemsLabel.gameObject.SetActive(false);

			UIHelper.SetPassive(connectFolderBtn, true);
			// This undoes the hiding done by SetConnectionProgressVisible(true).
			connectFolderBtn.gameObject.SetActive(true);
		}

		private void RefreshTreeTrace() {
			if (currentFolder != null) {
				ttController.ShowPathForConnectBoxDialog(currentFolder.Folder);
				// The selected folder is shown as a child of the current folder, using the current
				// folder's item id as its parent.
				ttController.ShowSelectedItem(selectedFolder == null ? null : new cde.treetrace.BoxFolderElement(selectedFolder.Item, currentFolder.Item.id));
			} else {
				ttController.Clear();
			}
		}

		private void SetVisible(bool value) {
			canvas.enabled = value;
			if (itemsList != null) {
				itemsList.IsActive = value;
			}
		}

		private void HandleItemClick(ConnectBoxFolderItemPresenter presenter) {
			itemsList.SelectSpecificPresenterPassive(presenter, true);
		}

		private void HandleItemDoubleClick(ConnectBoxFolderItemPresenter presenter) {
			itemsList.SelectSpecificPresenterPassive(presenter, true);
			// The click handler first selects the row through the list, so selectedFolder is
			// expected to point at this row's folder.
			OnOpenFolderRequested?.Invoke(selectedFolder.Item);
		}

		private void HandleConnectBtnClick() {
			// Reached only through the connect button, which is passive while no folder is
			// selected.
			OnConnectFolderRequested?.Invoke(selectedFolder.Item);
		}

		private void HandleCancelBtnClick() {
			OnCancelRequested?.Invoke();
		}

		private void HandleRefreshBtnClick() {
			OnRefreshRequested?.Invoke();
		}

		#region ITreeTraceElementOpener
		/// <summary>
		/// Only Box root and Box folder breadcrumb elements do anything in this dialog; the other
		/// element kinds are ignored.
		/// </summary>
		public void Open(cde.treetrace.BoxRootElement element) {
			OnOpenRootRequested?.Invoke();
		}
		public void Open(cde.treetrace.BoxFolderElement element) {
			OnOpenFolderRequested?.Invoke(element.FolderItem);
		}

		public void Open(cde.treetrace.HomeElement homeElement) {
		}

		public void Open(cde.treetrace.ProcoreFolderElement element) {
		}

		public void Open(cde.treetrace.ProcoreRootElement element) {
		}

		public void Open(cde.treetrace.ForgeRootElement forgeRootElement) {
		}

		public void Open(cde.treetrace.ForgeFolderElement forgeFolderElement) {
		}
		#endregion

		private void TtController_OnElementClick(cde.treetrace.ITreeTraceElement element) {
			// Double dispatch: the element calls the Open overload for its own type.
			element.OpenIn(this);
		}

		private void HandleItemsSelectedByEnter(List<ui.groups_list.ToggleDataStruct<ConnectBoxFolderItemPresenter>> items) {
			if (items != null && items.Count > 0) {
				// Enter opens only the first selected item; items[0].data is the presenter, whose
				// data is the folder model.
				var firstItem = items[0].data;

				OnOpenFolderRequested?.Invoke(firstItem.data.Item);
			}
		}

		private void HandleSearchValueChanged() {
			bool needRefresh = false;
			// The search text is treated as a wildcard pattern and matched against titles without
			// regard to case.
			var regex = aux.TypeHelper.WildcardToRegex(searchView.Value, RegexOptions.IgnoreCase);

			foreach (var p in presenters) {
				var prev = p.isFiltered;
				p.isFiltered = !regex.IsMatch(p.data.Title);

				// A selected folder hidden by the filter is deselected, which also makes the
				// connect button passive again.
				if (p.data == this.selectedFolder && p.isFiltered) {
					itemsList.ClearAllPassiveSelected();
					SetSelectedFolder(null);
				}

				needRefresh |= (prev != p.isFiltered);
			}

			// The list is marked for rebuild only if some row's filtered state changed.
			if (needRefresh) {
				listBuilder.SetDirty();
			}
		}

		private void SetSelectedFolder(ConnectBoxFolderItemModel folder) {
			this.selectedFolder = folder;
			UIHelper.SetPassive(connectFolderBtn, folder == null);

			RefreshTreeTrace();
		}

		/// <summary>
		/// The whole input consumer counts as active only while the canvas is shown.
		/// </summary>
		bool input2.IToggleConsumer.IsActive => canvas.enabled;

		private void InitHotkeys() {
			var escapeTrigger = input2.TriggerData.Generate(
				cancelBtn,
				new input2.HotKeyConfig[] { new input2.HotKeyConfig(KeyCode.Escape) });
			var triggers = new input2.tools.TriggersContainer(
				"Connect Box Folder - Escape Handler",
				new List<input2.TriggerData>() { escapeTrigger });

			// Triggers and the list share one queue, which this view exposes to Input2 as a single
			// main-logic consumer.
			queue = new input2.tools.ConsumersQueueAll("Connect Box Folder", true);
			queue.Register(triggers);
			queue.Register(itemsList);

			aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData) {
			// The queue is created in Start, so input that arrives earlier is dropped.
			queue?.Consume(inputData);
		}

		void input2.IConsumer.Fill(input2.Input2Log log) {
			queue.Fill(log);
		}
	}
}

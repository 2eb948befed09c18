/*
 * A Unity view that turns a list of item models into sorted, numbered presenters shown through a
 * grouped list. It reports button clicks, double clicks, Enter and browser back/forward input as
 * events for the controlling mode to handle. Its only state is the presenters, which each Refresh
 * replaces entirely. Start builds the list and hotkeys, but Refresh, selection and visibility can
 * be called before Start. Each of those paths therefore checks itemsList for null, and InitList
 * later catches up from the presenters and the canvas state.
 */
using cde.multioperations;
using input2;
using input2.tools;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using ui;
using ui.groups_list;
using ui6;
using info;
using static aux.UserText;

namespace cde.homefolder
{
	 public class HomeFolderModeView : MonoBehaviour, IToggleConsumer, IConsumer
	{
		[SerializeField] private Canvas canvas;

		[Header("Top Toolbar")]
		[SerializeField] private Button newIntegrationBtn;
		[SerializeField] private Button refreshBtn;
		[SerializeField] private Button backNavButton;
		[SerializeField] private Button forwardNavButton;

		[Header("Multi Op")]
		[SerializeField] private ZText applyMultiOpBtnLabel;
		[SerializeField] private Button applyMultiOpBtn;
		[SerializeField] private Button cancelMultiOpBtn;

		[Header("List")]
		[SerializeField] private GameObject tableHeaderContainer;
		[SerializeField] private GameObject noItemsContainer;
		[SerializeField] private CustomHeightListBuilder5 listBuilder;
		
		[SerializeField] private HomeFolderItem itemPrefab;
		[SerializeField] private DelimeterView5 delimeterPrefab;

		private GroupsListGeneric<HomeFolderItemPresenter> itemsList;
		private List<HomeFolderItemPresenter> presenters = new List<HomeFolderItemPresenter>();

	
		/// <summary>
		/// The item list is registered in InitHotkeys so that input reaches it through this queue.
		/// </summary>
		private ConsumersQueueAll consumersQueue = new ConsumersQueueAll("Home Folder Mode View", true);
		private BrowserKeysConsumer browserConsumer = new BrowserKeysConsumer();
	
		public event Action OnApplyCurrentMultiOpRequested;
		public event Action OnCancelCurrentMultiOpRequested;
		public event Action OnRefreshRequested;
		public event Action OnHistoryGoBackRequested;
		public event Action OnHistoryGoForwardRequested;
		public event Action OnNewIntegrationRequested;
		public event Action<IHomeFolderItemModel> OnEnterFolderRequested;
		public event Action<IHomeFolderItemModel> OnDetachIntegrationRequested;


		private void Start()
		{
			InitList();
			InitHotkeys();

			refreshBtn.onClick.AddListener(HandleRefreshBtnClick);
			backNavButton.onClick.AddListener(HandleBackBtnClick);
			forwardNavButton.onClick.AddListener(HandleForwardBtnClick);
			newIntegrationBtn.onClick.AddListener(DispatchOnNewIntegrationClick);

			cancelMultiOpBtn.onClick.AddListener(CancelMultiOpBtn_OnClick);
			applyMultiOpBtn.onClick.AddListener(ApplyMultiOpBtn_OnClick);
		}

		private void InitList()
		{
			// Pools for the item and delimiter prefabs are made before the list is built.
			itemPrefab.CreatePool(1);
			delimeterPrefab.CreatePool(1);


			itemsList = new GroupsListGeneric<HomeFolderItemPresenter>(listBuilder, CreateDelimiter, null, null, false);
			itemsList.ToggleMultiOpertaions(false);
			// Copies the canvas state, since SetVisible may have shown or hidden the canvas before
			// Start ran.
			itemsList.IsActive = canvas.enabled;
			itemsList.FullRefresh(presenters, true);

			itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

			// Restores a selection made by TrySelectItemById before Start, when only the
			// presenters' own flags could be set.
			var currentSelection = presenters.Find(x => x.IsSelected);
			if (currentSelection != null)
			{
				SetSelection(currentSelection);
			}
		}

		private IDelimeterInGroup CreateDelimiter()
		{
			return new DelimeterPresenter(delimeterPrefab);
		}


		public void Refresh(List<IHomeFolderItemModel> homeFolders)
		{
			// Every refresh starts from an empty list; earlier presenters and their handlers are
			// dropped, not reused.
			Clear();

			var hasData = homeFolders != null && homeFolders.Count > 0;
			tableHeaderContainer.SetActive(hasData);
			noItemsContainer.SetActive(!hasData);

			if (hasData)
			{
				foreach(var model in homeFolders)
				{
					var presenter = new HomeFolderItemPresenter(model, itemPrefab);
					// Each closure captures its own model and presenter, because foreach gives a
					// fresh variable on each pass.
					presenter.OnDetachClick += () => HandleDetachIntegrationRequested(model);
					presenter.OnDoubleClick	+= () => HandleEnterFolderRequested(model);
					presenter.OnClick		+= () => HandlePresenterClick(presenter);

					presenters.Add(presenter);
				}

				presenters.Sort(ComparePresenters);

				// Indices are zero-padded to the width of the count; for example, 12 items give
				// width 2 and labels "00" through "11".
				var numberFieldLen = presenters.Count.ToString().Length;
				for (int i = 0; i < presenters.Count; i++)
				{
					presenters[i].orderInGroup = i.ToString().PadLeft(numberFieldLen, '0');
				}

				itemsList?.FullRefresh(presenters, true);
			}
		}

		public void RefreshMultiOperations(IMultiOperationDataProvider dataProvider)
		{
			// A null provider counts as no operation and an empty selection.
			var operationType = dataProvider == null ? MultiOperationType.None : dataProvider.CurrentOperationType;

			// The label reads Attach only for an attach operation; any other type, including None,
			// shows Done.
			applyMultiOpBtnLabel.text = operationType == MultiOperationType.Attach ? Attach : Done;

			// The new-integration button shows only when there is no operation, and apply and
			// cancel show only when there is one, so exactly one of the two groups is visible.
			newIntegrationBtn.gameObject.SetActive(operationType == MultiOperationType.None);
			applyMultiOpBtn.gameObject.SetActive(operationType != MultiOperationType.None);
			cancelMultiOpBtn.gameObject.SetActive(operationType != MultiOperationType.None);

			var isSelectionEmpty = dataProvider == null || dataProvider.CheckCurrentSelectionIsEmpty();
			// Apply is made passive, not hidden, while nothing is selected.
			applyMultiOpBtn.SetPassive(isSelectionEmpty);
		}

		public void TrySelectItemById(IHomeFolderItemId id)
		{
			if (id != null)
			{
				// The first presenter whose model matches wins; if none matches, the selection
				// stays unchanged.
				var presenter = presenters.Find(x => x.data.IsThis(id));
				if (presenter != null)
				{
					SetSelection(presenter);
				}
			}
		}

		public void SetNewIntegrationAvailability(bool hasRightsToAddAnyNewIntegration)
		{
			newIntegrationBtn.SetPassive(!hasRightsToAddAnyNewIntegration);
		}

		public void SetNavHistoryAvailability(bool canGoBack, bool canGoForward)
		{
			backNavButton.interactable = canGoBack;
			forwardNavButton.interactable = canGoForward;
		}

		/// <summary>
		/// Keeps the list's IsActive equal to the canvas state; before Start, InitList copies that
		/// state later.
		/// </summary>
		public void SetVisible(bool value)
		{
			canvas.enabled = value;
			if (itemsList != null)
			{
				itemsList.IsActive = value;
			}
		}

		public void Clear()
		{
			presenters.Clear();
			if (itemsList != null)
			{
				itemsList.FullRefresh(presenters, true);
			}
		}

		private void ApplyMultiOpBtn_OnClick()
		{
			OnApplyCurrentMultiOpRequested?.Invoke();
		}

		private void CancelMultiOpBtn_OnClick()
		{
			OnCancelCurrentMultiOpRequested?.Invoke();
		}


		private void HandleBackBtnClick()
		{
			OnHistoryGoBackRequested?.Invoke();
		}

		private void HandleForwardBtnClick()
		{
			OnHistoryGoForwardRequested?.Invoke();
		}

		private void HandleRefreshBtnClick()
		{
			OnRefreshRequested?.Invoke();
		}


		private int ComparePresenters(HomeFolderItemPresenter x, HomeFolderItemPresenter y)
		{
			// Integration titles are compared with string.CompareTo, which is culture-sensitive;
			// ties fall back to comparing titles with the natural-order comparer.
			var compareIntegrationNames = x.data.IntegrationTitle.CompareTo(y.data.IntegrationTitle);
			if (compareIntegrationNames == 0)
			{
				return aux.NaturalOrderComparer.Instance.Compare(x.data.Title, y.data.Title);
			}
			return compareIntegrationNames;
		}

		private void SetSelection(HomeFolderItemPresenter presenter)
		{
			// Before Start the list cannot resolve the selection, so only the presenters' flags
			// are set: all are cleared, then this one is set.
			if (itemsList == null)
			{
				foreach (var p in presenters)
				{
					p.Select(false);
				}
				presenter.Select(true);
				return;
			}

			// The list returns the toggle state for each presenter, and applying it makes the
			// presenters' flags follow the list's selection rules.
			var newSelection = itemsList.Presenter_OnClick(presenter);
			foreach (var toggleData in newSelection)
			{
				toggleData.data.Select(toggleData.IsToggled);
			}
		}

		private void HandlePresenterClick(HomeFolderItemPresenter presenter)
		{
			SetSelection(presenter);
		}

		private void HandleItemsSelectedByEnter(List<ToggleDataStruct<HomeFolderItemPresenter>> items)
		{
			// When Enter confirms several items, only the first selected item is opened.
			if (items != null && items.Count > 0)
			{
				HandleEnterFolderRequested(items[0].data.data);
			}
		}


		private void HandleEnterFolderRequested(IHomeFolderItemModel model)
		{
			OnEnterFolderRequested?.Invoke(model);
		}

		private void HandleDetachIntegrationRequested(IHomeFolderItemModel model)
		{
			OnDetachIntegrationRequested?.Invoke(model);
		}

		private void DispatchOnNewIntegrationClick()
		{
			OnNewIntegrationRequested?.Invoke();
		}

		bool IToggleConsumer.IsActive => canvas.enabled;
	
		private void InitHotkeys()
		{
			browserConsumer.HandleBack += () => HandleBackBtnClick();
			browserConsumer.HandleForward += () => HandleForwardBtnClick();
			consumersQueue.Register(itemsList);
		}

		/// <summary>
		/// The queue sees the input first; the browser consumer's back and forward callbacks then
		/// raise the same events as the navigation buttons.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData)
		{
			consumersQueue.Consume(inputData);
			browserConsumer.Consume(inputData);
		}
		void IConsumer.Fill(Input2Log log)
		{
			consumersQueue.Fill(log);
			browserConsumer.Fill(log);
		}


	}
}

/*
 * Two popups that list stamps grouped by category and filtered by a text field, then report the
 * picked stamp through a callback. Open shows the container, stores the callbacks and rebuilds
 * presenters from GetCategories. A click on an item, or Enter on a toggled item, ends with a
 * selection; the close button ends with a cancel. Either way HideAndClear hides the popup and
 * empties the list, and both callbacks are dropped before the one kept is invoked. The first popup
 * can preselect the current stamp and offers a clear button that reports null. The second wraps
 * its result in NN and closes on clicks outside it.
 */
using UnityEngine;
using aux;
using info;
using System;
using System.Collections.Generic;
using iGUI;
using input2;
using input2.tools;
using ui.groups_list;
using ui6;
using ui6.generic_search;
using System.Linq;

public class GUISelectStampForIssueCreation : MonoBehaviour, IToggleConsumer
{
	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	private ui.common.Area popupClickArea;

	[SerializeField]
	private SimpleFilterViewImpl objectsFilterView;

	[SerializeField]
	private CustomHeightListBuilderIGUI listBuilder;

	[SerializeField]
	private iGUILabel noMatchesFoundLabel;

	[SerializeField]
	private ui.common.Element closeButton;

	[SerializeField]
	private ui.common.Element clearButton;

	[SerializeField]
	private ui.common.Element blocker;

	[Header("prefabs")]
	[SerializeField]
	private SelectAbrInfoElementView stampsPrefab;

	[SerializeField]
	private DelimeterView delimeterPrefab;

	/// <summary>
	/// Tracks the text request from objectsFilterView; PassFilter decides each presenter's
	/// isFiltered flag.
	/// </summary>
	FilterImpl<StampSelectableToggleablePresenter> filter = new FilterImpl<StampSelectableToggleablePresenter>();
	/// <summary>
	/// Awake hands this same instance to listBuilder, so the list is only mutated and never
	/// reassigned.
	/// </summary>
	List<StampSelectableToggleablePresenter> presenters = new List<StampSelectableToggleablePresenter>();
	ToggleHolder<StampSelectableToggleablePresenter> selectionHolder = new ToggleHolder<StampSelectableToggleablePresenter>();

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	/// <summary>
	/// Setting the value enables or disables the container, updates VisibleProp and toggles
	/// listBuilder activity together. The getter also backs IToggleConsumer.IsActive.
	/// </summary>
	bool IsVisible
	{
		get { return VisibleProp.Value; }
		set
		{
			container.setEnabled(value);
			VisibleProp.Value = value;
			listBuilder.IsActive = value;
		}
	}

	System.Action<IStampDataForList> onSelect;
	System.Action onCancel;

	private GroupsListGeneric<StampSelectableToggleablePresenter> _itemsList = null;
	/// <summary>
	/// Built on first access, from Refresh or from InitHotkeys in Start, whichever comes first. It
	/// creates a pool of one for each prefab, then sets up a single-selection list whose group
	/// names and items use NaturalOrderComparer, and subscribes to Enter selection.
	/// </summary>
	private GroupsListGeneric<StampSelectableToggleablePresenter> itemsList
	{
		get
		{
			if (_itemsList == null)
			{
				stampsPrefab.CreatePool(1);
				delimeterPrefab.CreatePool(1);

				_itemsList = new GroupsListGeneric<StampSelectableToggleablePresenter>(
					listBuilder, DelimeterBuilder, new NaturalOrderComparer(), new NaturalOrderComparer(), false);
				_itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
				_itemsList.ToggleMultiOpertaions(false);
				_itemsList.ReOrder();
			}
			return _itemsList;
		}
	}
	/// <summary>
	/// Factory passed to the list; it makes a new delimiter presenter from the pooled prefab for
	/// each group.
	/// </summary>
	private IDelimeterInGroup DelimeterBuilder()
	{
		return new DelimeterPresenter(delimeterPrefab);
	}

	private void Awake()
	{
		blocker.clickCallback += delegate { };

		filter.ConnectRequest(new StringFilterRequest<StampSelectableToggleablePresenter>(objectsFilterView));
		filter.OnFilterChanged += OnFilterChanged;

		// Links the shared presenters list, so FullRefresh and the builder see the same items.
		listBuilder.LinkList(new ElementsHolderCustom<StampSelectableToggleablePresenter>(presenters));
	}

	/// <summary>
	/// Runs after Awake, so by then the filter and list link exist when the buttons and the hotkey
	/// queue are hooked up.
	/// </summary>
	private void Start()
	{
		closeButton.clickCallback += HandleCloseClick;
		clearButton.clickCallback += HandleClearClicked;

		InitHotkeys();
	}

	/// <summary>
	/// The popup is shown before Refresh, so the list builder is already active while it fills. The
	/// callbacks replace any earlier ones without invoking them.
	/// </summary>
	public void Open(string currentStampId, Action<IStampDataForList> onSelect, Action onCancel, bool showResetButton = true)
	{
		IsVisible = true;

		this.onSelect = onSelect;
		this.onCancel = onCancel;

		Refresh(currentStampId);

		clearButton.enabled = showResetButton;
	}

	/// <summary>
	/// Groups are set before presenters are made. Each group gets its position in the category list
	/// as its first argument, for example "1" for recent stamps. Each presenter records its
	/// category id and its index within that category.
	/// </summary>
	private void Refresh(string currentStampId)
	{
		itemsList.RemoveAllGroups(false, false);
		
		var categories = GetCategories();
		for (int g = 0; g < categories.Count; g++)
		{
			var category = categories[g];
			itemsList.SetGroup(category.id, new Group(g.ToString(), category.nameStr), false, false);
		}

		foreach (var category in categories)
		{
			for (int i = 0; i < category.Count; i++)
			{
				var d = category.Get(i);
				var data = new StampSelectableToggleablePresenter.InitData(d, category.id, i.ToString(), stampsPrefab, false);
				var presenter = new StampSelectableToggleablePresenter(data);
				// The initial filter state uses the filter as it is now; the text field is emptied
				// only at the end of this method.
				presenter.isFiltered = !filter.PassFilter(presenter);
				// The presenter is declared inside the loop, so each lambda captures its own item.
				presenter.OnClick += () => { QuitWithSelected(presenter); };
				presenters.Add(presenter);
			}
		}

		RefreshNoMatchesLabel();

		StampSelectableToggleablePresenter selectedPresenter = null;
		// Without an id nothing is preselected, and the list scrolls to the top instead.
		if (currentStampId != null)
		{
			selectedPresenter = SelectStamp(currentStampId);
		}

		// The full refresh comes before clicking and focusing the preselected presenter, so the
		// list already holds it.
		itemsList.FullRefresh(presenters, true);
		if (selectedPresenter != null)
		{
			itemsList.Presenter_OnClick(selectedPresenter);
			itemsList.FocusOnElem(selectedPresenter, 0);
		}
		else
		{
			listBuilder.ScrollToTop();
		}

		objectsFilterView.TextField.Value = string.Empty;
		objectsFilterView.TextField.focus();
	}

	/// <summary>
	/// Builds a new list in a fixed order: copied stamps, then recent stamps, then every category
	/// from Stamps.
	/// </summary>
	private static List<IGeneralCategoryData> GetCategories()
	{
		var categories = new List<IGeneralCategoryData>();
		categories.Add(LSingleton<CopiedStamps>.Instance);
		categories.Add(LSingleton<Stamps>.Instance.recentStamps);
		foreach (var stampsCategory in LSingleton<Stamps>.Instance.GetCategories())
		{
			categories.Add(stampsCategory);
		}
		return categories;
	}

	/// <summary>
	/// Matches on creationData.id. When nothing matches, Select still runs with null and null is
	/// returned.
	/// </summary>
	private StampSelectableToggleablePresenter SelectStamp(string currentStampId)
	{
		StampSelectableToggleablePresenter selectedPresenter =
			presenters.Find(p => p.creationData.id == currentStampId);
		Select(selectedPresenter);
		return selectedPresenter;
	}

	/// <summary>
	/// Empties the list and resets the selection to null; it runs on every close.
	/// </summary>
	private void Clear()
	{
		ClearList();
		Select(null);
	}

	private void ClearList()
	{
		presenters.Clear();
		itemsList.FullRefresh(presenters, true);
	}

	/// <summary>
	/// Takes the first toggled entry; a null data leaves the popup open.
	/// </summary>
	private void HandleItemsSelectedByEnter(List<ToggleDataStruct<StampSelectableToggleablePresenter>> toggledItems)
	{
		var selectedItem = toggledItems.FirstOrDefault(x => x.IsToggled).data;
		if (selectedItem != null)
		{
			QuitWithSelected(selectedItem);
		}
	}

	/// <summary>
	/// Keeps the list's click state and selectionHolder in step with the same presenter.
	/// </summary>
	private void Select(StampSelectableToggleablePresenter presenter)
	{
		itemsList.Presenter_OnClick(presenter);
		selectionHolder.Set(presenter);
	}

	/// <summary>
	/// Reapplies the filter to every presenter, then refreshes the group delimiters and the
	/// empty-state label.
	/// </summary>
	private void OnFilterChanged()
	{
		presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
		itemsList.RefreshDelimeters();
		RefreshNoMatchesLabel();
	}

	/// <summary>
	/// With zero presenters it shows the no-templates message. Otherwise the label shows only when
	/// every presenter is filtered out; for example, three presenters all filtered shows
	/// NoMatchesFound. A missing label skips all of this.
	/// </summary>
	void RefreshNoMatchesLabel()
	{
		if (noMatchesFoundLabel != null)
		{
			bool showNoMatches;
			string noMatchesMessage;

			if (presenters.Count == 0)
			{
				showNoMatches = true;
				noMatchesMessage = UserText.GetLocalizedString("Current project doesn't have any stamp templates");
			}
			else
			{
				showNoMatches = presenters.TrueForAll(p => p.isFiltered);
				noMatchesMessage = UserText.NoMatchesFound;
			}

			noMatchesFoundLabel.enabled = showNoMatches;
			noMatchesFoundLabel.label.text = noMatchesMessage;
		}
	}

	/// <summary>
	/// Clearing ends the popup as a selection of null, not as a cancel.
	/// </summary>
	void HandleClearClicked()
	{
		QuitWithSelected((IStampDataForList)null);
	}

	void HandleCloseClick()
	{
		QuitWithCancel();
	}

	void QuitWithSelected(StampSelectableToggleablePresenter choise)
	{
		QuitWithSelected(choise.creationData);
	}

	/// <summary>
	/// Hides first, then copies onCancel and nulls both callbacks before invoking it. Each callback
	/// therefore runs at most once per Open, and an Open called from inside the callback keeps its
	/// new callbacks.
	/// </summary>
	void QuitWithCancel()
	{
		HideAndClear();

		Action onCancel = this.onCancel;
		this.onCancel = null;
		this.onSelect = null;
		onCancel?.Invoke();
	}

	/// <summary>
	/// Same order as the cancel path; choise may be null when it comes from the clear button.
	/// </summary>
	void QuitWithSelected(IStampDataForList choise)
	{
		HideAndClear();

		Action<IStampDataForList> onSelect = this.onSelect;
		this.onCancel = null;
		this.onSelect = null;
		onSelect?.Invoke(choise);
	}

	/// <summary>
	/// Unfocuses the field before hiding, then clears the presenters and the selection.
	/// </summary>
	private void HideAndClear()
	{
		objectsFilterView.TextField.unFocus();
		IsVisible = false;
		Clear();
	}

	bool IToggleConsumer.IsActive { get { return IsVisible; } }

	ConsumersQueueAll queue;

	/// <summary>
	/// Creates the consumer queue and registers the list, so hotkeys reach it.
	/// </summary>
	private void InitHotkeys()
	{
		queue = new ConsumersQueueAll("GUI SelectStamp For IssueCreation");
		queue.Register(itemsList);
	}
	/// <summary>
	/// Forwards input to the queue when it exists, then calls ConsumeAllData on the input
	/// regardless of what the queue took.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
		if (queue != null)
			queue.Consume(inputData);

		inputData.ConsumeAllData();
	}
	/// <summary>
	/// Passes the log straight to the queue, which is set only once Start has run.
	/// </summary>
	void IConsumer.Fill(input2.Input2Log log)
	{
		queue.Fill(log);
	}

}

/// <summary>
/// Same list flow as GUISelectStampForIssueCreation, but with no preselection and no clear button.
/// The result is wrapped in NN, and a click outside the popup area closes it as a cancel.
/// </summary>
public class GUISelectStampPopup : MonoBehaviour, IToggleConsumer
{
	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	private ui.common.Area popupClickArea;

	[SerializeField]
	private SimpleFilterViewImpl objectsFilterView;

	[SerializeField]
	private CustomHeightListBuilderIGUI listBuilder;

	[SerializeField]
	private iGUILabel noMatchesFoundLabel;

	[SerializeField]
	private ui.common.Element closeButton;

	[SerializeField]
	private ui.common.Element blocker;

	[Header("prefabs")]
	[SerializeField]
	private SelectAbrInfoElementView stampsPrefab;

	[SerializeField]
	private DelimeterView delimeterPrefab;

	FilterImpl<StampSelectableToggleablePresenter> filter = new FilterImpl<StampSelectableToggleablePresenter>();
	List<StampSelectableToggleablePresenter> presenters = new List<StampSelectableToggleablePresenter>();
	ToggleHolder<StampSelectableToggleablePresenter> selectionHolder = new ToggleHolder<StampSelectableToggleablePresenter>();

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	bool IsVisible
	{
		get { return VisibleProp.Value; }
		set
		{
			container.setEnabled(value);
			VisibleProp.Value = value;
			listBuilder.IsActive = value;
		}
	}

	/// <summary>
	/// Receives a wrapped, non-null stamp.
	/// </summary>
	System.Action<NN<IStampDataForList>> onSelect;
	System.Action onCancel;

	private GroupsListGeneric<StampSelectableToggleablePresenter> _itemsList = null;
	private GroupsListGeneric<StampSelectableToggleablePresenter> itemsList
	{
		get
		{
			if (_itemsList == null)
			{
				stampsPrefab.CreatePool(1);
				delimeterPrefab.CreatePool(1);

				_itemsList = new GroupsListGeneric<StampSelectableToggleablePresenter>(
					listBuilder, DelimeterBuilder, new NaturalOrderComparer(), new NaturalOrderComparer(), false);
				_itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
				_itemsList.ToggleMultiOpertaions(false);
				_itemsList.ReOrder();
			}
			return _itemsList;
		}
	}
	private IDelimeterInGroup DelimeterBuilder()
	{
		return new DelimeterPresenter(delimeterPrefab);
	}

	private void Awake()
	{
		blocker.clickCallback += delegate { };

		filter.ConnectRequest(new StringFilterRequest<StampSelectableToggleablePresenter>(objectsFilterView));
		filter.OnFilterChanged += OnFilterChanged;

		listBuilder.LinkList(new ElementsHolderCustom<StampSelectableToggleablePresenter>(presenters));

		popupClickArea.OnExternalClick += PopupClickArea_OnExternalClick;
		iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
	}

	/// <summary>
	/// Ignores external clicks while the popup is hidden, so a cancel fires only for an open popup.
	/// </summary>
	private void PopupClickArea_OnExternalClick()
	{
		if (IsVisible)
			HandleCloseClick();
	}

	private void Start()
	{
		closeButton.clickCallback += HandleCloseClick;

		InitHotkeys();
	}

	/// <summary>
	/// Rebuilds the list on every call; the callbacks replace earlier ones without invoking them.
	/// </summary>
	public void Open(Action<NN<IStampDataForList>> onSelect, Action onCancel)
	{
		IsVisible = true;

		this.onSelect = onSelect;
		this.onCancel = onCancel;

		Refresh();
	}

	private void Refresh()
	{
		itemsList.RemoveAllGroups(false, false);

		var categories = GetCategories();
		for (int g = 0; g < categories.Count; g++)
		{
			var category = categories[g];
			itemsList.SetGroup(category.id, new Group(g.ToString(), category.nameStr), false, false);
		}

		foreach (var category in categories)
		{
			for (int i = 0; i < category.Count; i++)
			{
				var d = category.Get(i);
				var data = new StampSelectableToggleablePresenter.InitData(d, category.id, i.ToString(), stampsPrefab, false);
				var presenter = new StampSelectableToggleablePresenter(data);
				presenter.isFiltered = !filter.PassFilter(presenter);
				presenter.OnClick += () => { QuitWithSelected(presenter); };
				presenters.Add(presenter);
			}
		}

		RefreshNoMatchesLabel();

		var selectedPresenter = (StampSelectableToggleablePresenter)null;

		itemsList.FullRefresh(presenters, true);
		if (selectedPresenter != null)
		{
			itemsList.Presenter_OnClick(selectedPresenter);
			itemsList.FocusOnElem(selectedPresenter, 0);
		}
		else
		{
			listBuilder.ScrollToTop();
		}

		objectsFilterView.TextField.Value = string.Empty;
		objectsFilterView.TextField.focus();
	}

	private static List<IGeneralCategoryData> GetCategories()
	{
		var categories = new List<IGeneralCategoryData>();
		categories.Add(LSingleton<CopiedStamps>.Instance);
		categories.Add(LSingleton<Stamps>.Instance.recentStamps);
		foreach (var stampsCategory in LSingleton<Stamps>.Instance.GetCategories())
		{
			categories.Add(stampsCategory);
		}
		return categories;
	}

	private void Clear()
	{
		ClearList();
		Select(null);
	}

	private void ClearList()
	{
		presenters.Clear();
		itemsList.FullRefresh(presenters, true);
	}

	private void HandleItemsSelectedByEnter(List<ToggleDataStruct<StampSelectableToggleablePresenter>> toggledItems)
	{
		var selectedItem = toggledItems.FirstOrDefault(x => x.IsToggled).data;
		if (selectedItem != null)
		{
			QuitWithSelected(selectedItem);
		}
	}

	private void Select(StampSelectableToggleablePresenter presenter)
	{
		itemsList.Presenter_OnClick(presenter);
		selectionHolder.Set(presenter);
	}

	private void OnFilterChanged()
	{
		presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
		itemsList.RefreshDelimeters();
		RefreshNoMatchesLabel();
	}

	void RefreshNoMatchesLabel()
	{
		if (noMatchesFoundLabel != null)
		{
			bool showNoMatches;
			string noMatchesMessage;

			if (presenters.Count == 0)
			{
				showNoMatches = true;
				noMatchesMessage = UserText.GetLocalizedString("Current project doesn't have any stamp templates");
			}
			else
			{
				showNoMatches = presenters.TrueForAll(p => p.isFiltered);
				noMatchesMessage = UserText.NoMatchesFound;
			}

			noMatchesFoundLabel.enabled = showNoMatches;
			noMatchesFoundLabel.label.text = noMatchesMessage;
		}
	}

	void HandleCloseClick()
	{
		QuitWithCancel();
	}

	/// <summary>
	/// A null presenter turns into a cancel, so onSelect only receives a wrapped value.
	/// </summary>
	void QuitWithSelected(StampSelectableToggleablePresenter choise)
	{
		var arg = choise == null ? (NN<IStampDataForList>?)null : GeneralHelper.CreateNN<IStampDataForList>(choise.creationData);
		if (arg.HasValue)
		{
			QuitWithSelected(arg.Value);
		}
		else
		{
			QuitWithCancel();
		}
	}

	void QuitWithCancel()
	{
		HideAndClear();

		Action onCancel = this.onCancel;
		this.onCancel = null;
		this.onSelect = null;
		onCancel?.Invoke();
	}

	/// <summary>
	/// Hides and clears first, then nulls both callbacks before invoking the stored onSelect once.
	/// </summary>
	void QuitWithSelected(NN<IStampDataForList> choise)
	{
		HideAndClear();

		Action<NN<IStampDataForList>> onSelect = this.onSelect;
		this.onCancel = null;
		this.onSelect = null;
		onSelect?.Invoke(choise);
	}

	private void HideAndClear()
	{
		objectsFilterView.TextField.unFocus();
		IsVisible = false;
		Clear();
	}

	bool IToggleConsumer.IsActive { get { return IsVisible; } }

	input2.tools.ConsumersQueueAll queue;

	private void InitHotkeys()
	{
		queue = new input2.tools.ConsumersQueueAll("GUI SelectStamp For Multi-stamp creation");
		queue.Register(itemsList);
	}
	/// <summary>
	/// Forwards input to the queue when it exists, then consumes all of the input.
	/// </summary>
	void input2.IConsumer.Consume(input2.IReusableData inputData)
	{
		if (queue != null)
			queue.Consume(inputData);

		inputData.ConsumeAllData();
	}
	void input2.IConsumer.Fill(input2.Input2Log log)
	{
		queue.Fill(log);
	}

}

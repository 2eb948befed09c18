/*
 * Drives a screen that lists user-property categories and their attributes as rows, with multi-row
 * selection, sorting by category or property, text filtering, resizable columns and create, rename
 * and delete actions. FeaturesController transitions call Show or Hide, and Open builds the view
 * lazily once before switching the state. Rows come from LoadedProject's user props as MCPData
 * objects, each wrapped in a row presenter kept in the presenters list that the viewer's list
 * builder draws. Sorting, filtering and selection change that list or its presenters and then mark
 * the builder dirty. The selected-row count is an evented property, and the rename and delete
 * enablement flags derive from it.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using amazon.lib;
using UnityEngine;
using aux;
using input2;
using ui6;
using ralveto.db;
using vim;
using application.logic;
using static ralveto.Project;
using Project = ralveto.Project;
using static ralveto.Project.Props5.Search;
using Vector2 = UnityEngine.Vector2;

public class ManageCustomProperties : IGestureHandler, IToggleConsumer, IConsumer
{
	/// <summary>
	/// Raised after a confirmed delete with the attributes whose removal did not report a failure.
	/// </summary>
	public event Action<List<UserAttrib>> OnRemoveAttrib;
	/// <summary>
	/// Compared against both ends of each FeaturesController transition to decide whether to hide
	/// or show.
	/// </summary>
	private ScreensEnum thisState = ScreensEnum.MANAGE_CUSTOM_PROPERTIES;

	private ManageCustomPropertiesViewer viewer => Singleton<ManageCustomPropertiesViewer>.Instance;
	private IEditPropertyWindow editPropertyWindow => SetUserPropertyDialogLogic.Instance;

	/// <summary>
	/// Read straight from the canvas, so it gates both the project change handler and every gesture
	/// through IsConsume.
	/// </summary>
	public bool IsActive => viewer.canvas.enabled;

	/// <summary>
	/// Its changes feed hasOnlyOneSelectedRow and anyRowSelected, and through them the rename and
	/// delete buttons and menu entries.
	/// </summary>
	private EventedProperty<int> countSelected = new EventedProperty<int>();
	/// <summary>
	/// Counts every row, filtered or not, so the label and the main checkbox compare against the
	/// full list.
	/// </summary>
	private int countElements => presenters.Count;

	/// <summary>
	/// Scratch lists filled through out parameters by the user-props queries in LoadData and
	/// SpawnCategory.
	/// </summary>
	private List<PropertyCondition.NameType> nameTypeBuffer;
	private List<UserAttrib> userAttribsBuffer;

	private List<ManageCustomPropertiesRowPresenter> presenters;

	/// <summary>
	/// Anchor for shift range selection; only a plain or ctrl click on a row sets it, never a shift
	/// click or a checkbox click.
	/// </summary>
	private ManageCustomPropertiesRowPresenter selectionPivot;
	private List<DropdownOptions> contextMenuOptions;

	public enum SortingType
	{
		CATEGORY = 0,
		PROPERTY
	}
	/// <summary>
	/// Sort column and direction are kept here so ReloadData can reapply them to freshly spawned
	/// rows.
	/// </summary>
	private SortingType currentSortingType;
	private bool sortingAsc;

	private List<ManageCustomPropertiesColumn> columns;

	private float startDragAtX;
	private float columnWidthOnStartDrag;
	/// <summary>
	/// Non-null only between a DragStart on a column border and FinishDrag; header clicks are
	/// ignored while it is set, so a resize does not also toggle sorting.
	/// </summary>
	private ManageCustomPropertiesColumn draggedColumn;

	private List<TriggerData> triggers;

	/// <summary>
	/// Subscribes to screen transitions and project changes before any view exists, which is why
	/// the change handler checks isViewInited. The derived flags are built here because InitView
	/// binds buttons to them.
	/// </summary>
	public ManageCustomProperties()
	{
		currentSortingType = SortingType.CATEGORY;
		sortingAsc = true;

		Singleton<FeaturesController>.Instance.CurrentStateChanged += FeaturesController_CurrentStateChanged;
		presenters = new List<ManageCustomPropertiesRowPresenter>();
		contextMenuOptions = new List<DropdownOptions>();
		nameTypeBuffer = new List<PropertyCondition.NameType>();
		userAttribsBuffer = new List<UserAttrib>();
		Project.OnUserPropsUpdated += OnUserPropsChangeHandler;
		Project.OnUserPropsInserted += OnUserPropsChangeHandler;
		Project.OnUserPropsDeleted += OnUserPropsChangeHandler;
		hasOnlyOneSelectedRow = new HasOnlyOneSelected(countSelected);
		anyRowSelected = new AnyRowSelected(countSelected);

		canRenameProperty = new AllTrueProps(hasOnlyOneSelectedRow, GlobalObservers.isManageObjectPropertiesEnabled);
		canRemoveProperty = new AllTrueProps(anyRowSelected, GlobalObservers.isManageObjectPropertiesEnabled);

		InitHotkeys();
	}

	/// <summary>
	/// Changes made while hidden are not lost, because Show always calls ReloadData.
	/// </summary>
	private void OnUserPropsChangeHandler()
	{
		if (isViewInited && IsActive)
		{
			ReloadData();
		}
	}

	private bool hasSelectedCategory = false;
	private bool isViewInited = false;
	/// <summary>
	/// One-time wiring. The column order (category, property, type) must match the row element's
	/// cell order, because widths are passed by index.
	/// </summary>
	private void InitView()
	{
		isViewInited = true;
		columns = new List<ManageCustomPropertiesColumn>()
		{
			viewer.CategoryHeader,
			viewer.PropertyHeader,
			viewer.TypeHeader
		};
		viewer.gestureSystem.Refresh(new List<IGestureHandler>(){this});
		
		// Built from the presenters list, which is never reassigned; later edits to it are
		// announced through SetDirty.
		ElementsHolderCustom<ManageCustomPropertiesRowPresenter> presentersHolder = new ElementsHolderCustom<ManageCustomPropertiesRowPresenter>(presenters);
		viewer.listBuilder.LinkList(presentersHolder);

		viewer.CloseBtn.onClick.AddListener(Viewer_OnCloseBtnClicked);
		viewer.CategoryHeaderButton.onClick.AddListener(Viewer_CategoryHeaderClicked);
		viewer.PropertyHeaderButton.onClick.AddListener(Viewer_PropertyHeaderClicked);
		viewer.MainCheckbox.OnClick.AddListener(Viewer_OnMainCheckboxClicked);

		viewer.SearchInputField.onValueChanged.AddListener(OnSearchField_Changed);

		viewer.BtnAddProp.onClick.AddListener(OnAddPropBtn_Clicked);
		viewer.BtnRename.onClick.AddListener(OnRenameBtn_Clicked);
		viewer.BtnDelete.onClick.AddListener(OnDeleteBtn_Clicked);

		TypeHelper.SetHandlerAndRefresh(GlobalObservers.isAssignObjectPropertiesEnabled, OnAssignPropsRightChanged);

		TypeHelper.SetHandlerAndRefresh(canRenameProperty, (value) => { viewer.BtnRename.interactable = value; });
		TypeHelper.SetHandlerAndRefresh(canRemoveProperty, (value) => { viewer.BtnDelete.interactable = value; });

		LSingleton<input2.Input2>.Instance.RegisterBlocker(this);
	}

	public void OnUserAttribsChanged(List<UserAttrib> userAttribs)
	{
		AppearanceProfilerController.OnUserAttribsChanged(userAttribs);
	}

	private void OnAssignPropsRightChanged(bool value)
	{
		viewer.BtnAddProp.interactable = value;
	}

	private void OnDeleteBtn_Clicked()
	{
		RemoveSelectdProps();
	}

	private void OnRenameBtn_Clicked()
	{
		RenameSelectedElement();
	}

	private void OnAddPropBtn_Clicked()
	{
		CreateNewAttrib();
	}

	/// <summary>
	/// Selects every row when none is selected; otherwise clears all. This covers filtered rows
	/// too. For example, with 2 of 10 selected, one click deselects all 10.
	/// </summary>
	private void Viewer_OnMainCheckboxClicked()
	{
		if (countElements != 0)
		{
			if (countSelected.Value == 0)
			{
				presenters.ForEach((p) => ToggleIsSelected(p, true));
			}
			else
			{
				presenters.ForEach((p) => ToggleIsSelected(p, false));
			}
			RefreshSelection();
		}
	}

	/// <summary>
	/// Clicking the active column flips its direction; clicking the other column resets sorting to
	/// ascending.
	/// </summary>
	private void Viewer_CategoryHeaderClicked()
	{
		if(draggedColumn == null)
		{
			if (currentSortingType == SortingType.CATEGORY)
			{
				SetSortingType(SortingType.CATEGORY, !sortingAsc);
			}else
				SetSortingType(SortingType.CATEGORY, true);
		}
	}

	private void Viewer_PropertyHeaderClicked()
	{
		if (draggedColumn == null)
		{
			if (currentSortingType == SortingType.PROPERTY)
			{
				SetSortingType(SortingType.PROPERTY, !sortingAsc);
			}else
				SetSortingType(SortingType.PROPERTY, true);
		}
	}

	private void Viewer_OnCloseBtnClicked()
	{
		Close();
	}

	/// <summary>
	/// Both checks run independently, so a transition from this screen to itself hides it and then
	/// shows it again.
	/// </summary>
	private void FeaturesController_CurrentStateChanged(ScreensEnum from, ScreensEnum to)
	{
		if (from == thisState)
		{
			Hide();
		}
		if (to == thisState)
		{
			Show();
		}
	}

	public void Open()
	{
		if (!isViewInited)
		{
			InitView();
		}

		Singleton<FeaturesController>.Instance.CurrentState = thisState;
		// Every open resets sorting to category ascending.
		SetSortingType(SortingType.CATEGORY, true);
	}

	/// <summary>
	/// The order matters: the old rows are released and the selection reset, the data reloaded and
	/// re-sorted with the saved settings, and the current widths pushed to the new rows. The last
	/// search text is then reapplied; without that step the new rows would show unfiltered while
	/// the search box still holds text.
	/// </summary>
	private void ReloadData()
	{
		ClearDrawedData();
		ClearSelection();
		LoadData();
		SetSortingType(currentSortingType, sortingAsc);
		RefreshWidthOfPresentersColumns();

		OnSearchField_Changed(lastSearchFieldValue);
		RefreshSelectedOfLabel();
	}

	/// <summary>
	/// Reverts the screen state only when this screen is current, so closing from elsewhere does
	/// not pop another screen.
	/// </summary>
	public void Close()
	{
		if (Singleton<FeaturesController>.Instance.CurrentState == thisState)
		{
			Singleton<FeaturesController>.Instance.RevertState();
		}
		ClearDrawedData();
		ClearSelection();
	}

	private void ClearDrawedData()
	{
		foreach (var presenter in presenters)
		{
			presenter.Release();
		}
		presenters.Clear();
	}

	/// <summary>
	/// With no loaded project, the fallback FAIL result is logged instead of throwing. Each
	/// category then spawns its own row followed by its attribute rows.
	/// </summary>
	private void LoadData()
	{
		nameTypeBuffer.Clear();
		ResultInfo resultInfo = LoadedProject.Instance?.UserProps.GetCategories(out nameTypeBuffer) ?? new ResultInfo(Result.FAIL, null);

		if (resultInfo.IsOk)
		{
			foreach (var nameType in nameTypeBuffer)
			{
				SpawnCategory(nameType);
			}
		}
		else
		{
			UnityEngine.Debug.LogError(resultInfo.ToString());
		}
		nameTypeBuffer.Clear();
	}

	/// <summary>
	/// Each attribute is linked into the category's childs, so deleting a category row can collect
	/// its attributes. The spawn order is temporary, because sorting reorders the rows afterwards.
	/// </summary>
	private void SpawnCategory(PropertyCondition.NameType categoryNameType)
	{
		userAttribsBuffer.Clear();
		LoadedProject.Instance.UserProps.GetAttribs(categoryNameType, out userAttribsBuffer);

		MCPData categoryData = new MCPData(categoryNameType);
		SpawnElement(categoryData);

		foreach (var attrib in userAttribsBuffer)
		{
			MCPData data = new MCPData(attrib);
			categoryData.childs.Add(data);
			SpawnElement(data);
		}
	}

	/// <summary>
	/// Each lambda captures its own presenter, so the shared handlers know which row fired.
	/// </summary>
	private void SpawnElement(MCPData data)
	{
		var presenter = new ManageCustomPropertiesRowPresenter(data, viewer.rowElementPrefab);
		presenter.OnClick += () => Presenter_OnClick(presenter);
		presenter.OnCheckboxClicked += () => Presenter_OnCheckboxClicked(presenter);
		presenter.OnRightClick += () => Presenter_OnRightClick(presenter);
		presenters.Add(presenter);
		viewer.listBuilder.SetDirty();
	}

	private void Presenter_OnClick(ManageCustomPropertiesRowPresenter presenter)
	{
		ClickOnPresenter(presenter);
	}

	/// <summary>
	/// With shift held, the range from the pivot is added to the current selection; otherwise only
	/// this row toggles, other rows stay selected and the pivot does not move.
	/// </summary>
	private void Presenter_OnCheckboxClicked(ManageCustomPropertiesRowPresenter presenter)
	{
		if (InputHelper.IsAnyShiftPressed)
		{
			SelectPresentersBetweenPresenterAndPivot(presenter, true);
		}
		else
		{
			ToggleIsSelected(presenter);
		}
		RefreshSelection();
	}

	/// <summary>
	/// An unselected row is first clicked, honouring the modifier keys; a selected row keeps the
	/// current multi-selection, so the menu acts on all of it.
	/// </summary>
	private void Presenter_OnRightClick(ManageCustomPropertiesRowPresenter presenter)
	{
		if (!presenter.IsSelected)
		{
			ClickOnPresenter(presenter);
		}
		OpenContextMenu();
	}

	/// <summary>
	/// The enabled state of each entry is sampled when the menu opens, not kept live.
	/// </summary>
	private void OpenContextMenu()
	{
		contextMenuOptions.Clear();
		contextMenuOptions.Add(new DropdownOptions(UserText.MCP_Context_CreateNewElement, null, null, CreateNewAttrib, 0, GlobalObservers.isAssignObjectPropertiesEnabled.Value));
		contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, RenameSelectedElement, 0, canRenameProperty.Value));
		contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, RemoveSelectdProps, 0, canRemoveProperty.Value));
		viewer.ContextMenu.SetOptions(contextMenuOptions);
		viewer.ContextMenu.OpenByMouse();
	}

	private void CreateNewAttrib()
	{
		editPropertyWindow?.CreateNewProperty();
	}

	/// <summary>
	/// Takes the last selected row in list order. Category rows rename the category; other rows
	/// rename their attribute.
	/// </summary>
	private void RenameSelectedElement()
	{
		ManageCustomPropertiesRowPresenter selected = null;
		foreach (ManageCustomPropertiesRowPresenter presenter in presenters)
		{
			if (presenter.IsSelected)
			{
				selected = presenter;
			}
		}

		if (selected != null)
		{
			if (selected.IsCategory)
			{
				editPropertyWindow?.RenameCategory(selected.data.CategoryNameType);
			}
			else
			{
				editPropertyWindow?.RenameProperty(selected.data.UserAttrib);
			}
		}
	}

	/// <summary>
	/// Collects attributes into a set. A selected category contributes all its children and an
	/// attribute row contributes itself, so selecting category A {x, y} together with x yields {x,
	/// y} once. When the set is empty, for example when only an empty category is selected, no
	/// dialog opens.
	/// </summary>
	private void RemoveSelectdProps()
	{
		Statistics.AddStat(StatActionType.MANAGE_DELETE_BTN);

		HashSet<UserAttrib> attribs = new HashSet<UserAttrib>();
		bool containsCategory = false;

		foreach (var presenter in presenters)
		{
			if (presenter.IsSelected)
			{
				if (presenter.IsCategory)
				{
					containsCategory = true;

					foreach (var item in presenter.data.childs)
					{
						if (item.UserAttrib != null)
						{
							attribs.Add(item.UserAttrib);
						}
					}
				}
				else
				{
					if (presenter.data.UserAttrib != null)
					{
						attribs.Add(presenter.data.UserAttrib);
					}
				}
			}
		}

		if (attribs.Count > 0)
		{
			// Runs only if the confirmation dialog reports true; nothing is deleted before that.
			Action<bool> act = (result) =>
			{
				if (result)
				{
					List<UserAttrib> removedAttribs = new List<UserAttrib>();
					if (attribs != null)
					{
						foreach (var item in attribs)
						{
							// Only an explicit non-OK result leaves an item out of removedAttribs;
							// the failure is logged and the loop moves on.
							var removeResult = LoadedProject.Instance?.UserProps.Delete(item);
							if (removeResult != null)
							{
								if (!removeResult.Value.IsOk)
								{
									UnityEngine.Debug.LogError("Can't remove attrib " + item.display_name + ". Reason: " + removeResult.Value.ToString());
									continue;
								}
							}
							removedAttribs.Add(item);
						}
					}

					OnRemoveAttrib?.Invoke(removedAttribs);
					// Subscribers are notified with the removed list before the rows are rebuilt.
					ReloadData();

					OnUserAttribsChanged(removedAttribs);
				}
			};

			LSingleton<WindowDeleteCustomProperties>.Instance.Show(containsCategory, act);
		}
	}

	/// <summary>
	/// Assigning the count fires its change event, which updates the rename and delete flags; the
	/// main checkbox goes to state 0.
	/// </summary>
	private void ClearSelection()
	{
		foreach (var presenter in presenters)
		{
			ToggleIsSelected(presenter, false);
		}
		countSelected.Value = 0;
		hasSelectedCategory = false;
		viewer.MainCheckbox.SetState(0);
		RefreshSelectedOfLabel();
	}

	/// <summary>
	/// Shift selects a range, replacing the selection unless ctrl is also held. Ctrl toggles one
	/// row, and plain click selects only this row; both of these set the pivot.
	/// </summary>
	private void ClickOnPresenter(ManageCustomPropertiesRowPresenter presenter)
	{
		bool isCtrl = InputHelper.IsAnyControlPressed;
		if (InputHelper.IsAnyShiftPressed)
		{
			SelectPresentersBetweenPresenterAndPivot(presenter, isCtrl);
		}
		else
		{
			selectionPivot = presenter;
			if (isCtrl)
			{
				ToggleIsSelected(presenter);
			}
			else
			{
				ClearSelection();
				ToggleIsSelected(presenter, true);
			}
		}

		RefreshSelection();
	}

	/// <summary>
	/// Indexes count visible rows only. A pivot that is null or filtered out gives -1, which is
	/// clamped to 0, so the range starts at the top. Example: pivot at visible index 5 and clicked
	/// row at 2 give rows 2 to 5 inclusive. With ctrl held, the range takes the opposite of the
	/// clicked row's current state.
	/// </summary>
	private void SelectPresentersBetweenPresenterAndPivot(ManageCustomPropertiesRowPresenter presenter, bool isCtrl)
	{
		if (!isCtrl)
		{
			ClearSelection();
		}

		var enumeration = GetNotFiltered();
		int uiPivotIndex = Mathf.Max(0, IndexOf(enumeration, selectionPivot));
		int uiPresenterIndex = Mathf.Max(0, IndexOf(enumeration, presenter));

		int start = Mathf.Min(uiPivotIndex, uiPresenterIndex);
		int end = Mathf.Max(uiPivotIndex, uiPresenterIndex);

		int uiCounter = 0;
		bool isSelect = isCtrl ? !presenter.IsSelected : true;
		foreach (var pr in enumeration)
		{
			if (uiCounter >= start && uiCounter <= end)
			{
				ToggleIsSelected(pr, isSelect);
			}
			uiCounter++;
		}
	}

	/// <summary>
	/// Lazy, so every enumeration re-reads the current isFiltered flags.
	/// </summary>
	private IEnumerable<ManageCustomPropertiesRowPresenter> GetNotFiltered()
	{
		foreach (var presenter in presenters)
		{
			if (!presenter.isFiltered)
			{
				yield return presenter;
			}
		}
	}

	private int IndexOf(IEnumerable<ManageCustomPropertiesRowPresenter> enumeration, ManageCustomPropertiesRowPresenter presenter)
	{
		int counter = 0;
		foreach (var item in enumeration)
		{
			if (item == presenter)
			{
				return counter;
			}
			counter++;
		}
		return -1;
	}

	/// <summary>
	/// Recounts selected rows across all rows, including filtered ones. The main checkbox shows 0
	/// for none, 2 for some and 1 for all; for example, 3 of 10 gives 2 and 10 of 10 gives 1.
	/// </summary>
	private void RefreshSelection()
	{
		countSelected.Value = 0;
		hasSelectedCategory = false;
		int checkType = -1;
		int counter = 0;
		foreach (var presenter in presenters)
		{
			if (presenter.IsSelected)
			{
				hasSelectedCategory = hasSelectedCategory || presenter.IsCategory;
				if (anyRowSelected.Value == false || presenter.data.Type == checkType)
				{
					if (anyRowSelected.Value == false)
					{
						checkType = presenter.data.Type;
					}
				}
				counter++;
			}
		}
		countSelected.Value = counter;

		if (anyRowSelected.Value == false)
		{
			viewer.MainCheckbox.SetState(0);
		}
		else
		{
			if (countSelected.Value < countElements)
			{
				viewer.MainCheckbox.SetState(2);
			}
			else
			{
				viewer.MainCheckbox.SetState(1);
			}
		}

		RefreshSelectedOfLabel();
	}

	private void RefreshSelectedOfLabel()
	{
		viewer.selectedOfLabel.text = string.Format(UserText.SelectedOf, countSelected.Value, countElements);
	}

	private void ToggleIsSelected(ManageCustomPropertiesRowPresenter presenter)
	{
		ToggleIsSelected(presenter, !presenter.IsSelected);
	}

	private void ToggleIsSelected(ManageCustomPropertiesRowPresenter presenter, bool value)
	{
		presenter.SetIsSelected(value);
	}

	/// <summary>
	/// Sorts presenters in place. List.Sort is not stable, but each comparer breaks ties on the
	/// second column.
	/// </summary>
	private void SetSortingType(SortingType type, bool asc)
	{
		currentSortingType = type;

		sortingAsc = asc;
		RefreshSortingArrowState();

		switch (type)
		{
			case SortingType.CATEGORY:
				presenters.Sort(SortingCategoryComparer);
				break;
			case SortingType.PROPERTY:
				presenters.Sort(SortingPropertyComparer);
				break;
		}
		viewer.listBuilder.SetDirty();
	}

	/// <summary>
	/// On the active column, the down arrow means ascending and the up arrow descending; the
	/// inactive column shows neither.
	/// </summary>
	private void RefreshSortingArrowState()
	{
		viewer.CategoryArrowDown.SetActive(currentSortingType == SortingType.CATEGORY && sortingAsc);
		viewer.CategoryArrowUp.SetActive(currentSortingType == SortingType.CATEGORY && !sortingAsc);

		viewer.PropertyArrowDown.SetActive(currentSortingType == SortingType.PROPERTY && sortingAsc);
		viewer.PropertyArrowUp.SetActive(currentSortingType == SortingType.PROPERTY && !sortingAsc);
	}

	/// <summary>
	/// Descending order swaps the arguments instead of negating the result, so with descending
	/// order "Beta" sorts before "Alpha". Rows compare by category first, then by property.
	/// </summary>
	private int SortingCategoryComparer(ManageCustomPropertiesRowPresenter a, ManageCustomPropertiesRowPresenter b)
	{
		var first = sortingAsc ? a : b;
		var second = sortingAsc ? b : a;

		int compareResult = first.data.Category.CompareTo(second.data.Category);
		if (compareResult == 0)
		{
			compareResult = first.data.Property.CompareTo(second.data.Property);
		}
		return compareResult;
	}

	/// <summary>
	/// Same scheme as the category comparer with the keys reversed: property first, then category.
	/// </summary>
	private int SortingPropertyComparer(ManageCustomPropertiesRowPresenter a, ManageCustomPropertiesRowPresenter b)
	{
		var first = sortingAsc ? a : b;
		var second = sortingAsc ? b : a;

		int compareResult = first.data.Property.CompareTo(second.data.Property);
		if (compareResult == 0)
		{
			compareResult = first.data.Category.CompareTo(second.data.Category);
		}
		return compareResult;
	}

	private string lastSearchFieldValue;
	/// <summary>
	/// The text is stored so ReloadData can reapply it. Filtering only hides rows: hidden rows keep
	/// their selection and still count for delete.
	/// </summary>
	private void OnSearchField_Changed(string value)
	{
		lastSearchFieldValue = value;
		if (string.IsNullOrWhiteSpace(value))
		{
			foreach (var item in presenters)
			{
				item.isFiltered = false;
			}
		}
		else
		{
			foreach (var item in presenters)
			{
				item.isFiltered = GetIsFilteredBySearch(item, value);
			}
		}
		viewer.listBuilder.SetDirty();
	}

	/// <summary>
	/// Case-insensitive substring match on category or property, and a row stays visible if either
	/// matches. For example, "col" keeps a row whose category is "Colors"; the type column is not
	/// searched.
	/// </summary>
	private bool GetIsFilteredBySearch(ManageCustomPropertiesRowPresenter presenter, string searchStr)
	{
		searchStr = searchStr.ToLower();

		bool isFiltered = true;
		if (presenter.data.Category.ToLower().Contains(searchStr))
		{
			isFiltered = false;
		}
		else if (presenter.data.Property.ToLower().Contains(searchStr))
		{
			isFiltered = false;
		}
		return isFiltered;
	}

	/// <summary>
	/// Reloads before activating, so the canvas appears with fresh rows.
	/// </summary>
	private void Show()
	{
		ReloadData();
		SetIsActive(true);
	}

	private void Hide()
	{
		SetIsActive(false);
	}

	private void SetIsActive(bool value)
	{
		viewer.listBuilder.IsActive = value;
		viewer.canvas.enabled = value;
		viewer.gestureSystem.SetActive(value, true);
	}

	/// <summary>
	/// Every gesture method consumes input whenever the screen is visible, whatever the position,
	/// which keeps input from reaching anything beneath.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse)
	{
		return IsConsume(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return IsConsume(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsConsume(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return IsConsume(mouse);
	}

	/// <summary>
	/// The cursor is set on every call: to horizontal drag over any column's right border,
	/// otherwise to none, including while the screen is inactive.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		bool isConsume = IsConsume(mouse);
		CursorManager.CURSOR currentCursor = CursorManager.CURSOR.eNONE;
		if (isConsume)
		{
			Vector2 worldMousePos = mouse.AdoptUIToScreen();
			foreach (var column in columns)
			{
				if (RectTransformUtility.RectangleContainsScreenPoint(column.rightBorder, worldMousePos))
				{
					currentCursor = CursorManager.CURSOR.eDRAG_HORIZONTAL;
					break;
				}
			}
		}
		CursorManager.SetCursor(currentCursor);
		return isConsume;
	}

	/// <summary>
	/// A drag that starts away from a border is still consumed, but draggedColumn stays null, so
	/// Drag does nothing.
	/// </summary>
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		bool isConsume = IsConsume(mouseFrom);
		if (isConsume)
		{
			Vector2 worldMousePos = mouseFrom.AdoptUIToScreen();
			foreach (var column in columns)
			{
				if (RectTransformUtility.RectangleContainsScreenPoint(column.rightBorder, worldMousePos))
				{
					startDragAtX = mouseFrom.x;
					draggedColumn = column;
					columnWidthOnStartDrag = column.Width;
					break;
				}
			}
		}
		return isConsume;
	}

	/// <summary>
	/// Width is the width at drag start plus the x offset from the recorded start. For example, 178
	/// at x 400 becomes 228 at x 450, while x 300 gives 78, which SetWidth clamps to 120.
	/// </summary>
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (draggedColumn != null)
		{
			float dLen = mouseFrom.x - startDragAtX;
			draggedColumn.SetWidth(columnWidthOnStartDrag + dLen);
			RefreshWidthOfPresentersColumns();
		}
	}

	/// <summary>
	/// Clearing this lets header clicks sort again.
	/// </summary>
	public void FinishDrag()
	{
		draggedColumn = null;
	}

	/// <summary>
	/// Builds one array per call, in column order, and hands the same array to every row.
	/// </summary>
	private void RefreshWidthOfPresentersColumns()
	{
		float[] widthArray = new float[columns.Count];
		for (int i = 0; i < columns.Count; i++)
		{
			widthArray[i] = columns[i].Width;
		}
		foreach (var presenter in presenters)
		{
			presenter.SetWidth(widthArray);
		}
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsConsume(center);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return IsConsume(center);
	}

	private bool IsConsume(Vector2 mousePos)
	{
		return IsActive;
	}

	private HasOnlyOneSelected hasOnlyOneSelectedRow;
	/// <summary>
	/// True exactly when the count is 1, starting false; it updates only through the count's change
	/// event.
	/// </summary>
	public class HasOnlyOneSelected : EventedPropertyGet<bool>
	{
		private int count;

		public HasOnlyOneSelected(EventedPropertyGet<int> countGetter) : base(false)
		{
			countGetter.OnChanged += RefreshCount;
		}

		private void RefreshCount(int c)
		{
			count = c;
			Refresh();
		}

		private void Refresh()
		{
			Value = count == 1;
		}
	}

	private AnyRowSelected anyRowSelected;
	/// <summary>
	/// True when the count is above zero, starting false.
	/// </summary>
	public class AnyRowSelected : EventedPropertyGet<bool>
	{
		private int count;

		public AnyRowSelected(EventedPropertyGet<int> countGetter) : base(false)
		{
			countGetter.OnChanged += RefreshCount;
		}

		private void RefreshCount(int c)
		{
			count = c;
			Refresh();
		}

		private void Refresh()
		{
			Value = count > 0;
		}
	}

	private AllTrueProps canRenameProperty;
	private AllTrueProps canRemoveProperty;

	/// <summary>
	/// Ctrl+A through the input system's trigger list, consumed in Consume below.
	/// </summary>
	private void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		triggers.Add(
			new TriggerData("Select all", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl))
		);
	}

	/// <summary>
	/// Adds every visible row to the selection; hidden rows keep their current state.
	/// </summary>
	private void KeyCtrlAHandler()
	{
		foreach (var presenter in presenters)
		{
			if(presenter.isFiltered == false)
			{
				ToggleIsSelected(presenter, true);
			}
		}
		RefreshSelection();
	}

	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
	}

	public void Fill(Input2Log log)
	{
		log.Add("ManageCustomProperties");
		TriggerData.Fill(log, triggers, true);
	}
}

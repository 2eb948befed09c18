/*
 * Base for stamp-manager modes in which the user multi-selects categories and stamps, then
 * confirms or cancels from the apply toolbar. While open, it shows the apply toolbar and select
 * panel and routes apply and cancel clicks to the subclass's HandleApply and HandleCancel. Close
 * removes those listeners and hides the panels. A click toggles one element; a Shift-click toggles
 * a range over a flat list of categories, each followed by its stamps. Subclasses read the result
 * through GetSelectedPresets.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using ui6;
using UnityEngine;
using vim;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;
using input2;

public abstract class ManageStampsSelectMode<UI> : IManageStampMode, IConsumer where UI : IManageStampSelectUI
{
	/// <summary>
	/// Wraps a category or one of its stamps as one item of the flat list used for range selection.
	/// elem is the stamp when one is given, otherwise the category, and IsToggled mirrors its
	/// multi-select state.
	/// </summary>
	private class ShiftToggleWrapper : IHasToggleState, IFilterable
	{
		public StampCategoryPresenterSpecific categoryModel;
		public StampTypePresenterSpecific stampModel;
		public IHasMultiSelectedState elem;
		public bool isFiltered { get => false; set {} }
		public bool IsToggled => elem.IsMultiSelected;

		public ShiftToggleWrapper(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel = null)
		{
			this.categoryModel = categoryModel;
			this.stampModel = stampModel;
			if (stampModel != null)
			{
				elem = stampModel;
			}
			else
			{
				elem = categoryModel;
			}
		}
	}

	private ToggleButtonData _deleteBtnData;
	private ToggleButtonData _exportBtnData;
	
	private UI ui;
	private ManageStampsSharedData shared;
	public abstract ManageStampsUI.ViewMode ListElementsMode { get; }

	internal abstract void HandleApply();
	internal abstract void HandleCancel();
	
	public ToggleButtonData deleteBtnData => _deleteBtnData;
	public ToggleButtonData exportBtnData => _exportBtnData;

	public ManageStampsSelectMode(ManageStampsSharedData shared, UI ui, bool isDelete)
	{
		this.ui = ui;
		this.shared = shared;

		ToggleView(true);
		Subscribe();
		
		// Both buttons stay visible but cannot be clicked in this mode. isDelete picks which one
		// shows as pressed: true gives delete on and export off.
		_deleteBtnData = new ToggleButtonData()
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(false),
			state = new EventedProperty<bool>(isDelete),
		};
		_exportBtnData = new ToggleButtonData()
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(false),
			state = new EventedProperty<bool>(!isDelete),
		};
	}

	public void Close()
	{
		Unsubscribe();
		ToggleView(false);
	}

	public bool IsInfoPanelVisible => false;

	public void HandleSelectionChanged(IStampListElement element)
	{
	}
	
	private void ToggleView(bool on)
	{
		ui.toolbarApplyMode.SetActive(on);
		ui.selectPanel.SetActive(on);
	}
	
	private void Subscribe()
	{
		ui.applyMode.onClick.AddListener(HandleApply);
		ui.cancelMode.onClick.AddListener(HandleCancel);
	}
	
	private void Unsubscribe()
	{
		// These calls pass the same methods of this instance, so delegate equality matches them to
		// the listeners added in Subscribe.
		ui.applyMode.onClick.RemoveListener(HandleApply);
		ui.cancelMode.onClick.RemoveListener(HandleCancel);
	}

	protected void ToggleAllItemsMultiSelect(bool state)
	{
		// Each category is toggled without refreshing the captions. The captions are rebuilt once
		// afterwards, and the list builder is marked dirty so the list redraws.
		foreach (StampCategoryPresenterSpecific cat in shared.categories)
		{
			ToggleCategory(cat, state, false);
		}
		
		RefershSelectedCaption();
		shared.listBuilder.SetDirty();
	}

	protected List<MarkerPreset> GetSelectedPresets()
	{
		List<MarkerPreset> presets = new List<MarkerPreset>();
		// For each category, its own preset comes first when the category is multi-selected and
		// its data is not null, followed by its multi-selected stamps. A selected category with
		// two selected stamps adds three presets.
		foreach (var cat in shared.categories)
		{
			if (cat.IsMultiSelected)
			{
				MarkerPreset csg = cat.category.TryGetVimData();
				if (csg != null)
				{
					presets.Add(csg);	
				}
			}
			presets.AddRange(cat.GetMultiSelectedStamps());
		}

		return presets;
	}

	public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement)
	{
		if (InputHelper.IsAnyShiftPressed)
		{
			ShiftToggle(categoryModel, previousSelectedElement);
		}
		else
		{
			ToggleCategory(categoryModel, !categoryModel.IsMultiSelected, true);
		}
	}

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement)
	{
		if (InputHelper.IsAnyShiftPressed)
		{
			ShiftToggle(stampModel, previousSelectedElement);
		}
		else
		{
			ToggleStamp(categoryModel, stampModel, !stampModel.IsMultiSelected, true);
		}
	}

	private void ShiftToggle(IHasMultiSelectedState current, IHasMultiSelectedState previousSelectedElement)
	{
		// This stays true, so each toggle below skips its own caption refresh and the captions are
		// recomputed once at the end, even when the target is not found.
		bool refreshAllCaption = true;
		List<ShiftToggleWrapper> list = new List<ShiftToggleWrapper>();
		foreach (var cat in shared.categories)
		{
			list.Add(new ShiftToggleWrapper(cat));
			foreach (var stamp in cat.stampPresenters)
			{
				list.Add(new ShiftToggleWrapper(cat, stamp));
			}
		}

		// Elements are matched by reference. from is null when the previous selection is not in
		// the list, and that null is passed on unchanged.
		ShiftToggleWrapper from = list.Find(w => w.elem == previousSelectedElement);
		ShiftToggleWrapper to = list.Find(w => w.elem == current);

		if (to != null)
		{
			UIHelper.ShiftToggle(list, from, to, out var shiftedList, out var flag);
			
			// Stamps in the range are set before categories, and all of them get the single flag
			// returned with the range.
			foreach (var elem in shiftedList)
			{
				if (elem.stampModel != null)
				{
					ToggleStamp(elem.categoryModel, elem.stampModel, flag, !refreshAllCaption);
				}
			}
			foreach (var elem in shiftedList)
			{
				if (elem.stampModel == null)
				{
					ToggleCategory(elem.categoryModel, flag, !refreshAllCaption);
				}
			}	
		}
		else
		{
			Debug.LogError("toElem not found");
		}
		
		if (refreshAllCaption)
		{
			RefershSelectedCaption();
		}
	}

	private void ToggleCategory(StampCategoryPresenterSpecific categoryModel, bool state, bool refreshCaption)
	{
		categoryModel.ToggleMultiSelect(state, true);
		if (refreshCaption)
		{
			RefershSelectedCaption();
		}
	}

	private void ToggleStamp(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, bool state, bool refreshCaption)
	{
		categoryModel.ToggleStampMultiSelect(stampModel, state);
		if (refreshCaption)
		{
			RefershSelectedCaption();
		}
	}

	private void RefershSelectedCaption()
	{
		// Counts selected categories and selected stamps separately across all categories, then
		// formats each count into its own caption template.
		int numCategories = 0;
		int numStamps = 0;

		foreach (var cat in shared.categories)
		{
			if (cat.IsMultiSelected)
			{
				numCategories++;
			}
			foreach (var stamp in cat.stampPresenters)
			{
				if (stamp.IsMultiSelected)
				{
					numStamps++;
				}
			}
		}

		ui.selectedText1.text = string.Format(aux.UserText.SelectCategoryTemplates, numCategories);
		ui.selectedText2.text = string.Format(aux.UserText.SelectStampTemplates, numStamps);
	}

	public void Consume(IReusableData inputData) {}
	public void Fill(Input2Log log) { }
}

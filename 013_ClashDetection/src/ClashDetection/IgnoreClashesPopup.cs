/*
 * Shows a singleton popup for editing one clash test's ignore-clashes settings and reports the
 * outcome through a single callback. Awake lays the content out in a custom-height list builder: a
 * toggles panel, a search-sets panel, a 20-unit spacer, one row per rule presenter and an add-rule
 * button. The builder is marked dirty whenever search-set height or the rules change. Open stores
 * the callback, applies edit and wizard modes, and pushes data built from the test to the three
 * sub-components. Ok, Next and Back rebuild the data from those components before calling back;
 * Cancel and Skip All send only a result type.
 */
using aux;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IgnoreClashes;
using ClashDetection.TestPanel;
using info;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection
{
	public class IgnoreClashesPopup : PopupBase
	{
		public static IgnoreClashesPopup Instance => Singleton<IgnoreClashesPopup>.Instance;

		protected override PopupBaseView baseView => view;

		[SerializeField]
		private IgnoreClashesPopupView view;

		private ClashTestDataWrapper clashTest;
		private SearchSetsSelectionController searchSetSelectionController;

		private bool isEditMode = false;

		/// <summary>
		/// Payload handed to the callback; Data is never set for Cancel and SkipAll results.
		/// </summary>
		public struct ResultData
		{
			public eResultType Type;
			public IgnoreClashesData Data;
		}

		public enum eResultType
		{
			Ok,
			Cancel,
			Next,
			Back,
			SkipAll
		}

		/// <summary>
		/// Passed to Open; CanGoBack only sets whether Back is interactable, and Back is hidden
		/// anyway when IsEnabled is false.
		/// </summary>
		public struct WizardModeData
		{
			public bool IsEnabled;
			public bool CanGoBack;
		}

		/// <summary>
		/// Selects which button set is visible: wizard mode shows Next, Back and Skip All,
		/// otherwise Ok and Cancel are shown.
		/// </summary>
		private EventedProperty<bool> isWizardMode = new EventedProperty<bool>();
		/// <summary>
		/// Replaced on each Open; every close path invokes it, if set, and then deactivates the
		/// popup.
		/// </summary>
		private System.Action<ResultData> callback;

		/// <summary>
		/// Maps list-builder indices to rows in a fixed order: 0 is toggles, 1 is search sets, 2 is
		/// the spacer, then the rule presenters, and the add-rule button comes last.
		/// </summary>
		private class ListBuilderElementsHolder : IElementsHolderCustom
		{
			private IDrawableCustomHeight togglesContent;
			private IDrawableCustomHeight searchSetsContent;
			private IDrawableCustomHeight offsetBeforeRules;
			private List<IRulePresenter> rulesPresenters;
			private IDrawableCustomHeight addNewRuleButton;

			public ListBuilderElementsHolder(
				IDrawableCustomHeight togglesContent, 
				IDrawableCustomHeight searchSetsContent, 
				IDrawableCustomHeight offsetBeforeRules, 
				List<IRulePresenter> presenters, 
				IDrawableCustomHeight addNewRuleButton)
			{
				this.togglesContent = togglesContent;
				this.searchSetsContent = searchSetsContent;
				this.offsetBeforeRules = offsetBeforeRules;
				this.rulesPresenters = presenters;
				this.addNewRuleButton = addNewRuleButton;
			}

			/// <summary>
			/// Four fixed rows plus one per rule, read live from the presenters list; for example,
			/// 2 rules give a Count of 6.
			/// </summary>
			public int Count => rulesPresenters.Count + 4;

			public IDrawableCustomHeight Get(int i)
			{
				if (i == 0)
				{
					return togglesContent;
				}
				if (i == 1)
				{
					return searchSetsContent;
				}
				if (i == 2)
				{
					return offsetBeforeRules;
				}
				// Checked before the rule lookup so the last index maps to the button: with 2
				// rules, index 5 is the button and indices 3 and 4 map to presenters 0 and 1. With
				// no rules, index 3 is already the button.
				if (i == this.Count - 1)
				{
					return addNewRuleButton;
				}
				var index = i - 3;
				return rulesPresenters[index];
			}
		}

		/// <summary>
		/// Adapts a RectTransform that already exists in the view to a list row: Create and Release
		/// only show and hide it, ignoring the parent, and height is read from its current rect.
		/// </summary>
		private class RectTransformListBuilderElement : IDrawableCustomHeight
		{
			private bool isActive;
			private RectTransform rectTransform;
			
			public bool IsViewExist => isActive;
			public bool isFiltered { get { return false; } set { } }
			public float height => rectTransform.rect.height;

			public RectTransformListBuilderElement(RectTransform rectTransform)
			{
				this.rectTransform = rectTransform;
			}

			public void Create(Transform parent)
			{
				isActive = true;
				rectTransform.gameObject.SetActive(true);
			}

			public void Release()
			{
				isActive = false;
				rectTransform.gameObject.SetActive(false);
			}

			public void SetPosition(float x, float y)
			{
				// The y offset is negated, so larger offsets place the row lower in anchored
				// coordinates.
				rectTransform.anchoredPosition = new Vector2(x, -y);
			}
		}

		/// <summary>
		/// Invisible fixed-height row used only as spacing; it always reports a view and ignores
		/// create, release and move.
		/// </summary>
		private class EmptyListBuilderElement : IDrawableCustomHeight
		{
			public bool IsViewExist => true;
			public bool isFiltered { get { return false; } set { } }
			public float height { get; private set; }

			public EmptyListBuilderElement(float height)
			{
				this.height = height;
			}

			public void Create(Transform parent) {}
			public void Release() {}
			public void SetPosition(float x, float y) {}
		}

		protected override void Awake()
		{
			base.Awake();

			// A single controller is shared by the search-sets panel and the rules list, so both
			// work through the same picker dropdown.
			searchSetSelectionController = new SearchSetsSelectionController(view.SearchSetPickerDropdown);

			var toggles = new RectTransformListBuilderElement(view.TogglesContent);
			var addNewRuleElement = new RectTransformListBuilderElement(view.RulesListComponent.ButtonAddNewRuleContent);

			var emptyElem = new EmptyListBuilderElement(20.0f);

			// The holder keeps this presenters list object itself, so its Count follows changes
			// made to that list without relinking.
			var listHolder = new ListBuilderElementsHolder(
				toggles, 
				view.SearchSetsContent, 
				emptyElem, 
				view.RulesListComponent.Presenters, 
				addNewRuleElement
			);
			view.ListBuilder.LinkList(listHolder);

			view.SearchSetsContent.Init(searchSetSelectionController);

			// A row height or the row count has changed, so the builder has to lay the list out
			// again.
			view.SearchSetsContent.OnHeightChanged += () =>
			{
				view.ListBuilder.SetDirty();
			};

			view.RulesListComponent.OnRulesChanged += () =>
			{
				view.ListBuilder.SetDirty();
			};

			view.ListBuilder.IsActive = true;
			view.RulesListComponent.SetSearchSetSelectionController(searchSetSelectionController);

			view.ButtonSkipAll.onClick.AddListener(ButtonSkipAllClickedHandler);
			view.ButtonBack.onClick.AddListener(ButtonBackClickedHandler);
			view.ButtonNext.onClick.AddListener(ButtonNextClickedHandler);

			// The handler shows the two button sets opposite to each other.
			isWizardMode.SetHandlerAndRefresh((value) =>
			{
				view.ButtonNext.gameObject.SetActive(value);
				view.ButtonBack.gameObject.SetActive(value);
				view.ButtonSkipAll.gameObject.SetActive(value);
				view.ButtonOk.gameObject.SetActive(!value);
				view.ButtonCancel.gameObject.SetActive(!value);
			});
		}

		/// <summary>
		/// Non-wizard shorthand; CanGoBack is left false.
		/// </summary>
		public void Open(ClashTestDataWrapper clashTest, System.Action<ResultData> callback, bool editMode)
		{
			Open(clashTest, callback, editMode, new WizardModeData { IsEnabled = false });
		}

		public void Open(ClashTestDataWrapper clashTest, System.Action<ResultData> callback, bool editMode, WizardModeData wizardData)
		{
			this.callback = callback;
			SetIsEditMode(editMode);

			this.isWizardMode.Value = wizardData.IsEnabled;
			view.ButtonBack.interactable = wizardData.CanGoBack;

			this.clashTest = clashTest;
			// Data for display is built from the test's data; edits go back only through the
			// callback.
			var data = new IgnoreClashesData(clashTest.Data);
			RefreshData(data);
			// Each opening starts scrolled to the toggles row.
			view.ListBuilder.ScrollToTop();
			SetIsActive(true);
		}

		/// <summary>
		/// With value false, Ok cannot be pressed and each sub-component gets the same mode.
		/// </summary>
		private void SetIsEditMode(bool value)
		{
			isEditMode = value;
			view.ToggleComponent.SetIsEditMode(value);
			view.SearchSetsContent.SetIsEditMode(value);
			view.RulesListComponent.SetIsEditMode(value);
			view.ButtonOk.interactable = value;
		}

		private void RefreshData(IgnoreClashesData data)
		{
			view.ToggleComponent.Refresh(data);
			view.SearchSetsContent.Refresh(data);
			view.RulesListComponent.Refresh(data);
		}

		/// <summary>
		/// Keeps the list builder active only while the popup itself is.
		/// </summary>
		protected override void SetIsActive(bool value)
		{
			base.SetIsActive(value);
			view.ListBuilder.IsActive = value;
		}

		protected override void OnCloseWithCancelHandler()
		{
			var result = new ResultData();
			result.Type = eResultType.Cancel;

			callback?.Invoke(result);
			SetIsActive(false);
		}

		/// <summary>
		/// Collects the current state of all three components into new data; the Back and Next
		/// handlers do the same and differ only in result type.
		/// </summary>
		protected override void OnCloseWithOkHandler()
		{
			var data = new IgnoreClashesData();
			view.ToggleComponent.FillData(data);
			view.SearchSetsContent.FillData(data);
			view.RulesListComponent.FillData(data);

			var result = new ResultData();
			result.Type = eResultType.Ok;
			result.Data = data;

			callback?.Invoke(result);
			SetIsActive(false);
		}


		/// <summary>
		/// Reports SkipAll without collecting any data.
		/// </summary>
		private void ButtonSkipAllClickedHandler()
		{
			var result = new ResultData();
			result.Type = eResultType.SkipAll;

			callback?.Invoke(result);
			SetIsActive(false);
		}

		private void ButtonBackClickedHandler()
		{
			var data = new IgnoreClashesData();
			view.ToggleComponent.FillData(data);
			view.SearchSetsContent.FillData(data);
			view.RulesListComponent.FillData(data);

			var result = new ResultData();
			result.Type = eResultType.Back;
			result.Data = data;

			callback?.Invoke(result);
			SetIsActive(false);
		}

		private void ButtonNextClickedHandler()
		{
			var data = new IgnoreClashesData();
			view.ToggleComponent.FillData(data);
			view.SearchSetsContent.FillData(data);
			view.RulesListComponent.FillData(data);

			var result = new ResultData();
			result.Type = eResultType.Next;
			result.Data = data;

			callback?.Invoke(result);
			SetIsActive(false);
		}
	}
}

/*
 * Shows a singleton popup where the user picks another loaded clash test and chooses which
 * categories of its settings to import, returning the choices through a callback. Show fills a
 * dropdown with the loaded tests that are not in the given list, and with no candidates it cancels
 * at once without showing. Each category toggle flips itself on click, while a ToggleAggregator
 * keeps a select-all toggle in step and reports changes, which are copied into the working Result.
 * Whether Ok is interactable, and the caption of Next in wizard mode, depend on a test being
 * selected and at least one category being on.
 */
using aux;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.TestPanel;
using input2;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection
{
	public class ImportClashTestSettings : PopupBase
	{
		public static ImportClashTestSettings Instance => Singleton<ImportClashTestSettings>.Instance;

		protected override PopupBaseView baseView => view;

		[SerializeField]
		private ImportClashTestSettingsView view;

		/// <summary>
		/// Choices passed to the callback; a cancel result carries only Type, with every flag false
		/// and no test.
		/// </summary>
		public struct Result
		{
			public eResulType Type;

			public bool ClashingType;
			public bool LevelsModel;
			public bool GridsModels;
			public bool GroupingAndGroupNamings;
			public bool ClashNaming;
			public bool Metadata;
			public bool ClashViewIssueScreenshot;
			public bool IssueAutomation;
			public bool ClashTestEditors;
			public bool IgnoreClashes;
			public bool Labels;
			public ClashTestDataWrapper SelectedTest;

			/// <summary>
			/// True if any of the eleven category flags is set; it gates Ok and picks the Next
			/// caption.
			/// </summary>
			public bool IsAnyOptionToggled()
			{
				return ClashingType
				|| LevelsModel
				|| GridsModels
				|| GroupingAndGroupNamings
				|| ClashNaming
				|| Metadata
				|| ClashViewIssueScreenshot
				|| IssueAutomation
				|| ClashTestEditors
				|| Labels
				|| IgnoreClashes;
			}

			/// <summary>
			/// Starting state for each showing: eight categories on, IssueAutomation, IgnoreClashes
			/// and Labels off, and no test selected.
			/// </summary>
			public static Result Default
			{
				get
				{
					return new Result()
					{
						ClashingType = true,
						LevelsModel = true,
						GridsModels = true,
						GroupingAndGroupNamings = true,
						ClashNaming = true,
						Metadata = true,
						ClashViewIssueScreenshot = true,
						ClashTestEditors = true,						
					};
				}
			}
		}

		public enum eResulType
		{
			Done,
			Canceled,
			Back
		}

		/// <summary>
		/// Set on each showing; it decides whether the Next caption is updated.
		/// </summary>
		private bool wizardMode;
		private Action<Result> callback;
		/// <summary>
		/// Working copy of the choices, reset to Default on each showing and overwritten from the
		/// toggles on every change.
		/// </summary>
		private Result result;
		/// <summary>
		/// Tests left out of the dropdown; null leaves none out.
		/// </summary>
		private List<ClashTestDataWrapper> currentTests;

		private ToggleAggregator toggleAggregator;

		protected override void Awake()
		{
			base.Awake();

			// The first argument is the select-all toggle and the other eleven are the categories
			// it controls.
			toggleAggregator = new ToggleAggregator(view.SelectAllToggle,
				view.ClashTypeToggle,
				view.LevelsModelToggle,
				view.GridsModelToggle,
				view.GroupingAndGroupsNamingToggle,
				view.ClashNamingToggle,
				view.MetadataToggle,
				view.ClashViewIssueScreenshotToggle,
				view.IssueAutomationToggle,
				view.ClashTestEditorsToggle,
				view.IgnoreClashesToggle,
				view.LabelsToggle);
			toggleAggregator.OnToggleChangedValue += ToggleAggregatorValueChangedHandler;

			// Each category toggle flips its own state on click; the aggregator listens to IsOn
			// changes, not to clicks.
			view.ClashTypeToggle.OnClick.AddListener(() =>
			{
				view.ClashTypeToggle.SetState(!view.ClashTypeToggle.IsOn.Value);
			});
			view.LevelsModelToggle.OnClick.AddListener(() =>
			{
				view.LevelsModelToggle.SetState(!view.LevelsModelToggle.IsOn.Value);
			});
			view.GridsModelToggle.OnClick.AddListener(() =>
			{
				view.GridsModelToggle.SetState(!view.GridsModelToggle.IsOn.Value);
			});
			view.GroupingAndGroupsNamingToggle.OnClick.AddListener(() =>
			{
				view.GroupingAndGroupsNamingToggle.SetState(!view.GroupingAndGroupsNamingToggle.IsOn.Value);
			});
			view.ClashNamingToggle.OnClick.AddListener(() =>
			{
				view.ClashNamingToggle.SetState(!view.ClashNamingToggle.IsOn.Value);
			});
			view.MetadataToggle.OnClick.AddListener(() =>
			{
				view.MetadataToggle.SetState(!view.MetadataToggle.IsOn.Value);
			});
			view.ClashViewIssueScreenshotToggle.OnClick.AddListener(() =>
			{
				view.ClashViewIssueScreenshotToggle.SetState(!view.ClashViewIssueScreenshotToggle.IsOn.Value);
			});
			view.IssueAutomationToggle.OnClick.AddListener(() =>
			{
				view.IssueAutomationToggle.SetState(!view.IssueAutomationToggle.IsOn.Value);
			});
			view.ClashTestEditorsToggle.OnClick.AddListener(() =>
			{
				view.ClashTestEditorsToggle.SetState(!view.ClashTestEditorsToggle.IsOn.Value);
			});
			view.IgnoreClashesToggle.OnClick.AddListener(() =>
			{
				view.IgnoreClashesToggle.SetState(!view.IgnoreClashesToggle.IsOn.Value);
			});
			view.LabelsToggle.OnClick.AddListener(() =>
			{
				view.LabelsToggle.SetState(!view.LabelsToggle.IsOn.Value);
			});

			// Next uses the Ok close path, so it reports Done with the current result, even with
			// no test or no category chosen.
			view.ButtonNext.onClick.AddListener(OnCloseWithOkHandler);			
		}

		/// <summary>
		/// Null gives false; otherwise more than one test must be loaded, so with a single loaded
		/// test this returns false.
		/// </summary>
		public static bool CanOpenWithTest(ClashTestDataWrapper clashTest)
		{
			if (clashTest == null)
			{
				return false;
			}

			return ClashTestsManager.Instance.GetClashTestsCount() > 1;
		}

		/// <summary>
		/// Compares counts only: 3 loaded and 2 given returns true, 2 and 2 returns false. Null
		/// gives false.
		/// </summary>
		public static bool CanOpenWithTests(List<ClashTestDataWrapper> clashTests)
		{
			if (clashTests == null)
			{
				return false;
			}

			return ClashTestsManager.Instance.GetClashTestsCount() > clashTests.Count;
		}

		public void OpenWithWizard(List<ClashTestDataWrapper> clashTests, Action<Result> callback)
		{
			Show(clashTests, true, callback);
		}

		public void Open(List<ClashTestDataWrapper> clashTests, Action<Result> callback)
		{
			Show(clashTests, false, callback);
		}

		private void Show(List<ClashTestDataWrapper> clashTests, bool wizardMode, Action<Result> callback)
		{
			this.wizardMode = wizardMode;
			currentTests = clashTests;

			// The dropdown is built first so that an empty candidate list can end here; the popup
			// stays hidden and the stored callback is not replaced.
			if (BuildClashTestSelectionDropdownAndGetOptionsCount() == 0)
			{
				callback?.Invoke(new Result { Type = eResulType.Canceled });
				return;
			}

			this.callback = callback;
			result = Result.Default;
			// Starts with no test, which also makes every toggle non-interactable; false skips the
			// Ok refresh because RefreshViewByResult below does it.
			SetSelectedClashTest(null, false);

			// Toggle states are pushed before the aggregator is activated, so any refresh they
			// trigger waits as dirty state until SetIsActive.
			RefreshViewByResult();
			SetIsActive(true);
			SetIsCreationWizardMode(wizardMode);
		}

		/// <summary>
		/// Wizard mode swaps Ok and Cancel for Next and switches the title object.
		/// </summary>
		private void SetIsCreationWizardMode(bool value)
		{
			view.ButtonCancel.gameObject.SetActive(!value);
			view.ButtonOk.gameObject.SetActive(!value);
			view.PopupTitleDefaultMode.SetActive(!value);

			view.ButtonNext.gameObject.SetActive(value);
			view.PopupTitleWizardMode.SetActive(value);
		}

		private void RefreshViewByResult()
		{
			view.ClashTypeToggle.SetState(result.ClashingType);
			view.LevelsModelToggle.SetState(result.LevelsModel);
			view.GridsModelToggle.SetState(result.GridsModels);
			view.GroupingAndGroupsNamingToggle.SetState(result.GroupingAndGroupNamings);
			view.ClashNamingToggle.SetState(result.ClashNaming);
			view.MetadataToggle.SetState(result.Metadata);
			view.ClashViewIssueScreenshotToggle.SetState(result.ClashViewIssueScreenshot);
			view.IssueAutomationToggle.SetState(result.IssueAutomation);
			view.ClashTestEditorsToggle.SetState(result.ClashTestEditors);
			view.IgnoreClashesToggle.SetState(result.IgnoreClashes);
			view.LabelsToggle.SetState(result.Labels);

			RefreshIsOkButtonInteractable();
			RefreshButtonNextCaption();
		}

		/// <summary>
		/// Copies every toggle back into the working result, keeping SelectedTest, then updates the
		/// Ok gate and the Next caption.
		/// </summary>
		private void ToggleAggregatorValueChangedHandler()
		{
			result.ClashingType = view.ClashTypeToggle.IsOn.Value;
			result.LevelsModel = view.LevelsModelToggle.IsOn.Value;
			result.GridsModels = view.GridsModelToggle.IsOn.Value;
			result.GroupingAndGroupNamings = view.GroupingAndGroupsNamingToggle.IsOn.Value;
			result.ClashNaming = view.ClashNamingToggle.IsOn.Value;
			result.Metadata = view.MetadataToggle.IsOn.Value;
			result.ClashViewIssueScreenshot = view.ClashViewIssueScreenshotToggle.IsOn.Value;
			result.IssueAutomation = view.IssueAutomationToggle.IsOn.Value;
			result.ClashTestEditors = view.ClashTestEditorsToggle.IsOn.Value;
			result.IgnoreClashes = view.IgnoreClashesToggle.IsOn.Value;
			result.Labels = view.LabelsToggle.IsOn.Value;

			RefreshIsOkButtonInteractable();
			RefreshButtonNextCaption();
		}

		/// <summary>
		/// Ok needs both a chosen test and at least one category.
		/// </summary>
		private void RefreshIsOkButtonInteractable()
		{
			view.ButtonOk.interactable = result.SelectedTest != null && result.IsAnyOptionToggled();
		}

		/// <summary>
		/// Also enables or disables every toggle, select-all included, so categories can only
		/// change once a test is picked.
		/// </summary>
		private void SetSelectedClashTest(ClashTestDataWrapper clashTest, bool refreshOkButton)
		{
			view.SelectedClashTestCaption.text = clashTest == null ? UserText.MCP_Select : clashTest.Name;
			result.SelectedTest = clashTest;

			if (refreshOkButton)
			{
				RefreshIsOkButtonInteractable();
			}
			RefreshButtonNextCaption();
			toggleAggregator.SetIsInteractable(clashTest != null);
		}

		/// <summary>
		/// Lists each loaded test not in currentTests, and each option's action selects its test
		/// and refreshes Ok; for example, 4 loaded with 1 excluded gives 3 options.
		/// </summary>
		private int BuildClashTestSelectionDropdownAndGetOptionsCount()
		{
			var options = new List<AppProfiler.DropdownOptions>();
			var clashTests = ClashTestsManager.Instance.GetAllLoadedClashTest();

			foreach (var clashTest in clashTests)
			{
				if (currentTests != null && currentTests.Contains(clashTest))
				{
					continue;
				}

				// A local copy so that each option's lambda holds its own test.
				var item = clashTest;
				options.Add(new AppProfiler.DropdownOptions(item.Name, null, null, new Action(() => { SetSelectedClashTest(item, true); }), 0, true, "", ""));
			}

			view.ClashTestDropdown.SetOptions(options);
			return options.Count;
		}

		/// <summary>
		/// Reports only the type and drops the working choices.
		/// </summary>
		protected override void OnCloseWithCancelHandler()
		{
			callback?.Invoke(new Result { Type = eResulType.Canceled });
			SetIsActive(false);
		}

		/// <summary>
		/// Returns the whole working result; SelectedTest may be null when Next is pressed without
		/// a choice.
		/// </summary>
		protected override void OnCloseWithOkHandler()
		{
			result.Type = eResulType.Done;
			callback?.Invoke(result);
			SetIsActive(false);
		}

		/// <summary>
		/// Adds Return as a hot key for Next on top of the base triggers.
		/// </summary>
		protected override IEnumerable<TriggerData> GetTriggers()
		{
			var result = new List<TriggerData>(base.GetTriggers());

			result.Add(TriggerData.Generate(view.ButtonNext, new HotKeyConfig(KeyCode.Return)));

			return result;
		}
		
		/// <summary>
		/// The caption is only updated in wizard mode, since Next is hidden otherwise.
		/// </summary>
		private void RefreshButtonNextCaption()
		{
			if (wizardMode)
			{
				if (result.SelectedTest != null && result.IsAnyOptionToggled())
				{
					view.ButtonNextCaption.text = UserText.ClashDetection_ImportSettings_ImportAndContinue;
				}
				else
				{
					view.ButtonNextCaption.text = UserText.ClashDetection_ImportSettings_ContinueWithoutImport;
				}
			}
		}

		/// <summary>
		/// Activating the aggregator along with the popup flushes any refresh it deferred while
		/// hidden.
		/// </summary>
		protected override void SetIsActive(bool value)
		{
			base.SetIsActive(value);

			toggleAggregator.SetIsActive(value);
		}
	}
}

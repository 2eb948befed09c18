/*
 * Runs the step-by-step setup of a new clash test as a chain of popups. RunClashTestCreationWizard
 * builds the list of steps. A local function then opens the step at a shared index and hands it
 * next and back callbacks that move the index and reopen. Each step's popup saves its choices into
 * the test through ClashTestsManager before calling a callback, so going back keeps what was
 * entered. A null callback marks the first or last step.
 */
using ClashDetection.IssueAutomation;
using System;
using System.Collections.Generic;
using ClashDetection.TestPanel;
using UnityEngine;

namespace ClashDetection
{
	public static class ClashTestCreationWizard
	{
		/// <summary>
		/// Wraps one step's open function so every step shares the same (test, next, back)
		/// signature.
		/// </summary>
		private struct WizardWindow
		{
			private Action<ClashTestDataWrapper, Action, Action> openPopupAction;

			public WizardWindow(Action<ClashTestDataWrapper, Action, Action> openAction)
			{
				openPopupAction = openAction;
			}

			public void Open(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
			{
				openPopupAction?.Invoke(clashTest, nextAction, backAction);
			}
		}

		public static void RunClashTestCreationWizard(ClashTestDataWrapper clashTest)
		{
			List<WizardWindow> windows = new List<WizardWindow>();
			int index = 0;

			// The import-settings step is added only when more than one clash test exists; without
			// it, the ignore-clashes step becomes index 0.
			if (ClashTestsManager.Instance.GetClashTestsCount() > 1)
			{
				windows.Add(new WizardWindow(OpenImportSettingsPopup));
			}

			// Captured before the add, so the ignore-clashes popup can tell whether a step comes
			// before it: 0 without the import step, 1 with it.
			int ignoreClashesWindowIndex = windows.Count;
			windows.Add(new WizardWindow((test, nextCallback, backCallback) => { OpenIgnoreClashesPopup(ignoreClashesWindowIndex, test, nextCallback, backCallback); }));
			windows.Add(new WizardWindow(OpenClashTypePopup));
			windows.Add(new WizardWindow(OpenGroupingPopup));
			windows.Add(new WizardWindow(OpenIssueAutomationPopup));

			// Recursive: each callback changes index and calls ShowWindow again, so index is
			// shared state for the whole run.
			void ShowWindow()
			{
				Action nextCallback = null;
				Action backCallback = null;
				// The last step gets no next callback: index 3 of 4 steps, or index 4 of 5 when
				// the import step is present.
				if (windows.Count > index + 1)
				{
					nextCallback = () =>
					{
						index++;
						if (windows.Count > index)
						{
							ShowWindow();
						}
					};
				}

				if (index > 0)
				{
					backCallback = () =>
					{
						index--;
						index = Mathf.Max(0, index);
						if (index >= 0)
						{
							ShowWindow();
						}
					};
				}

				windows[index].Open(clashTest, nextCallback, backCallback);
			}

			ShowWindow();
		}

		private static void OpenImportSettingsPopup(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			ImportClashTestSettings.Instance.OpenWithWizard(new List<ClashTestDataWrapper> { clashTest }, result =>
			{
				// Only Done moves forward; other results call neither callback. This step never
				// goes back because, when present, it is always first.
				if (result.Type == ImportClashTestSettings.eResulType.Done)
				{
					if (result.SelectedTest != null)
					{
						// Settings are copied only when a source test was picked; Done without a
						// pick just moves on.
						ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(new List<ClashTestDataWrapper> { clashTest }, result);
					}

					nextAction?.Invoke();
				}
			});
		}

		private static void OpenIgnoreClashesPopup(int windowIndex, ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			// CanGoBack is true only when the import step comes before this one.
			var wizardData = new IgnoreClashesPopup.WizardModeData
			{
				IsEnabled = true,
				CanGoBack = windowIndex > 0,
			};

			IgnoreClashesPopup.Instance.Open(clashTest, result =>
			{
				// Choices are saved for both Back and Next before moving, so returning to this
				// step keeps them; other results neither save nor navigate.
				if (result.Type == IgnoreClashesPopup.eResultType.Back ||
				result.Type == IgnoreClashesPopup.eResultType.Next)
				{
					ClashTestsManager.Instance.SetClashTestIgnoreClashesData(clashTest.Data, result.Data, true);
				}

				if (result.Type == IgnoreClashesPopup.eResultType.Back)
				{
					backAction?.Invoke();
				}

				if (result.Type == IgnoreClashesPopup.eResultType.Next)
				{
					nextAction?.Invoke();
				}
			}, editMode: true, wizardData: wizardData);
		}

		private static void OpenClashTypePopup(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			ClashingTypePopup.Instance.Open(clashTest, true, result =>
			{
				// As in the ignore-clashes step, the rule is saved for Next and Back alike before
				// navigating.
				if (result.Type == ClashingTypePopup.eResultType.Next ||
				result.Type == ClashingTypePopup.eResultType.Back)
				{
					ClashTestsManager.Instance.SetClashTestClashingType(clashTest.Data, result.Rule, true);
				}

				if (result.Type == ClashingTypePopup.eResultType.Next)
				{
					nextAction?.Invoke();
				}

				if (result.Type == ClashingTypePopup.eResultType.Back)
				{
					backAction?.Invoke();
				}
			}, true);
		}

		private static void OpenGroupingPopup(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			GroupingPopup.Instance.OpenByWizard(
				clashTest.Data,
				clashTest.Data.Revision.Customization.Grouping,
				clashTest.Data.Revision.Customization.ClashNaming,
				true,
				result =>
			{
				if (result.Type == GroupingPopup.eResultType.Done)
				{
					// Only the second call flushes, so grouping and naming are written together;
					// Back keeps the grouping but not the naming.
					ClashTestsManager.Instance.SetClashTestGrouping(clashTest.Data, result.Grouping, isFlushChanges: false);
					ClashTestsManager.Instance.SetClashTestClashNaming(clashTest.Data, result.ClashNaming, isFlushChanges: true);
					nextAction?.Invoke();
				}
				else if (result.Type == GroupingPopup.eResultType.Back)
				{
					ClashTestsManager.Instance.SetClashTestGrouping(clashTest.Data, result.Grouping, isFlushChanges: true);
					backAction?.Invoke();
				}
			}, backAction != null);
		}

		private static void OpenMetadataPopup(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			ClashMetadataPopup.Instance.Open(
			clashTest.Data,
			true,
			result =>
			{
				if (result.Type == ClashMetadataPopup.eResultType.Done)
				{
					ClashTestsManager.Instance.SetClashTestMetadata(clashTest.Data, result.Metadata, true);
					nextAction?.Invoke();
				}
				else if (result.Type == ClashMetadataPopup.eResultType.Back)
				{
					ClashTestsManager.Instance.SetClashTestMetadata(clashTest.Data, result.Metadata, true);
					backAction?.Invoke();
				}
			}, true);
		}

		private static void OpenIssueAutomationPopup(ClashTestDataWrapper clashTest, Action nextAction, Action backAction)
		{
			// On this last step the next callback is null, so Finish simply ends the wizard.
			IssueAutomationPopup.Instance.ShowAsWizard(clashTest, false, result =>
			{
				if (result == IssueAutomationPopup.WizardResult.Finish)
				{
					nextAction?.Invoke();
				}
				else if (result == IssueAutomationPopup.WizardResult.Back)
				{
					backAction?.Invoke();
				}
			});
		}
	}
}

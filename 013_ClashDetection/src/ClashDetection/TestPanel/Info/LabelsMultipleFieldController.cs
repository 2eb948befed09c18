/*
 * Adds and removes labels across several clash tests at once. It counts how many tests carry each
 * label, and the view shows those counts against a maximum equal to the number of tests. Add
 * offers the labels missing from at least one test; Remove offers the labels present on at least
 * one test. Each result is applied per test through SetClashTestsLabels. Every state change only
 * marks the view dirty, and the view's tick handler refreshes it at most once per tick.
 */
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClashDetection.TestPanel.Info
{
	public class LabelsMultipleFieldController : BaseFieldController<info.ListMultipleAddRemoveInfo.RefreshData, info.ListMultipleAddRemoveInfo>, input2.IToggleConsumer
	{
		private List<ClashTestDataWrapper> clashTests;
		private System.Func<bool> accessChecker;
		private info.GUIMarkerEditTags6 editView;

		/// <summary>
		/// Changing expansion through the property also schedules a refresh.
		/// </summary>
		private bool isExpanded;
		public bool IsExpanded
		{
			get => isExpanded;
			set
			{
				isExpanded = value;
				isViewDirty = true;
			}
		}
		/// <summary>
		/// These flags tell the view which picker is open, and HandleEditViewClosed always clears
		/// them together.
		/// </summary>
		private bool isAddViewOpen;
		private bool isRemoveViewOpen;
		/// <summary>
		/// Set by every state change and consumed in View_OnTick, so several changes within one
		/// tick cause a single refresh.
		/// </summary>
		private bool isViewDirty = false;

		public LabelsMultipleFieldController(List<ClashTestDataWrapper> clashTests, System.Func<bool> accessChecker)
		{
			this.clashTests = clashTests;
			this.accessChecker = accessChecker;
		}

		protected override info.ListMultipleAddRemoveInfo GetView(ClashTestSettingsPanel view)
		{
			return view.labelsMultipleInfo;
		}

		protected override info.ListMultipleAddRemoveInfo.RefreshData GetViewData()
		{
			// A null checker counts as granted access.
			bool hasAccess = accessChecker == null || accessChecker();
			Dictionary<string, int> labelsInClashTests = GetLabelsInClashTestsCounted();
			return new info.ListMultipleAddRemoveInfo.RefreshData()
			{
				elementsCountDict = labelsInClashTests,
				maxElementsCount = clashTests.Count,
				isAddBlocked = !hasAccess,
				isRemoveBlocked = !hasAccess || labelsInClashTests == null,
				isExpanded = isExpanded,
				isAddOpen = isAddViewOpen,
				isRemoveOpen = isRemoveViewOpen,
			};
		}
		public override void SetView(ClashTestSettingsPanel view)
		{
			base.SetView(view);
			this.view.OnExpandClick += View_OnExpandClick;
			this.view.OnAddClick += View_OnAddClick;
			this.view.OnRemoveClick += View_OnRemoveClick;
			this.view.OnTick += View_OnTick;
			this.view.Visible = true;
			editView = view.labelsPicker;
		}
		public override void ReleaseView()
		{
			view.OnExpandClick -= View_OnExpandClick;
			view.OnAddClick -= View_OnAddClick;
			view.OnRemoveClick -= View_OnRemoveClick;
			view.OnTick -= View_OnTick;
			view.Visible = false;
			// The picker is cleared and hidden on release, so no open picker outlives the binding.
			editView.Clear();
			editView.ToggleVisible(false);
			editView = null;
			base.ReleaseView();
		}

		/// <summary>
		/// Returns null rather than an empty dictionary when no test has a label. For example,
		/// tests tagged [A,B] and [A] give {A:2, B:1}.
		/// </summary>
		private Dictionary<string, int> GetLabelsInClashTestsCounted()
		{
			Dictionary<string, int> labelsInClashTests = null;
			foreach (var clash in clashTests)
			{
				if (clash.Data.Tags != null)
				{
					foreach (var label in clash.Data.Tags)
					{
						if (labelsInClashTests == null)
						{
							labelsInClashTests = new Dictionary<string, int>();
						}
						if (labelsInClashTests.ContainsKey(label))
						{
							++labelsInClashTests[label];
						}
						else
						{
							labelsInClashTests[label] = 1;
						}
					}
				}
			}
			return labelsInClashTests;
		}

		/// <summary>
		/// Positions the picker exactly as the single-test labels controller does, but against
		/// whichever button opened it.
		/// </summary>
		private void OpenEditViewWith(info.GUIMarkerEditTags6.RefreshData refreshData, RectTransform openBtnTransform)
		{
			editView.ToggleVisible(true);
			editView.Refresh(refreshData);

			// Vertical positioning
			var status = DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
			if (DropdownHelper.IsBottom(status))
			{
				DropdownOpener.EvalFreeVerticalSpaceAtButton(openBtnTransform, null, out var _, out var verticalHeight);
				editView.ToggleAutoUpdateHeight(true, verticalHeight);
			}
			else
			{
				editView.ToggleAutoUpdateHeight(false, -1);
			}
		}

		private void View_OnExpandClick()
		{
			// Writes the field directly; the IsExpanded setter would have the same effect.
			isExpanded = !isExpanded;
			isViewDirty = true;
		}

		private void View_OnAddClick()
		{
			var allTags = ClashTestsManager.Instance.Labels;
			var labelsInTests = GetLabelsInClashTestsCounted();
			List<string> contentTags;
			if (labelsInTests == null)
			{
				contentTags = allTags.ToList();
			}
			else
			{
				// With 3 tests, label A on all 3 and B on 1, A is left out while B and labels used
				// by no test are offered.
				contentTags = allTags.Where(x => !labelsInTests.ContainsKey(x) || labelsInTests[x] < clashTests.Count).ToList();
			}

			var refreshData = new info.GUIMarkerEditTags6.RefreshData()
			{
				allTags = contentTags,
				selected = null,
				addAccessGranted = true,
				addButtonVisible = true,
				OnReturn = ApplyAddResult,
				OnCancel = CancelEdit,
				contentType = info.GUIMarkerEditTags6.ContentType.Labels,
			};
			OpenEditViewWith(refreshData, view.AddBtnTransform);
			isAddViewOpen = true;

			isViewDirty = true;
		}

		private void View_OnRemoveClick()
		{
			var allTags = ClashTestsManager.Instance.Labels;
			var labelsInTests = GetLabelsInClashTestsCounted();
			// Only labels listed in ClashTestsManager.Labels and present on at least one test are
			// offered.
			var contentTags = allTags.Where(x => labelsInTests.ContainsKey(x)).ToList();

			var refreshData = new info.GUIMarkerEditTags6.RefreshData()
			{
				allTags = contentTags,
				selected = null,
				addAccessGranted = true,
				addButtonVisible = false,
				OnReturn = ApplyRemoveResult,
				OnCancel = CancelEdit,
				contentType = info.GUIMarkerEditTags6.ContentType.Labels,
			};
			OpenEditViewWith(refreshData, view.RemoveBtnTransform);
			isRemoveViewOpen = true;

			isViewDirty = true;
		}

		/// <summary>
		/// Refresh is deferred to the view's tick, so changes made in click handlers are drawn in
		/// one pass.
		/// </summary>
		private void View_OnTick()
		{
			if (isViewDirty)
			{
				isViewDirty = false;
				RefreshView();
			}
		}

		private void ApplyAddResult(List<string> labelsToAdd)
		{
			var clashes = clashTests.Select(clash => clash.Data);
			ClashTestsManager.Instance.SetClashTestsLabels(clashes, clashTest =>
			{
				// Builds a fresh list for each test and appends only the labels it lacks, keeping
				// the existing order; [A] plus [A,B] gives [A,B].
				var labels = clashTest.Tags == null ? new List<string>() : new List<string>(clashTest.Tags);
				foreach (var label in labelsToAdd)
				{
					if (!labels.Contains(label))
					{
						labels.Add(label);
					}
				}
				return labels; 
			}, true);
			// Null-conditional because the picker may already be released when the callback
			// arrives.
			editView?.Clear();
			HandleEditViewClosed();
		}

		private void ApplyRemoveResult(List<string> labelsToRemove)
		{
			var clashes = clashTests.Select(clash => clash.Data);
			ClashTestsManager.Instance.SetClashTestsLabels(clashes, clashTest =>
			{
				var labels = clashTest.Tags == null ? new List<string>() : new List<string>(clashTest.Tags);
				// Removes every occurrence of each selected label from each test.
				labels.RemoveAll(x => labelsToRemove.Contains(x));
				return labels; 
			}, true);
			editView?.Clear();
			HandleEditViewClosed();
		}

		private void CancelEdit()
		{
			editView.Clear();
			HandleEditViewClosed();
		}

		/// <summary>
		/// Closing either picker resets both open flags and schedules a refresh.
		/// </summary>
		private void HandleEditViewClosed() 
		{
			isAddViewOpen = false;
			isRemoveViewOpen = false;
			isViewDirty = true;
		}

		private input2.IToggleConsumer editViewConsumer => editView;
		public bool IsActive => editViewConsumer != null && editViewConsumer.IsActive;

		public void Consume(input2.IReusableData inputData) => editViewConsumer?.Consume(inputData);

		public void Fill(input2.Input2Log log)
		{
			log.Add("Labels Multiple field controller");
			editViewConsumer?.Fill(log);
		}
	}
}

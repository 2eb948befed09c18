/*
 * Hides or shows clashes by the advanced automation rule that governs them. ProcessFilter accepts
 * only ClashBase items. It asks the AdvancedClashAutomator, built with a GUID-based comparer, for
 * each clash's status and rule. It then compares the result with the selected rule wrappers under
 * the current list mode. RecalculateCache takes a snapshot of the clash list from
 * ClashTestsManager and runs the automator on a queued background operation, and that run supplies
 * the statuses the filter reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class AdvancedAutomationCoreFilter : ISimpleCoreFilter
	{
		/// <summary>
		/// Makes the automator treat two clashes as the same clash when their GUIDs are equal,
		/// whatever their other fields hold.
		/// </summary>
		private class ClashComparator : IEqualityComparer<IAutomatedClash>
		{
			public bool Equals(IAutomatedClash x, IAutomatedClash y)
			{
				return x.GUID.Equals(y.GUID);
			}

			public int GetHashCode(IAutomatedClash obj)
			{
				return obj.GUID.GetHashCode();
			}
		}

		private const ListFilterMode DefaultFilterMode = ListFilterMode.Any;
		
		protected static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
		
		private AdvancedClashAutomator automator;

		private HashSet<AdvancedAutomationRuleWrapper> selectedRules = new HashSet<AdvancedAutomationRuleWrapper>();
		private ListFilterMode mode;
		
		private List<ralveto.Project.Props5.EntityID> entitiesBuffer = new List<ralveto.Project.Props5.EntityID>();

		public AdvancedAutomationCoreFilter()
		{
			automator = new AdvancedClashAutomator(new ClashComparator());
		}
		
		public ListFilterMode FilterMode => mode;
		
		public bool IsDefaultState => selectedRules.Count == 0;
		
		public void ProcessFilter(IClashData clashData)
		{
			switch (clashData)
			{
				case ClashBase clashBase:
					ProcessFilterOnCache(clashBase);
					break;
				default:
					Debug.LogError("Advanced automation filter. Unkown type of clash");
					break;
			}
		}

		public void SetMode(ListFilterMode mode) => this.mode = mode;

		public IEnumerable<AdvancedAutomationRuleWrapper> GetSelection()
		{
			return selectedRules;
		}

		/// <summary>
		/// A true state adds every given rule to the selection and false removes it; adding a rule
		/// twice or removing an absent one changes nothing.
		/// </summary>
		public void RefreshSelection(IEnumerable<AdvancedAutomationRuleWrapper> rules, bool state)
		{
			foreach (var rule in rules)
			{
				if (state)
				{
					selectedRules.Add(rule);
				}
				else
				{
					selectedRules.Remove(rule);
				}
			}
		}

		public bool Reset()
		{
			// ClearSelection is the left operand, so it always runs; the result is true if either
			// the selection or the mode changed.
			bool result = ClearSelection() || FilterMode != ListFilterMode.Any;
			mode = ListFilterMode.Any;
			return result;
		}

		private void ProcessFilterOnCache(ClashBase clashData)
		{
			// There are three outcomes: a clash decided by a specific rule, a clash that fell to
			// the default condition, and any other status, which is hidden whatever the mode.
			var (status, rule) = automator.GetClashStatusRule(clashData);
			if(status == AdvancedClashAutomator.Status.ADVANCED_RULE)
			{
				// In Any mode a clash whose rule is selected stays visible and the others are
				// hidden; NoneOf inverts that.
				if (selectedRules.Any(ruleWrapper => ruleWrapper.Rule.Equals(rule.Value)))
				{
					clashData.SetIsFiltered(mode == ListFilterMode.NoneOf);
				}
				else
				{
					clashData.SetIsFiltered(mode == ListFilterMode.Any);
				}
			}
			else if (status == AdvancedClashAutomator.Status.DEFAULT_CONDITION)
			{
				if (selectedRules.Any(ruleWrapper => ruleWrapper.IsDefaultRule))
				{
					clashData.SetIsFiltered(mode == ListFilterMode.NoneOf);
				}
				else
				{
					clashData.SetIsFiltered(mode == ListFilterMode.Any);
				}

			}
			else
			{
				clashData.SetIsFiltered(true);
			}
		}

		public void RecalculateCache(SClashesTestIssueAutomation data)
		{
			// The list is copied on the calling thread, so the background run works on a fixed
			// snapshot.
			List<IAutomatedClash> automatedClashes = new List<IAutomatedClash>(ClashTestsManager.Instance.Clashes);
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Recalculate advanced automation filter cache",
				async (threadCancelToken) =>
				{
					await automator.Run(automatedClashes, data);
				});
		}

		private bool ClearSelection()
		{
			bool result = selectedRules.Count != 0;
			selectedRules.Clear();
			return result;
		}
	}
}

/*
 * Saves a snapshot of a results list: each presenter's position among its siblings and its
 * selection, keyed by GUID, plus a normalized scroll position. The snapshot is later reapplied to
 * a rebuilt list. ResultsSelectionCastManager keeps one snapshot per GUID in a static dictionary.
 * CreateCast records a snapshot, and LoadCastAndRemove applies it once and then discards it.
 * Applying sorts first and then restores selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public struct ResultsSelectionCast
	{
		public float NormalizedScrollPosition;
		/// <summary>
		/// This reference is shared by every copy of the struct, so copies handed out by the
		/// manager read the same entries.
		/// </summary>
		private Dictionary<Guid, Cast> dictionary;

		public ResultsSelectionCast(float scrollPos, List<ClashBase> presenters)
		{
			dictionary = new Dictionary<Guid, Cast>();
			NormalizedScrollPosition = scrollPos;

			int index = 0;
			foreach (ClashBase presenter in presenters)
			{
				AddToCast(presenter, index);
				index++;
			}
		}

		public void ApplyToPresenters(List<ClashBase> presenters)
		{
			// Order is restored before selection, and restoring selection also expands the parents
			// of selected presenters.
			LoadOrder(presenters);
			LoadSelection(presenters);
		}

		private void LoadSelection(List<ClashBase> presenters)
		{
			foreach (ClashBase p in presenters)
			{
				LoadIsSelected(p);
			}
		}

		private void LoadIsSelected(ClashBase presenter)
		{
			if (dictionary.TryGetValue(presenter.GUID, out Cast cast))
			{
				presenter.SetIsSelected(cast.IsSelected);
				// A selected child forces its collapsed parent open so the child is visible.
				if (cast.IsSelected && presenter.Parent != null && !presenter.Parent.IsExpanded)
				{
					presenter.Parent.SetIsExpanded(true, true);
				}
			}
			else
			{
				// Presenters that are not in the snapshot, such as new ones, are deselected.
				presenter.SetIsSelected(false);
			}

			if (presenter.Children != null)
			{
				foreach (ClashBase child in presenter.Children)
				{
					LoadIsSelected(child);
				}
			}
		}

		private void LoadOrder(List<ClashBase> presenters)
		{
			if (dictionary == null)
			{
				return;
			}

			// Only the top level and the direct children of each top-level presenter are
			// reordered; deeper levels keep their order.
			presenters.Sort(Compare);

			foreach (ClashBase presenter in presenters)
			{
				if (presenter.Children != null && presenter.Children.Count > 1)
				{
					presenter.SortChildren(Compare);
				}
			}
		}

		private int Compare(ClashBase a, ClashBase b)
		{
			int indexA = TryGetIndex(a);
			int indexB = TryGetIndex(b);
			return indexA.CompareTo(indexB);
		}

		private int TryGetIndex(ClashBase presenter)
		{
			if (dictionary.TryGetValue(presenter.GUID, out Cast cast))
			{
				return cast.SortingIndex;
			}
			// Presenters that are not in the snapshot sort after every recorded one.
			return int.MaxValue;
		}

		private void AddToCast(ClashBase presenter, int index)
		{
			// A repeated GUID is only logged, and the later entry overwrites the earlier one.
			if (dictionary.ContainsKey(presenter.GUID))
			{
				Debug.Log($"Dictionary already has key {presenter.GUID}");
			}
			dictionary[presenter.GUID] = new Cast(index, presenter.IsSelected);
			if (presenter.Children != null)
			{
				// Indices restart at 0 for each parent, so they rank siblings only. Example: a
				// parent at index 2 with children A and B stores A as 0 and B as 1.
				int childIndex = 0;
				foreach (ClashBase child in presenter.Children)
				{
					AddToCast(child, childIndex);
					childIndex++;
				}
			}
		}

		struct Cast
		{
			public int SortingIndex;
			public bool IsSelected;
			public Cast(int index, bool selected)
			{
				SortingIndex = index;
				IsSelected = selected;
			}
		}
	}

	public static class ResultsSelectionCastManager
	{
		private static Dictionary<Guid, ResultsSelectionCast> dictionary = new Dictionary<Guid, ResultsSelectionCast>();

		public static bool HasCast(Guid guid)
		{
			return dictionary.ContainsKey(guid);
		}

		public static void CreateCast(Guid guid, float scrollPos, List<ClashBase> presenters)
		{
			ResultsSelectionCast cast = new ResultsSelectionCast(scrollPos, presenters);
			dictionary[guid] = cast;
		}

		public static void LoadCastAndRemove(Guid guid, List<ClashBase> presenters, out float scrollPos)
		{
			// 1 is returned when no snapshot exists for the GUID.
			scrollPos = 1;
			if (dictionary.TryGetValue(guid, out ResultsSelectionCast cast))
			{
				cast.ApplyToPresenters(presenters);
				scrollPos = cast.NormalizedScrollPosition;
				RemoveCast(guid);
			}
		}

		public static void RemoveCast(Guid guid)
		{
			dictionary.Remove(guid);
		}

		public static void RemoveAllCasts()
		{
			dictionary.Clear();
		}
	}
}
